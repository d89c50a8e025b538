/*
 * Builds procedural particle effects for sapper impacts and burning enemies by adding transform
 * matrices to the class's per-group particle lists through Particle, which drops degenerate or
 * off-screen instances. Draw later sends such a list to the GPU in batches the size of the shared
 * buffer, and adds to the instance, draw-call and triangle counters for each batch. The rest holds
 * the enemy name table and small data holders for airship crashes, arrows attached to bodies,
 * runtime-built grave meshes and per-unit motion.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using EnemySnapshot = Pritanor.EnemyState;

namespace Pritanor
{
    // Lightweight deterministic motion and a pooled GPU renderer for effect-heavy waves.
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Caching the property IDs once avoids hashing these strings every time a material
        /// property is set.
        /// </summary>
        static readonly int MotionId = Shader.PropertyToID("_Motion"), OwnerId = Shader.PropertyToID("_OwnerAppearance"), RigId = Shader.PropertyToID("_RigInfo"), TorchId = Shader.PropertyToID("_FriendlyTorchStrength");

        /// <summary>
        /// With fade = 1 - t, every part of the burst shrinks as t grows, and size is clamped to
        /// 0.6–7. The flash lasts only while t &lt; 0.28, so at t = 0.14 it is half size.
        /// </summary>
        void DrawSapperImpact(BattleEffect effect, float t)
        {
            Vector3 center = effect.To; float size = Mathf.Clamp(effect.Size, .6f, 7f); float fade = 1f - t;
            float flash = 1f - Mathf.Clamp01(t / .28f); if (flash > 0f) { Particle(10, center + Vector3.up * .28f, Vector3.one * (.2f + size * .24f) * flash, Quaternion.Euler(25f, 45f, 15f)); Particle(5, center + Vector3.up * .3f, new Vector3(1f, .6f, 1f) * (.4f + size * .35f) * flash, Quaternion.Euler(15f, t * 120f, 35f)); }
            // The 14 debris pieces are spaced by the golden angle (about 137.5°) so none line up.
            // Radius grows linearly with t, and height follows sin(t·π), peaking at t = 0.5 with a
            // floor of 0.07. Example: i = 4 gives radius factor 0.55 + 1·0.13 = 0.68 and mesh
            // group 5.
            for (int i = 0; i < 14; i++) { float angle = i * 2.39996f; Vector3 ray = new(Mathf.Cos(angle), 0, Mathf.Sin(angle)); float radius = t * size * (.55f + i % 3 * .13f); float arc = Mathf.Max(.07f, Mathf.Sin(t * Mathf.PI) * (i % 2 == 0 ? 1.15f : 0.7f)); Vector3 p = center + ray * radius + Vector3.up * arc; float width = (i % 3 == 0 ? .18f : .105f) * fade; Particle(i % 4 == 0 ? 5 : i % 3 == 0 ? 8 : 6, p, new Vector3(width, width * 0.7f, width * 1.8f), Quaternion.Euler(i * 37 + t * 500f, i * 19, t * 330f)); }
            // Eighteen flat shards, 20° apart, sweep out to radius size·t and shrink to zero
            // exactly at t = 0.72, when the ring stops.
            if (t < .72f) for (int k = 0; k < 18; k++) { float angle = k * Mathf.PI / 9f; Particle(6, center + new Vector3(Mathf.Cos(angle) * size * t, .055f, Mathf.Sin(angle) * size * t), new Vector3(.16f, .025f, .34f) * (1f - t / .72f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f)); }
            // Four puffs drift outward and upward at 90° steps, and sin(t·π) makes them swell
            // mid-effect.
            for (int i = 0; i < 4; i++) { float angle = i * Mathf.PI * .5f; Particle(11, center + new Vector3(Mathf.Cos(angle) * t * 0.7f, .3f + t * .9f, Mathf.Sin(angle) * t * 0.7f), Vector3.one * (.12f + Mathf.Sin(t * Mathf.PI) * .2f) * fade, Quaternion.Euler(15f, angle * Mathf.Rad2Deg, 30f)); }
        }

        /// <summary>
        /// Skips enemies that are dead, burrowed, no longer burning or hidden by fog, and with a
        /// camera also those behind it or more than 10% outside the viewport. Because the
        /// post-increment is tested against 192, at most 192 enemies get plumes per call.
        /// </summary>
        void DrawBurns(BattleSimulation battle, Camera camera)
        {
            int drawn = 0;
            foreach (EnemySnapshot sourceEnemy in battle.Enemies) { EnemyState enemy = (EnemyState)sourceEnemy; if (!enemy.Alive || enemy.Burrowed || enemy.BurnUntil <= battle.Elapsed || !FogOfWarPresentation.IsVisible(enemy.Position)) continue; if (camera != null) { Vector3 point = camera.WorldToViewportPoint(enemy.Position); if (point.z < 0f || point.x < -.1f || point.x > 1.1f || point.y < -.1f || point.y > 1.1f) continue; } if (drawn++ >= 192) return;
                // Plume size comes from the enemy mesh's bounds height times its visual scale.
                // Example: height 2 gives puff = clamp(0.22, 0.1, 0.25) = 0.22 and ring radius
                // 0.5.
                float scale = EnemyBodyScale(enemy.Kind) * BattleSimulation.EnemyVisualScale(enemy.Star) * Mathf.Max(1f, enemy.ContractScale); float height = meshes[FriendlyCount + (int)enemy.Kind].bounds.size.y * scale; float puff = Mathf.Clamp(height * .11f, .1f, .25f); float ring = height * .25f;
                // One compact, crowd-safe smoke plume follows its owner without per-unit emitter GameObjects. Seeded phases make it deterministic.
                for (int n = 0; n < 3; n++) { float phase = Mathf.Repeat(battle.Elapsed * 2.2f + enemy.Id * .173f + n * .31f, 1f), angle = enemy.Id * .72f + n * Mathf.PI * 2f / 3f; Vector3 ray = new(Mathf.Cos(angle), 0, Mathf.Sin(angle)); Vector3 p = enemy.Position + ray * ring + Vector3.up * (height * (.25f + n * .1f) + phase * .2f); float sz = puff * (1f - phase * .5f); Particle(5, p, new Vector3(sz, sz * (1.6f + phase), sz), Quaternion.Euler(8f, angle * Mathf.Rad2Deg, 22f + Mathf.Sin(phase * Mathf.PI * 2f) * 14f));
                    // A smaller group-10 piece sits outward and above each puff and shares its
                    // wobble rotation.
                    Particle(10, p + ray * sz * .34f + Vector3.up * sz * .53f, new Vector3(sz * .46f, sz * .85f, sz * .46f), Quaternion.Euler(8f, angle * Mathf.Rad2Deg, 22f + Mathf.Sin(phase * Mathf.PI * 2f) * 14f));
                    // Only the middle of the three puffs emits an extra small particle. It rises
                    // with phase and shrinks by up to 40%.
                    if (n == 1) Particle(5, p + Vector3.up * (.16f + phase * .55f), Vector3.one * .055f * (1f - phase * .4f)); } }
        }

        /// <summary>
        /// The NaN test on the sum catches a NaN in any component. The culling radius is half the
        /// scale's length plus one unit. A missing rotation becomes identity.
        /// </summary>
        void Particle(int group, Vector3 p, Vector3 scale, Quaternion? rotation = null)
        {
            // Instances thinner than 0.001 on any axis are dropped before the visibility check.
            if (scale.x < .001f || scale.y < .001f || scale.z < .001f || float.IsNaN(scale.x + scale.y + scale.z)) return;
            if (!Visible(p, scale.magnitude * .5f + 1f)) return; particles[group].Add(Matrix4x4.TRS(p, rotation ?? Quaternion.identity, scale));
        }

        /// <summary>
        /// Splits the list into chunks no larger than buffer. Example: 2500 instances with a
        /// 1023-slot buffer make three calls of 1023, 1023 and 454.
        /// </summary>
        void Draw(Mesh mesh, Material mat, List<Matrix4x4> instances)
        {
            for (int offset = 0; offset < instances.Count; offset += buffer.Length)
            {
                int count = Mathf.Min(buffer.Length, instances.Count - offset);
                instances.CopyTo(offset, buffer, 0, count);
                RenderParams p = new RenderParams(mat)
                {
                    shadowCastingMode = ShadowCastingMode.On,
                    receiveShadows = true
                };
                Graphics.RenderMeshInstanced(in p, mesh, 0, buffer, count, 0);
                LastInstances += count;
                // Casting to long before multiplying keeps large batches from overflowing. Only
                // submesh 0 is counted, which matches the submesh rendered.
                LastDrawCalls++; LastSubmittedTriangles += (long)mesh.GetIndexCount(0) / 3 * count;
            }
        }

        // ------------------------------------------------------------------
        // Polished orc & enemy model scale
        // ------------------------------------------------------------------
        static readonly string[] EnemyNames = { "Orc", "Wolf", "Troll", "Ram", "Skitterer", "Harpy",
            "HuskCarrier", "Parasite", "Phalanx", "Charger", "Wurm", "BlightHurler", "Warboss",
            "FrostDrake", "Skeleton", "OrcBrute", "OrcShaman", "ShadowAssassin", "IronwoodDreadnought",
            "DeathKnight", "SkeletonArcher", "SkeletonGiant", "OrcCatapult",
            // Polished airship silhouettes (NormalEnemy/Airships).
            "OrcAirship", "OrcWarAirship", "OrcAirship", "HuskCarrier",
            // Polished overworld/outpost ground forces (NormalEnemy/OverworldUnits, OutpostCouncil).
            "Vanguard", "Ranger",
            // Polished overworld/outpost rift boss (NormalEnemy/OverworldUnits/Bosses).
            "RiftHorror" };
        /// <summary>
        /// One piece of an airship mesh. Balloon marks pieces of the balloon.
        /// </summary>
        sealed class AirshipSection
        {
            public Mesh Mesh;
            public Vector3 Center;
            public bool Balloon;
        }

        /// <summary>
        /// Bounces counts ground contacts for this piece of falling debris.
        /// </summary>
        sealed class AirshipDebris
        {
            public AirshipSection Section;
            public Vector3 Position, Velocity, Spin;
            public Quaternion Rotation;
            public int Bounces;
        }
        sealed class AirshipCrash
        {
            public int Model, Star, Seed;
            public float Born, Scale, Facing, Fall, RestSupport, LastAge;
            public Vector3 Start, End;
            public Quaternion Rest;
            public List<AirshipDebris> Debris;
        }
        /// <summary>
        /// Contacts and Ready are parallel arrays with 32 fixed slots.
        /// </summary>
        sealed class BodyArrowLayout
        {
            public Vector3[] Vertices;
            public Vector2[] Groups;
            public int[] Triangles;
            public Bounds Torso;
            public bool AuthoredTorso;
            public readonly Vector3[] Contacts = new Vector3[32];
            public readonly bool[] Ready = new bool[32];
        }

        struct GraveVertex
        {
            public Vector3 Position;
            public Vector2 Uv;
            public GraveVertex(Vector3 position, Vector2 uv) { Position = position; Uv = uv; }
        }

        /// <summary>
        /// Every triangle gets its own three vertices, so RecalculateNormals in Create produces
        /// flat faces with hard edges.
        /// </summary>
        sealed class GraveGeometry
        {
            readonly List<Vector3> positions = new();
            readonly List<Vector2> uvs = new();
            readonly List<int> triangles = new();
            public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector2 uvA, Vector2 uvB, Vector2 uvC)
            {
                int i = positions.Count;
                positions.Add(a); positions.Add(b); positions.Add(c); uvs.Add(uvA); uvs.Add(uvB); uvs.Add(uvC);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
            /// <summary>
            /// Each palette index picks the middle of one of 32 texture columns. Palette 3 gives u
            /// = 3.5/32 ≈ 0.109. The quad is split along the a–c diagonal.
            /// </summary>
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int palette)
            {
                Vector2 uv = new((palette + .5f) / 32f, .5f);
                Triangle(a, b, c, uv, uv, uv);
                Triangle(a, c, d, uv, uv, uv);
            }
            /// <summary>
            /// P maps a ±1 corner to the box by scaling with size/2, turning by yaw about Y and
            /// moving to center. The six quads give 12 triangles and 36 vertices.
            /// </summary>
            public void Box(Vector3 center, Vector3 size, int palette, float yaw = 0f)
            {
                Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
                Vector3 P(float x, float y, float z) => center + turn * Vector3.Scale(new(x, y, z), size) * .5f;
                Quad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), palette);
                Quad(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), palette);
                Quad(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), palette);
                Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), palette);
                Quad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), palette);
                Quad(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), palette);
            }
            /// <summary>
            /// The lists are never cleared, so calling Create again returns a new mesh that also
            /// holds all earlier geometry.
            /// </summary>
            public Mesh Create(string label)
            {
                Mesh mesh = new() { name = label }; mesh.SetVertices(positions); mesh.SetTriangles(triangles, 0); mesh.SetUVs(0, uvs); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
            }
        }
        struct DawnAscent
        {
            public float Until, Height, LandingAt, LandingHeight;
            public bool Landing;
        }
        struct DownedPose
        {
            public Vector3 Position;
            public float Time, Facing, Lift;
        }
        struct GyrocopterCrash
        {
            public Vector3 StartCenter, EndCenter, ImpactCenter;
            public Quaternion ImpactRotation;
            public float Facing, Sign, ImpactAge;
        }
        public struct AirshipFragmentDraw { public Mesh Mesh; public Matrix4x4 Matrix; public int Star; }
        /// <summary>
        /// Per-unit motion and health data, kept as a struct so values are copied on read.
        /// </summary>
        struct MotionTrack { public Vector3 Position; public float MovingUntil, Blend, Health, HurtUntil, LastDamage; }
    }
}
