/*
 * Builds the procedural visuals for several battle units and effects, mostly by calling Particle
 * and LegendaryBeam once per frame with positions computed from a clock or a 0..1 effect progress
 * t. Frost status marks follow a separate batched path. BeginFrostFrame clears the per-style
 * matrix lists and counters, the DrawEnemyFrost, DrawFriendlyFrost and DrawFrozenGround calls
 * append matrices through AddFrost, and DrawFrostVisuals submits them as instanced draws. The
 * frost meshes and material are created lazily on the first AddFrost and stay alive until
 * ReleaseFrostVisuals. BeginGraveRiseFrame resets a separate set of per-frame grave lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Draws the extras on a champion recruit. A dead member draws nothing, while a null member
        /// still draws the star effects and skips only the casting ring. Dawnwarden squads use a
        /// lower head anchor (3.15 instead of 3.5 times scale).
        /// </summary>
        void DrawChampionRecruit(SquadState squad, MemberCombatState member, Vector3 point, Quaternion turn, float scale, float clock)
        {
            if (member != null && !member.Alive) return;
            bool victor = squad.Kind == UnitKind.Dawnwarden;
            bool casting = member != null && member.CastUntil > clock;
            Vector3 headset = point + Vector3.up * (victor ? 3.15f : 3.5f) * scale;

            // Star-3 halo: twelve particles spaced 30 degrees apart on a 0.65-radius ring above
            // the head. They turn at 0.4 rad/s driven by Time.time rather than the clock argument.
            if (!victor && squad.Star == 3)
            {
                for (int orbit = 0; orbit < 12; ++orbit)
                {
                    float angle = orbit * Mathf.PI * 2f / (squad.Star == 3 ? 12 : 6) + Time.time * 0.4f;
                    Vector3 crash = headset + new Vector3(Mathf.Cos(angle) * 0.65f, 0.15f, Mathf.Sin(angle) * 0.65f) * scale;
                    Particle(victor ? 10 : 8, crash, new Vector3(0.09f, 0.24f, 0.09f) * scale, turn * Quaternion.Euler(0f, 0f, 20f));
                }
            }

            if (!victor && squad.Star == 3)
            {
                // Mirrored pair at side = -1 and +1, placed 0.65 to either side in the unit's own
                // frame, so they follow its facing.
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 eye = point + turn * new Vector3(side * 0.65f, victor ? 2.15f : 2.55f, 0f) * scale;
                    Particle(10, eye, new Vector3(0.48f, 0.15f, 0.5f) * scale, turn);
                    if (victor)
                    {
                        for (int pillar = 0; pillar < 4; ++pillar)
                            LegendaryBeam(10, eye, eye + turn * new Vector3(side * (0.5f + pillar * 0.25f), 0.25f + pillar * 0.2f, -0.25f) * scale, 0.08f * scale);
                    }
                }
            }

            // While CastUntil is still ahead of the clock, a flat ring of twelve marks lies at
            // radius 1.3 on the ground, one every 30 degrees, each yawed to follow the circle.
            if (casting)
            {
                for (int petal = 0; petal < 12; ++petal)
                {
                    float angle = petal * Mathf.PI / 6f;
                    Vector3 mark = point + new Vector3(Mathf.Cos(angle) * 1.3f, 0.08f, Mathf.Sin(angle) * 1.3f) * scale;
                    Particle(10, mark, new Vector3(0.12f, 0.06f, 0.32f) * scale, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                }
            }
        }

        /// <summary>
        /// Renders a recruit effect at progress t, where 0 is start and 1 is end.
        /// Dawnwarden-sourced effects are handed off entirely. Type 0 is a beam whose width shrinks
        /// linearly from 0.17 to 0. Any other type draws a 16-particle fan.
        /// </summary>
        void DrawChampionRecruitEffect(BattleEffect effect, float t)
        {
            float fade = 1f - t;
            if (effect.SourceKind == (int)UnitKind.Dawnwarden)
            {
                DrawDawnwardenEffect(effect, t);
                return;
            }
            if (effect.Type == 0)
            {
                LegendaryBeam(8, effect.From, effect.To, 0.17f * fade);
                return;
            }

            // The fan only turns around Y, so the height difference is dropped. Below 0.1 units of
            // horizontal separation it falls back to identity (facing +Z) rather than aiming at a
            // near-zero vector.
            Vector3 direction = effect.To - effect.From;
            direction.y = 0f;
            Quaternion facing = direction.sqrMagnitude > 0.01f ? Quaternion.LookRotation(direction) : Quaternion.identity;
            for (int eye = 0; eye < 16; ++eye)
            {
                // Spreads the 16 particles evenly over about ±1.04 radians (roughly a 120 degree
                // arc). For example, eye 0 is at -1.04, eye 15 at +1.04, and eye 5 at about -0.35.
                float angle = Mathf.Lerp(-1.04f, 1.04f, eye / 15f);
                // SequenceIndex 1 sweeps outward from radius 0 to Size as t goes 0→1, drawing tall
                // style-6 blades. Other indices sit at the full radius as flat style-10 marks.
                float radius = effect.Size * (effect.SequenceIndex == 1 ? Mathf.SmoothStep(0f, 1f, t) : 1f);
                Vector3 point = effect.From + facing * new Vector3(Mathf.Sin(angle) * radius, 0.12f, Mathf.Cos(angle) * radius);
                Particle(effect.SequenceIndex == 1 ? 6 : 10, point,
                    new Vector3(0.15f, effect.SequenceIndex == 1 ? 0.6f : 0.04f, 0.5f) * fade,
                    facing * Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f));
            }
        }

        /// <summary>
        /// Draws both wing assemblies of a light gunship in the airship body frame, then its damage
        /// overlay. Each side gets a crossed rotor spun by AirshipPropellerAngle, a gun mount, a
        /// barrel, and a tail fin.
        /// </summary>
        void DrawLightGunship(EnemyState ship, Vector3 shown, float facing, float scale, float clock)
        {
            Quaternion body = AirshipBodyTurn(ship, facing, clock);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 rotor = shown + body * new Vector3(side * 3.05f, 1.45f, 0f) * scale;
                Quaternion spin = body * Quaternion.Euler(0f, 0f, AirshipPropellerAngle(ship, clock, 900f));
                Particle(8, rotor, new Vector3(1.9f, 0.12f, 0.16f) * scale, spin);
                Particle(8, rotor, new Vector3(0.12f, 1.9f, 0.16f) * scale, spin);

                Vector3 muzzle = shown + body * new Vector3(side * 2.05f, 0.85f, 1.9f) * scale;
                bool firing = ship.AttackUntil > clock;
                // While AttackUntil is ahead of the clock, the barrel aims from its own muzzle at
                // TelegraphPosition, so the two guns converge. Otherwise it points along the
                // body's forward axis.
                Vector3 aim = firing ? ship.TelegraphPosition - muzzle : body * Vector3.forward;
                Quaternion barrel = Quaternion.LookRotation(aim.normalized);
                Particle(10, muzzle, new Vector3(0.85f, 0.7f, 0.8f) * scale, body);
                Particle(8, muzzle + barrel * Vector3.forward * 0.6f * scale, new Vector3(0.45f, 0.45f, 1.65f) * scale, barrel);
                Particle(11, muzzle + barrel * Vector3.forward * 1.45f * scale, new Vector3(0.33f, 0.33f, 0.07f) * scale, barrel);

                // Tail fin above and behind each rotor, canted 25 degrees outward and mirrored by
                // -side.
                Particle(5, shown + body * new Vector3(side * 2.1f, 3.1f, -2.7f) * scale,
                    new Vector3(0.16f, 1.7f, 1.4f) * scale, body * Quaternion.Euler(0f, 0f, -side * 25f));
            }

            DrawAirshipDamage(ship, shown, body, scale, clock);
        }

        /// <summary>
        /// Ring of 24 shards around effect.To that expands, lifts, then drops back while shrinking
        /// to nothing. Progress comes from remaining life rather than a t argument. The 0.01 floor
        /// on MaxLife prevents a division by zero.
        /// </summary>
        void DrawBossMeleeImpact(BattleEffect effect)
        {
            float progress = 1f - effect.Life / Mathf.Max(0.01f, effect.MaxLife);
            // Worked values: Life 0.3 and MaxLife 1.2 give progress 0.75. SmoothStep gives
            // 0.84375, so the radius is 0.84 × Size. The height term is 0.1 + sin(0.75π) × 0.4 ≈
            // 0.38, and the particle scale is 0.25 of its base.
            float radius = effect.Size * Mathf.SmoothStep(0f, 1f, progress);
            for (int petal = 0; petal < 24; ++petal)
            {
                float angle = petal * Mathf.PI / 12f;
                Vector3 point = effect.To + new Vector3(Mathf.Cos(angle) * radius,
                    0.1f + Mathf.Sin(progress * Mathf.PI) * 0.4f, Mathf.Sin(angle) * radius);
                // Shards sit 15 degrees apart. Every fourth one (0, 4, 8, …) uses style 10 as an
                // accent.
                Particle(petal % 4 == 0 ? 10 : 6, point, new Vector3(0.18f, 0.24f, 0.65f) * (1f - progress),
                    Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 20f));
            }
        }

        /// <summary>
        /// Three roots start 120 degrees apart and spiral upward around the point at radius 0.62.
        /// Each root has five segments that turn 0.5 rad and rise 0.17 per step. The top segment
        /// uses style 13.
        /// </summary>
        void DrawRootBindings(Vector3 point, float scale, float clock)
        {
            for (int root = 0; root < 3; ++root)
            {
                for (int segment = 0; segment < 5; ++segment)
                {
                    float angle = root * Mathf.PI * 2f / 3f + segment * 0.5f;
                    Vector3 lower = point + new Vector3(Mathf.Cos(angle) * 0.62f, 0.12f + segment * 0.17f, Mathf.Sin(angle) * 0.62f) * scale;
                    // Each segment's upper end lands at the next segment's lower angle and height,
                    // since 0.29 + i × 0.17 equals 0.12 + (i + 1) × 0.17. That keeps every root
                    // continuous.
                    Vector3 upper = point + new Vector3(Mathf.Cos(angle + 0.5f) * 0.62f, 0.29f + segment * 0.17f, Mathf.Sin(angle + 0.5f) * 0.62f) * scale;
                    LegendaryBeam(segment == 4 ? 13 : 6, lower, upper, 0.12f * scale);
                }
            }
        }

        /// <summary>
        /// Targeting reticle around effect.To: 32 ring ticks, 4 cross bars and 4 inner ticks. Over
        /// the first 0.18 of t the ring tightens from 1.1 × Size to Size and the tick width grows
        /// from 0. For example, t = 0.09 gives grow 0.5 and outer 1.05 × Size.
        /// </summary>
        void DrawAetherReticle(BattleEffect effect, float t)
        {
            float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.18f));
            float outer = effect.Size * Mathf.Lerp(1.1f, 1f, grow);
            float span = (effect.IsAbility ? 0.13f : 0.09f) * grow;
            for (int petal = 0; petal < 32; ++petal)
            {
                float angle = petal * Mathf.PI / 16f;
                Vector3 point = effect.To + new Vector3(Mathf.Cos(angle) * outer, 0f, Mathf.Sin(angle) * outer);
                // With no lightingTerrain the ticks keep effect.To's height. Otherwise each tick
                // sits 0.1 above the ground under it, so the ring follows slopes.
                if (lightingTerrain != null) point.y = lightingTerrain.GroundHeight(point) + 0.1f;
                Particle(9, point, new Vector3(span, 0.035f, outer * 0.15f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }
            for (int cross = 0; cross < 4; ++cross)
            {
                float angle = cross * Mathf.PI * 0.5f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 point = effect.To + direction * (outer * 0.76f);
                if (lightingTerrain != null) point.y = lightingTerrain.GroundHeight(point) + 0.12f;
                Particle(9, point, new Vector3(outer * 0.28f, 0.04f, span * 1.5f), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
                // The inner ticks sit a fixed 0.36 from the center regardless of Size. They keep
                // effect.To's height and are not projected onto the terrain.
                point = effect.To + direction * 0.36f;
                Particle(9, point, new Vector3(0.45f, 0.04f, span), Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }
        }

        /// <summary>
        /// Expanding burst at effect.To. Star-3 sources scale every part by 1.7, use 32 instead of
        /// 20 ground motes, and add light pillars.
        /// </summary>
        void DrawAetherBurst(BattleEffect effect, float t)
        {
            float miracle = effect.SourceStar == 3 ? 1.7f : 1f;
            float fade = 1f - t;
            // The radius is capped at 6 and eases out along a quarter sine. For example, Size 10
            // at t = 0.5 gives 6 × sin(π/4) ≈ 4.24.
            float radius = Mathf.Min(effect.Size, 6f) * Mathf.Sin(t * Mathf.PI * 0.5f);
            Particle(9, effect.To + Vector3.up * 0.8f, Vector3.one * (0.8f + radius * 0.3f) * miracle * fade,
                Quaternion.Euler(t * 120f, 45f, t * 90f));
            // Flash at the center that shrinks linearly to zero by t = 0.25 and is zero-sized
            // after that.
            Particle(12, effect.To + Vector3.up * 0.8f,
                Vector3.one * 0.7f * miracle * Mathf.Clamp01(1f - t * 4f));
            int petals = effect.SourceStar == 3 ? 32 : 20;
            for (int dust = 0; dust < petals; ++dust)
            {
                float angle = dust * Mathf.PI * 2f / petals;
                Vector3 ground = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Mote height bobs with sin(tπ) scaled by dust % 3. Every third mote (remainder 0)
                // stays at 0.15, and the others rise up to 0.5 or 0.85 at t = 0.5.
                Vector3 mote = effect.To + ground * radius + Vector3.up * (0.15f + Mathf.Sin(t * Mathf.PI) * (dust % 3) * 0.35f);
                Particle(dust % 5 == 0 ? 12 : 9, mote, new Vector3(0.18f, 0.13f, 0.6f) * miracle * fade,
                    Quaternion.LookRotation(ground));
                // On star-3 bursts, every fourth mote gets two beams: one from the center up to a
                // pillar top, and one from the top down to the mote. The pillar height shrinks
                // from 3.5 to 1.5 above the mote as the effect fades.
                if (effect.SourceStar == 3 && dust % 4 == 0)
                {
                    Vector3 pillarTop = mote + Vector3.up * (1.5f + fade * 2f);
                    LegendaryBeam(9, effect.To + Vector3.up * 0.5f, pillarTop, 0.13f * fade);
                    LegendaryBeam(12, pillarTop, mote, 0.05f * fade);
                }
            }
        }
        /// <summary>Number of distinct chilling mists drawn in the latest presentation frame.</summary>
        public int LastFrostEnemies { get; private set; }

        /// <summary>Number of persistent cold veils drawn around latest friendly units.</summary>
        public int LastFrostFriendlies { get; private set; }

        /// <summary>Number of persistent cold ground fields drawn in the latest presentation frame.</summary>
        public int LastFrostGroundAreas { get; private set; }

        /// <summary>
        /// Must run before any frost Draw call in a frame. It zeroes the three caps and empties
        /// every style's matrix list, so marks never carry over between frames.
        /// </summary>
        void BeginFrostFrame()
        {
            LastFrostEnemies = LastFrostFriendlies = LastFrostGroundAreas = 0;
            foreach (List<Matrix4x4> batch in frostInstances) batch.Clear();
        }

        /// <summary>
        /// Queues a rime mark under a slowed enemy. Enemies that are dead, burrowed, off-screen, or
        /// no longer slowed are skipped, and once 192 enemy marks have been queued this frame the
        /// rest are dropped.
        /// </summary>
        void DrawEnemyFrost(EnemyState enemy, Vector3 shown, float scale, float elapsed)
        {
            const int maximumEnemyStatuses = 192;
            if (!enemy.Alive || enemy.Burrowed || enemy.SlowUntil <= elapsed || LastFrostEnemies >= maximumEnemyStatuses ||
                !Visible(shown, 3f)) return;
            ++LastFrostEnemies;
            // A slow fraction of at least 0.6, or an active stun, switches to the crystal style 1.
            // Otherwise the flat rime style 0 is used.
            bool deep = enemy.SlowFraction >= 0.6f || enemy.StunnedUntil > elapsed;
            // The mark shrinks during the last 0.4 s of the slow. Example: scale 1 gives 0.84.
            // With 0.2 s left, remaining is 0.5 and the factor is 0.82, so the footprint is about
            // 0.69.
            float remaining = Mathf.Clamp01((enemy.SlowUntil - elapsed) / 0.4f);
            float footprint = Mathf.Clamp(scale * 0.84f, 0.46f, 1.6f) * Mathf.Lerp(0.64f, 1f, remaining);
            // The yaw is derived from the id, so each enemy keeps a stable orientation that
            // differs from its neighbours. Id 3 gives 412.524 mod 360 ≈ 52.5 degrees.
            AddFrost(deep ? 1 : 0, shown + Vector3.up * 0.075f, Quaternion.Euler(0f, (enemy.Id * 137.508f) % 360f, 0f),
                new Vector3(footprint, footprint, footprint));
        }

        /// <summary>
        /// Queues the crystal style under a friendly member frozen for the wave, stretched to 1.45
        /// × scale in height. This uses its own cap of 192 per frame.
        /// </summary>
        void DrawFriendlyFrost(MemberCombatState member, Vector3 point, float scale)
        {
            const int maximumFriendlyStatuses = 192;
            if (!member.Alive || !member.FrozenForWave || LastFrostFriendlies >= maximumFriendlyStatuses || !Visible(point, 3f)) return;
            ++LastFrostFriendlies;
            AddFrost(1, point + Vector3.up * 0.075f, Quaternion.Euler(0f, (member.Id * 137.508f) % 360f, 0f),
                new Vector3(scale, scale * 1.45f, scale));
        }

        /// <summary>
        /// Covers a frozen area with a 3×3 grid of ground patches, each dropped onto the terrain
        /// height plus 0.085. Areas are skipped when off-screen (padded by the half-extent length
        /// plus 1), hidden by fog of war, or past 24 areas this frame.
        /// </summary>
        void DrawFrozenGround(FrozenArea patch, CanyonTerrain map)
        {
            const int maximumGroundAreas = 24;
            if (LastFrostGroundAreas >= maximumGroundAreas || !Visible(patch.Center, patch.HalfExtents.magnitude + 1f) ||
                !FogOfWarPresentation.IsVisible(patch.Center)) return;
            ++LastFrostGroundAreas;
            for (int x = -1; x <= 1; ++x)
            for (int z = -1; z <= 1; ++z)
            {
                // Grid centers sit at -0.63, 0 and +0.63 of each half extent. Each patch is scaled
                // to 0.34 of the half extent, so neighbouring patches overlap slightly and the
                // mesh's roughly unit radius spans the area.
                Vector3 point = patch.Center + new Vector3(x * patch.HalfExtents.x * 0.63f, 0f, z * patch.HalfExtents.z * 0.63f);
                point.y = map.GroundHeight(point) + 0.085f;
                // The yaw mixes the source enemy with the grid cell, so the nine patches and
                // separate areas are not all aligned.
                AddFrost(2, point, Quaternion.Euler(0f, patch.SourceEnemy * 17 + x * 43 + z * 71, 0f),
                    new Vector3(patch.HalfExtents.x * 0.34f, 1f, patch.HalfExtents.z * 0.34f));
            }
        }

        /// <summary>
        /// Single entry point for queuing a frost instance. It creates the meshes and material on
        /// first use. Style must be 0, 1 or 2, matching the mesh indices.
        /// </summary>
        void AddFrost(int style, Vector3 point, Quaternion rotation, Vector3 scale)
        {
            EnsureFrostVisuals();
            frostInstances[style].Add(Matrix4x4.TRS(point, rotation, scale));
        }

        /// <summary>
        /// Submits every queued frost matrix. Nothing is drawn if no mark was queued since the last
        /// release.
        /// </summary>
        void DrawFrostVisuals()
        {
            if (frostMeshes == null) return;
            // 0 enemy rime, 1 accent crystal, 2 terrain patch.
            for (int style = 0; style < frostInstances.Length; ++style)
            {
                List<Matrix4x4> batch = frostInstances[style];
                // Splits each style's list into chunks of at most 1023 matrices, copied into the
                // shared buffer for one instanced call each. For example, 2500 matrices become
                // calls of 1023, 1023 and 454.
                for (int offset = 0; offset < batch.Count; offset += 1023)
                {
                    int count = Mathf.Min(1023, batch.Count - offset);
                    batch.CopyTo(offset, buffer, 0, count);
                    RenderParams render = new RenderParams(frostMaterial)
                    {
                        shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        receiveShadows = false
                    };
                    Graphics.RenderMeshInstanced(ref render, frostMeshes[style], 0, buffer, count, 0);
                    // Adds to the shared frame statistics without resetting them. The triangle
                    // count is the mesh's index count divided by three, times the instances drawn.
                    LastInstances += count;
                    ++LastDrawCalls;
                    LastSubmittedTriangles += (long)frostMeshes[style].GetIndexCount(0) / 3L * count;
                }
            }
        }

        /// <summary>
        /// Lazily creates the instancing-enabled material and the three style meshes. The null
        /// check on frostMeshes keeps this to one build until ReleaseFrostVisuals runs.
        /// </summary>
        void EnsureFrostVisuals()
        {
            if (frostMeshes != null) return;
            frostMaterial = new Material(Resources.Load<Shader>("Art/FrostStatus")) { name = "Instanced rime and ice facets", enableInstancing = true };
            frostMeshes = new[] { BuildFrostMesh(0), BuildFrostMesh(1), BuildFrostMesh(2) };
        }

        void ReleaseFrostVisuals()
        {
            if (frostMeshes != null)
                foreach (Mesh mesh in frostMeshes)
                {
                    // Object.Destroy is used in play mode and DestroyImmediate in edit mode, where
                    // deferred destruction is not available.
                    if (Application.isPlaying) Object.Destroy(mesh);
                    else Object.DestroyImmediate(mesh);
                }
            if (frostMaterial != null)
            {
                if (Application.isPlaying) Object.Destroy(frostMaterial);
                else Object.DestroyImmediate(frostMaterial);
            }
            // Clearing both references makes the next AddFrost rebuild everything.
            frostMeshes = null;
            frostMaterial = null;
        }

        /// <summary>
        /// Builds a flat-shaded six-armed frost star about one unit in radius on the XZ plane.
        /// Every triangle gets its own three vertices and a single color. Style 0 puts small
        /// crystals on even arms, style 1 puts larger crystals on all six arms, and style 2 uses
        /// slightly wider veins with small crystals at 0.74 radius.
        /// </summary>
        static Mesh BuildFrostMesh(int style)
        {
            List<Vector3> vertices = new List<Vector3>(384);
            List<Color> colors = new List<Color>(384);
            List<int> indices = new List<int>(576);
            Color edge = new Color(0.61f, 0.83f, 0.89f), core = new Color(0.2f, 0.46f, 0.58f), tip = new Color(0.83f, 0.95f, 1f);
            void Triangle(Vector3 a, Vector3 b, Vector3 c, Color tint)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                colors.Add(tint); colors.Add(tint); colors.Add(tint);
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            }
            // Flat strip from a to b of half-width width, offset sideways in the horizontal plane,
            // made of two triangles.
            void Vein(Vector3 a, Vector3 b, float width, Color tint)
            {
                Vector3 normal = Vector3.Cross(Vector3.up, b - a).normalized * width;
                Triangle(a - normal, a + normal, b + normal, tint);
                Triangle(a - normal, b + normal, b - normal, tint);
            }
            // Four-sided pyramid whose apex leans outward along angle by 0.2 of its height. Its
            // faces are colored tip, edge, core, then a core-edge blend.
            void Crystal(Vector3 center, float width, float height, float angle)
            {
                Vector3 apex = center + new Vector3(Mathf.Cos(angle) * height * 0.2f, height, Mathf.Sin(angle) * height * 0.2f);
                for (int facet = 0; facet < 4; facet++)
                {
                    float a = angle + facet * Mathf.PI * 0.5f, b = a + Mathf.PI * 0.5f;
                    Vector3 aa = center + new Vector3(Mathf.Cos(a) * width, 0.025f, Mathf.Sin(a) * width);
                    Vector3 bb = center + new Vector3(Mathf.Cos(b) * width, 0.025f, Mathf.Sin(b) * width);
                    Triangle(aa, apex, bb, facet == 2 ? core : facet == 1 ? edge : facet == 0 ? tip : Color.Lerp(core, edge, 0.55f));
                }
            }
            // Each arm adds four veins (eight triangles) and one branch triangle, plus four
            // triangles per crystal. That gives 66 triangles for style 0 and 78 for styles 1 and
            // 2.
            for (int point = 0; point < 6; point++)
            {
                float angle = point * Mathf.PI / 3f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 crossward = Vector3.Cross(Vector3.up, outward);
                // Arms alternate in length, 0.88 on even arms and 1.02 on odd ones.
                float lobe = point % 2 == 0 ? 0.88f : 1.02f;
                Vein(outward * 0.23f, outward * lobe, style == 2 ? 0.025f : 0.022f, edge);
                for (int side = -1; side <= 1; side += 2)
                    Vein(outward * 0.61f, outward * 0.42f + crossward * 0.19f * side, 0.015f, tip);
                Vein(outward * 0.83f, outward * 0.73f + crossward * 0.13f, 0.013f, edge);

                if (style == 1 || (style == 0 && point % 2 == 0))
                    Crystal(outward * (point % 2 == 0 ? 0.62f : 0.8f), style == 1 ? 0.13f : 0.08f,
                        (style == 1 ? 0.4f : 0.17f) * (1f + point % 3 * 0.18f), angle);
                if (style == 2) Crystal(outward * 0.74f, 0.085f, 0.13f + point % 2 * 0.07f, angle);

                Vector3 branch = outward * (0.94f + point % 2 * 0.12f) + crossward * 0.12f;
                Triangle(branch - crossward * 0.07f, branch + outward * 0.12f, branch + crossward * 0.055f, Color.Lerp(core, edge, 0.65f));
            }
            Mesh mesh = new Mesh { name = style == 1 ? "Deep frost crystals" : style == 0 ? "Chilled rime" : "Fractured ground frost" };
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Moves a stake projectile linearly from From to To as t goes 0→1. Unlike the impact, the
        /// direction keeps its vertical part, so the stake pitches along its flight.
        /// </summary>
        void DrawGarrisonStake(BattleEffect effect, float t)
        {
            Vector3 direction = effect.To - effect.From;
            Quaternion forward = direction.sqrMagnitude > 1e-3f ? Quaternion.LookRotation(direction) : Quaternion.identity;
            Vector3 center = Vector3.Lerp(effect.From, effect.To, t);
            Particle(7, center, new Vector3(0.15f, 0.15f, 1.65f), forward);
            Particle(11, center + forward * Vector3.forward * 0.63f, new Vector3(0.24f, 0.24f, 0.19f), forward);
            Particle(8, center + forward * Vector3.forward * 0.96f, new Vector3(0.27f, 0.27f, 0.6f), forward * Quaternion.Euler(0f, 0f, 45f));
            // Four fins 90 degrees apart around the rear of the shaft.
            for (int quill = 0; quill < 4; quill++)
            {
                Quaternion turn = forward * Quaternion.Euler(0f, 0f, quill * 90f);
                Particle(12, center - forward * Vector3.forward * 0.64f + turn * Vector3.up * 0.12f,
                    new Vector3(0.045f, 0.3f, 0.42f), turn);
            }
        }

        /// <summary>
        /// Splinter burst at the hit point, oriented by the horizontal flight direction. Shards fly
        /// outward with t and drop by 0.65 × t², so they fall with a gravity-like curve.
        /// </summary>
        void DrawGarrisonStakeImpact(BattleEffect effect, float t)
        {
            Vector3 direction = effect.To - effect.From;
            direction.y = 0f;
            Quaternion clockwise = direction.sqrMagnitude > 1e-3f ? Quaternion.LookRotation(direction) : Quaternion.identity;
            float fade = 1f - t;
            for (int shard = 0; shard < 10; ++shard)
            {
                // Steps of 2.4 rad scatter the ten shards around the flight axis instead of
                // placing them in an even ring.
                float angle = shard * 2.4f;
                Vector3 local = clockwise * new Vector3(Mathf.Sin(angle), Mathf.Cos(angle) * 0.55f, 0.5f + shard * 0.05f);
                Vector3 shardPoint = effect.To + local * (0.12f + t * 1.4f) - Vector3.up * t * t * 0.65f;
                Particle(shard % 3 == 0 ? 8 : 7, shardPoint, new Vector3(0.09f, 0.065f, 0.23f) * fade,
                    clockwise * Quaternion.Euler(shard * 31f, t * 480f, shard * 47f));
            }
            // Four puffs spread sideways at offsets -1.5, -0.5, 0.5 and 1.5 times 0.24t, while
            // drifting up and forward.
            for (int bloom = 0; bloom < 4; ++bloom)
                Particle(6, effect.To + clockwise * new Vector3((bloom - 1.5f) * t * 0.24f, t * 0.35f,
                    0.2f + t * 0.5f), Vector3.one * (0.18f + t * 0.3f) * fade);
            // Brief flash that shrinks to nothing by t = 0.22.
            if (t < 0.22f) Particle(12, effect.To, Vector3.one * 0.32f * (1f - t / 0.22f));
        }
        /// <summary>Number of directional rock bodies drawn this frame.</summary>
        public int LastDetailedGraveRises { get; private set; }

        /// <summary>
        /// Per-frame reset: zeroes the counter and empties every list in graveParts and graveRanks
        /// before the frame's grave rises are gathered.
        /// </summary>
        void BeginGraveRiseFrame()
        {
            LastDetailedGraveRises = 0;
            foreach (List<Matrix4x4> batch in graveParts)
                batch.Clear();
            foreach (List<int> batch in graveRanks)
                batch.Clear();
        }
    }
}
