/*
 * Turns explosion effects into blast marks on the terrain, keeping at most 48, and draws them all
 * as one dynamic mesh. Update is called every frame. It resets when the map or wave changes or
 * time runs backward, retires marks older than Lifetime, passes each effect to Observe, and
 * rebuilds the mesh only when something changed. Observe skips ids it has already seen and merges
 * impacts that land close to an existing mark. Otherwise it samples a 7x7 ground grid and takes a
 * free slot or the oldest one. Rebuild writes one grid per mark plus a 12-petal rim for craters.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    /// <summary>
    /// Static blast damage left on mapped ground, drawn as one pooled batch; fixed 7x7 ground samples
    /// keep each scorch field on the terrain surface.
    /// </summary>
    public sealed class ArtilleryGroundScars
    {
        public const int MaxMarks = 48;
        public const int MaxCraters = 8;
        public const int MaxNewMarksPerFrame = 4;
        public const float Lifetime = 42f;

        private const int Side = 7;
        /// <summary>
        /// Seen ids are capped at this count and evicted oldest-first, so an id older than that
        /// could be treated as new again.
        /// </summary>
        private const int History = 1024;
        /// <summary>
        /// 48 marks of 49 grid vertices, plus 8 craters of 12 petals, 2 triangles and 3 vertices
        /// each (72); the 2928 total fits 16-bit indices. The index buffer needs 216 per mark (6x6
        /// quads, 6 indices each).
        /// </summary>
        private const int VertexCapacity = MaxMarks * Side * Side + MaxCraters * 72;
        private readonly Mark[] marks = new Mark[MaxMarks];
        private readonly HashSet<int> seen = new HashSet<int>();
        private readonly Queue<int> history = new Queue<int>(History);
        private readonly List<Vector3> vertices = new List<Vector3>(VertexCapacity);
        private readonly List<Vector2> uv = new List<Vector2>(VertexCapacity);
        private readonly List<Vector4> details = new List<Vector4>(VertexCapacity);
        private readonly List<Color> colors = new List<Color>(VertexCapacity);
        private readonly List<int> indices = new List<int>(MaxMarks * 216 + MaxCraters * 72);
        private readonly Vector3[] sample = new Vector3[Side * Side];
        private CanyonTerrain terrain;
        private int wave = -1;
        private int frame = -1;
        private int newThisFrame;
        private float elapsed;
        private bool dirty;
        private Mesh mesh;
        private Material material;
        public int Count { get; private set; }
        public int CraterCount { get; private set; }
        public int TriangleCount => mesh != null && mesh.subMeshCount > 0 ? (int)mesh.GetIndexCount(0) / 3 : 0;

        public void Update(CanyonTerrain map, int currentWave, float time, IReadOnlyList<BattleEffect> effects, bool acceptImpacts)
        {
            // A time more than 0.01 below the last one means the clock went backward, which is
            // treated like a new map or wave.
            if (map != terrain || currentWave != wave || time < elapsed - 0.01f)
            {
                Reset();
                terrain = map;
                wave = currentWave;
            }
            elapsed = time;
            // The per-frame limit on new marks is shared by all Update calls made in the same
            // frame.
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                newThisFrame = 0;
            }
            for (int i = 0; i < MaxMarks; i++)
            {
                Mark mark = marks[i];
                // A mark expires once its age reaches 42 s, for example born at 10, gone from
                // elapsed 52.
                if (mark == null || !mark.Active || elapsed - mark.Born < Lifetime) continue;
                mark.Active = false;
                Count--;
                if (mark.Crater) CraterCount--;
                dirty = true;
            }
            if (acceptImpacts && map != null && effects != null)
                foreach (BattleEffect effect in effects)
                    Observe(effect);
            if (dirty) Rebuild();
            // The shader compares this clock with each vertex's birth time to fade the marks.
            if (material != null) material.SetFloat("_ScarClock", elapsed);
        }

        private void Observe(BattleEffect effect)
        {
            // Only live explosion effects of type 1 from the listed source kinds pass, and
            // seen.Add rejects ids already handled.
            if (effect.Type != 1 || !effect.Explosion || effect.Life <= 0f
                || (effect.SourceKind != 8
                    && effect.SourceKind != 2
                    && (effect.SourceKind != CouncilModel.Definitions.Length + 24 || effect.SequenceIndex == 9))
                || !seen.Add(effect.Id)) return;
            // The id is recorded before the per-frame cap is checked, so an impact dropped by the
            // cap is never reconsidered on a later frame.
            history.Enqueue(effect.Id);
            if (history.Count > History) seen.Remove(history.Dequeue());
            // Because noise comes only from the id, the same effect always gets the same yaw, seed
            // and crater choice.
            uint noise = Mix((uint)effect.Id);
            if (newThisFrame >= MaxNewMarksPerFrame) return;
            // Size 2 gives 1.3, size 1 is raised to 1.1, and size 5 is capped at 2.35.
            float radius = Mathf.Clamp(effect.Size * 0.65f, 1.1f, 2.35f);
            Vector3 center = effect.To;
            if (float.IsNaN(center.x + center.y + center.z) || float.IsInfinity(center.x + center.y + center.z)) return;
            foreach (Mark existing in marks)
                if (existing != null && existing.Active && FlatSquared(existing.Center, center) < Mathf.Pow((existing.Radius + radius) * 0.58f, 2f))
                {
                    existing.Born = elapsed - 0.18f;
                    if (!existing.Crater && noise % 7u == 0u && CraterCount < MaxCraters)
                    {
                        existing.Crater = true;
                        CraterCount++;
                    }
                    dirty = true;
                    return;
                }

            // Yaw of 0 to 359 degrees taken from the noise.
            float turn = (noise % 360u) * Mathf.Deg2Rad;
            Quaternion rotation = Quaternion.Euler(0f, turn * Mathf.Rad2Deg, 0f);
            // If any sample fails, the impact is dropped without using a slot.
            if (!SampleGround(center, radius, rotation)) return;
            int slot = -1;
            float oldest = float.MaxValue;
            // The first null or inactive slot wins. If every slot is active, the mark with the
            // earliest Born is evicted.
            for (int i = 0; i < MaxMarks; i++)
            {
                if (marks[i] == null || !marks[i].Active)
                {
                    slot = i;
                    break;
                }
                if (marks[i].Born < oldest)
                {
                    oldest = marks[i].Born;
                    slot = i;
                }
            }
            Mark mark = marks[slot] ?? (marks[slot] = new Mark());
            // Evicting an active mark must take it out of the counts before it is reused.
            if (mark.Active)
            {
                Count--;
                if (mark.Crater) CraterCount--;
            }
            mark.Active = true;
            mark.Center = center;
            mark.Radius = radius;
            mark.Seed = noise % 997u;
            // Born is set back by the effect's age, capped at 1 s, so fading starts from the
            // moment of the blast.
            mark.Born = elapsed - Mathf.Clamp(effect.MaxLife - effect.Life, 0f, 1f);
            // Roughly one impact in seven becomes a crater, while fewer than 8 craters exist.
            mark.Crater = noise % 7u == 0u && CraterCount < MaxCraters;
            // The shared sample buffer is reused on every call, so the points are copied into the
            // mark's own array.
            for (int i = 0; i < sample.Length; i++) mark.Ground[i] = sample[i];
            Count++;
            if (mark.Crater) CraterCount++;
            newThisFrame++;
            dirty = true;
        }

        private bool SampleGround(Vector3 center, float radius, Quaternion turn)
        {
            for (int z = 0; z < Side; z++)
                for (int x = 0; x < Side; x++)
                {
                    // The grid spans -radius to +radius on local x and z, turned by the yaw. With
                    // Side 7 the step is radius/3.
                    Vector3 point = center + turn * new Vector3((x / (float)(Side - 1) * 2f - 1f) * radius, 0f, (z / (float)(Side - 1) * 2f - 1f) * radius);
                    // Any point near a river crossing or on ground that is not combat-clear
                    // rejects the whole mark.
                    if (CanyonTerrain.RiverCrossingIndex(point, 4.6f, 13f) >= 0 || !terrain.CombatGroundClear(point, 0.12f)) return false;
                    float visual = terrain.GroundHeight(point), surface = Mathf.Max(visual, 0.15f);
                    if (terrain.TryPickGround(new Ray(new Vector3(point.x, visual + 1f, point.z), Vector3.down), out Vector3 hit))
                    {
                        // The ray starts 1 above the visual height. A hit more than 0.65 above it
                        // rejects the mark; a lower hit can still raise the surface.
                        if (hit.y > visual + 0.65f) return false;
                        surface = Mathf.Max(surface, hit.y);
                    }
                    // The point is placed slightly above the chosen surface.
                    point.y = surface + 0.025f;
                    int i = z * Side + x;
                    // Neighbour steps are limited to 0.62 of a grid step plus 0.02, for example
                    // radius 1.5 gives step 0.5 and limit 0.33. The left and lower neighbours are
                    // already filled because the loop runs row by row.
                    if (x > 0 && Mathf.Abs(point.y - sample[i - 1].y) > radius * 2f / (Side - 1) * 0.62f + 0.02f) return false;
                    if (z > 0 && Mathf.Abs(point.y - sample[i - Side].y) > radius * 2f / (Side - 1) * 0.62f + 0.02f) return false;
                    sample[i] = point;
                }
            return true;
        }

        private void Rebuild()
        {
            dirty = false;
            Ensure();
            vertices.Clear();
            uv.Clear();
            details.Clear();
            colors.Clear();
            indices.Clear();
            foreach (Mark mark in marks)
            {
                if (mark == null || !mark.Active) continue;
                int start = vertices.Count;
                for (int z = 0; z < Side; z++)
                    for (int x = 0; x < Side; x++) Vertex(mark.Ground[z * Side + x], new Vector2(x / (float)(Side - 1), z / (float)(Side - 1)), mark, 0f, Color.white);
                for (int z = 0; z < Side - 1; z++)
                    for (int x = 0; x < Side - 1; x++)
                    {
                        // Each quad splits into triangles a-c-b and b-c-d over the row-major grid.
                        int a = start + z * Side + x, b = a + 1, c = a + Side, d = c + 1;
                        indices.Add(a); indices.Add(c); indices.Add(b);
                        indices.Add(b); indices.Add(c); indices.Add(d);
                    }
                if (!mark.Crater) continue;
                // The rim ring runs from 0.4 to about 0.65 of the normalized radius. Its outer
                // edge is wobbled by the seed and raised by 0.07 to 0.14 in a three-petal cycle.
                for (int petal = 0; petal < 12; petal++)
                {
                    float a0 = petal / 12f * Mathf.PI * 2f, a1 = (petal + 1) / 12f * Mathf.PI * 2f;
                    float wave0 = 0.035f * Mathf.Sin(petal * 2.8f + mark.Seed), wave1 = 0.035f * Mathf.Sin((petal + 1) * 2.8f + mark.Seed);
                    Vector2 i0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 0.4f, o0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * (0.65f + wave0);
                    Vector2 i1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 0.4f, o1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * (0.65f + wave1);
                    Vector3 inner0 = Ground(mark, i0), inner1 = Ground(mark, i1), outer0 = Ground(mark, o0), outer1 = Ground(mark, o1);
                    outer0.y += 0.07f + petal % 3 * 0.035f;
                    outer1.y += 0.07f + (petal + 1) % 3 * 0.035f;
                    // The rim shade steps through four tones by petal.
                    Color rim = Color.Lerp(new Color(.11f, .09f, .065f), new Color(.2f, .16f, .1f), (petal % 4) / 3f);
                    Triangle(inner0, outer0, outer1, mark, rim);
                    Triangle(inner0, outer1, inner1, mark, rim);
                }
            }
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetUVs(1, details);
            mesh.SetColors(colors);
            mesh.SetTriangles(indices, 0);
            // Rim triangles have their own unshared vertices, so each one gets flat normals.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        private void Vertex(Vector3 point, Vector2 coord, Mark mark, float kind, Color color)
        {
            vertices.Add(point);
            uv.Add(coord);
            // UV1 carries birth time, lifetime, seed and kind (0 for grid, 1 for rim) for the
            // shader.
            details.Add(new Vector4(mark.Born, Lifetime, mark.Seed, kind));
            colors.Add(color);
        }

        private void Triangle(Vector3 a, Vector3 b, Vector3 c, Mark mark, Color color)
        {
            int start = vertices.Count;
            Vertex(a, Vector2.zero, mark, 1f, color); Vertex(b, Vector2.zero, mark, 1f, color); Vertex(c, Vector2.zero, mark, 1f, color);
            indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
        }

        private static Vector3 Ground(Mark mark, Vector2 point)
        {
            // Maps -1..1 onto grid positions 0..6 and blends bilinearly, for example 0.4 gives
            // 4.2, cell 4, t 0.2. The clamp to Side-2 keeps x+1 in range, so 1.0 becomes cell 5
            // with t 1.
            float gridX = (point.x + 1f) * .5f * (Side - 1), gridZ = (point.y + 1f) * .5f * (Side - 1);
            int x = Mathf.Clamp((int)gridX, 0, Side - 2), z = Mathf.Clamp((int)gridZ, 0, Side - 2);
            return Vector3.Lerp(Vector3.Lerp(mark.Ground[z * Side + x], mark.Ground[z * Side + x + 1], gridX - x),
                Vector3.Lerp(mark.Ground[(z + 1) * Side + x], mark.Ground[(z + 1) * Side + x + 1], gridX - x), gridZ - z);
        }

        private void Ensure()
        {
            if (mesh != null) return;
            mesh = new Mesh { name = "Pooled artillery ground scars" };
            mesh.MarkDynamic();
            // The shader is loaded from a Resources path when the mesh is first needed.
            material = new Material(Resources.Load<Shader>("Art/ArtilleryGroundScar")) { name = "Fading soot and crater rims" };
        }

        public int Draw()
        {
            // Returns how many draw calls were issued, either 0 or 1.
            if (Count == 0 || mesh == null) return 0;
            var renderParams = new RenderParams(material) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false };
            // Vertices are already in world space, so the identity matrix is used.
            Graphics.RenderMesh(ref renderParams, mesh, 0, Matrix4x4.identity);
            return 1;
        }

        public void Reset()
        {
            foreach (Mark mark in marks)
                if (mark != null) mark.Active = false;
            // Mark objects and the cleared mesh stay allocated so they can be reused.
            Count = CraterCount = 0;
            seen.Clear();
            history.Clear();
            wave = -1;
            elapsed = 0f;
            frame = -1;
            newThisFrame = 0;
            dirty = false;
            if (mesh != null) mesh.Clear();
        }

        public void Dispose()
        {
            Reset();
            // Uses Destroy in play mode and DestroyImmediate outside it.
            if (mesh != null) { if (Application.isPlaying) Object.Destroy(mesh); else Object.DestroyImmediate(mesh); }
            if (material != null) { if (Application.isPlaying) Object.Destroy(material); else Object.DestroyImmediate(material); }
            mesh = null;
            material = null;
            terrain = null;
        }

        /// <summary>
        /// Squared distance on the x-z plane only, ignoring height.
        /// </summary>
        private static float FlatSquared(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }
        /// <summary>
        /// Integer bit mixing that spreads an effect id into noise bits.
        /// </summary>
        private static uint Mix(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }
        /// <summary>
        /// Ground holds the 49 sampled world points the mark's mesh is built from.
        /// </summary>
        private sealed class Mark { public bool Active, Crater; public float Born, Radius, Seed; public Vector3 Center; public readonly Vector3[] Ground = new Vector3[Side * Side]; }
    }
}
