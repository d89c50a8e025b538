/*
 * Builds up to twelve tapered sunlight ribbons, each running from a point toward the sun down to
 * just above a trail point, in one mesh drawn by a single renderer on the terrain. Tick clamps the
 * strength and shows the renderer only above a small threshold. It calls Build when the shafts are
 * first shown, when the route array is replaced, or when the sun has turned more than four
 * degrees, and every frame it sends colour, strength, width and clock to the material. Build picks
 * one endpoint per Z band and route, and discards any endpoint within 30 m of a kept one or whose
 * path fails ClearToSky.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    // A small hand-authored accent, not a clouds preset or screen effect. Up to
    // twelve tapered ribbons descend from the sun direction onto trail points; one
    // deterministic mesh build covers them all and the shader animates drift from
    // a shared clock. There are no lights, volumes, cameras or particles.
    public sealed class ValleySunShafts : System.IDisposable
    {
        /// <summary>
        /// Each shaft has Segments + 1 = 9 rows of two vertices (18 vertices) and 8 × 6 = 48
        /// indices.
        /// </summary>
        public const int MaxShafts = 12, Segments = 8;
        readonly CanyonTerrain map;
        readonly GameObject root;
        readonly MeshRenderer renderer;
        readonly Material material;
        readonly Mesh mesh;
        readonly List<Vector3> endpoints = new List<Vector3>(MaxShafts);
        /// <summary>
        /// Reused for every ray cast; at most 16 hits are inspected.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[16];
        Vector3[][] builtRoutes;
        Quaternion builtRotation;
        bool built;
        float clock;
        public int Count { get; private set; } public int Rebuilds { get; private set; } public float Strength { get; private set; }
        public Mesh Mesh { get { return mesh; } } public Material Material { get { return material; } } public Renderer Renderer { get { return renderer; } }
        public bool Visible { get { return renderer != null && renderer.enabled; } }
        public ValleySunShafts(CanyonTerrain terrain)
        {
            map = terrain;
            root = new GameObject("Soft valley sunlight"); root.hideFlags = HideFlags.DontSave;
            root.layer = map.gameObject.layer; root.transform.SetParent(map.transform, false);
            mesh = new Mesh { name = "Batched valley sun shafts", hideFlags = HideFlags.DontSave };
            root.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = root.AddComponent<MeshRenderer>();
            material = new Material(Resources.Load<Shader>("Art/ValleySunShaft")) { name = "Subtle valley sun scattering", hideFlags = HideFlags.DontSave };
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off; renderer.enabled = false;
        }
        public void Tick(Quaternion sunRotation, Color color, float strength, float width, float deltaTime)
        {
            if (!root || map == null) return;
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)) deltaTime = 0f;
            // Strength is capped at 0.16, and the same clamped value drives visibility and the
            // material.
            clock += Mathf.Max(0f, deltaTime); Strength = Mathf.Clamp(strength, 0f, 0.16f);
            renderer.enabled = Strength > 0.0005f;
            // A sun change of more than 4 degrees costs one batched rebuild.
            if (renderer.enabled && (!built || builtRoutes != map.Routes || Quaternion.Angle(builtRotation, sunRotation) > 4f)) Build(sunRotation);
            material.SetColor("_ShaftColor", color); material.SetFloat("_Strength", Strength);
            material.SetFloat("_Width", Mathf.Clamp(width, 0.75f, 1.7f)); material.SetFloat("_DriftTime", clock);
        }
        void Build(Quaternion rotation)
        {
            built = true; builtRotation = rotation; builtRoutes = map.Routes; Count = 0; endpoints.Clear(); ++Rebuilds;
            var vertices = new List<Vector3>(MaxShafts * (Segments + 1) * 2);
            var normals = new List<Vector3>(vertices.Capacity);
            var uv = new List<Vector2>(vertices.Capacity);
            var data = new List<Vector2>(vertices.Capacity);
            var triangles = new List<int>(MaxShafts * Segments * 6);
            // Points the way the light travels, so stepping backwards along it climbs toward the
            // sun.
            var sunDirection = (rotation * Vector3.forward).normalized;
            // Six Z bands, each tried on two routes.
            float[] axes = { 128f, 76f, 22f, -42f, -108f, -178f };
            for (int a = 0; a < axes.Length && Count < MaxShafts; a++)
                for (int offset = 0; offset < 2 && Count < MaxShafts; offset++)
                {
                float axis = axes[a];
                // Offset 0 uses route a % 4 and offset 1 uses (a + 2) % 4; band 3, for example,
                // tries routes 3 and then 1. Routes past index 3 are never used.
                int routeIndex = (a + offset * 2) % 4;
                if (map.Routes == null || map.Routes.Length <= routeIndex) continue;
                var route = map.Routes[routeIndex];
                Vector3 end = route[0]; float best = float.MaxValue;
                // The long X extent must not participate in this Z-axis proximity test.
                foreach (var point in route)
                    if (Mathf.Abs(point.z - axis) < best) { best = Mathf.Abs(point.z - axis); end = point; }
                // Deterministic jitter of up to ±8 m in X and ±4 m in Z moves the endpoint off the
                // trail line.
                end.x += Mathf.Sin(axis * 0.17f + routeIndex * 2.7f) * 8f;
                end.z += Mathf.Cos(routeIndex * 1.8f + axis * 0.11f) * 4f;
                end.y = map.GroundHeight(end) + 2.4f;
                bool tooClose = false;
                foreach (var p in endpoints) if ((p - end).sqrMagnitude < 30f * 30f) { tooClose = true; break; }
                if (tooClose) continue;
                // Low sun lengthens the descent; the whole path from the lit point
                // to the source must stay clear of terrain and scenery.
                float descent = (36 + routeIndex % 3 * 5) / Mathf.Max(0.35f, -sunDirection.y);
                Vector3 start = end - sunDirection * descent;
                if (!ClearToSky(end, start)) continue;
                // Multiplies the shaft count by a constant and keeps the fraction, so each shaft
                // gets a different drift phase in the shader.
                float phase = Count * 0.6180339f % 1f;
                // The base radius is 3.2, 3.9 or 4.6 m depending on the route.
                float radius = 3.2f + routeIndex % 3 * 0.7f;
                int first = vertices.Count;
                // Both vertices of a row share a position; the shader widens the
                // ribbon by the signed radius, which grows toward the ground.
                for (int i = 0; i <= Segments; i++)
                {
                    float t = i / (float)Segments;
                    var world = Vector3.Lerp(start, end, t);
                    // The ribbon tapers from 0.42× at the sky end to 1.65× at the ground; radius
                    // 3.2 gives 1.34 to 5.28 m.
                    float currentRadius = radius * Mathf.Lerp(0.42f, 1.65f, t);
                    for (int side = 0; side < 2; side++)
                    {
                        vertices.Add(map.transform.InverseTransformPoint(world));
                        // The normal carries the sun direction in terrain space, for the shader.
                        normals.Add(map.transform.InverseTransformDirection(sunDirection));
                        uv.Add(new Vector2(side, t)); data.Add(new Vector2((side == 0 ? -1 : 1) * currentRadius, phase));
                    }
                    if (i == Segments) continue;
                    int index = first + i * 2;
                    // Two triangles join row i to row i + 1; the last row has no following row, so
                    // it adds none.
                    triangles.Add(index); triangles.Add(index + 2); triangles.Add(index + 1);
                    triangles.Add(index + 1); triangles.Add(index + 2); triangles.Add(index + 3);
                }
                endpoints.Add(end); ++Count;
            }
            // The mesh is replaced even when no shaft qualifies, which leaves it empty.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uv); mesh.SetUVs(1, data); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds(); var bounds = mesh.bounds; bounds.Expand(30f); mesh.bounds = bounds;
        }
        // Coarse terrain-height samples along the path, then a ray cast against the
        // map's own layer that rejects any hit on the map's children.
        bool ClearToSky(Vector3 end, Vector3 start)
        {
            for (int i = 1; i <= 12; i++)
            {
                var p = Vector3.Lerp(end, start, i / 12f);
                if (p.y < map.GroundHeight(p) + 1.2f) return false;
            }
            var toLight = start - end;
            {
                int hitCount = Physics.RaycastNonAlloc(end, toLight.normalized, hits, toLight.magnitude, 1 << map.gameObject.layer, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hitCount; i++) if (hits[i].transform.IsChildOf(map.transform)) return false;
            }
            return true;
        }
        /// <summary>
        /// Valid for indices 0 to Count - 1 from the last build.
        /// </summary>
        public Vector3 Endpoint(int index) { return endpoints[index]; }
        /// <summary>
        /// Each object is checked before it is destroyed, so repeated calls are harmless.
        /// </summary>
        public void Dispose()
        {
            if (renderer) renderer.enabled = false;
            if (root) Destroy(root);
            if (mesh) Destroy(mesh);
            if (material) Destroy(material);
        }
        /// <summary>
        /// Deferred destruction in play mode, immediate destruction in the editor.
        /// </summary>
        static void Destroy(Object value)
        {
            if (Application.isPlaying) Object.Destroy(value); else Object.DestroyImmediate(value);
        }
    }
}
