/*
 * Simulates short-lived corpse and debris bodies spawned from battle effects, and tracks where
 * higher-rank enemies cluster. DestructionPhysics.Update reads each new effect once, deduplicated
 * by effect ID. It turns kill effects into corpses and impact effects into debris through Add,
 * then applies gravity, ground bounces and lifetimes, removing expired bodies through Remove. Add
 * and Remove keep the flat Bodies list and the two oldest-first linked lists in step, so every
 * insert and delete must go through them. EnemyRankClarity expects Begin, then Record for each
 * enemy, then Finish, before Allows is asked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    /// <summary>Short-lived corpses and impact debris. Explosive kills are
    /// launched and spun harder than ordinary ones, and corpses settle into a
    /// resting pose once they reach the ground.</summary>
    public sealed class DestructionPhysics
    {
        /// <summary>
        /// Order is not stable, because Remove fills a gap with the last element. The initial
        /// capacity of 480 equals the two caps combined (96 + 384).
        /// </summary>
        public readonly List<Body> Bodies = new(480);
        /// <summary>
        /// IDs of effects already handled, so an effect that stays in battle.Effects across several
        /// updates spawns bodies only once.
        /// </summary>
        private readonly HashSet<int> seen = new();
        /// <summary>
        /// The same IDs in arrival order, used to drop the oldest ones from seen. An ID dropped
        /// this way that shows up again is treated as new.
        /// </summary>
        private readonly Queue<int> recent = new();
        /// <summary>
        /// Wave the current bodies belong to; Update clears everything when model.Wave differs from
        /// it.
        /// </summary>
        private int wave = -1;
        /// <summary>
        /// Both counters cover only the latest Update call, since they are zeroed at its start.
        /// </summary>
        public int LastSpawnedBodies { get; private set; }
        public int LastEvictedBodies { get; private set; }

        /// <summary>
        /// Setting PoolIndex to -1 on every body turns any later Remove on a held reference into a
        /// no-op, and the links are cut so old bodies no longer point at each other.
        /// </summary>
        public void ResetForFreshSetup()
        {
            foreach (var body in Bodies)
            {
                body.PoolIndex = -1;
                body.Newer = body.Older = null;
            }
            wave = -1;
            seen.Clear();
            recent.Clear();
            Bodies.Clear();
            oldestCorpse = newestCorpse = oldestDebris = newestDebris = null;
            LastSpawnedBodies = LastEvictedBodies = corpseCount = debrisCount = 0;
        }

        public void Update(CouncilModel model, CanyonTerrain map, BattleSimulation battle, float dt)
        {
            LastSpawnedBodies = LastEvictedBodies = 0;
            // A wave change discards all bodies and the seen-ID memory before this wave's effects
            // are read.
            if (wave != model.Wave)
            {
                ResetForFreshSetup();
                wave = model.Wave;
            }
            foreach (var effect in battle.Effects)
            {
                // IDs of zero or below are never spawned or remembered.
                if (effect.Id <= 0 || seen.Contains(effect.Id)) continue;
                seen.Add(effect.Id);
                recent.Enqueue(effect.Id);
                // Only the most recent 4,096 effect IDs are remembered.
                while (recent.Count > 4096) seen.Remove(recent.Dequeue());
                if (effect.Type == 2 && effect.VictimKind >= 0)
                {
                    EnemyKind victim = (EnemyKind)effect.VictimKind;
                    // Airships leave no corpse.
                    if (victim is EnemyKind.OrcAirship or EnemyKind.OrcWarAirship or EnemyKind.OrcLightGunship) continue;
                    /* Heavier victims are launched and spun more slowly.
                       Explosive deaths use a stronger spin than ordinary ones. */
                    float mass = BattleSimulation.CorpseMass(victim, effect.VictimScale);
                    // With mass 4 and a vertical launch of 8, the test gives 8/2 = 4 > 3, so an
                    // explosion counts as explosive; with mass 9 it gives 8/3 ≈ 2.67, so it does
                    // not.
                    bool explosive = effect.Explosion && effect.LaunchVelocity.y / Mathf.Sqrt(mass) > 3f;
                    /* Face along the launch direction unless the victim's own
                       facing is known. */
                    float ballisticYaw = Mathf.Atan2(effect.LaunchVelocity.x, effect.LaunchVelocity.z) * Mathf.Rad2Deg;
                    if (effect.VictimId > 0) ballisticYaw = effect.VictimFacing;
                    // Velocity and spin are divided by sqrt(mass), so mass 4 halves them. For
                    // non-Ram victims the roll is (Id % 3 - 1) * 16, giving -16, 0 or 16 degrees
                    // for Id % 3 of 0, 1 and 2. The Model set here is what Add, Remove and the
                    // settling step test (Model >= 0) to treat the body as a corpse.
                    Add(new Body
                    {
                        Position = effect.From, Velocity = effect.LaunchVelocity / Mathf.Sqrt(mass),
                        Spin = (explosive ? new Vector3(210f, 95f, 150f) : new Vector3(145f, 12f, 28f)) / Mathf.Sqrt(mass),
                        // Rams come to rest almost upright; other victims topple over.
                        Rotation = Quaternion.Euler(0f, ballisticYaw, 0f),
                        RestRotation = Quaternion.Euler(victim == EnemyKind.Ram ? 8 : 82, ballisticYaw, victim == EnemyKind.Ram ? 9 : (effect.Id % 3 - 1) * 16),
                        Life = 12f,
                        Size = BattlePresentation.EnemyBodyScale((EnemyKind)effect.VictimKind) * BattleSimulation.EnemyVisualScale(effect.VictimStar) * Mathf.Max(1f, effect.VictimScale),
                        Model = BattlePresentation.FriendlyCount + effect.VictimKind, Star = effect.VictimStar, Id = effect.VictimId,
                        EmbeddedShieldArrows = Mathf.Clamp(effect.VictimEmbeddedShieldArrows, 0, 8), EmbeddedBodyArrows = Mathf.Clamp(effect.VictimEmbeddedBodyArrows, 0, 2),
                        BodyArrowYaw0 = effect.VictimBodyArrowYaw0, BodyArrowYaw1 = effect.VictimBodyArrowYaw1, ShieldMotion = effect.VictimShieldMotion
                    });
                }
                // Impact effects spawn debris except for non-explosive BowRain or ArcaneRain hits,
                // Cateran effects at sequence index 92, and both flare abilities.
                if (effect.Type == 1 && (effect.Explosion || (effect.SourceKind != (int)Abilities.BowRain && effect.SourceKind != (int)Abilities.ArcaneRain))
                     && !(effect.SourceKind == (int)Abilities.Cateran && effect.SequenceIndex == 92)
                     && effect.SourceKind != (int)Abilities.SurvivorFlare && effect.SourceKind != (int)Abilities.FlareMarch)
                {
                    // Seeding with the effect ID gives the same scatter pattern whenever a given
                    // ID is processed.
                    var rng = new System.Random(effect.Id);
                    for (int p = 0; p < (effect.Explosion ? 18 : 7); p++)
                    {
                        float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                        // Horizontal speed starts at 4 for an explosion, or 1.5 otherwise, and
                        // adds up to min(9, Size*2): Size 2 allows up to 4 more, and Size 5 is
                        // capped at 9. Vertical speed falls between 3 and 10, life between 2.6 and
                        // 3.6, and size between 0.10 and 0.33.
                        float launch = (effect.Explosion ? 4f : 1.5f) + (float)rng.NextDouble() * Mathf.Min(9f, effect.Size * 2f);
                        Add(new Body
                        {
                            Position = effect.From + Vector3.up * 0.3f,
                            Velocity = new Vector3(Mathf.Cos(angle) * launch, 3f + (float)rng.NextDouble() * 7f, Mathf.Sin(angle) * launch),
                            Spin = new Vector3(80 + p * 9, 120 - p * 4, 70 + p * 7), Rotation = Quaternion.Euler(p * 21, p * 47, p * 13),
                            Life = 2.6f + (float)rng.NextDouble(), Size = 0.10f + (float)rng.NextDouble() * 0.23f, Color = effect.Explosion ? 5 : 6
                        });
                    }
                }
            }
            // Capping the step at 0.05 keeps one long frame from producing a single oversized jump
            // in velocity and position.
            dt = Mathf.Min(dt, 0.05f);
            // Backward iteration matters because Remove moves the last body into the freed slot.
            // That body sits at a higher index and has already been stepped this frame, so none is
            // skipped or stepped twice.
            for (int i = Bodies.Count - 1; i >= 0; i--)
            {
                var body = Bodies[i]; body.Life -= dt;
                // Expired bodies are removed before moving, so they get no step this frame.
                if (body.Life <= 0f) { Remove(body); continue; }
                body.Velocity += Vector3.down * 18f * dt; body.Position += body.Velocity * dt;
                body.Rotation = Quaternion.Euler(body.Spin * dt) * body.Rotation;
                // The floor is terrain height plus a quarter of the body's size, so larger bodies
                // rest higher.
                float floor = map.GroundHeight(body.Position) + body.Size * 0.25f;
                if (body.Position.y < floor)
                {
                    body.Position.y = floor; body.Bounces++;
                    // The first and second ground contacts bounce back with 22% of the downward
                    // speed; from the third on, vertical speed is zeroed. Horizontal speed keeps
                    // 68% per contact, and below a squared speed of 0.35 (about 0.59) the body
                    // stops moving and spinning.
                    body.Velocity = new Vector3(body.Velocity.x * 0.68f, body.Bounces < 3 ? Mathf.Abs(body.Velocity.y) * 0.22f : 0f, body.Velocity.z * 0.68f);
                    body.Spin *= 0.45f; if (body.Velocity.sqrMagnitude < 0.35f) { body.Velocity = Vector3.zero; body.Spin = Vector3.zero; }
                }
                // With dt capped at 0.05 the blend factor is at most 0.4, so each step covers 40%
                // of the remaining angle and never snaps straight to the rest pose.
                if (body.Model >= 0 && body.Bounces > 0) /* Corpses ease into their resting pose once they have touched the ground. */
                    body.Rotation = Quaternion.Slerp(body.Rotation, body.RestRotation, Mathf.Min(1f, dt * 8f));
            }
        }

        /// <summary>
        /// Older and Newer link a body into its kind's oldest-first list. PoolIndex is its slot in
        /// Bodies, or -1 when it is not held. A Model of -1 marks debris.
        /// </summary>
        public sealed class Body { public int Model = -1, Star = 1; internal int PoolIndex = -1; public Vector3 Position, Velocity, Spin; public Quaternion Rotation; public float Life, Size, BodyArrowYaw0, BodyArrowYaw1; public int Color, Bounces, Id, EmbeddedShieldArrows, EmbeddedBodyArrows; public Quaternion RestRotation; public Vector4 ShieldMotion; internal Body Older, Newer; }

        /* Oldest-first lists for corpses and debris. Once a list reaches its
           cap (96 corpses, 384 debris pieces) its oldest body is evicted. */
        private Body oldestCorpse, newestCorpse, oldestDebris, newestDebris;
        private int corpseCount, debrisCount;

        /// <summary>
        /// The oldest body of the same kind is evicted before appending, so the counts never exceed
        /// the caps. The new body becomes the tail of its list and the last entry of Bodies.
        /// </summary>
        private void Add(Body body)
        {
            bool corpse = body.Model >= 0;
            if ((corpse ? corpseCount : debrisCount) >= (corpse ? 96 : 384)) { Remove(corpse ? oldestCorpse : oldestDebris); LastEvictedBodies++; }
            Body tail = corpse ? newestCorpse : newestDebris;
            body.Older = tail; body.Newer = null; if (tail != null) tail.Newer = body;
            if (corpse) { if (oldestCorpse == null) oldestCorpse = body; newestCorpse = body; corpseCount++; }
            else { if (oldestDebris == null) oldestDebris = body; newestDebris = body; debrisCount++; }
            body.PoolIndex = Bodies.Count; Bodies.Add(body); LastSpawnedBodies++;
        }

        /// <summary>
        /// Unlinks in constant time: list neighbours are joined, and head or tail pointers move
        /// when the body sat at an end. The last entry of Bodies is then swapped into the body's
        /// slot. A null body, or one already removed (PoolIndex below 0), is ignored, so removing
        /// twice has no effect.
        /// </summary>
        private void Remove(Body body)
        {
            if (body == null || body.PoolIndex < 0) return;
            bool corpse = body.Model >= 0;
            if (body.Older != null) body.Older.Newer = body.Newer; else if (corpse) oldestCorpse = body.Newer; else oldestDebris = body.Newer;
            if (body.Newer != null) body.Newer.Older = body.Older; else if (corpse) newestCorpse = body.Older; else newestDebris = body.Older;
            if (corpse) corpseCount--; else debrisCount--;

            int victim = body.PoolIndex, lastIndex = Bodies.Count - 1;
            if (victim != lastIndex)
            {
                Body moved = Bodies[lastIndex]; Bodies[victim] = moved; moved.PoolIndex = victim;
            }
            Bodies.RemoveAt(lastIndex); body.PoolIndex = -1; body.Older = body.Newer = null;
        }
    }

    /// <summary>Tracks where rank-2 and rank-3 enemies stand. Such an enemy is
    /// allowed emphasis only while its rank is not crowded and few others of
    /// those ranks stand in the neighbouring cells.</summary>
    public sealed class EnemyRankClarity
    {
        /// <summary>
        /// 27 by 18 cells of 64 units cover 1728 by 1152 units from the origin. Points outside that
        /// area fall into the nearest edge cell through the clamping in Index.
        /// </summary>
        private const int Columns = 27, Rows = 18; private const float Cell = 64f;
        /// <summary>
        /// ranks is indexed directly by star, so only slots 2 and 3 are used.
        /// </summary>
        private readonly int[] cells = new int[Columns * Rows], ranks = new int[4];
        /// <summary>
        /// Begin does not clear crowded, so the flag carries over from one round to the next.
        /// </summary>
        private readonly bool[] crowded = new bool[4];
        public void Begin() { Array.Clear(cells, 0, cells.Length); Array.Clear(ranks, 0, ranks.Length); }

        public void Record(Vector2 point, int star)
        {
            if (star < 2) return;
            // Stars above 3 are counted as rank 3.
            star = Mathf.Clamp(star, 2, 3); ranks[star]++;
            cells[Index(point)]++;
        }
        public void Finish()
        {
            for (int star = 2; star <= 3; star++)
            {
                // A rank turns crowded above 18 and clears only at 12 or fewer; counts of 13
                // through 18 keep the previous state.
                if (ranks[star] > 18) crowded[star] = true;
                else if (ranks[star] <= 12) crowded[star] = false;
            }
        }
        public bool Allows(Vector2 point, int star)
        {
            if (star < 2 || crowded[Mathf.Clamp(star, 2, 3)]) return false;
            // Sums the 3x3 block of cells around the point, clipped at the grid edges, so a corner
            // cell sums only 4 cells. If the enemy itself was recorded, it counts toward the limit
            // of 3.
            int c = Index(point), column = c % Columns, row = c / Columns, count = 0;
            for (int r = Mathf.Max(0, row - 1); r <= Mathf.Min(Rows - 1, row + 1); r++)
                for (int x = Mathf.Max(0, column - 1); x <= Mathf.Min(Columns - 1, column + 1); x++)
                    count += cells[r * Columns + x];
            return count < 4;
        }
        /// <summary>
        /// Row comes from y and column from x: the point (100, 200) gives column 1, row 3 and index
        /// 3*27+1 = 82.
        /// </summary>
        private static int Index(Vector2 p) { return Mathf.Clamp((int)(p.y / Cell), 0, Rows - 1) * Columns + Mathf.Clamp((int)(p.x / Cell), 0, Columns - 1); }
    }
}
