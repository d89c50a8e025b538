/*
 * Places night fireflies, meadow flowers and low mist banks around a fixed list of preferred
 * valley points, and writes them into two batched meshes that share one material. Tick is the
 * per-frame entry point. It cleans up its inputs, advances the clock, and calls Build only when
 * night first becomes visible or the terrain's route array has been replaced, then switches the
 * two renderers and sends night, clock and mist values to the material. Build runs FindSite for
 * each preferred point and scatters hashed sprites around each accepted spot into one Batch, with
 * mist quads going into a second Batch. Dispose removes everything the constructor created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    // Night-only fireflies, meadow blossoms and a smaller number of low wisps,
    // batched into two non-colliding meshes. All scenery work is deterministic:
    // each preferred point spirals outward to the first level spot clear of the
    // trails, the river and nearby scenery. Drift and fading run in the shader
    // from a shared clock, so the meshes are only rebuilt when the routes change.
    public sealed class ValleyNightAtmosphere : IDisposable
    {
        /// <summary>
        /// Preferred XZ points, with Y replaced by ground height during placement. The array index
        /// seeds every hash and spiral, so reordering entries changes the whole layout. The first
        /// twelve entries get six fireflies each and the rest get three.
        /// </summary>
        static readonly Vector3[] Sites =
        {
            new Vector3(-139, 0, -27), new Vector3(-120, 0, -59), new Vector3(-91, 0, -78), new Vector3(-71, 0, -47),
            new Vector3(-45, 0, -35), new Vector3(-12, 0, -20), new Vector3(21, 0, -37), new Vector3(53, 0, -67),
            new Vector3(91, 0, -78), new Vector3(115, 0, -34), new Vector3(140, 0, -31), new Vector3(150, 0, -69),
            new Vector3(-54, 0, 115), new Vector3(52, 0, 112), new Vector3(-68, 0, 74), new Vector3(61, 0, 69),
            new Vector3(-92, 0, 33), new Vector3(94, 0, 23), new Vector3(-30, 0, 102), new Vector3(35, 0, 74),
            new Vector3(-14, 0, 22), new Vector3(30, 0, -4), new Vector3(-117, 0, -107), new Vector3(115, 0, -105),
            new Vector3(-46, 0, -6), new Vector3(-35, 0, 30), new Vector3(-31, 0, 66), new Vector3(44, 0, 29),
            new Vector3(-173, 0, 28), new Vector3(175, 0, 29), new Vector3(-190, 0, 4), new Vector3(192, 0, 3)
        };

        readonly CanyonTerrain map;
        readonly GameObject root;
        readonly Mesh details, mist;
        readonly MeshRenderer detailsRenderer, mistRenderer;
        readonly Material material;
        readonly List<Vector3> flowerSites = new List<Vector3>();
        readonly List<Vector3> mistSites = new List<Vector3>();
        /// <summary>
        /// Holds the route array used by the last build. Tick compares it by reference, so a
        /// replaced array triggers a rebuild but edits inside the same array do not.
        /// </summary>
        Vector3[][] builtRoutes;
        bool built, disposed;
        /// <summary>
        /// Sum of the non-negative frame deltas; it only grows and is sent to the shader as _Clock.
        /// </summary>
        float clock;
        public int Fireflies { get; private set; }
        public int Flowers { get; private set; }
        public int MistPatches { get; private set; }
        public int Rebuilds { get; private set; }
        public float Strength { get; private set; }
        public float MistStrength { get; private set; }
        public float Clock { get { return clock; } }
        public Mesh DetailsMesh { get { return details; } }
        public Mesh MistMesh { get { return mist; } }
        public MeshRenderer DetailsRenderer { get { return detailsRenderer; } }
        public MeshRenderer MistRenderer { get { return mistRenderer; } }
        public Material Material { get { return material; } }
        /// <summary>
        /// MistStrength never exceeds Strength, so mist can only be on while the details renderer
        /// is on; that renderer alone decides visibility.
        /// </summary>
        public bool Visible { get { return detailsRenderer && detailsRenderer.enabled; } }
        /// <summary>
        /// The caps are checked before each item is added. If all 32 sites succeed, 12×6 + 20×3 =
        /// 132 fireflies are requested, so the cap trims the last four. Flowers need 32×7 = 224,
        /// exactly the cap. Only 11 indices are divisible by three, so at most 11 mist candidates
        /// compete for 8 patches.
        /// </summary>
        public const int MaxFireflies = 128;
        public const int MaxFlowers = 224;
        public const int MaxMistPatches = 8;
        /// <summary>
        /// Scaled by mistAmount in Tick before being sent as _MistOpacity.
        /// </summary>
        public const float MaxMistOpacity = 0.042f;
        /// <summary>
        /// Everything is parented under the terrain on its layer and flagged DontSave so it stays
        /// out of saved scenes. Both renderers start disabled, so nothing draws until Tick sees a
        /// nonzero strength.
        /// </summary>
        public ValleyNightAtmosphere(CanyonTerrain terrain)
        {
            if (terrain == null) throw new ArgumentNullException("terrain");
            map = terrain;
            root = new GameObject("Quiet valley night ecology"); root.hideFlags = HideFlags.DontSave; root.layer = map.gameObject.layer;
            root.transform.SetParent(map.transform, false);
            material = new Material(Resources.Load<Shader>("Art/ValleyNightAtmosphere")) { name = "Moonlit fireflies, blossoms and wisps", hideFlags = HideFlags.DontSave };
            details = new Mesh { name = "Batched night fireflies and flowers", hideFlags = HideFlags.DontSave };
            mist = new Mesh { name = "Sparse low night wisps", hideFlags = HideFlags.DontSave };
            detailsRenderer = RendererFor("Night ecology details", details); mistRenderer = RendererFor("Low drifting wisps", mist);
        }
        /// <summary>
        /// Creates a child object that draws the mesh with the shared material, with shadows and
        /// probes off and the renderer disabled.
        /// </summary>
        MeshRenderer RendererFor(string name, Mesh mesh)
        {
            var instance = new GameObject(name); instance.hideFlags = HideFlags.DontSave; instance.layer = map.gameObject.layer; instance.transform.SetParent(root.transform, false); instance.AddComponent<MeshFilter>().sharedMesh = mesh;
            var value = instance.AddComponent<MeshRenderer>(); value.sharedMaterial = material; value.shadowCastingMode = ShadowCastingMode.Off; value.receiveShadows = false; value.lightProbeUsage = LightProbeUsage.Off; value.reflectionProbeUsage = ReflectionProbeUsage.Off; value.enabled = false;
            return value;
        }
        /// <summary>
        /// amount is the night level and mistAmount is an extra 0..1 factor for mist; non-finite
        /// values become zero. For example, amount 0.8 and mistAmount 0.5 give Strength 0.8 and
        /// MistStrength 0.4, turn both renderers on, and set _MistOpacity to 0.021.
        /// </summary>
        public void Tick(float amount, float deltaTime, float mistAmount = 1f)
        {
            if (disposed || !root || !map) return;
            if (float.IsNaN(amount) || float.IsInfinity(amount)) amount = 0f;
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)) deltaTime = 0f;
            clock += Mathf.Max(0f, deltaTime);
            Strength = Mathf.Clamp01(amount);
            // Building waits until night is visible, so daylight frames never pay for placement.
            if (Strength > 0.001f) { if (!built || builtRoutes != map.Routes) Build(); }
            MistStrength = Strength * Mathf.Clamp01(float.IsNaN(mistAmount) || float.IsInfinity(mistAmount) ? 0f : mistAmount);
            detailsRenderer.enabled = Strength > 0.001f; mistRenderer.enabled = MistStrength > 0.001f;
            material.SetFloat("_Night", Strength); material.SetFloat("_Clock", clock); material.SetFloat("_MistOpacity", MaxMistOpacity * Mathf.Clamp01(mistAmount));
        }
        void Build()
        {
            // Counters and site lists are reset so that a rebuild replaces the previous layout
            // rather than appending to it.
            built = true; builtRoutes = map.Routes; Rebuilds++; Fireflies = Flowers = MistPatches = 0; flowerSites.Clear(); mistSites.Clear();
            // d collects fireflies (kind 0) and flowers (kind 1); m collects mist quads (kind 2).
            var d = new Batch(); var m = new Batch();
            for (int i = 0; i < Sites.Length; i++)
            {
                Vector3 center;
                // Preferred points spiral outward to a level spot at least 7 m from
                // any trail and clear of scenery within 2 m.
                if (!FindSite(Sites[i], i, 7f, 2f, out center)) continue;
                int insectCount = i < 12 ? 6 : 3;
                for (int s = 0; s < insectCount && Fireflies < MaxFireflies; s++)
                {
                    // r sets the ring radius (0.8 to 3.1 m), the sprite size and the tint blend,
                    // and a is an independent hashed angle.
                    var r = Hash(i * 37 + s * 11 + 3); float a = Hash(i * 23 + s * 7 + 18) * Mathf.PI * 2f;
                    var pos = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.8f + r * 2.3f);
                    // Each firefly takes the ground height at its own position and hovers 0.75 to
                    // 2.15 m above it.
                    pos.y = map.GroundHeight(pos) + 0.75f + Hash(i * 13 + s * 3) * 1.4f;
                    d.Sprite(pos, 0.35f + r * 0.19f, 0, r, Color.Lerp(new Color(0.74f, 0.97f, 0.39f), new Color(0.55f, 0.91f, 0.85f), r * 0.55f)); Fireflies++;
                }
                flowerSites.Add(center);
                for (int f = 0; f < 7 && Flowers < MaxFlowers; f++)
                {
                    // The angle advances by a fixed step per flower and the radius grows with the
                    // square root of f, so the flowers spread evenly. f = 0 sits at the centre and
                    // f = 6 lies about 1.42 m out.
                    var v = Hash(i * 19 + f * 17 + 5); var a = f * 2.399963f + i;
                    var pos = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Mathf.Sqrt(f) * 0.58f;
                    pos.y = map.GroundHeight(pos) + 0.4f;
                    // Hash(i * 3) does not depend on f, so every flower in one meadow shares a
                    // tint.
                    d.Sprite(pos, 0.3f + v * 0.12f, 1, v, Color.Lerp(new Color(0.30f, 0.72f, 0.80f), new Color(0.62f, 0.53f, 0.9f), Hash(i * 3))); Flowers++;
                }
                // Every third meadow may receive a mist bank, kept at least 24 m
                // from the others.
                Vector3 mistCenter;
                // Seed i + 91 gives mist a different spiral from its meadow. The 8 m radius also
                // selects FindSite's looser 1.4 m level tolerance.
                if (MistPatches < MaxMistPatches && i % 3 == 0 && FindSite(Sites[i], i + 91, 13f, 8f, out mistCenter))
                {
                    bool near = false; foreach (var p in mistSites) if ((p - mistCenter).sqrMagnitude < 24f * 24f) { near = true; break; }
                    if (!near)
                    {
                        mistSites.Add(mistCenter);
                        // Half extents range from 6.5 to 8.3 m in X and 3.6 to 5.0 m in Z; drift
                        // is a per-patch seed for the shader.
                        float halfX = 6.5f + Hash(i) * 1.8f, halfZ = 3.6f + Hash(i + 12) * 1.4f, drift = Hash(i + 31);
                        // A 4 x 4 quad grid whose vertices follow the ground.
                        for (int gz = 0; gz < 4; gz++)
                        for (int gx = 0; gx < 4; gx++)
                        {
                            var points = new Vector3[4]; var coordinates = new Vector2[4];
                            for (int corner = 0; corner < 4; corner++)
                            {
                                // Corners 0 to 3 walk (0,0), (1,0), (1,1), (0,1), the winding that
                                // Batch.Quad's two triangles expect.
                                int dx = corner == 1 || corner == 2 ? 1 : 0;
                                int dz = corner >= 2 ? 1 : 0;
                                var uv = new Vector2((gx + dx) / 4f, (gz + dz) / 4f);
                                // uv 0..1 maps to -half..+half: cell gx = 0 at corner dx = 0 gives
                                // -halfX, and gx = 3 at dx = 1 gives +halfX.
                                var offset = new Vector3((uv.x * 2f - 1f) * halfX, 0f, (uv.y * 2f - 1f) * halfZ);
                                var p = mistCenter + offset;
                                p.y = map.GroundHeight(p) + 0.85f; points[corner] = p; coordinates[corner] = uv;
                            }
                            m.Quad(points, coordinates, new Vector4(2f, 0f, drift, 0f), new Color(0.43f, 0.59f, 0.68f));
                        }
                        MistPatches++;
                    }
                }
            }
            // The bounds are padded, by 3 m for sprites and 2 m for mist, because the shader draws
            // vertices away from their stored points and culling would otherwise drop them.
            d.Write(details, map.transform, 3f); m.Write(mist, map.transform, 2f);
        }
        // Spirals out from the preferred point and accepts the first spot inside the
        // valley that keeps the trail clearance, stays away from the river, has clear
        // scenery within the radius and is roughly level across that radius.
        bool FindSite(Vector3 preferred, int seed, float clearance, float radius, out Vector3 result)
        {
            result = preferred;
            for (int i = 0; i < 24; i++)
            {
                float a = i * 2.399963f + seed;
                Vector3 p = preferred + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (i == 0 ? 0f : Mathf.Sqrt(i) * 2.3f);
                // The valley box test runs first, followed by the trail, river and scenery tests.
                if (Mathf.Abs(p.x) > 204f || p.z > 146f || p.z < -165f || RoadClearance(p) < clearance || map.RiverSurfaceDistance(p) < 6.8f || !map.SceneryClear(p, radius)) continue;
                p.y = map.GroundHeight(p);
                bool levelFoot = true;
                foreach (var side in new[] { Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
                    if (Mathf.Abs(map.GroundHeight(p + side * radius) - p.y) > (radius > 3f ? 1.4f : 0.65f)) { levelFoot = false; break; }
                if (levelFoot) { result = p; return true; }
            }
            return false;
        }
        // Nearest exact trail segment on the walked XZ plane.
        public float RoadClearance(Vector3 p)
        {
            float best = float.MaxValue;
            if (map.Routes == null) return best;
            foreach (var route in map.Routes) best = Mathf.Min(best, DistanceToLine(p, route));
            return best;
        }
        /// <summary>
        /// Projects the point onto each segment in XZ, clamps to the segment ends and takes a
        /// single root of the best squared distance. For example, a point at (3, 4) against a
        /// segment from (0, 0) to (10, 0) gives t = 0.3 and a distance of 4. The 0.001 floor keeps
        /// t finite on zero-length segments.
        /// </summary>
        static float DistanceToLine(Vector3 p, Vector3[] line)
        {
            float best = float.MaxValue;
            for (int i = 1; i < line.Length; i++)
            {
                var a = line[i - 1]; var ab = line[i] - a; ab.y = 0f; var ap = p - a; ap.y = 0f;
                float t = Mathf.Clamp01(Vector3.Dot(ap, ab) / Mathf.Max(0.001f, ab.sqrMagnitude));
                best = Mathf.Min(best, (ap - ab * t).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// Returns a value in [0,1): the fractional part of a scaled sine of the seed. Equal seeds
        /// give equal values, which is why every rebuild produces the same layout.
        /// </summary>
        static float Hash(int seed)
        {
            float value = Mathf.Sin(seed * 127.1f + 311.7f) * 43758.5453f;
            return value - Mathf.Floor(value);
        }
        /// <summary>
        /// Valid for indices 0 to FlowerSiteCount - 1 from the last build.
        /// </summary>
        public Vector3 FlowerSite(int index) { return flowerSites[index]; }
        public int FlowerSiteCount { get { return flowerSites.Count; } }
        public static IReadOnlyList<Vector3> PreferredSites { get { return Sites; } }
        public float DistanceToRiver(Vector3 point) { return map.RiverSurfaceDistance(point); }
        /// <summary>
        /// mistSites grows together with MistPatches, so MistPatches is its count.
        /// </summary>
        public Vector3 MistSite(int index) { return mistSites[index]; }
        /// <summary>
        /// The disposed flag makes repeated calls harmless and makes Tick return immediately
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            if (detailsRenderer) detailsRenderer.enabled = false; if (mistRenderer) mistRenderer.enabled = false;
            Destroy(root); Destroy(details); Destroy(mist); Destroy(material);
        }
        /// <summary>
        /// Skips objects already destroyed. Outside play mode it destroys immediately, because
        /// deferred destruction is not permitted in the editor.
        /// </summary>
        static void Destroy(UnityEngine.Object value)
        {
            if (!value) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
        }
        /// <summary>
        /// Collects quads in parallel lists. Each quad adds four entries to every vertex list and
        /// six indices, and UV1 carries per-quad info such as kind, size and seed.
        /// </summary>
        sealed class Batch
        {
            readonly List<Vector3> vertices = new List<Vector3>(); readonly List<Vector2> uv = new List<Vector2>(); readonly List<Vector4> data = new List<Vector4>(); readonly List<Color> colors = new List<Color>(); readonly List<int> triangles = new List<int>();
            public void Sprite(Vector3 center, float size, int kind, float seed, Color color)
            {
                // All four corners share the centre; the shader expands the quad.
                Quad(new[] { center, center, center, center }, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) }, new Vector4(kind, size, seed, 0), color);
            }
            public void Quad(Vector3[] points, Vector2[] coordinates, Vector4 info, Color color)
            {
                int first = vertices.Count;
                for (int i = 0; i < 4; i++) { vertices.Add(points[i]); uv.Add(coordinates[i]); data.Add(info); colors.Add(color); }
                triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2); triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
            }
            public void Write(Mesh mesh, Transform parent, float expansion)
            {
                // Converts in place from world space to terrain space, which matches the
                // renderers' identity local transforms under root; a Batch must therefore be
                // written only once.
                for (int i = 0; i < vertices.Count; i++) vertices[i] = parent.InverseTransformPoint(vertices[i]);
                mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetUVs(1, data); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
                var bounds = mesh.bounds; bounds.Expand(expansion); mesh.bounds = bounds;
            }
        }
    }
}
