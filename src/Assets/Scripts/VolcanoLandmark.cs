/*
 * Builds a volcano procedurally once and then animates it only through shader parameters.
 * Initialize fills one Geometry buffer with the cone, crater wall, vent, lava ribbon and lakes,
 * and bakes it into a collidable mesh. It fills a second buffer with point sprites for the
 * fountain, ash and lake sparks. Each mesh gets its own material on a child object. Afterwards
 * TickVisuals only advances a shared clock and ambient colours on those materials, and OnDestroy
 * frees the meshes and materials this component created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    /// Blackcrown is an authored landmark: a crater with one breached side wall,
    /// layered basalt, molten magma lakes and flowing lava.
    [ExecuteAlways]
    public sealed class VolcanoLandmark : MonoBehaviour
    {
        /// <summary>
        /// Uses the same Surface mesh as the renderer, so the lava ribbons, lake discs and crust
        /// islands are part of the collision shape too.
        /// </summary>
        public MeshCollider Collision { get; private set; }
        public Mesh Surface { get; private set; }
        public Mesh Eruption { get; private set; }
        public int ParticleCount { get; private set; }
        public int LavaFlowTriangles { get; private set; }
        private Material surfaceMaterial, eruptionMaterial;
        private float clock;
        /// <summary>
        /// The first lake sits at the same x and z as the last lava flow point, so the ribbon
        /// drains into it.
        /// </summary>
        public static readonly Vector3[] Lakes = { new Vector3(-13, 0.16f, 45), new Vector3(12, 0.16f, 40) };
        public static readonly Vector3[] FlowBanks = { new Vector3(-4, 0, 35), new Vector3(-6, 0, 38) };
        /// <summary>
        /// LakeObstacleRadius matches the widest possible shore disc: a 10 radius times the largest
        /// Disc wobble of 1.07 gives 10.7.
        /// </summary>
        public const float BaseRadius = 36, LakeObstacleRadius = 10.7f, FlowObstacleRadius = 3.6f;
        public void Initialize()
        {
            // Makes Initialize idempotent, because Surface is only assigned once the first build
            // has succeeded.
            if (Surface != null) return;
            var surfaceShader = Resources.Load<Shader>("Art/VolcanoSurface");
            var eruptionShader = Resources.Load<Shader>("Art/VolcanoEruption");
            // Both shaders are checked before any mesh or object is created, so a failed load
            // leaves nothing half built.
            if (surfaceShader == null || eruptionShader == null)
                throw new System.InvalidOperationException("Blackcrown requires both bundled URP shaders.");
            var g = new Geometry();
            // There are six bands from the foot to the rim. The quad loop below joins band b to
            // band b+1, so it runs only to b < 5.
            var radius = new[] { BaseRadius, 33f, 29f, 23f, 17f, 12f };
            var height = new[] { 0.1f, 4f, 13f, 26f, 36f, 44f };
            // Index 48 wraps to 0 through the modulo, so the last quad of each ring closes onto
            // the first.
            Vector3 Ring(int band, int index)
            {
                int p = index % 48; float angle = p * Mathf.PI * 2 / 48f;
                var stretch = .96f + .02f * Mathf.Sin(p * 2.3f) + .02f * Mathf.Sin(p * .7f);
                // The lip is largest toward +z, where cos(angle) is 1. Example: p=0 lowers band 5
                // by 7, from 44 to 37, which is below the vent floor at 38.4. At p=3, cos is 0.924
                // and 0.924^18 ≈ 0.24, so the drop is only 1.7. The result is a narrow breach
                // facing the lakes.
                float lip = band >= 4 ? Mathf.Pow(Mathf.Max(0, Mathf.Cos(angle)), 18) * (band == 5 ? 7 : 1) : 0;
                return new Vector3(Mathf.Sin(angle) * radius[band] * stretch, height[band] + (band > 0 ? Mathf.Sin(p * 1.7f) * 1.2f : 0) - lip, Mathf.Cos(angle) * radius[band] * stretch);
            }
            // The blend factor is Hash*.7 + b*.055, so higher bands lean toward the lighter basalt
            // colour, up to .92 at band 4.
            for (int b = 0; b < 5; b++) for (int p = 0; p < 48; p++)
            {
                var slope = Color.Lerp(new Color(.10f, .085f, .095f), new Color(.25f, .20f, .20f), Hash(p * 11 + b * 43) * .7f + b * .055f); slope.a = 0;
                g.Quad(Ring(b, p), Ring(b, p + 1), Ring(b + 1, p + 1), Ring(b + 1, p), slope);
            }
            // inside of the rim down to the vent
            for (int p = 0; p < 48; p++)
            {
                // The inner wall runs from the rim ring to a 7.5 radius at height 38.4. The throat
                // disc below is placed at 38.45 with radius 7.6 so that it overlaps the bottom
                // edge of this wall.
                float a = p * Mathf.PI * 2 / 48f, a2 = (p + 1) * Mathf.PI * 2 / 48f;
                Vector3 inner = new Vector3(Mathf.Sin(a) * 7.5f, 38.4f, Mathf.Cos(a) * 7.5f), inner2 = new Vector3(Mathf.Sin(a2) * 7.5f, 38.4f, Mathf.Cos(a2) * 7.5f);
                g.Quad(Ring(5, p), Ring(5, p + 1), inner2, inner, new Color(.23f, .085f, .045f, .15f));
            }
            // The path starts just outside the vent and heads toward +z through the breach. All y
            // values are 0 because ProjectRibbon takes its heights from the terrain it clips
            // against.
            var flowPath = new[] { new Vector3(0, 0, 7.2f), new Vector3(0, 0, 12), new Vector3(1,0,17), new Vector3(2,0,23), new Vector3(-1,0,29), new Vector3(-3,0,33), new Vector3(-5,0,37), new Vector3(-13,0,45) };
            float[] width = { 2.1f, 2.4f, 2.2f, 1.8f, 1.6f, 1.7f, 2.3f, 2.3f };
            // This call must run after the cone and crater wall are added, because it only
            // projects onto triangles that already exist.
            LavaFlowTriangles = g.ProjectRibbon(flowPath, width, new Color(1, .22f, .020f, 1));
            // compact red-hot throat; the bright eruption reads as rising columns
            g.Disc(new Vector3(0, 38.45f, 0), 7.6f, 7.6f, 48, new Color(1, .30f, .025f, 1));
            foreach (var lake in Lakes)
            {
                // The darker, wider shore disc sits 0.08 below the glowing lake, so the lake shows
                // on top with a dark ring around it.
                g.Disc(lake - Vector3.up * .08f, 10f, 8f, 32, new Color(.12f, .075f, .07f, 0));
                g.Disc(lake, 8.5f, 6.4f, 40, new Color(1, .27f, .025f, 1));
                // The crust islands follow a spiral with 2.4 radians per step and radius
                // sqrt(i)*2. For example, i=0 sits at the centre and i=4 sits 4 units out. Each
                // island is lifted 0.04 above the lava.
                for (int i = 0; i < 7; i++) { float a = i * 2.4f; Vector3 pos = lake + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * Mathf.Sqrt(i) * 2f; g.Disc(pos + Vector3.up * .04f, .5f + Hash(i) * 1.1f, .4f + Hash(i + 7) * .7f, 7, new Color(.095f, .07f, .065f, .04f)); }
            }
            Surface = g.Mesh("Blackcrown basalt, crater and lava lakes");
            surfaceMaterial = new Material(surfaceShader) { name = "Blackcrown layered basalt and flowing magma", hideFlags = HideFlags.DontSave };
            // Make turns shadows off, so this line turns them back on for the surface only.
            var renderer = Make("Basalt and molten surface", Surface, surfaceMaterial); renderer.shadowCastingMode = ShadowCastingMode.On; Collision = renderer.gameObject.AddComponent<MeshCollider>(); Collision.sharedMesh = Surface;
            var e = new Geometry();
            // In each sprite's data, x selects the group: 0 for droplets, 1 for ash and 2 for lake
            // sparks. The other three components are per-sprite hash values.
            for (int i = 0; i < 44; i++) e.Sprite(new Vector3(0, 39, 0), new Vector4(0, Hash(i + 5), .22f + Hash(i + 8) * .38f, Hash(i + 33)), new Color(1, .34f, .04f, 1)); // fountain droplets
            for (int i = 0; i < 14; i++) e.Sprite(new Vector3(0, 43, 0), new Vector4(1, Hash(i + 71), 3 + Hash(i + 15) * 4, Hash(i + 111)), new Color(.18f, .16f, .18f, .12f)); // ash puffs
            foreach (var lake in Lakes) for (int i = 0; i < 8; i++) e.Sprite(lake + new Vector3((Hash(i + 7) - .5f) * 7, 0, (Hash(i + 31) - .5f) * 5), new Vector4(2, Hash(i + 56), .17f + Hash(i + 13) * .2f, Hash(i + 111)), new Color(1, .40f, .045f, 1));
            // The count is 44 droplets, 14 ash puffs and 2 lakes × 8 sparks. Sprite vertices all
            // sit on their centres, so RecalculateBounds would give an almost empty box. The
            // bounds are therefore set by hand to keep the fountain from being culled.
            ParticleCount = 44 + 14 + 16; Eruption = e.Mesh("Bounded volcanic fountain and ash"); Eruption.bounds = new Bounds(new Vector3(0, 35, 14), new Vector3(65, 90, 90));
            eruptionMaterial = new Material(eruptionShader) { name = "Blackcrown lava fountain and ash", hideFlags = HideFlags.DontSave };
            // TickVisuals(0) pushes the clock and ambient colours to the new materials without
            // advancing time.
            Make("Lava fountains and drifting ash", Eruption, eruptionMaterial); TickVisuals(0);
        }
        /// <summary>
        /// The child keeps its local transform (worldPositionStays false), so the geometry follows
        /// this object. Shadows and probes are off by default.
        /// </summary>
        private MeshRenderer Make(string label, Mesh mesh, Material material)
        {
            var o = new GameObject(label); o.transform.SetParent(transform, false); o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.Off; r.lightProbeUsage = LightProbeUsage.Off; r.reflectionProbeUsage = ReflectionProbeUsage.Off; return r;
        }
        /// <summary>
        /// Unscaled time keeps the lava moving when Time.timeScale is 0. In edit mode nothing
        /// advances unless TickVisuals is called directly.
        /// </summary>
        private void Update() { if (Application.isPlaying) TickVisuals(Time.unscaledDeltaTime); }
        public void TickVisuals(float dt)
        {
            // Returns before Initialize has run and after OnDestroy has freed the materials.
            if (!surfaceMaterial) return;
            // NaN and infinite steps are ignored and negative steps count as 0, so the clock never
            // runs backwards.
            if (!float.IsNaN(dt) && !float.IsInfinity(dt)) clock += Mathf.Max(0, dt);
            surfaceMaterial.SetFloat("_Clock", clock); eruptionMaterial.SetFloat("_Clock", clock);
            surfaceMaterial.SetColor("_AmbientSky", RenderSettings.ambientSkyColor); surfaceMaterial.SetColor("_AmbientGround", RenderSettings.ambientGroundColor);
        }
        /// <summary>
        /// Returns the fractional part of a scaled sine, a repeatable value in [0,1). The same n
        /// always gives the same shape, so rebuilds look identical.
        /// </summary>
        private static float Hash(int n) { float v = Mathf.Sin(n * 127.1f + 31.7f) * 43758.5453f; return v - Mathf.Floor(v); }
        private void OnDestroy() { DestroyOwned(Surface); DestroyOwned(Eruption); DestroyOwned(surfaceMaterial); DestroyOwned(eruptionMaterial); }
        /// <summary>
        /// Destroy is used during play. DestroyImmediate is used in edit mode, where ExecuteAlways
        /// also runs this code.
        /// </summary>
        private static void DestroyOwned(Object value) { if (!value) return; if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }
        /// <summary>
        /// Keeps parallel per-vertex lists that must stay the same length. Every helper appends one
        /// colour, one UV and one info vector for each vertex it adds.
        /// </summary>
        private sealed class Geometry
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Color> colors = new List<Color>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<Vector4> info = new List<Vector4>();
            private readonly List<int> triangles = new List<int>();
            /// <summary>
            /// The default data vector is all zeros, so plain quads have info x = 0. Discs use 1
            /// and the lava ribbon uses 2.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, Vector4 data = new Vector4())
            {
                int i = vertices.Count; vertices.AddRange(new[] { a, b, c, d });
                for (int n = 0; n < 4; n++) { colors.Add(color); info.Add(data); }
                uv.AddRange(new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) }); triangles.AddRange(new[] { i, i+1, i+2, i, i+2, i+3 });
            }
            private void Tri(Vector3 a, Vector3 b, Vector3 c, Color color, Vector2 uvA = new Vector2(), Vector2 uvB = new Vector2(), Vector2 uvC = new Vector2(), Vector4 data = new Vector4())
            {
                int i = vertices.Count; vertices.AddRange(new[] { a, b, c }); for (int n = 0; n < 3; n++) { colors.Add(color); info.Add(data); } uv.Add(uvA); uv.Add(uvB); uv.Add(uvC); triangles.AddRange(new[] { i, i + 1, i + 2 });
            }
            /// <summary>
            /// The x and z arguments are half-widths along each axis. Index n wraps to 0 on the
            /// last step, which closes the fan.
            /// </summary>
            public void Disc(Vector3 center, float x, float z, int sides, Color color)
            {
                for (int i = 0; i < sides; i++)
                {
                    int n = (i + 1) % sides; float a = i * Mathf.PI * 2 / sides, b = n * Mathf.PI * 2 / sides;
                    // The wobble range is .93 to 1.07. It is keyed only by the vertex index, so
                    // every disc with the same side count has the same outline shape.
                    float wa = .93f + VolcanoLandmark.Hash(i + 31) * .14f, wb = .93f + VolcanoLandmark.Hash(n + 31) * .14f;
                    Vector3 pa = center + new Vector3(Mathf.Sin(a) * x * wa, 0, Mathf.Cos(a) * z * wa), pb = center + new Vector3(Mathf.Sin(b) * x * wb, 0, Mathf.Cos(b) * z * wb);
                    // UV is the position on a unit disc; stretching the
                    // whole lake must not make its flicker field elliptical.
                    Tri(center, pa, pb, color, new Vector2(.5f, .5f), new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * .5f + Vector2.one * .5f, new Vector2(Mathf.Sin(b), Mathf.Cos(b)) * .5f + Vector2.one * .5f, new Vector4(1, 0, 0));
                }
            }
            /// <summary>
            /// For each path segment, the method builds a quad widened only along world x. It clips
            /// every earlier triangle to that quad in the XZ plane, then fan-triangulates what
            /// remains at the clipped heights, lifted 0.07. It returns only the number of projected
            /// triangles, not the raised quads.
            /// </summary>
            public int ProjectRibbon(Vector3[] points, float[] widths, Color color)
            {
                // The before value is an index count fixed at entry. Ribbon triangles and raised
                // quads added here are therefore never clipped again, and t steps in threes.
                int before = triangles.Count, triCount = 0;
                for (int i = 0; i < points.Length - 1; i++)
                {
                    Vector3 left0 = points[i] - Vector3.right * widths[i], right0 = points[i] + Vector3.right * widths[i];
                    Vector3 left1 = points[i + 1] - Vector3.right * widths[i + 1], right1 = points[i + 1] + Vector3.right * widths[i + 1];
                    Vector2 FlowUv(Vector3 p) { float t = Mathf.InverseLerp(left0.z, left1.z, p.z); var l = Mathf.Lerp(left0.x, left1.x, t); var r = Mathf.Lerp(right0.x, right1.x, t); return new Vector2(Mathf.InverseLerp(l, r, p.x), t); }
                    var quad = new[] { left0, left1, right1, right0 };
                    for (int t = 0; t < before; t += 3)
                    {
                        var poly = new List<Vector3> { vertices[triangles[t]], vertices[triangles[t + 1]], vertices[triangles[t + 2]] };
                        // Clips against the four quad edges in turn. The loop stops early once the
                        // polygon is empty.
                        for (int c = 0; c < 4 && poly.Count > 0; c++) poly = Clip(poly, quad[c], quad[(c + 1) % 4]);
                        // A near-zero cross product means a sliver, for example where a triangle
                        // only touches a quad edge. Such slivers are dropped.
                        for (int n = 1; n < poly.Count - 1; n++)
                            if (!(Vector3.Cross(poly[n] - poly[0], poly[n + 1] - poly[0]).sqrMagnitude < 1e-6f)) { Tri(poly[0] + Vector3.up * .07f, poly[n] + Vector3.up * .07f, poly[n + 1] + Vector3.up * .07f, color, FlowUv(poly[0]), FlowUv(poly[n]), FlowUv(poly[n + 1]), new Vector4(2, 0, 0)); triCount++; }
                    }
                    // Only the lower half of the flow gets a raised surface;
                    // the upper part stays projected onto the slope.
                    if (i >= 4) Quad(left0 + Vector3.up * .20f, left1 + Vector3.up * .20f, right1 + Vector3.up * .20f, right0 + Vector3.up * .20f, color, new Vector4(2, 0, 0));
                }
                return triCount;
            }
            /// <summary>
            /// Sutherland–Hodgman clipping against one edge in XZ. Points with Side ≥ 0 are kept,
            /// which is the inner side for the left0, left1, right1, right0 winding.
            /// </summary>
            private static List<Vector3> Clip(List<Vector3> input, Vector3 a, Vector3 b)
            {
                float Side(Vector3 p) => (b.z - a.z) * (p.x - a.x) - (b.x - a.x) * (p.z - a.z); var output = new List<Vector3>(); var prev = input[input.Count - 1]; float ps = Side(prev);
                foreach (var p in input)
                {
                    float s = Side(p);
                    // When the sign changes along an edge, ps/(ps-s) gives the crossing point.
                    // Lerp also blends y, so the clipped edge stays on the slope.
                    if ((ps >= 0) != (s >= 0)) output.Add(Vector3.Lerp(prev, p, ps / (ps - s)));
                    if (s >= 0) output.Add(p);
                    prev = p; ps = s;
                }
                return output;
            }
            /// <summary>
            /// All four corners share one position. Only their UV corners (0,0), (0,1), (1,1) and
            /// (1,0) and the data vector tell them apart.
            /// </summary>
            public void Sprite(Vector3 center, Vector4 data, Color color) { Quad(center, center, center, center, color, data); }
            public Mesh Mesh(string name)
            {
                // The info list goes into UV channel 1 as Vector4, next to the ordinary UVs in
                // channel 0.
                var m = new Mesh { name = name, hideFlags = HideFlags.DontSave }; m.SetVertices(vertices); m.SetTriangles(triangles, 0); m.SetColors(colors); m.SetUVs(0, uv); m.SetUVs(1, info); m.RecalculateNormals(); m.RecalculateBounds(); return m;
            }
        }
    }
}
