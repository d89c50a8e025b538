/*
 * Runs the Blackwake waves and several close-combat rules of the battle simulation.
 * AddBlackwakeTroops rewrites a wave's spawn list, and InitializeBlackwakeEnemy then marks which
 * spawned enemies are infected. TickBlackwake drops the wave's scheduled meteors and resolves
 * every delayed hit in blackwakeShots; troll lashes from TickBlackwakeMutation are added to the
 * same list, which holds at most 24 pending shots. The Bridgebreaker fields are set by
 * InitializeBridgebreaker and then read and updated by TickBridgebreakerMarch. Cannon orders are
 * checked and stored on the outpost by TryCannonOrder and read back by TryOrderedCannonAim, which
 * also clears a focus order once its target becomes invalid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        // Air units stay above the ground grid.
        bool TryAutoResponsePath(DefenderState squad, MemberCombatState member, Vector3 goal, float radius, float body, bool flying, out Vector3[] path)
        {
            // A flying member's path is one waypoint straight at the goal; ground members get a
            // path from the map that is bounded by the squad's anchor, radius and body size.
            if (flying) { path = new[] { goal }; return true; }
            return map.TryCombatGroundPath(member.BodyPosition, goal, squad.Anchor, radius, body, out path);
        }
        bool MoveAutoResponseSoldier(DefenderState squad, MemberCombatState member, float dt)
        {
            // Returns false, having changed nothing, when a combat order is active or there is no
            // valid auto-response with navigation.
            if (squad.CombatOrder.Active || !autoResponses.TryGetValue(squad.Squad.Id, out AutoResponse response) ||
                !ValidAutoThreat(response) || response.Navigation == null) return false;
            // Each member has its own path, and nav.Next holds that member's next waypoint index.
            SquadNavigation nav = response.Navigation; Vector3[] path = nav.Paths[member.Index];
            if (path == null) return false;
            // A scout brigade member with rifle ammo left uses the rifle's range; all others use
            // the squad's range.
            bool ranger = squad.Squad.Kind == UnitKind.ScoutBrigade && member.RifleAmmo > 0;
            float weaponRange = ranger ? ScoutRifleRange(squad) : Range(squad);
            // While the member can fire on the threat from where it stands, it targets and faces
            // the threat and does not move.
            if (CanReturnFire(squad, member.Position, response.Threat, weaponRange, ranger))
            {
                member.TargetEnemyId = response.Threat.Id;
                FaceSoldier(member, response.Threat.Position, dt);
                // Re-tasking to this path later before reaching the waypoints must not
                // walk them in behind the Council's back.
                nav.Next[member.Index] = path.Length;
                return true;
            }
            // Out of firing reach, the member drops contact and its target before walking.
            ReleaseContact(squad, member);
            member.TargetEnemyId = -1;
            // Movement begins only after the attack, cast or lunge in progress has finished.
            if (member.AttackUntil > Elapsed || member.CastUntil > Elapsed || member.LungeUntil > Elapsed) return true;
            // After the last waypoint the member stands and faces the threat.
            if (nav.Next[member.Index] >= path.Length) { FaceSoldier(member, response.Threat.Position, dt); return true; }
            Vector3 way = path[nav.Next[member.Index]];
            // 0.09 is 0.3m squared, so a waypoint within 0.3m on the flat counts as reached and
            // the index moves on.
            if (FlatSqr(member.BodyPosition, way) < 0.09f) { nav.Next[member.Index]++; nav.LastProgressAt = Elapsed; return true; }
            bool flying = IsFriendlyFlying(squad.Squad.Kind);
            // The step is the speed times dt; at a speed of 5 and dt 0.02 the member moves 0.1m.
            Vector3 next = flying ? Vector3.MoveTowards(member.BodyPosition, way, CombatMoveSpeed(squad.Squad.Kind) * dt)
                : SteerMelee(squad, member, way, CombatMoveSpeed(squad.Squad.Kind) * dt);
            // LastProgressAt is refreshed only when the member actually moved more than 0.01m
            // (0.0001 squared), so a blocked member lets it go stale.
            if (FlatSqr(next, member.BodyPosition) > 0.0001f) nav.LastProgressAt = Elapsed;
            FaceSoldier(member, way, dt);
            // Height is set from the ground: 7m up for flying members, 0.02m for ground members.
            next.y = map.GroundHeight(next) + (flying ? 7f : 0.02f);
            // Post follows the body, so the member keeps the spot it walked to.
            member.Post = member.BodyPosition = next;
            // Knockback displacement decays at 2.2m per second; a 3m shove is gone in about 1.4s.
            member.Displacement = Vector3.MoveTowards(member.Displacement, Vector3.zero, dt * 2.2f);
            member.Position = member.BodyPosition + member.Displacement;
            // Only ground members update their occupied cell.
            if (!flying) UpdateFriendlyCell(squad, member);
            return true;
        }

        /// <summary>
        /// Waves 19, 21, 23 and 25 get 3, 5, 6 and 8 meteors; every other wave gets none.
        /// </summary>
        public static int BlackwakeMeteorCount(int wave) =>
            wave == 25 ? 8 : wave == 23 ? 6 : wave == 21 ? 5 : wave == 19 ? 3 : 0;
        /// <summary>
        /// Blackwake troops appear on waves 19, 20, 21 and 25 and on RiftBossWave.
        /// </summary>
        public static bool BlackwakeWave(int wave) => wave == 19 || wave == 20 || wave == 21 || wave == RiftBossWave || wave == 25;
        /// <summary>
        /// Seven enemy kinds count as the blight faction; they are always infected.
        /// </summary>
        public static bool BlightFaction(EnemyKind kind) => kind == EnemyKind.BlightHurler || kind == EnemyKind.HuskCarrier ||
            kind == EnemyKind.Parasite || kind == EnemyKind.BlackwakeThrall || kind == EnemyKind.FallenVanguard ||
            kind == EnemyKind.FallenRanger || kind == EnemyKind.RiftHorror;

        /// <summary>
        /// The first meteor is due at 30s of elapsed battle time.
        /// </summary>
        void ResetBlackwake()
        {
            blackwakeShots.Clear();
            blackwakeMeteors = 0; nextBlackwakeMeteor = 30f;
        }
        /// <summary>
        /// Stays true while meteors remain for this wave or delayed shots are still unresolved.
        /// </summary>
        bool BlackwakePending => blackwakeMeteors < BlackwakeMeteorCount(WaveNumber) || blackwakeShots.Count > 0;
        static void AddBlackwakeTroops(List<EnemySpawn> army, int wave)
        {
            // On non-Blackwake waves the spawn list is left untouched.
            if (!BlackwakeWave(wave)) return;
            float units = army.Count;
            float share = wave == 25 ? 0.28f : wave == 19 ? 0.22f : 0.24f;
            // The number of conversions is the spawn count times the share, rounded up; 50 spawns
            // on wave 19 give ceil(11) = 11, on wave 25 ceil(14) = 14.
            int target = Mathf.CeilToInt(units * share), replaced = 0;
            // Convert only ordinary ground troops — never invasion vehicles, Death Knights or Skeleton Giants.
            int i = 0;
            // i only moves forward, so each spawn is looked at once and skipped kinds keep their
            // place in the list.
            while (replaced < target && i < army.Count)
            {
                while (i < army.Count && (InvasionVehicle(army[i].Kind) ||
                    army[i].Kind == EnemyKind.DeathKnight || army[i].Kind == EnemyKind.SkeletonGiant)) i++;
                if (i >= army.Count) break;
                // On wave 25 the first two of every four conversions become BlightHurler then
                // HuskCarrier; otherwise a cycle of seven gives Parasite, Orc, FallenVanguard,
                // FallenRanger, then Troll three times. For example, conversion 6 on wave 25 has 6
                // % 4 = 2 and 6 % 7 = 6, so it becomes a Troll.
                EnemyKind infected = wave == 25 && replaced % 4 < 2
                    ? (replaced % 4 == 0 ? EnemyKind.BlightHurler : EnemyKind.HuskCarrier)
                    : replaced % 7 == 0 ? EnemyKind.Parasite : replaced % 7 == 1 ? EnemyKind.Orc
                    : replaced % 7 == 2 ? EnemyKind.FallenVanguard : replaced % 7 == 3 ? EnemyKind.FallenRanger
                    : EnemyKind.Troll;
                // A converted spawn keeps its star but is raised to at least 2 from RiftBossWave
                // onward, otherwise to at least 1.
                army[i] = new EnemySpawn(infected, Mathf.Max(army[i].Star, wave >= RiftBossWave ? 2 : 1));
                i++; replaced++;
            }
        }
        void InitializeBlackwakeEnemy(EnemyState enemy)
        {
            // Troll, Orc and OrcBrute become infected on a Blackwake wave only when their Id is
            // divisible by 3.
            enemy.BlackwakeInfected = BlightFaction(enemy.Kind) ||
                (BlackwakeWave(WaveNumber) && (enemy.Kind == EnemyKind.Troll || enemy.Kind == EnemyKind.Orc || enemy.Kind == EnemyKind.OrcBrute) && enemy.Id % 3 == 0);
            // Infected enemies outside the blight faction get 1.3x max health from wave 19 on, and
            // current health is reset to the new max; 200 becomes 260.
            if (enemy.BlackwakeInfected && WaveNumber >= 19 && !BlightFaction(enemy.Kind))
                enemy.Health = enemy.MaxHealth = enemy.MaxHealth * 1.3f;
        }
        void TickBlackwake()
        {
            // A meteor fires only when one is still owed, its time has come and fewer than 24
            // shots are pending.
            if (blackwakeMeteors < BlackwakeMeteorCount(WaveNumber) && Elapsed >= nextBlackwakeMeteor && blackwakeShots.Count < 24)
            {
                Vector3 aim = MapMeteorAim(blackwakeMeteors);
                // The effect count is checked so that the shot and the counter advance only if the
                // warning effect was really added; otherwise the meteor is retried on a later
                // tick.
                int before = Effects.Count;
                // The warning falls from an offset of (-22, 60, -18) onto the aim over 3.2s,
                // matching the shot's landing time and 3.8m radius.
                AddEffect(aim + new Vector3(-22f, 60f, -18f), aim, new Color(0.11f, .025f, .15f), 3.2f, 3.8f, 0, false, -1, new Vector3(), 1,
                    CouncilModel.Definitions.Length + (int)EnemyKind.Troll, true, 1f, BlackwakeMeteorSequence, 1, null);
                if (Effects.Count > before)
                {
                    blackwakeShots.Add(new BlackwakeShot { Aim = aim, At = Elapsed + 3.2f, Damage = 18f, Radius = 3.8f, Meteor = true });
                    // Meteor times are absolute: after the first at 30s, the next are due at 56s,
                    // 82s, 108s and so on.
                    blackwakeMeteors++; nextBlackwakeMeteor = 30 + blackwakeMeteors * 26;
                    EventMessage = "BLACKWAKE METEOR — the marked ground cracks. Move clear; parasites are inside!";
                }
            }
            // Iterating backwards keeps the indices of unvisited shots valid across RemoveAt.
            for (int i = blackwakeShots.Count - 1; i >= 0; i--)
            {
                BlackwakeShot shot = blackwakeShots[i];
                if (Elapsed < shot.At) continue;
                blackwakeShots.RemoveAt(i);
                // Ground only: a shot never reaches the airships.
                foreach (DefenderState squad in Defenders) if (squad.Alive) foreach (MemberCombatState m in squad.Members)
                    if (m.Alive && !m.FrozenForWave && FlatSqr(m.Position, shot.Aim) <= shot.Radius * shot.Radius && Mathf.Abs(m.Position.y - shot.Aim.y) < 3f)
                        DamageSoldier(squad, m, shot.Damage, false);
                if (shot.Meteor)
                {
                    // Six crawlers around the marked footprint.
                    EnemyState surfaced = new EnemyState { Route = blackwakeMeteors % 4, Segment = 1, Star = WaveNumber >= RiftBossWave ? 2 : 1 };
                    for (int n = 0; n < 6; n++)
                    {
                        // The six points are 60 degrees apart on a 1.2m circle around the aim,
                        // each set to ground height.
                        float ang = n * Mathf.PI / 3f; Vector3 p = shot.Aim + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 1.2f; p.y = map.GroundHeight(p);
                        ReleaseParasite(surfaced, p);
                    }
                }
                // Meteors have no source, so their impact effect uses the Troll kind.
                int sourceKind = shot.Source != null ? (int)shot.Source.Kind : (int)EnemyKind.Troll;
                AddEffect(shot.Aim, shot.Aim, new Color(0.14f, 0.03f, 0.17f), 1f, shot.Radius, 1, true, -1, new Vector3(), 1,
                    CouncilModel.Definitions.Length + sourceKind, false, 1f, 96, 1, null);
            }
        }

        // A meteor lands on clear ground beside a living ground squad, or near the road.
        Vector3 MapMeteorAim(int index)
        {
            List<DefenderState> defenses = new List<DefenderState>();
            foreach (DefenderState squad in Defenders) if (squad.Alive && !IsFriendlyFlying(squad.Squad.Kind)) defenses.Add(squad);
            // Meteors cycle through the living ground squads by index; with none, the fallback
            // alternates x between -95 and 95 and moves z by 24 per meteor, so index 2 gives (-95,
            // 0, -52).
            Vector3 cluster = defenses.Count > 0 ? defenses[index % defenses.Count].Position : new Vector3(index % 2 == 0 ? -95 : 95, 0f, -100f + index * 24f);
            for (int n = 0; n < 12; n++)
            {
                // Twelve candidates 30 degrees apart on a 5m ring; the start angle shifts by 1.7
                // rad per meteor, and the first candidate with 1m of clear ground is used.
                float angle = index * 1.7f + n * Mathf.PI / 6f;
                Vector3 point = cluster + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5f; point.y = map.GroundHeight(point);
                if (map.CombatGroundClear(point, 1f)) return point;
            }
            // If no candidate is clear, the meteor lands on the road point nearest the cluster.
            return ClosestRoadPoint(cluster);
        }
        // An infected enemy may goad the nearest visible defender with a Blackwake lash.
        void TickBlackwakeMutation(EnemyState enemy)
        {
            // Rift Horrors and Fallen Rangers are skipped, as are stunned enemies and enemies
            // still on cooldown.
            if (!enemy.BlackwakeInfected || enemy.Kind == EnemyKind.RiftHorror || enemy.Kind == EnemyKind.FallenRanger || enemy.StunnedUntil > Elapsed || Elapsed < enemy.NextBlackwakeAttack) return;
            var trollAbility = enemy.Kind == EnemyKind.Troll;
            // Trolls search 16m for a target; other infected enemies search 4.1m.
            DefenderTarget target = FindDefender(enemy.Position, trollAbility ? 16f : 4.1f, trollAbility, false);
            // With no target found the enemy checks again in 0.5s; a hit sets the full cooldown
            // below instead.
            enemy.NextBlackwakeAttack = Elapsed + .5f;
            if (target.Member == null) return;
            enemy.NextBlackwakeAttack = Elapsed + (trollAbility ? 5.5f : 4.5f);
            Vector3 from = enemy.Position + Vector3.up * (trollAbility ? 4.8f : 1.8f);
            Vector3 at = target.Member.Position + Vector3.up * .4f;
            if (trollAbility)
            {
                // When the shared 24-shot list is full, the troll's lash is dropped after its
                // cooldown has already been set.
                if (blackwakeShots.Count >= 24) return;
                // The troll's lash lands 1.1s later at the target's current spot, so a defender
                // who moves 1.5m away avoids it.
                blackwakeShots.Add(new BlackwakeShot { Source = enemy, Aim = at, At = Elapsed + 1.1f, Radius = 1.5f, Damage = 12f * CouncilModel.StarScale(enemy.Star) });
                AddEffect(from, at, new Color(0.11f, .02f, .17f), 1.1f, 1.5f, 0, false, -1, new Vector3(), 1,
                    CouncilModel.Definitions.Length + (int)enemy.Kind, false, 1f, 96, 1, null);
                return;
            }
            // Non-troll lashes hit at once for 7 times the star scale.
            DamageSoldier(target.Squad, target.Member, 7f * CouncilModel.StarScale(enemy.Star), true);
            AddEffect(from, at, new Color(.09f, .015f, .13f), .5f, .22f, 0, false, -1, new Vector3(), 1,
                CouncilModel.Definitions.Length + (int)enemy.Kind, false, 1f, BlackwakeLashSequence, 1, null);
        }
        // A Fallen Ranger shoots the nearest defender; other Blackwake troops close in and strike.
        void TickBlackwakeTroop(EnemyState enemy, float dt)
        {
            // Fallen Rangers keep walking their route until a defender is within 14.5m, then fire
            // a projectile every 2.2s for 14 times the star scale.
            if (enemy.Kind == EnemyKind.FallenRanger)
            {
                DefenderTarget range = FindDefender(enemy.Position, 14.5f, true, false);
                if (range.Member == null) { MoveGround(enemy, dt, 1f, null); return; }
                Face(enemy, range.Member.Position);
                if (enemy.Cooldown <= 0f)
                {
                    enemy.Cooldown = 2.2f; MarkEnemyAttack(enemy, range.Member.Position, 1.2f);
                    QueueEnemyProjectile(enemy, range, 14f * CouncilModel.StarScale(enemy.Star), 0f, .65f);
                }
                return;
            }
            // With no target, the enemy returns to the road if it can and otherwise keeps marching
            // its route.
            var trollRoad = TrollTarget(enemy);
            if (trollRoad.Member == null) { if (!ReturnTrollToRoad(enemy, dt)) MoveGround(enemy, dt, 1f, null); return; }
            // Beyond 2.2m it pursues, falling back to the road and then to the route if pursuit
            // fails.
            if (trollRoad.Distance > 2.2f)
            {
                if (!MoveTrollPursuit(enemy, trollRoad, dt) && !ReturnTrollToRoad(enemy, dt)) MoveGround(enemy, dt, 1f, null);
                return;
            }
            Face(enemy, trollRoad.Member.Position);
            // In reach it strikes every 1.6s for 9 times the star scale.
            if (enemy.Cooldown > 0f) return;
            enemy.Cooldown = 1.6f; MarkEnemyAttack(enemy, trollRoad.Member.Position, .8f);
            DamageSoldier(trollRoad.Squad, trollRoad.Member, 9f * CouncilModel.StarScale(enemy.Star), true);
        }
        void TickRiftHorror(EnemyState horror, float dt)
        {
            // A positive ChannelUntil means a telegraphed slam is pending; when it expires, the
            // slam hits a 5m area for 26 times the star scale and hits outposts within 6m (36
            // squared) for 240 times the star scale, then a 7s cooldown starts.
            if (horror.ChannelUntil > 0f)
            {
                if (Elapsed < horror.ChannelUntil) return;
                horror.ChannelUntil = 0f; horror.Cooldown = 7f;
                EnemyArea(horror.TelegraphPosition, 5f, 26f * CouncilModel.StarScale(horror.Star), false, .8f);
                foreach (ForwardOutpostState outpost in Outposts.States)
                    if (outpost.Targetable && FlatSqr(outpost.Position, horror.TelegraphPosition) < 36f)
                        Outposts.Damage(outpost.Id, 240f * CouncilModel.StarScale(horror.Star), Elapsed, WaveNumber);
                AddEffect(horror.Position + Vector3.up * 16f, horror.TelegraphPosition, new Color(.1f, .01f, .16f), 1f, 5f, 1, true, -1, new Vector3(), 1,
                    CouncilModel.Definitions.Length + (int)horror.Kind, true, 1f, BlackwakeLashSequence, 1, null);
                return;
            }
            // Finds the nearest built, targetable outpost by squared flat distance.
            ForwardOutpostState nearestOutpost = null; float nearest = float.MaxValue;
            foreach (ForwardOutpostState outpost in Outposts.States) if (outpost.Targetable && outpost.Built)
                {
                    float distance = FlatSqr(outpost.Position, horror.Position);
                    if (distance < nearest) { nearest = distance; nearestOutpost = outpost; }
                }
            DefenderTarget airTarget = BossClusterTarget(horror, 28f, true);
            // Objective priority is an outpost, then a defender found by BossClusterTarget within
            // 28m, then the barrier.
            Vector3 objective = nearestOutpost != null ? nearestOutpost.Position : airTarget.Member != null ? airTarget.Member.Position : map.BarrierPosition;
            // Farther than 20m, the horror walks toward the objective and does not attack.
            if (FlatSqr(objective, horror.Position) > 20f * 20f)
            {
                Face(horror, objective);
                horror.Position = Vector3.MoveTowards(horror.Position, objective, EffectiveSpeed(horror) * dt);
                horror.Position.y = map.GroundHeight(horror.Position);
                return;
            }
            // Within 20m of the barrier with nothing to attack, the horror leaks.
            if (nearestOutpost == null && airTarget.Member == null) { Leak(horror); return; }
            if (horror.Cooldown > 0f) return;
            // The slam point is fixed when the channel starts, so anything that leaves the 5m
            // circle in the next 2.4s is spared.
            horror.TelegraphPosition = objective; horror.ChannelUntil = Elapsed + 2.4f; MarkEnemyAttack(horror, objective, 3f);
            AddEffect(objective, objective, new Color(.28f, .05f, .4f), 2.4f, 5f, 1, false, -1, new Vector3(), 1,
                CouncilModel.Definitions.Length + (int)horror.Kind, true, 1f, 0, 1, null);
            EventMessage = "THE THING BEYOND — a vast tendril coils over the marked ground. Scatter or interrupt its anchoring limbs!";
        }

        // === Boss close-combat facets ===
        // The bosses of waves 5, 10 and 20 stop to swat a defender crowding them.
        // The cast lock reuses the engine's ChannelUntil.
        public static float BossMeleeReach(int wave) => wave == 20 ? 5f : wave == 10 ? 5.4f : 4.6f;
        /// <summary>
        /// The wave 20 boss's melee phase lasts 1.8s; the others last 1.45s.
        /// </summary>
        public static float BossMeleeDuration(int wave) => wave == 20 ? 1.8f : 1.45f;
        /// <summary>
        /// Returns true when the melee uses this boss's turn, and false when it does not apply or
        /// nothing crowds the boss.
        /// </summary>
        bool TickBossCloseCombat(EnemyState boss)
        {
            // Only bosses with contract waves 5, 10 and 20 have this melee.
            switch (boss.ContractWave)
            {
                case 5: case 10: case 20:
                    float reach = BossMeleeReach(boss.ContractWave);
                    // A defender outside the swing's forward arc is safe; wave 20's thrash
                    // reaches all around.
                    float safeArc = boss.ContractWave == 20 ? -1f : boss.ContractWave == 10 ? -.15f : .15f;
                    if (boss.CreaturePhase == BossMeleePhase)
                    {
                        // The hit resolves once, when the wind-up ends; zeroing ChannelUntil stops
                        // it repeating during the rest of the phase.
                        if (boss.ChannelUntil > 0f && Elapsed >= boss.ChannelUntil)
                        {
                            boss.ChannelUntil = 0f;
                            Vector3 aim = Quaternion.Euler(0f, boss.AttackFacing, 0f) * Vector3.forward;
                            foreach (DefenderState squad in Defenders) if (squad.Alive && !IsFriendlyFlying(squad.Squad.Kind)) foreach (MemberCombatState member in squad.Members)
                                    {
                                        Vector3 delta = member.Position - boss.Position; delta.y = 0f;
                                        // Skips dead and frozen members, members beyond reach on
                                        // the flat, and members more than 2.4m above or below the
                                        // boss.
                                        if (!member.Alive || member.FrozenForWave || delta.sqrMagnitude > reach * reach || Mathf.Abs(member.Position.y - boss.Position.y) > 2.4f) continue;
                                        // A member within 0.1m of the boss is hit whatever its
                                        // angle.
                                        if (delta.sqrMagnitude > .01f && Vector3.Dot(delta.normalized, aim) < safeArc) continue;
                                        // Damage is 20 on wave 5 and 24 otherwise, times the star
                                        // scale.
                                        DamageSoldier(squad, member, (boss.ContractWave == 5 ? 20f : 24f) * CouncilModel.StarScale(boss.Star), true);
                                        // The stun never shortens a longer stun already in place.
                                        member.StunnedUntil = Mathf.Max(member.StunnedUntil, Elapsed + (boss.ContractWave == 20 ? .8f : .35f));
                                        // Knockback pushes along the boss-to-member line, or along
                                        // the facing when the member stands on the boss.
                                        member.Displacement += (delta.sqrMagnitude > .01f ? delta.normalized : aim) * (boss.ContractWave == 20 ? 3f : 2f);
                                    }
                            AddEffect(boss.Position, boss.Position, boss.ContractWave == 20 ? new Color(1f, .3f, .08f) : Amber, .65f, reach, 1, true, -1, new Vector3(), 1,
                                CouncilModel.Definitions.Length + (int)boss.Kind, true, 1f, BossMeleePhase, 1, null);
                            OnImpact?.Invoke(2);
                        }
                        // The phase holds the boss until CreaturePhaseUntil, then clears.
                        if (Elapsed < boss.CreaturePhaseUntil) return true;
                        boss.CreaturePhase = 0; boss.CreaturePhaseUntil = 0f; return true;
                    }
                    // Another channel in progress takes precedence over the melee.
                    if (boss.ChannelUntil > 0f) return false;
                    DefenderTarget crowder = FindDefender(boss.Position, reach, false, false);
                    if (crowder.Member == null) return false;
                    // A crowded boss on cooldown still uses its turn and waits.
                    if (boss.Cooldown > 0f) return true;
                    Face(boss, crowder.Member.Position);
                    boss.TelegraphPosition = crowder.Member.Position; boss.CreaturePhase = BossMeleePhase;
                    boss.CreaturePhaseUntil = Elapsed + BossMeleeDuration(boss.ContractWave);
                    // The wind-up is 1.05s for wave 20 and 0.75s for the others, inside a phase of
                    // 1.8s or 1.45s; the cooldowns are 3.4s and 2.6s.
                    boss.ChannelUntil = Elapsed + (boss.ContractWave == 20 ? 1.05f : .75f);
                    boss.Cooldown = boss.ContractWave == 20 ? 3.4f : 2.6f;
                    MarkEnemyAttack(boss, crowder.Member.Position, BossMeleeDuration(boss.ContractWave));
                    return true;
            }
            return false;
        }

        // Bridgebreaker (Wave 5) marches its own path and breaks off a chase that runs
        // longer than 6s or strays 10m from where it began.
        bool BridgebreakerAtObjective => bridgebreakerPath == null || bridgebreakerWaypoint >= bridgebreakerPath.Length - 1;
        /// <summary>
        /// The boss starts at the path's first point, so marching begins at waypoint 1, with all
        /// chase state cleared.
        /// </summary>
        void InitializeBridgebreaker(EnemyState boss)
        {
            if (boss.ContractWave != 5) return;
            bridgebreakerPath = map.BridgebreakerPath(); bridgebreakerWaypoint = 1;
            bridgebreakerChaseTime = bridgebreakerCommittedDistance = 0f;
            bridgebreakerPursuing = bridgebreakerReturning = false;
            if (bridgebreakerPath.Length > 0) boss.Position = bridgebreakerPath[0];
        }
        // While returning it commits 8m to its route before chasing again. Its near-front
        // punch still has priority.
        bool TickBridgebreakerMarch(EnemyState boss, float dt)
        {
            // Returns false for other bosses, or when InitializeBridgebreaker has not set a path.
            if (boss.ContractWave != 5 || bridgebreakerPath == null) return false;
            DefenderTarget target = TrollTarget(boss);
            // A channel in progress is finished by the troll logic before any marching.
            if (boss.ChannelUntil > 0f) { TickTroll(boss, dt); return true; }
            // A target within 2.2m counts as near the front and is punched even while the boss is
            // returning.
            bool nearFront = target.Member != null && target.Distance <= 2.2f;
            if (!bridgebreakerReturning && target.Member != null)
            {
                // The chase origin is recorded once, when a chase begins.
                if (!bridgebreakerPursuing) { bridgebreakerPursuitOrigin = boss.Position; bridgebreakerPursuing = true; }
                // Chase time counts only while the target is out of punch reach.
                if (!nearFront) bridgebreakerChaseTime += Mathf.Max(0f, dt);
                // 100 is 10m squared; 6s of chasing or 10m from the origin ends the chase.
                if (bridgebreakerChaseTime >= 6f || FlatSqr(boss.Position, bridgebreakerPursuitOrigin) >= 10f * 10f)
                {
                    bridgebreakerReturning = true; bridgebreakerCommittedDistance = 0f; boss.MeleeTargetMemberId = -1;
                    EventMessage = "THE BRIDGEBREAKER abandons the chase and presses toward the Stone Seal. Intercept its route!";
                }
                else { TickTroll(boss, dt); return true; }
            }
            if (bridgebreakerReturning && nearFront) { TickTroll(boss, dt); return true; }
            // After a chase is abandoned, pursuing is still true, so the boss first walks back to
            // the origin at 0.65 speed; within 0.5m (0.25 squared) the return counts as done and
            // route-committing starts.
            if (bridgebreakerPursuing)
            {
                if (FlatSqr(boss.Position, bridgebreakerPursuitOrigin) <= 0.25f) { bridgebreakerPursuing = false; bridgebreakerReturning = true; }
                else
                {
                    // A TrollWalk is created for the boss the first time it walks back, and reused
                    // after that.
                    if (!trollWalks.TryGetValue(boss.Id, out TrollWalk recoveryWalk)) { recoveryWalk = new TrollWalk(); trollWalks.Add(boss.Id, recoveryWalk); }
                    MoveTrollOnGround(boss, bridgebreakerPursuitOrigin, dt, recoveryWalk, .65f); return true;
                }
            }
            while (bridgebreakerWaypoint < bridgebreakerPath.Length && FlatSqr(boss.Position, bridgebreakerPath[bridgebreakerWaypoint]) < .25f) bridgebreakerWaypoint++;
            // At the end of the path the boss stands and still uses its turn.
            if (bridgebreakerWaypoint >= bridgebreakerPath.Length) return true;
            Vector3 waypoint = bridgebreakerPath[bridgebreakerWaypoint]; Face(boss, waypoint);
            Vector3 before = boss.Position;
            boss.Position = Vector3.MoveTowards(boss.Position, waypoint, EffectiveSpeed(boss) * dt); boss.Position = new Vector3(boss.Position.x, map.GroundHeight(boss.Position), boss.Position.z);
            if (bridgebreakerReturning)
            {
                // Only flat distance marched along the route counts; after 8m the boss may chase
                // again with its chase time reset.
                bridgebreakerCommittedDistance += FlatDistance(before, boss.Position);
                if (bridgebreakerCommittedDistance >= 8f) { bridgebreakerReturning = false; bridgebreakerChaseTime = bridgebreakerCommittedDistance = 0f; }
            }
            return true;
        }

        // === Player garrison cannon orders ===
        // Only built garrisons at upgrade level 2 accept an order. Target orders track a
        // living enemy; every order waits 0.3s after the commander's last one and stays
        // inside the 40m circle.
        public bool TryCannonOrder(int owner, int siteId, GarrisonCannonOrderKind kind, Vector3 point, int targetId, float now, out string reason)
        {
            reason = "";
            // Replicas, stopped battles and non-combat phases refuse orders.
            if (replica || !Running || council.Phase != Phase.Combat) { reason = "Cannon orders are available during battle."; return false; }
            if (owner < 0 || owner >= council.Players.Length || !council.Players[owner].IsActive) { reason = "This commander is not active."; return false; }
            // The order kind must lie between Auto and Ground, and both the point and the time
            // must be finite.
            if (kind < GarrisonCannonOrderKind.Auto || kind > GarrisonCannonOrderKind.Ground || !FiniteOrderPoint(point) || float.IsNaN(now) || float.IsInfinity(now)) { reason = "Invalid cannon order."; return false; }
            if (siteId < 0 || siteId >= Outposts.States.Length) { reason = "Choose a built cannon garrison."; return false; }
            ForwardOutpostState site = Outposts.States[siteId];
            // Sites not yet unlocked, unbuilt, untargetable or below upgrade level 2 are refused
            // with the same message.
            if (site.UnlockWave > WaveNumber || !site.Built || !site.Targetable || site.UpgradeLevel < 2)
            {
                reason = "Choose a built cannon garrison."; return false;
            }
            // The 0.3s gap uses the caller's time, and only accepted orders update the stamp, so a
            // refused order does not reset it.
            if (now - cannonOrderTimes[owner] < .3f) { reason = "Let the cannon acknowledge its last order."; return false; }
            if (kind == GarrisonCannonOrderKind.Focus)
            {
                EnemyState focused = CombatEnemy(targetId);
                if (!ValidCannonTarget(site, focused)) { reason = "Choose a visible ground enemy within 40m of the cannon."; return false; }
                // A focus order takes the enemy's position as its point, so the 40m check below
                // applies to the enemy.
                point = focused.Position;
            }
            // Auto orders skip the range check because they carry no point.
            if (kind != GarrisonCannonOrderKind.Auto && FlatSqr(site.Position, point) > 40f * 40f) { reason = "Keep cannon orders inside its 40m firing circle."; return false; }
            cannonOrderTimes[owner] = now;
            if (kind == GarrisonCannonOrderKind.Auto) { ClearCannonOrder(site); reason = site.Name + ": automatic fire resumed."; return true; }
            // The stored point is snapped to ground height.
            point.y = map.GroundHeight(point);
            site.CannonOrder = kind; site.CannonTargetId = kind == GarrisonCannonOrderKind.Focus ? targetId : -1;
            site.CannonOrderPoint = point; site.CannonCommander = owner;
            reason = site.Name + (kind == GarrisonCannonOrderKind.Focus ? ": priority target acknowledged." : ": ground bombardment acknowledged.");
            return true;
        }
        /// <summary>
        /// Resets the site to automatic fire with no target, commander or point.
        /// </summary>
        static void ClearCannonOrder(ForwardOutpostState site)
        { site.CannonOrder = GarrisonCannonOrderKind.Auto; site.CannonTargetId = -1; site.CannonCommander = -1; site.CannonOrderPoint = Vector3.zero; }
        bool ValidCannonTarget(ForwardOutpostState site, EnemyState enemy) =>
            enemy != null && enemy.Alive && !enemy.Flying && !enemy.Burrowed && !enemy.ShadowConcealed && FlatSqr(site.Position, enemy.Position) <= 40f * 40f;
        /// <summary>
        /// Ground orders return the stored point, focus orders refresh it from the living target,
        /// and Auto returns false.
        /// </summary>
        bool TryOrderedCannonAim(ForwardOutpostState site, out Vector3 point)
        {
            point = site.CannonOrderPoint;
            if (site.CannonOrder == GarrisonCannonOrderKind.Ground) return true;
            if (site.CannonOrder != GarrisonCannonOrderKind.Focus) return false;
            EnemyState focused = CombatEnemy(site.CannonTargetId);
            // A focus target that died, hid, flew or left the 40m circle cancels the order back to
            // automatic fire.
            if (!ValidCannonTarget(site, focused)) { ClearCannonOrder(site); return false; }
            point = site.CannonOrderPoint = focused.Position; return true;
        }

        // === Defender champions ===
        public static int DawnwardenHealTargets(int star) => star >= 3 ? 5 : star >= 2 ? 3 : 2;
        /// <summary>
        /// The healing budget is 100 at one star, 280 at two and 900 at three or more.
        /// </summary>
        public static float DawnwardenHealingBudget(int star) => star >= 3 ? 900f : star >= 2 ? 280f : 100f;
        /// <summary>
        /// The shield cap is 0.3 at one star, 0.4 at two and 0.6 at three or more.
        /// </summary>
        public static float DawnwardenShieldCap(int star) => star >= 3 ? 0.6f : star >= 2 ? 0.4f : 0.3f;
        // Clear every champion strike at battle start.
        void ResetChampionRecruits()
        {
            // Pending slams, invocations, patients, daybreak and buffet state are all cleared
            // together with the cooldowns.
            ironboundSlams.Clear(); dawnInvocations.Clear(); dawnPatients.Clear();
            ResetDaybreak(); ResetDawnBuffets();
            championReady.Clear();
        }
        /// <summary>
        /// A member with no cooldown entry is ready.
        /// </summary>
        bool ChampionRecruitReady(MemberCombatState member) =>
            !championReady.TryGetValue(member, out float ready) || Elapsed >= ready;
        // Ironbound: a telegraphed forward shove dealing 2.7x Damage along a 6m line;
        // a Flying target is refused and no cooldown is spent.
        bool CastIronbound(DefenderState source, MemberCombatState member, EnemyState target, float damage)
        {
            // A null or flying target, or 12 slams already pending, refuses the cast before any
            // cooldown is spent.
            if (target == null || target.Flying || ironboundSlams.Count >= 12) return false;
            // The direction is flattened, so the shove runs level from the caster toward the
            // target.
            Vector3 direction = (target.Position - member.Position); direction.y = 0f; direction.Normalize();
            // The origin and direction are fixed at cast time, and the slam lands 0.7s later for
            // 2.7x damage; 40 damage becomes 108.
            ironboundSlams.Add(new IronboundSlam { Source = source, Member = member, Origin = member.Position, Direction = direction, At = Elapsed + .7f, Damage = damage * 2.7f });
            // The champion then waits 12s before ChampionRecruitReady returns true again.
            championReady[member] = Elapsed + 12f;
            // The telegraph draws the 6m line for the same 0.7s.
            AddEffect(member.Position, member.Position + direction * 6f, Amber, .7f, 6f, 1, false, -1, new Vector3(), 1, 23, true, 1f, 0, source.Squad.Star, null);
            return true;
        }
    }
}
