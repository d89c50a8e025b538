/*
 * Draws short-lived celebration bursts at ground points for star 2 (silver) and star 3 (gold),
 * batching them all into one mesh that is rebuilt under a hidden child object. Play checks its
 * input, then finds, reuses or evicts a slot in a fixed array of eight bursts, and rebuilds the
 * mesh at once. Update keeps rebuilding every frame while any burst is alive. RenderAt drops
 * expired bursts, and Draw turns each remaining burst into quads through Line, Ring and Star,
 * which all feed Quad and its shared vertex lists. Timing uses unscaled time, so the effects keep
 * animating while game time is paused or scaled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    [DisallowMultipleComponent]
    public sealed class FusionEmpowerment : MonoBehaviour
    {
        /// <summary>
        /// MaxQuads caps the quads in one rebuild across all bursts: 4096 quads is 16384 vertices,
        /// which stays within 16-bit index range.
        /// </summary>
        public const int Capacity = 8, MaxQuads = 4096;
        /// <summary>
        /// Lifetimes are seconds of unscaled time; a burst is removed once its age reaches the
        /// value for its star.
        /// </summary>
        public const float SilverLifetime = 2.4f, GoldLifetime = 3.1f;
        public const float SilverRadius = 6.5f, GoldRadius = 10.5f;
        public const float SilverHeight = 14, GoldHeight = 22;

        /// <summary>
        /// serial is the accepted-play number at creation and picks the oldest slot to evict; seed
        /// feeds Hash, so a burst's jitter is identical on every rebuild.
        /// </summary>
        private struct Burst
        {
            public Vector3 ground; public int star, owner, id, seed, serial; public double born;
        }

        /// <summary>
        /// Slots 0 to count-1 are live; removal swaps the last live entry into the gap, so slot
        /// order is not creation order.
        /// </summary>
        private readonly Burst[] bursts = new Burst[Capacity];
        /// <summary>
        /// Sized for MaxQuads at four vertices, colors and uvs and six indices per quad; the lists
        /// are cleared and refilled on each rebuild.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>(4096 * 4);
        private readonly List<Color32> colors = new List<Color32>(4096 * 4);
        private readonly List<Vector2> uvs = new List<Vector2>(4096 * 4);
        private readonly List<int> indices = new List<int>(4096 * 6);
        private GameObject visuals; private Mesh mesh; private Material material; private MeshRenderer rendererObject;
        private int count, quads; private double lastPlay;
        public int ActiveCount { get { return count; } }
        public int PieceCount { get { return quads; } }
        public int VertexCount { get { return vertices.Count; } }
        /// <summary>
        /// Reports 1 only while the renderer is enabled, which RenderAt allows only when its last
        /// rebuild produced quads.
        /// </summary>
        public int DrawCount { get { return rendererObject && rendererObject.enabled ? 1 : 0; } }
        public int AcceptedCount { get; private set; }
        public int PlayCount { get { return AcceptedCount; } }
        public Vector3 LastGround { get; private set; }
        public int LastStar { get; private set; }
        public int LastOwner { get; private set; }
        /// <summary>
        /// Stays -1 until the first accepted Play.
        /// </summary>
        public int LastSquadId { get; private set; } = -1;
        /// <summary>
        /// Counts plays that overwrote a live burst because all eight slots were full.
        /// </summary>
        public int ReplacedCount { get; private set; }
        public Mesh EffectMesh { get { return mesh; } }
        public MeshRenderer EffectRenderer { get { return rendererObject; } }
        public Material EffectMaterial { get { return material; } }

        private void Awake() { EnsureVisuals(); }
        /// <summary>
        /// Returns false without creating anything if the shader resource fails to load, which
        /// turns Play into a no-op; once mesh, material and renderer all exist, later calls return
        /// straight away.
        /// </summary>
        private bool EnsureVisuals()
        {
            if (mesh && material && rendererObject) return true;
            var shader = Resources.Load<Shader>("Art/FusionEmpowerment"); if (!shader) return false;
            material = new Material(shader) { name = "Fusion empowerment shared material", hideFlags = HideFlags.HideAndDontSave };
            mesh = new Mesh { name = "Bounded fusion empowerment mesh", hideFlags = HideFlags.HideAndDontSave }; mesh.MarkDynamic();
            // The child takes this object's layer so layer-based camera culling treats it the
            // same; it is parented with an identity local transform.
            visuals = new GameObject("Batched field fusion celebration") { hideFlags = HideFlags.HideAndDontSave, layer = gameObject.layer };
            visuals.transform.SetParent(transform, false);
            visuals.AddComponent<MeshFilter>().sharedMesh = mesh;
            rendererObject = visuals.AddComponent<MeshRenderer>(); rendererObject.sharedMaterial = material;
            rendererObject.shadowCastingMode = ShadowCastingMode.Off; rendererObject.receiveShadows = false;
            rendererObject.lightProbeUsage = LightProbeUsage.Off; rendererObject.reflectionProbeUsage = ReflectionProbeUsage.Off;
            rendererObject.enabled = false; return true;
        }
        public void Play(Vector3 ground, int star, int owner, int squadId)
        {
            // Rejects a star other than 2 or 3, an owner outside 0 to 3 (it indexes OwnerColors in
            // Draw), a negative squad id, a non-finite or very distant point, or a missing shader.
            if (!isActiveAndEnabled || star < 2 || star > 3 || owner < 0 || owner > 3 || squadId < 0 || !Finite(ground) || !EnsureVisuals()) return;
            var now = Time.unscaledTimeAsDouble; RemoveExpired(now);
            // If the same owner and squad already have a live burst, an equal or lower star is
            // ignored, and a higher star reuses that slot and restarts the effect, so silver
            // upgrading to gold never shows two bursts.
            int index = -1; for (int i = 0; i < count; i++) if (bursts[i].owner == owner && bursts[i].id == squadId) { if (star <= bursts[i].star) return; index = i; break; }
            // A new burst is appended; when all slots are full it overwrites the slot with the
            // smallest serial, the earliest accepted burst still alive.
            if (index < 0) { index = count; if (count == Capacity) { index = 0; for (int i = 1; i < count; i++) if (bursts[i].serial < bursts[index].serial) index = i; ReplacedCount++; } else count++; }
            // For example, squad 5, owner 1 and star 3 give seed 215 + 997 + 33 = 1245.
            bursts[index] = new Burst { ground = ground, star = star, owner = owner, id = squadId, seed = squadId * 43 + owner * 997 + star * 11, serial = AcceptedCount + 1, born = now };
            AcceptedCount++;
            LastGround = ground; LastStar = star; LastOwner = owner; LastSquadId = squadId;
            // The rebuild happens here so the burst shows in this frame instead of waiting for
            // Update.
            lastPlay = now; RenderAt(now);
        }
        public void Clear()
        {
            // AcceptedCount, ReplacedCount and the Last values survive Clear.
            count = quads = 0; Array.Clear(bursts, 0, bursts.Length);
            vertices.Clear(); colors.Clear(); uvs.Clear(); indices.Clear();
            if (mesh) mesh.Clear();
            if (rendererObject) rendererObject.enabled = false;
        }
        /// <summary>
        /// Once the last burst expires, that RenderAt has already emptied the mesh and disabled the
        /// renderer, so idle frames skip the rebuild.
        /// </summary>
        private void Update() { if (count > 0) RenderAt(Time.unscaledTimeAsDouble); }
        /// <summary>
        /// Disabling drops every burst, so re-enabling does not resume old effects.
        /// </summary>
        private void OnDisable() { Clear(); }
        /// <summary>
        /// Nulling the references lets EnsureVisuals build fresh objects if this component is used
        /// again.
        /// </summary>
        private void OnDestroy() { Clear(); DestroyOwned(mesh); DestroyOwned(material); DestroyOwned(visuals); mesh = null; material = null; visuals = null; rendererObject = null; }
        /// <summary>
        /// Destroy cannot be used outside play mode, so edit-mode teardown uses DestroyImmediate.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value) { if (!value) return; if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }

        /// <summary>
        /// Rejects NaN or infinity, and any axis at or beyond 100000 in magnitude.
        /// </summary>
        private static bool Finite(Vector3 p) { return float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z) && Mathf.Abs(p.x) < 100000 && Mathf.Abs(p.y) < 100000 && Mathf.Abs(p.z) < 100000; }
        private static float Lifetime(int star) { return star == 3 ? GoldLifetime : SilverLifetime; }
        private void RemoveExpired(double now)
        {
            // Walking backwards means the entry swapped in from the end was already checked.
            for (int i = count - 1; i >= 0; i--) if (now - bursts[i].born >= Lifetime(bursts[i].star))
                { bursts[i] = bursts[--count]; bursts[count] = default(Burst); }
        }
        private void RenderAt(double now)
        {
            RemoveExpired(now); vertices.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); quads = 0;
            if (!mesh || !rendererObject) return;
            // Geometry is built in world space, then converted into the child's local space, so
            // the mesh lines up wherever this object sits.
            var toLocal = visuals.transform.worldToLocalMatrix;
            for (int i = 0; i < count; i++) Draw(bursts[i], Mathf.Max(0, (float)(now - bursts[i].born)), toLocal);
            mesh.Clear();
            if (quads > 0) { mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetUVs(0, uvs); mesh.SetTriangles(indices, 0); mesh.RecalculateBounds(); }
            rendererObject.enabled = quads > 0;
        }
        private void Draw(Burst burst, float age, Matrix4x4 toLocal)
        {
            bool gold = burst.star == 3; float life = Lifetime(burst.star), height = gold ? GoldHeight : SilverHeight, radius = gold ? GoldRadius : SilverRadius;
            // health stays 1 for the first 48% of life and then eases to 0; for gold (3.1s) the
            // fade starts at 1.488s and reaches 0.5 at 2.294s.
            float health = 1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((age - life * .48f) / (life * .52f)));
            Color stone = gold ? new Color(1, .69f, .18f) : new Color(.49f, .79f, 1); Vector3 ground = burst.ground + Vector3.up * .24f;
            // flare rises from 0 to 1 over the first 0.08s, holds until 0.28s, then falls to 0 by
            // 0.56s.
            float flare = age < .08f ? age / .08f : 1 - Mathf.Clamp01((age - .28f) / .28f);
            if (flare > .01f) {
                // The bolt is revealed top-down over 0.12s; at 0.06s only segments with u up to
                // 0.5 are drawn. The sine wander is zero at both ends, so the bolt lands on the
                // ground point.
                int segments = gold ? 16 : 12; float reveal = Mathf.Clamp01(age / .12f);
                float width = gold ? .24f : .17f; Vector3 start = ground + Vector3.up * height;
                for (int segment = 1; segment <= segments; segment++) {
                    float u = segment / (float)segments; if (u > reveal) break;
                    float wander = Mathf.Sin(u * Mathf.PI) * (gold ? .85f : .55f);
                    var p = ground + new Vector3((Hash(burst.seed + segment * 7) - .5f) * wander, height * (1 - u), (Hash(burst.seed + segment * 19) - .5f) * wander);
                    Line(start, p, width, WithAlpha(stone, flare * .85f), toLocal);
                    // A thinner near-white core is laid over the coloured stroke.
                    Line(start, p, width * .34f, new Color(.94f, .98f, 1, flare), toLocal);
                    // Gold only: branches at segments 4, 8 and 12; segment 8 turns toward +x,
                    // while 4 and 12 turn toward -x.
                    if (gold && segment % 4 == 0 && segment < segments) {
                        var branch = p + new Vector3((segment % 8 == 0 ? 1 : -1) * 2.4f, -height * .18f, .5f);
                        Line(p, branch, .09f, WithAlpha(stone, flare * .65f), toLocal);
                    }
                    start = p;
                }
            }
            // Rings start 0.08s in and 0.17s apart, and ease outward from radius 1.05 to a target
            // that shrinks 19% per ring, so gold ring 1 ends at 10.5 × 0.81 = 8.505.
            int ringCount = gold ? 3 : 2, ringSegments = gold ? 64 : 44;
            for (int r = 0; r < ringCount; r++) {
                float local = age - .08f - r * .17f; if (local < 0) continue;
                float expansion = Mathf.SmoothStep(0, 1, Mathf.Clamp01(local / (gold ? 1.7f : 1.3f)));
                float inner = Mathf.Lerp(1.05f, radius * (1 - r * .19f), expansion);
                float alpha = health * (.72f - r * .12f) * (1 - Mathf.Clamp01(local / life) * .35f);
                Ring(ground + Vector3.up * (r * .15f + Mathf.Min(local, .8f) * .48f), inner, gold ? .17f : .12f, ringSegments, WithAlpha(stone, alpha), toLocal);
            }
            // An owner-coloured ground ring sits under the burst and fades with health.
            Color rune = ValeguardGame.OwnerColors[burst.owner]; rune.a = health * .78f;
            Ring(ground + Vector3.up * .06f, 1.3f + Mathf.Min(age, 1) * .15f, .08f, 24, rune, toLocal);
            int trickleCount = gold ? 32 : 18;
            for (int t = 0; t < trickleCount; t++) {
                // Each spark waits 0.12s plus a hashed delay of up to 0.23s, then arcs out and up
                // over its own lifetime.
                float spawn = Hash(burst.seed + t * 13) * .23f, local = age - .12f - spawn; if (local < 0) continue;
                float life2 = gold ? 1.9f : 1.45f, progress = local / life2; if (progress > 1) continue;
                // Stepping by the golden angle spreads the sparks evenly around the circle, and a
                // per-burst hash rotates the whole pattern.
                float angle = t * 2.399963f + Hash(burst.seed) * Mathf.PI * 2, spread = (.45f + Hash(burst.seed + t * 5) * .45f) * radius * progress;
                var p = ground + new Vector3(Mathf.Cos(angle) * spread, .55f + Mathf.Sin(progress * Mathf.PI) * (gold ? 5.4f : 3.5f), Mathf.Sin(angle) * spread);
                Vector3 tail = new Vector3(Mathf.Cos(angle) * .11f, .24f + progress * .4f, Mathf.Sin(angle) * .11f);
                Line(p - tail, p, gold ? .095f : .07f, WithAlpha(stone, health * (1 - progress) * .88f), toLocal);
            }
            if (age > .2f) {
                float appear = Mathf.SmoothStep(0, 1, Mathf.Clamp01((age - .2f) / .65f));
                // One star is drawn per star level, centred on the ground point; gold spacing is
                // 0.78 × 2.4 = 1.872, giving x of -1.872, 0 and 1.872, rising from 2.9 to 5.1.
                float starRadius = gold ? .78f : .58f, spacing = starRadius * 2.4f, rise = 2.9f + appear * (gold ? 2.2f : 1.5f);
                for (int s = 0; s < burst.star; s++) Star(ground + new Vector3((s - (burst.star - 1) * .5f) * spacing, rise, 0), starRadius, WithAlpha(stone, health * .88f), toLocal);
            }
        }
        private static Color WithAlpha(Color color, float alpha) { color.a = Mathf.Clamp01(alpha); return color; }
        /// <summary>
        /// The seed is mixed and its low 16 bits scaled into 0 to 1 inclusive, so the same seed
        /// always gives the same value.
        /// </summary>
        private static float Hash(int seed) { unchecked { int x = (seed ^ (int)((uint)seed >> 16)) * 0x7feb352d; x = (x ^ (int)((uint)x >> 15)) * unchecked((int)0x846ca68b); return (float)((uint)(x ^ (int)((uint)x >> 16)) & 0xffff) / 65535f; } }
        private void Line(Vector3 from, Vector3 to, float width, Color color, Matrix4x4 transform)
        {
            // Each line is two crossed quads so it stays visible from any side; a near-vertical
            // direction switches the reference axis so the cross product does not collapse.
            var direction = to - from; if (direction.sqrMagnitude < .00001f) return;
            var axis = Vector3.Cross(direction.normalized, Mathf.Abs(direction.normalized.y) > .9f ? Vector3.forward : Vector3.up).normalized * width * .5f;
            var depth = Vector3.Cross(direction.normalized, axis.normalized) * width * .5f;
            Quad(from - axis, from + axis, to + axis, to - axis, color, transform);
            Quad(from - depth, from + depth, to + depth, to - depth, color, transform);
        }
        /// <summary>
        /// width is a half-thickness, so the flat XZ band covers radius-width to radius+width.
        /// </summary>
        private void Ring(Vector3 center, float radius, float width, int segments, Color color, Matrix4x4 transform)
        {
            for (int i = 0; i < segments; i++) { float a = i * Mathf.PI * 2 / segments, b = (i + 1) * Mathf.PI * 2 / segments;
                var pa = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); var pb = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b));
                Quad(center + pa * (radius - width), center + pa * (radius + width), center + pb * (radius + width), center + pb * (radius - width), color, transform);
            }
        }
        /// <summary>
        /// A five-point star is drawn in two perpendicular vertical planes, with points alternating
        /// between the full radius and 0.42 of it; each triangle is a quad that repeats the centre
        /// vertex.
        /// </summary>
        private void Star(Vector3 center, float radius, Color color, Matrix4x4 transform)
        {
            for (int plane = 0; plane < 2; plane++) for (int p = 0; p < 10; p++) {
                float a = p * Mathf.PI / 5, b = (p + 1) * Mathf.PI / 5, ra = p % 2 == 0 ? radius : radius * .42f, rb = p % 2 == 0 ? radius * .42f : radius;
                var axis = plane == 0 ? Vector3.right : Vector3.forward;
                var pa = center + axis * Mathf.Sin(a) * ra + Vector3.up * Mathf.Cos(a) * ra;
                var pb = center + axis * Mathf.Sin(b) * rb + Vector3.up * Mathf.Cos(b) * rb;
                Quad(center, pa, pb, center, color, transform);
            }
        }
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, Matrix4x4 transform)
        {
            // Beyond MaxQuads, later quads in draw order are dropped, so stars and bursts drawn
            // last are the first to go missing.
            if (quads >= MaxQuads) return; int offset = vertices.Count; quads++;
            vertices.Add(transform.MultiplyPoint3x4(a)); vertices.Add(transform.MultiplyPoint3x4(b)); vertices.Add(transform.MultiplyPoint3x4(c)); vertices.Add(transform.MultiplyPoint3x4(d));
            for (int i = 0; i < 4; i++) colors.Add(color); uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
            indices.Add(offset); indices.Add(offset + 1); indices.Add(offset + 2); indices.Add(offset); indices.Add(offset + 2); indices.Add(offset + 3);
        }
    }
}
