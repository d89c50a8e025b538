/*
 * Runs the special rules for heavy enemies and for scout-brigade recovery, driven each tick by the
 * caller's `Elapsed` clock and a set of dictionaries keyed by defender, member or enemy. Scout
 * casualties are snapshotted where they fall, and that snapshot both blocks recovery and later
 * decides where a revived scout reappears. Timber siege tanks are written into wave armies up
 * front. In combat each tank aims, channels, and launches shells into `timberShells`, which
 * `TickTimberShells` resolves when their impact time arrives. Trolls, ossuary giants and warbosses
 * share an off-road pursuit walker with cached line checks and throttled path searches. Warboss
 * cleaves and orc command charges run as small phase machines that stuns or knockback can cancel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Only scout brigades are affected. It stamps the current `Elapsed` so that
        /// `ScoutRecoverySafe` refuses recovery at that same timestamp, and it wipes any rally
        /// progress.
        /// </summary>
        void InterruptScoutRecovery(DefenderState d)
        {
            if (d.Squad.Kind != UnitKind.ScoutBrigade) return;
            scoutRecoveryInterruptedAt[d] = Elapsed;
            d.RallyProgress = 0f; d.RallyBlocked = true;
        }
        /// <summary>
        /// Runs only for scout brigades and records each newly dead member once. A member that is
        /// alive again loses its record, so a later death is captured afresh.
        /// </summary>
        void ObserveScoutCasualties(DefenderState d)
        {
            if (d.Squad.Kind != UnitKind.ScoutBrigade) return;
            foreach (var c in d.Members)
            {
                if (c.Alive) { scoutCasualtyPositions.Remove(c); continue; }
                // An existing record is kept, so the saved spot stays where the member first fell
                // and recovery is not interrupted again on every call.
                if (scoutCasualtyPositions.ContainsKey(c)) continue;
                // The body point is snapped 0.02 above the terrain so it sits on the ground rather
                // than at whatever height the member died.
                Vector3 fallen = c.Position; fallen.y = map.GroundHeight(fallen) + 0.02f;
                scoutCasualtyPositions[c] = fallen;
                InterruptScoutRecovery(d);
            }
        }
        /// <summary>
        /// Falls back to the member's live position when no fall point was recorded, for example
        /// for non-scout squads.
        /// </summary>
        Vector3 ScoutCasualtyPosition(MemberCombatState member) =>
            scoutCasualtyPositions.TryGetValue(member, out var fallen) ? fallen : member.Position;
        /// <summary>
        /// Refreshes casualties first, so a death noticed on this call blocks recovery immediately.
        /// Recovery is refused while any living member is mid attack, cast, lunge or rifle shot. It
        /// is also refused when `Collect` finds anything within 14 of a fallen member's body, or
        /// within 9 of that member's post.
        /// </summary>
        bool ScoutRecoverySafe(DefenderState d)
        {
            ObserveScoutCasualties(d);
            // The `<=` blocks recovery for the whole timestamp at which an interruption happened,
            // even if several calls share that `Elapsed` value.
            if (scoutRecoveryInterruptedAt.TryGetValue(d, out float interruptedAt) && Elapsed <= interruptedAt) return false;
            foreach (var c in d.Members)
            {
                if (c.Alive)
                {
                    if (c.AttackUntil > Elapsed || c.CastUntil > Elapsed || c.LungeUntil > Elapsed || c.RifleAttackUntil > Elapsed) return false;
                }
                else if (!c.FrozenForWave)
                {
                    // Members frozen for the wave are skipped, so only casualties that can
                    // actually be recovered need clear surroundings.
                    Collect(ScoutCasualtyPosition(c), 14f, recoveryTargets);
                    if (recoveryTargets.Count > 0) return false;
                    Collect(c.Post, 9f, recoveryTargets);
                    if (recoveryTargets.Count > 0) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Non-scouts are restored in place. For scouts, the fall point is read before
        /// `RestoreMember` runs and is applied afterwards. The revived member therefore stands at
        /// its body and is stunned for 3 seconds, after which its record is dropped.
        /// </summary>
        void RestoreRecoveredMember(DefenderState d, MemberCombatState member, float health)
        {
            if (d.Squad.Kind != UnitKind.ScoutBrigade) { RestoreMember(member, health); return; }
            Vector3 fallen = ScoutCasualtyPosition(member);
            RestoreMember(member, health);
            member.BodyPosition = member.Position = fallen;
            member.StunnedUntil = Elapsed + 3f;
            scoutCasualtyPositions.Remove(member);
        }
        /// <summary>
        /// The 0.01 margin stops float rounding from keeping a fully healed member flagged. Dead
        /// and wave-frozen members are ignored.
        /// </summary>
        static bool ScoutNeedsHealing(DefenderState d)
        {
            foreach (var c in d.Members)
                if (c.Alive && !c.FrozenForWave && c.Health < c.MaxHealth - 0.01f) return true;
            return false;
        }
        /// <summary>
        /// Any positive health damage pushes a troll's regeneration back to 3 seconds from now.
        /// Repeated hits keep extending the delay.
        /// </summary>
        void InterruptTrollRegeneration(EnemyState enemy, float healthDamage)
        {
            if (enemy.Kind == EnemyKind.Troll && healthDamage > 0f) trollRegenerationReadyAt[enemy] = Elapsed + 3f;
        }
        /// <summary>
        /// Enemies from contract wave 5 never regenerate. Otherwise, having no entry in the
        /// dictionary means regeneration is ready.
        /// </summary>
        bool CanRegenerateTroll(EnemyState enemy) =>
            enemy.ContractWave != 5 && (!trollRegenerationReadyAt.TryGetValue(enemy, out float readyAt) || Elapsed >= readyAt);
        static bool HolyHealer(UnitKind kind) =>
            kind is UnitKind.Paladin or UnitKind.DawnKnight or UnitKind.BattleCleric;
        public int PendingTimberShells => timberShells.Count;
        /// <summary>
        /// Only the listed waves get siege tanks; every other wave gets 0. For example, wave 18
        /// gets 8 and wave 13 gets 2.
        /// </summary>
        public static int TimberSiegeCount(int wave) => wave switch
        {
            10 => 1, 13 or 15 => 2, 16 => 3, 18 => 8, 20 or 22 => 4, 24 => 6, 25 => 6, _ => 0,
        };
        /// <summary>
        /// Each tank replaces one existing spawn, so the army size never changes. If neither pass
        /// finds an eligible slot, that tank is silently not placed. An empty army places nothing,
        /// because the start index becomes -1 and the scan loop never runs.
        /// </summary>
        static void AddTimberSiegeTanks(List<EnemySpawn> army, int wave)
        {
            int count = TimberSiegeCount(wave);
            for (int n = 0; n < count; n++)
            {
                // Starts are spread evenly through the list. With 30 spawns and 2 tanks, n=0 gives
                // round(30·1/3)=10 and n=1 gives round(30·2/3)=20. The `Min` keeps a start from
                // landing past the last index.
                int start = Mathf.Min(army.Count - 1, Mathf.RoundToInt(army.Count * (n + 1f) / (count + 1f)));
                bool placed = false;
                for (int pass = 0; pass < 2 && !placed; pass++)
                    for (int offset = 0; offset < army.Count && !placed; offset++)
                    {
                        int i = (start + offset) % army.Count;
                        var kind = army[i].Kind;
                        // The first pass looks only at co-op fodder or phalanxes. Plain skeletons
                        // are used only in the second pass, when the first pass found nothing.
                        bool expendable = pass == 0 ? CoopFodder(kind)
                            || kind == EnemyKind.Phalanx : kind == EnemyKind.Skeleton;
                        if (!expendable) continue;
                        army[i] = new EnemySpawn(EnemyKind.TimberSiegeTank);
                        placed = true;
                    }
            }
        }
        /// <summary>
        /// Works in two stages. When the cooldown is ready, it locks the target's current ground
        /// point and channels for 1.6 seconds. When the channel ends, it reloads and launches one
        /// shell whose 40×star-scale damage lands later in `TickTimberShells`.
        /// </summary>
        void TickTimberSiege(EnemyState tank, float dt)
        {
            if (tank.ChannelUntil > 0f)
            {
                if (Elapsed < tank.ChannelUntil) return;
                tank.ChannelUntil = 0f;
                // The reload starts even when the 32-shell cap drops the shot, so a capped tank
                // still waits a full cycle.
                tank.Cooldown = TimberSiegeReload;
                if (timberShells.Count >= 32) return;
                Vector3 d = tank.TelegraphPosition - tank.Position; d.y = 0f;
                // When the marked point is practically under the tank, the direction falls back to
                // forward so that normalizing a zero vector cannot produce a bad muzzle point.
                if (d.sqrMagnitude < 0.01f) d = Vector3.forward; d.Normalize();
                // The muzzle offset grows with the drawn size. At visual scale 1 and contract
                // scale 1, scale is 1.45, so the shell starts about 3.86 up and 2.47 forward.
                float scale = 1.45f * EnemyVisualScale(tank.Star) * Mathf.Max(1f, tank.ContractScale);
                Vector3 from = tank.Position + Vector3.up * (1.33f * 2f * scale) + d * (0.85f * 2f * scale);
                float flight = TimberSiegeFlightSeconds(from, tank.TelegraphPosition); MarkEnemyAttack(tank, tank.TelegraphPosition, 0.7f);
                int existing = Effects.Count; AddEffect(from, tank.TelegraphPosition, new Color(0.96f, 0.54f, 0.22f), flight, 0.5f, 0, false, -1,
                    default, 1, CouncilModel.Definitions.Length + 18);
                // The shell is queued only if `AddEffect` actually added an effect, which keeps
                // damage paired with a visible projectile.
                if (Effects.Count == existing) return;
                // The launch warning uses radius 3.3, the same value `TickTimberShells` uses for
                // shells whose `Radius` is left at 0.
                timberShells.Add(new TimberShell { Source = tank, From = from, To = tank.TelegraphPosition, ImpactAt = Elapsed + flight, Damage = 40f * CouncilModel.StarScale(tank.Star) }); ObserveIncomingAreaFire(tank, tank.TelegraphPosition, 3.3f); return;
            }
            var t = TimberSiegeTarget(tank);
            if (t.Member == null) { MoveGround(tank, dt); return; }
            Face(tank, t.Member.Position);
            // While reloading, the tank advances only toward targets more than 18 away. Closer
            // targets hold it in place.
            if (tank.Cooldown > 0f) { if (t.Distance > 18f) MoveGround(tank, dt); return; }
            // The aim is fixed at this moment, so a soldier who leaves the marked spot during the
            // 1.6-second channel avoids the hit.
            tank.TelegraphPosition = t.Member.Position;
            tank.TelegraphPosition.y = map.GroundHeight(tank.TelegraphPosition) + 0.1f;
            tank.ChannelUntil = Elapsed + 1.6f; MarkEnemyAttack(tank, tank.TelegraphPosition, 1.6f);
            EventMessage = "IRONWOOD DREADNOUGHT — heavy cannon sighted on the marked position. Interrupt or break the siege engine.";
        }
        /// <summary>
        /// Ranged squads get +100 and members standing more than 2 above the tank get +20, minus
        /// the flat distance. Because candidates are within 30, any ranged member outranks any
        /// melee one. For example, ranged at 25 scores 75, while melee at 5 scores -5.
        /// </summary>
        DefenderTarget TimberSiegeTarget(EnemyState tank)
        {
            var best = new DefenderTarget(); float bestScore = float.NegativeInfinity;
            foreach (var d in Defenders)
            {
                if (!d.Alive || IsFriendlyFlying(d.Squad.Kind)) continue;
                // A cheap squad-level cull: a squad whose centre is more than 30 plus its member
                // reach away cannot have a member within 30.
                if (Mathf.Pow(30f + d.MemberReach, 2f) < FlatSqr(d.Position, tank.Position)) continue;
                foreach (var c in d.Members)
                {
                    if (!c.Alive || c.FrozenForWave || Mathf.Pow(30f, 2f) < FlatSqr(c.Position, tank.Position)) continue;
                    float score = (IsMelee(d.Squad.Kind) ? 0f : 100f)
                        + (c.Position.y - tank.Position.y > 2f ? 20f : 0f)
                        - FlatDistance(c.Position, tank.Position);
                    // The strict `<=` check keeps the first member found when scores tie.
                    if (score <= bestScore) continue; bestScore = score; best = new DefenderTarget { Squad = d, Member = c, Distance = FlatDistance(c.Position, tank.Position) };
                }
            }
            return best;
        }
        /// <summary>
        /// Flight time is distance/13, clamped. For example, 26 gives 2 s, 5 gives 0.8 s after
        /// clamping up from 0.38, and 40 gives 2.4 s.
        /// </summary>
        public static float TimberSiegeFlightSeconds(Vector3 from, Vector3 to) =>
            Mathf.Clamp(FlatDistance(from, to) / 13f, 0.8f, 2.4f);
        /// <summary>
        /// Deck guns poll every 0.5 s while no defender is within 12. After a volley they wait 2.8
        /// s. Each volley fires two shells from the left and right sides, each dealing 9×star-scale
        /// damage within radius 1.
        /// </summary>
        void TickTimberBossGuns(EnemyState tank)
        {
            if (Elapsed < tank.NextDeckShot) return;
            tank.NextDeckShot = Elapsed + 0.5f;
            var target = FindDefender(tank.Position, 12f, false);
            // The guns stop at 30 pending shells, while the main cannon's cap is 32.
            if (target.Member == null || timberShells.Count >= 30) return;
            tank.NextDeckShot = Elapsed + 2.8f;
            float scale = 1.45f * EnemyVisualScale(tank.Star) * Mathf.Max(1f, tank.ContractScale);
            // A rotation about the vertical axis by `Facing` turns each local offset into world
            // space.
            var right = Quaternion.Euler(0f, tank.Facing, 0f);
            for (int side = -1; side <= 1; side += 2)
            {
                // `side` takes the values -1 and +1 in turn, mirroring the 1.15 lateral offset.
                // The height of 1.05 and forward reach of 1.1 are scaled with the hull.
                Vector3 from = tank.Position + right * new Vector3(side * 1.15f, 1.05f, 1.1f) * scale;
                Vector3 to = target.Member.Position;
                int existing = Effects.Count; AddEffect(from, to, Amber, 0.55f, 1f, 0, false, -1,
                    default, 1, CouncilModel.Definitions.Length + 18, false, 1f, 8);
                if (Effects.Count != existing) timberShells.Add(new TimberShell { Source = tank, From = from, To = to, ImpactAt = Elapsed + 0.55f, Damage = 9f * CouncilModel.StarScale(tank.Star), Radius = 1f });
            }
        }
        public static Vector3 TimberSiegeShellPosition(Vector3 from, Vector3 to, float progress)
        {
            // Progress is clamped to 0..1. The arc lifts the straight line by up to 1.2 at
            // progress 0.5 and is flat at both ends.
            float t = Mathf.Clamp01(progress); return Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 1.2f;
        }
        void TickTimberShells()
        {
            // Outside live combat, or on a replica, every pending shell is discarded, so no shells
            // carry over between phases.
            if (replica || !Running || council.Phase != Phase.Combat) { timberShells.Clear(); return; }
            // The loop runs backwards so that `RemoveAt` does not shift shells that have not been
            // checked yet.
            for (int i = timberShells.Count - 1; i >= 0; i--)
            {
                var shell = timberShells[i]; if (Elapsed < shell.ImpactAt) continue;
                float radius = shell.Radius > 0f ? shell.Radius : 3.3f;
                ObserveIncomingAreaFire(shell.Source, shell.To, radius);
                foreach (var d in Defenders)
                {
                    if (!d.Alive || IsFriendlyFlying(d.Squad.Kind)) continue;
                    // The hit test is flat distance within the radius plus a vertical band under
                    // 2. Soldiers on a ledge above or below the impact point are untouched. Flying
                    // squads are skipped.
                    foreach (var c in d.Members) if (c.Alive && FlatSqr(c.Position, shell.To) <= radius * radius && Mathf.Abs(c.Position.y - shell.To.y) < 2f) DamageSoldier(d, c, shell.Damage, false);
                }
                AddEffect(shell.To, shell.To, new Color(1f, 0.46f, 0.14f), 0.85f, radius, 1, true, -1,
                    default, 1, CouncilModel.Definitions.Length + 18); OnImpact?.Invoke(2); timberShells.RemoveAt(i);
            }
        }
        /// <summary>
        /// Returns false only while this troll's last failed pursuit was toward this member and its
        /// 1.2-second block has not run out.
        /// </summary>
        bool TrollTargetReachableRecently(EnemyState troll, MemberCombatState member)
        {
            return !trollWalks.TryGetValue(troll.Id, out var w) || w.BlockedTarget != member.Id || Elapsed >= w.BlockedUntil;
        }

        /// <summary>
        /// The goal is a point 2.05 from the member on the troll's side. Being already on top of
        /// the member counts as success. On success the troll is marked off-road so it later walks
        /// back to its lane. On failure this member is blocked as a target for 1.2 seconds.
        /// </summary>
        bool MoveTrollPursuit(EnemyState troll, DefenderTarget target, float dt)
        {
            Vector3 heading = troll.Position - target.Member.Position; heading.y = 0f;
            if (heading.sqrMagnitude < 0.001f) return true;
            Vector3 goal = target.Member.Position + heading.normalized * 2.05f; goal.y = map.GroundHeight(goal);
            if (!trollWalks.TryGetValue(troll.Id, out var walk)) { walk = new TrollWalk(); trollWalks.Add(troll.Id, walk); }
            if (MoveTrollOnGround(troll, goal, dt, walk,
                    troll.Kind == EnemyKind.SkeletonGiant ? .95f : 0.65f)) { walk.OffRoad = true; return true; }
            walk.BlockedTarget = target.Member.Id; walk.BlockedUntil = Elapsed + 1.2f; return false;
        }

        /// <summary>
        /// Does nothing unless the pursuit walker left this enemy off-road. It searches lane points
        /// from 4 behind to 12 ahead of the current segment for the nearest one. It returns true
        /// while walking back, and false once the enemy is within 0.6 of that point and its segment
        /// has been resynced, so callers resume normal `MoveGround`.
        /// </summary>
        bool ReturnTrollToRoad(EnemyState troll, float dt)
        {
            if (!trollWalks.TryGetValue(troll.Id, out var walk) || !walk.OffRoad) return false;
            Vector3[] lane = troll.GarrisonSiteId >= 0
                ? map.GarrisonApproach(troll.GarrisonSiteId, WaveNumber) : map.Routes[troll.Route];
            int start = troll.GarrisonSiteId >= 0 ? troll.GarrisonSegment : troll.Segment;
            int join = Mathf.Clamp(start, 0, lane.Length - 1); float best = float.MaxValue;
            for (int i = Mathf.Max(0, start - 4); i < Mathf.Min(lane.Length, start + 13); i++)
            {
                float d = FlatSqr(troll.Position, lane[i]); if (d >= best) continue;
                best = d; join = i;
            }
            if (best < 0.6f * 0.6f)
            {
                walk.OffRoad = false; walk.Path = null;
                if (troll.GarrisonSiteId >= 0) troll.GarrisonSegment = join; else troll.Segment = join;
                return false;
            }
            // The result of the move is not checked, so a blocked step still reports true and the
            // caller skips `MoveGround` for this tick.
            MoveTrollOnGround(troll, lane[join], dt, walk,
                troll.Kind == EnemyKind.SkeletonGiant ? .95f : 0.65f); return true;
        }

        /// <summary>
        /// Checks the straight line to the goal, re-testing it every 0.4 s or whenever the goal
        /// shifts by more than 1. If the line is clear it steps straight there. Otherwise it
        /// follows a searched path, which is rebuilt when the goal moves by more than 2 or the path
        /// runs out. Every step is re-validated before it is applied.
        /// </summary>
        bool MoveTrollOnGround(EnemyState troll, Vector3 goal, float dt, TrollWalk walk, float clearance = 0.65f)
        {
            Vector3 next = goal;
            if (Elapsed >= walk.DirectUntil || FlatSqr(goal, walk.DirectGoal) > 1f)
            {
                walk.DirectGoal = goal;
                walk.DirectUntil = Elapsed + 0.4f;
                walk.DirectClear = map.CombatGroundSegment(troll.Position, goal, clearance);
            }
            if (!walk.DirectClear)
            {
                if (walk.Path == null || FlatSqr(goal, walk.Goal) > 4f || walk.Next >= walk.Path.Length)
                {
                    // A failed or finished path waits out `RepathAt` before another search, so a
                    // stuck troll searches at most once per 1.2 seconds.
                    if (Elapsed < walk.RepathAt) return false;
                    // The search budget is shared by all trolls and resets when `Elapsed` changes.
                    // At 3 searches the move reports true without moving.
                    if (trollSearchTick != Elapsed) { trollSearchTick = Elapsed; trollSearches = 0; }
                    if (trollSearches >= 3) return true;
                    trollSearches++;
                    walk.RepathAt = Elapsed + 1.2f;
                    walk.Goal = goal;
                    walk.Next = 0;
                    // `RepathAt` is already pushed forward, so a failed search also waits 1.2 s
                    // before it is retried.
                    if (!map.TryCombatGroundPath(troll.Position, goal, troll.Position, 64f, clearance, out walk.Path)) return false;
                }
                while (walk.Next < walk.Path.Length && FlatSqr(troll.Position, walk.Path[walk.Next]) < 0.12f) walk.Next++;
                if (walk.Next >= walk.Path.Length) return false;
                next = walk.Path[walk.Next];
            }
            else walk.Path = null;

            Vector3 stepped = Vector3.MoveTowards(troll.Position, next, EffectiveSpeed(troll) * dt);
            // A step blocked by terrain drops the path, which forces a fresh search once the
            // repath delay allows it.
            if (!map.CombatGroundSegment(troll.Position, stepped, clearance)) { walk.Path = null; return false; }
            stepped.y = map.GroundHeight(stepped); Face(troll, next); troll.Position = stepped; return true;
        }

        public static bool UndeadAssaultKind(EnemyKind kind) => kind switch
        {
            EnemyKind.Skeleton or EnemyKind.SkeletonArcher or EnemyKind.SkeletonGiant or EnemyKind.DeathKnight => true,
            _ => false
        };
        /// <summary>
        /// Returns an empty string for kinds that have no undead hint.
        /// </summary>
        public static string UndeadThreatHint(EnemyKind kind) => kind switch
        {
            EnemyKind.SkeletonGiant => "Ossuary giant: a huge armored skeleton wielding a two-handed spiked mace. Its 1.2s overhead wind-up marks a fixed 3.6m impact circle for 34 melee damage and a brief stun. Move away or interrupt it. Unlike trolls, it never regenerates.",
            EnemyKind.SkeletonArcher => "Crypt archer: draws a real bow before loosing an arcing arrow at ground or air troops within 21m. The arrow is aimed at release and can miss a moving soldier. Melee pressure and stuns stop its volleys.",
            _ => ""
        };

        /// <summary>
        /// Acts only on wave 12. It moves death knights onto the first spawn index of each packet
        /// and keeps the relative order of everything else. For example, with 8 spawns, first
        /// indices {0,5} and 2 knights, the knights land at 0 and 5. Extra knights fill the tail
        /// once the other units run out.
        /// </summary>
        static void ArrangeUndeadAssault(List<EnemySpawn> army, int wave, int players)
        {
            if (wave != 12) return;
            var knights = new Queue<EnemySpawn>(); var mates = new Queue<EnemySpawn>();
            var firstColumns = new HashSet<int>();
            foreach (var e in army) if (e.Kind == EnemyKind.DeathKnight) knights.Enqueue(e); else mates.Enqueue(e);
            foreach (var p in BuildPacketPlan(wave, players)) firstColumns.Add(p.FirstSpawn);
            // Because `&&` binds tighter than `||`, a slot takes a knight when it opens a packet
            // and knights remain, or when no other units remain. The two queues together hold
            // exactly `army.Count` entries.
            for (int i = 0; i < army.Count; i++)
                army[i] = firstColumns.Contains(i) && knights.Count > 0 || mates.Count == 0
                    ? knights.Dequeue() : mates.Dequeue();
        }

        void TickSkeletonArcher(EnemyState archer, float dt)
        {
            // Waits until the current draw animation has finished before it retargets or moves.
            if (archer.AttackUntil > Elapsed) return;
            var target = FindDefender(archer.Position, SkeletonArcherRange, true);
            if (target.Member == null) { MoveGround(archer, dt); return; }
            Face(archer, target.Member.Position);
            // A fresh shot happens at most every 2.6 s and deals 11×star-scale damage through the
            // projectile queue.
            if (archer.Cooldown > 0f) return;
            archer.Cooldown = 2.6f;
            MarkEnemyAttack(archer, target.Member.Position, 1.2f);
            QueueEnemyProjectile(archer, target, 11f * CouncilModel.StarScale(archer.Star), 0f, 0.65f);
        }

        /// <summary>
        /// The giant melees through a fixed-circle wind-up. When its target is within 2.6 and its
        /// cooldown is ready, it locks the target's spot, and 1.2 s later it deals 34×star-scale
        /// damage within 3.6 of that spot. Failed pursuit clears its melee target and sends it back
        /// toward its lane.
        /// </summary>
        void TickSkeletonGiant(EnemyState giant, float dt)
        {
            if (giant.ChannelUntil > 0f)
            {
                if (Elapsed < giant.ChannelUntil) return;
                giant.ChannelUntil = 0f;
                EnemyArea(giant.TelegraphPosition, 3.6f, 34f * CouncilModel.StarScale(giant.Star), true);
                AddEffect(giant.TelegraphPosition, giant.TelegraphPosition, new Color(0.67f, 0.63f, 0.47f), 0.8f, 3.6f, 1, true, -1,
                    default, 1, CouncilModel.Definitions.Length + 21, true);
                return;
            }
            if (giant.AttackUntil > Elapsed) return;
            var target = TrollTarget(giant);
            if (target.Member == null)
            {
                // False here means the giant is already on its lane or has just rejoined it, so
                // the normal route march continues.
                if (!ReturnTrollToRoad(giant, dt)) MoveGround(giant, dt);
                return;
            }
            Face(giant, target.Member.Position);
            if (target.Distance > 2.6f)
            {
                if (!MoveTrollPursuit(giant, target, dt))
                {
                    giant.MeleeTargetMemberId = -1;
                    if (!ReturnTrollToRoad(giant, dt)) MoveGround(giant, dt);
                }
                return;
            }
            if (giant.Cooldown > 0f) return;
            giant.TelegraphPosition = target.Member.Position;
            giant.ChannelUntil = Elapsed + 1.2f;
            // The 4.4-second cooldown starts with the wind-up, so about 3.2 s are left after the
            // smash.
            giant.Cooldown = 4.4f;
            MarkEnemyAttack(giant, giant.TelegraphPosition, SkeletonGiantAttackDuration);
        }

        void ResetWarbossCombat()
        {
            orcCommandCharges.Clear(); orcCommandReadyAt.Clear(); orcCommandStunReadyAt.Clear(); expiredCommandCharges.Clear();
        }
        /// <summary>
        /// Returns the first living warboss in `warbosses` that is within 12. Kinds other than orc
        /// warriors never have a commander.
        /// </summary>
        EnemyState OrcCommander(EnemyState orc)
        {
            if (orc.Kind != EnemyKind.OrcWarrior) return null;
            foreach (var boss in warbosses)
                if (boss.Alive && FlatSqr(orc.Position, boss.Position) <= 12f * 12f) return boss;
            return null;
        }
        /// <summary>
        /// Affects only warbosses, and orc warriors that hold an active command charge, and only
        /// while they are mid-phase. It ends the action at once and leaves at least 1 s of
        /// cooldown.
        /// </summary>
        void CancelWarbossAction(EnemyState enemy)
        {
            if (enemy.Kind != EnemyKind.Warboss && enemy.Kind != EnemyKind.OrcWarrior) return;
            if (enemy.Kind == EnemyKind.OrcWarrior && !orcCommandCharges.ContainsKey(enemy)) return;
            if (enemy.CreaturePhase == 0) return;
            enemy.CreaturePhase = 0; enemy.CreaturePhaseUntil = 0f; enemy.Charging = false;
            enemy.AttackUntil = Elapsed; enemy.Cooldown = Mathf.Max(enemy.Cooldown, 1f);
            orcCommandCharges.Remove(enemy);
        }
        /// <summary>
        /// A phase machine: 0 chases or starts a swing, 1 is the wind-up, and 2 is a 0.5-second
        /// recovery after the cleave resolves. A stun, or knockback faster than about 0.22 per
        /// second, cancels the phase.
        /// </summary>
        void TickWarboss(EnemyState boss, float dt)
        {
            if (!boss.Alive || boss.StunnedUntil > Elapsed || boss.KnockbackVelocity.sqrMagnitude > 0.05f)
            { CancelWarbossAction(boss); return; }
            if (boss.CreaturePhase == 1)
            {
                if (Elapsed < boss.CreaturePhaseUntil) return;
                boss.CreaturePhase = 2; boss.CreaturePhaseUntil = Elapsed + 0.5f;
                // The cooldown is set when the blow lands, not when the wind-up starts.
                boss.Cooldown = WarbossCleaveCooldown; ResolveWarbossCleave(boss); return;
            }
            if (boss.CreaturePhase == 2)
            {
                if (Elapsed < boss.CreaturePhaseUntil) return;
                boss.CreaturePhase = 0; boss.CreaturePhaseUntil = 0f;
            }
            if (boss.AttackUntil > Elapsed) return;
            var target = TrollTarget(boss);
            if (target.Member == null)
            {
                if (!ReturnTrollToRoad(boss, dt)) MoveGround(boss, dt);
                return;
            }
            // Pulling the boss out of the march group stops it from dragging followers into its
            // chase.
            BreakMarch(boss); marchFollowers.Remove(boss.Id); Face(boss, target.Member.Position);
            // The boss engages within 4.9, inside the cleave's 5.5 reach, so the target starts the
            // swing within range.
            if (target.Distance > 4.9f)
            {
                if (!MoveTrollPursuit(boss, target, dt)) { boss.MeleeTargetMemberId = -1; if (!ReturnTrollToRoad(boss, dt)) MoveGround(boss, dt); }
                return;
            }
            if (boss.Cooldown > 0f) return;
            // The cone's origin and aim are frozen at the start of the wind-up. Soldiers dodge by
            // leaving that cone, not by moving relative to the boss.
            boss.CreatureFrom = boss.Position;
            boss.CreatureTo = target.Member.Position;
            boss.CreaturePhase = 1;
            boss.CreaturePhaseUntil = Elapsed + WarbossCleaveWindup;
            MarkEnemyAttack(boss, boss.CreatureTo, 1.6f);
            AddEffect(boss.CreatureFrom, boss.CreatureTo, Amber, WarbossCleaveWindup, 5.5f, 1, false, -1,
                default, 1, CouncilModel.Definitions.Length + 12, true, 1f, 41);
        }

        /// <summary>
        /// A point is hit if it is within 5.5 flat and within 60° of the aim, since a dot product
        /// of at least 0.5 means cos 60°, giving a 120° cone. For example, at 4 away and 45°
        /// off-aim the dot is 0.707 and the point is hit, while at 70° the dot is 0.34 and it is
        /// missed. A point at the origin always counts.
        /// </summary>
        public static bool InsideWarbossCleave(Vector3 origin, Vector3 aim, Vector3 point)
        {
            Vector3 flat = point - origin; flat.y = 0f;
            Vector3 facing = aim - origin; facing.y = 0f;
            return flat.sqrMagnitude <= 5.5f * 5.5f
                && (flat.sqrMagnitude < 0.001f || (facing.sqrMagnitude > 0.001f
                && Vector3.Dot(flat.normalized, facing.normalized) >= 0.5f));
        }

        /// <summary>
        /// Besides the cone, a soldier must be within 1.6 vertically and have a clear ground line
        /// from the boss, so walls and cliffs shield them. Damage is 30×star-scale.
        /// </summary>
        void ResolveWarbossCleave(EnemyState boss)
        {
            if (!boss.Alive) return;
            foreach (var d in Defenders)
                if (d.Alive && !IsFriendlyFlying(d.Squad.Kind))
                    foreach (var c in d.Members)
                        if (c.Alive && InsideWarbossCleave(boss.CreatureFrom, boss.CreatureTo, c.Position)
                            && Mathf.Abs(c.Position.y - boss.CreatureFrom.y) <= 1.6f
                            && map.CombatGroundSegment(boss.CreatureFrom, c.Position, 0.35f))
                            DamageSoldier(d, c, 30f * CouncilModel.StarScale(boss.Star), true);
            MarkEnemyAttack(boss, boss.CreatureTo, 0.5f);
            AddEffect(boss.CreatureFrom, boss.CreatureTo, Amber, 0.65f, 5.5f, 1, false, -1,
                default, 1, CouncilModel.Definitions.Length + 12, true, 1f, 42);
            OnImpact?.Invoke(1);
        }
        /// <summary>
        /// Starts a 0.45-second command charge only when an idle orc is 3.5 to 11 from a grounded
        /// target at roughly the same height. The orc's 10-second cooldown and the target's
        /// 5-second stun cooldown must both have expired, and a living warboss must be within 12.
        /// At most 6 charges can be active at once.
        /// </summary>
        bool TryStartOrcCommandCharge(EnemyState orc, DefenderTarget target)
        {
            if (orc.Kind != EnemyKind.OrcWarrior || !orc.Alive || orc.StunnedUntil > Elapsed
                || orc.KnockbackVelocity.sqrMagnitude > 0.05f || orc.OrcForceReturn || orc.AttackUntil > Elapsed
                || orc.WhirlwindUntil > Elapsed || orc.WhirlwindWindupUntil > Elapsed || target.Member == null
                || !target.Member.Alive || target.Member.FrozenForWave || IsFriendlyFlying(target.Squad.Squad.Kind)) return false;
            float dist = FlatDistance(orc.Position, target.Member.Position);
            if (dist < 3.5f || dist > 11f || Mathf.Abs(target.Member.Position.y - orc.Position.y) > 1.6f
                || (orcCommandReadyAt.TryGetValue(orc, out float readyAt) && Elapsed < readyAt)
                || (orcCommandStunReadyAt.TryGetValue(target.Member, out float stunReadyAt) && Elapsed < stunReadyAt))
                return false;
            var commander = OrcCommander(orc); if (commander == null) return false;
            // Dead chargers are gathered into a reusable buffer first, because removing keys from
            // `orcCommandCharges` while enumerating it would throw.
            expiredCommandCharges.Clear();
            foreach (var active in orcCommandCharges)
                if (!active.Key.Alive) expiredCommandCharges.Add(active.Key);
            foreach (var expired in expiredCommandCharges) { CancelWarbossAction(expired); orcCommandCharges.Remove(expired); }
            if (orcCommandCharges.Count >= 6) return false;
            Vector3 aim = target.Member.Position - orc.Position; aim.y = 0f;
            // The shock point stops 1.2 short of the target on the orc's side. The 3.5 minimum
            // distance guarantees that `aim` is never zero here.
            Vector3 shockPosition = target.Member.Position - aim.normalized * 1.2f;
            shockPosition.y = map.GroundHeight(shockPosition);
            if (!map.CombatGroundSegment(orc.Position, shockPosition, 0.35f)) return false;
            orc.CreatureFrom = orc.Position; orc.CreatureTo = shockPosition; orc.CreaturePhase = 1;
            orc.CreaturePhaseUntil = Elapsed + 0.45f; orc.Charging = false;
            orcCommandCharges[orc] = new OrcCommandCharge { Commander = commander, Target = target };
            // Both cooldowns are committed before the trail check, so a charge aborted by a full
            // trail still spends them.
            orcCommandReadyAt[orc] = Elapsed + 10f;
            orcCommandStunReadyAt[target.Member] = Elapsed + 5f;
            orc.OrcTrail ??= new List<Vector3>(16);
            // A trail point is added only after the orc has moved more than 0.1 from the last one.
            // A trail that already holds 64 points aborts the charge and forces the orc to return.
            if (orc.OrcTrail.Count == 0 || FlatSqr(orc.OrcTrail[orc.OrcTrail.Count - 1], orc.Position) > 0.01f)
            {
                if (orc.OrcTrail.Count >= 64)
                {
                    orcCommandCharges.Remove(orc); orc.CreaturePhase = 0; orc.OrcForceReturn = true; return false;
                }
                orc.OrcTrail.Add(orc.Position);
            }
            ReleaseOrcContact(orc);
            BreakMarch(orc); marchFollowers.Remove(orc.Id); Face(orc, shockPosition);
            MarkEnemyAttack(orc, shockPosition, 0.45f);
            AddEffect(orc.Position, shockPosition, Amber, 0.45f, 0.7f, 1, false, -1,
                default, 1, CouncilModel.Definitions.Length, true, 1f, 43);
            return true;
        }
    }
}
