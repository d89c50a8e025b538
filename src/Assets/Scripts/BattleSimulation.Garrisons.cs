/*
 * Runs combat around forward outposts: outpost cannons pick ground targets and fire shells whose
 * splash is resolved on impact, enemies leave their march to raid a nearby outpost or are
 * scheduled to assault one, and knockback recoils push enemies away and walk them back. Per-enemy
 * state lives in dictionaries keyed by id or by EnemyState, and pending attacks wait in the
 * garrisonShells and garrisonStrikes lists until their impact time. Each RefreshGarrisonRaids call
 * restores a shared budget of 8 outpost searches and prunes entries of dead enemies at most once
 * per second. GarrisonAssignments decides which spawns get an outpost, InitializeGarrisonEnemy
 * places them, and ResetGarrisonEncounter clears every collection between encounters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Returns the damage reduction a phalanx canopy gives the target against this defender's
        /// hit, taking the strongest single canopy in reach. Zero means the hit is not shielded.
        /// </summary>
        private float CanopyReduction(EnemyState target, DefenderState source, MemberCombatState member, DamageSchool school)
        {
            // && binds tighter than ||, so a Sapper is excluded only while abilityEffects is set;
            // flying or burrowed targets, Magic damage and bypassing kinds are never shielded.
            if (target.Flying || target.Burrowed || school == DamageSchool.Magic || CombatMatchups.BypassesPhalanxShields(source.Squad.Kind) || source.Squad.Kind == UnitKind.Sapper && abilityEffects) return 0f;
            UnitDef defender = CouncilModel.Definitions[(int)source.Squad.Kind];
            // A ScoutBrigade counts as ranged only while its rifle attack is still running and
            // abilityEffects is off; otherwise its melee flag decides.
            bool ranged = source.Squad.Kind == UnitKind.ScoutBrigade && member.RifleAttackUntil > Elapsed && !abilityEffects;
            if (defender.IsMelee && !ranged) return 0f;
            // While resolvingBlastCanopy is set, a value already stored for this target id is
            // returned without searching again.
            if (resolvingBlastCanopy && blastCanopy.TryGetValue(target.Id, out float sharedFire)) return sharedFire;

            // Candidate shields come from a 5.5-unit radius around the target. The extra 3-unit
            // height check drops shields standing on a different level.
            Collect(target.Position, 5.5f, canopyCandidates);
            float reduction = 0f;
            // Math.Max rather than a sum, so overlapping canopies never stack beyond the best one.
            foreach (EnemyState shield in canopyCandidates)
                if (PhalanxCanopyActive(shield, Elapsed) && Mathf.Abs(shield.Position.y - target.Position.y) <= 3f)
                    reduction = Mathf.Max(reduction, PhalanxCoverReduction(shield.Star));
            return reduction;
        }

        /// <summary>
        /// Counts the cannon down and fires one shell when it is ready. The damage is not applied
        /// here: the shell is queued and resolved later by TickGarrisonShells at ImpactAt.
        /// </summary>
        private void TickGarrisonCannon(ForwardOutpostState site, float dt)
        {
            // Only outposts at upgrade level 2 or higher have a cannon.
            if (site.UpgradeLevel < 2) return;
            site.CannonCooldown -= dt;
            // No more than 12 shells from all outposts can be in flight at once. A capped cannon
            // keeps its non-positive cooldown and fires on the next tick that has room.
            if (site.CannonCooldown > 0f || garrisonShells.Count >= 12) return;
            // An ordered aim point wins. Otherwise the nearest target by flat distance within 40
            // units is chosen, skipping dead, flying, burrowed and shadow-concealed enemies.
            if (!TryOrderedCannonAim(site, out Vector3 aim))
            {
                Collect(site.Position, 40f, garrisonTargets);
                EnemyState closest = null;
                float bestDistance = float.MaxValue;
                foreach (EnemyState candidate in garrisonTargets)
                {
                    if (!candidate.Alive || candidate.Flying || candidate.Burrowed || candidate.ShadowConcealed) continue;
                    float distance = FlatSqr(candidate.Position, site.Position);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        closest = candidate;
                    }
                }
                if (closest == null)
                {
                    // With nothing to shoot, the search is retried after 0.3 s instead of waiting
                    // the full reload.
                    site.CannonCooldown = 0.3f;
                    return;
                }
                aim = closest.Position;
            }
            // Atan2(dx, dz) gives a yaw in degrees measured from +z, matching Quaternion.Euler's y
            // angle used for the muzzle.
            site.CannonFacing = Mathf.Atan2(aim.x - site.Position.x, aim.z - site.Position.z) * Mathf.Rad2Deg;
            Vector3 muzzle = GarrisonCannonMuzzle(site.Position, site.CannonFacing);
            // Shell flight time is the distance divided by 25, clamped. For example, 20 units
            // gives 0.8 s, 5 units is raised to 0.35 s and 50 units is capped at 1.65 s.
            float flight = Mathf.Clamp(Vector3.Distance(muzzle, aim) / 25f, 0.35f, 1.65f);
            site.CannonCooldown = 5.5f;
            site.CannonAttackUntil = Elapsed + 0.6f;
            AddEffect(muzzle, muzzle, new Color(1f, 0.65f, 0.25f), 0.25f, 0.9f, 3, true, -1, default, 1, 2);
            // The shell stores a fixed aim point, not the target, so it lands where the target
            // stood when it fired.
            AddEffect(muzzle, aim, new Color(1f, 0.74f, 0.35f), flight, 0.6f, 0, true, -1, default, 1, 2);
            garrisonShells.Add(new GarrisonShell()
            {
                Site = site.Id,
                Origin = muzzle,
                Aim = aim,
                ImpactAt = Elapsed + flight,
                Damage = GarrisonCannonDamage(site.Id)
            });
        }

        /// <summary>
        /// Muzzle point 5.8 units above the site and 2.7 units out along the facing. The -20 degree
        /// x rotation tilts that offset about 20 degrees upward.
        /// </summary>
        public static Vector3 GarrisonCannonMuzzle(Vector3 site, float facing)
        {
            return site + Vector3.up * 5.8f + Quaternion.Euler(-20f, facing, 0f) * Vector3.forward * 2.7f;
        }

        private void TickGarrisonShells()
        {
            // Walks backwards so RemoveAt does not shift shells that are still to be visited.
            for (int i = garrisonShells.Count - 1; i >= 0; i--)
            {
                GarrisonShell shell = garrisonShells[i];
                if (shell.ImpactAt > Elapsed) continue;
                garrisonShells.RemoveAt(i);
                ForwardOutpostState site = Outposts.States[shell.Site];
                Collect(shell.Aim, 3f, garrisonBlastTargets);
                // Nearest to the impact point first, so the cap of 8 hits spends itself on the
                // closest enemies.
                garrisonBlastTargets.Sort((first, second) => FlatSqr(first.Position, shell.Aim).CompareTo(FlatSqr(second.Position, shell.Aim)));
                int hits = 0;
                foreach (EnemyState target in garrisonBlastTargets)
                {
                    // Dead, flying and burrowed enemies are skipped and do not count toward the 8
                    // hits.
                    if (!target.Alive || target.Flying || target.Burrowed) continue;
                    // Linear falloff from full damage at the centre to 45% at 3 units. For
                    // example, 1.5 units away gives Lerp(1, 0.45, 0.5) = 0.725 of the shell
                    // damage.
                    float damage = shell.Damage * Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(FlatDistance(target.Position, shell.Aim) / 3f));
                    damage *= CombatMatchups.DamageMultiplier(DamageSchool.Siege, CombatMatchups.EnemyDefense(target.Kind), CombatMatchups.BaseArmor(target.Kind), 1f);
                    // Credit to the outpost is capped at the health the target had left, so
                    // overkill is not counted in DamageDealt.
                    float dealt = Mathf.Min(target.Health, damage);
                    site.DamageDealt += dealt;
                    target.Health = Mathf.Max(0f, target.Health - damage);
                    InterruptTrollRegeneration(target, dealt);
                    if (dealt > 0f) RevealShadowAssassin(target);
                    if (!target.Alive)
                    {
                        site.Kills++;
                        CompleteEnemyDeath(target, damage, damage, null, null, true, false, shell.Aim);
                    }
                    else if (dealt > 0f)
                    {
                        NoticeIronCannonHit(target, shell.Site);
                        BreakMarch(target);
                        StartGarrisonRecoil(target, shell.Origin, 1f);
                    }
                    if (++hits >= 8) break;
                }
                AddEffect(shell.Aim, shell.Aim, new Color(1f, 0.61f, 0.25f), 0.65f, 3f, 1, true, -1, default, 1, 2);
                OnImpact?.Invoke(2);
            }
        }

        /// <summary>
        /// Siege kinds raid under separate rules: at most 2 per outpost, a 55 s time limit, and no
        /// backing off when defenders come near.
        /// </summary>
        public static bool IsGarrisonSiegeWeapon(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Ram:
                case EnemyKind.TimberSiegeTank:
                case EnemyKind.BlightHurler:
                case EnemyKind.OrcCatapult:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// These heavies telegraph their strikes, and a pending windup is cancelled if a defender
        /// comes within 6 units.
        /// </summary>
        private static bool UndeadGarrisonHeavy(EnemyKind kind)
        {
            return kind == EnemyKind.SkeletonGiant || kind == EnemyKind.DeathKnight;
        }

        /// <summary>
        /// These kinds raid only while they belong to a march group or a march platoon.
        /// </summary>
        private static bool GarrisonColumnKind(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Orc:
                case EnemyKind.Phalanx:
                case EnemyKind.OrcBrute:
                case EnemyKind.OrcShaman:
                case EnemyKind.Troll:
                case EnemyKind.Warboss:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Ranged raiders need no contact point on the ring; they strike from a distance.
        /// </summary>
        private static bool GarrisonRanged(EnemyState enemy)
        {
            return enemy.Kind == EnemyKind.TimberSiegeTank || enemy.Kind == EnemyKind.BlightHurler || enemy.Kind == EnemyKind.OrcShaman || enemy.ThrowsAxes;
        }

        private void ResetGarrisonRaids()
        {
            garrisonRaids.Clear();
            nextGarrisonSearch.Clear();
            garrisonColumnMembers.Clear();
            nextGarrisonPrune = 0f;
            garrisonPathBudget = 8;
        }

        /// <summary>
        /// Must run before the raid ticks. It restores the per-call search budget and rebuilds the
        /// set of live platoon members and cover followers that GarrisonColumnKind raiders rely on.
        /// </summary>
        private void RefreshGarrisonRaids()
        {
            garrisonPathBudget = 8;
            garrisonColumnMembers.Clear();
            foreach (MarchPlatoon platoon in marchPlatoons.Values)
            {
                foreach (EnemyState member in platoon.Members)
                    if (member.Alive) garrisonColumnMembers.Add(member.Id);
                foreach (EnemyState follower in platoon.CoverFollowers)
                    if (follower.Alive) garrisonColumnMembers.Add(follower.Id);
            }
            // Pruning of dead ids runs at most once per second. The ids are gathered into
            // expiredGarrisonOrders first because a Dictionary cannot be changed while it is being
            // enumerated.
            if (Elapsed < nextGarrisonPrune) return;
            nextGarrisonPrune = Elapsed + 1f;
            expiredGarrisonOrders.Clear();
            foreach (KeyValuePair<int, GarrisonRaid> raid in garrisonRaids)
                if (!livingById.ContainsKey(raid.Key)) expiredGarrisonOrders.Add(raid.Key);
            foreach (int expired in expiredGarrisonOrders) garrisonRaids.Remove(expired);
            expiredGarrisonOrders.Clear();
            foreach (KeyValuePair<int, float> memory in nextGarrisonSearch)
                if (!livingById.ContainsKey(memory.Key)) expiredGarrisonOrders.Add(memory.Key);
            foreach (int expired in expiredGarrisonOrders) nextGarrisonSearch.Remove(expired);
        }

        /// <summary>
        /// Returns true when raid logic moved, held or attacked with the enemy this tick, and false
        /// when the enemy is not raiding now. A raid begins with a throttled search, runs toward
        /// the contact point, strikes, and ends by walking back to where it began.
        /// </summary>
        private bool TickPassingGarrisonRaid(EnemyState enemy, float dt)
        {
            if (enemy.Flying || enemy.Burrowed || enemy.ContractWave > 0) return false;
            bool heavy = UndeadGarrisonHeavy(enemy.Kind);
            if (heavy)
            {
                // A heavy with an unlaunched windup stays put until it lands, unless a defender
                // comes within 6 units; then the windup is dropped and the enemy is released.
                foreach (GarrisonStrike windup in garrisonStrikes)
                    if (windup.Enemy == enemy && !windup.Launched)
                    {
                        if (FindDefender(enemy.Position, 6f, false, false).Member != null)
                        {
                            CancelGarrisonWindup(enemy);
                            return false;
                        }
                        return true;
                    }
            }
            if (enemy.ChannelUntil > 0f || enemy.CreaturePhase > 0) return false;
            bool siege = IsGarrisonSiegeWeapon(enemy.Kind);
            // Starting a raid: each enemy searches at most once every 2 seconds, and all enemies
            // together share garrisonPathBudget searches per refresh.
            if (!garrisonRaids.TryGetValue(enemy.Id, out GarrisonRaid raid))
            {
                if (enemy.AttackUntil > Elapsed) return false;
                if (!siege && !heavy && !(GarrisonColumnKind(enemy.Kind) && (enemy.MarchGroup >= 0 || garrisonColumnMembers.Contains(enemy.Id)))) return false;
                if (nextGarrisonSearch.TryGetValue(enemy.Id, out float nextSearch) && Elapsed < nextSearch) return false;
                if (garrisonPathBudget <= 0) return false;
                nextGarrisonSearch[enemy.Id] = Elapsed + 2f;
                garrisonPathBudget--;
                bool ranged = GarrisonRanged(enemy);
                // Search radius by kind: shaman bolt range, 30 for timber tanks, 24 for blight
                // hurlers and skeleton giants, 22 for other siege kinds and death knights, and 18
                // for the rest.
                float range = enemy.Kind == EnemyKind.OrcShaman ? ShamanBoltRange : enemy.Kind == EnemyKind.TimberSiegeTank ? 30f : enemy.Kind == EnemyKind.BlightHurler || enemy.Kind == EnemyKind.SkeletonGiant ? 24f : siege || enemy.Kind == EnemyKind.DeathKnight ? 22f : 18f;
                ForwardOutpostState nearest = null;
                float bestDistance = range * range;
                foreach (ForwardOutpostState candidate in Outposts.States)
                {
                    // Picks the nearest unlocked, targetable outpost in range whose non-returning
                    // raiders of the same siege type are below the cap: 2 for siege, 8 for others.
                    if (candidate.UnlockWave > WaveNumber || !candidate.Targetable) continue;
                    float distance = FlatSqr(enemy.Position, candidate.Position);
                    if (distance > bestDistance) continue;
                    int assigned = 0;
                    foreach (GarrisonRaid other in garrisonRaids.Values)
                        if (other.Site == candidate.Id && !other.Returning && other.Siege == siege) assigned++;
                    if (assigned >= (siege ? 2 : 8)) continue;
                    nearest = candidate;
                    bestDistance = distance;
                }
                if (nearest == null) return false;
                Vector3 contact = enemy.Position;
                // Ranged raiders use their current position as the contact point. Melee raiders
                // need a free, reachable spot on the ring, or no raid starts.
                if (!ranged && !TryGarrisonContact(enemy, nearest, out contact)) return false;
                raid = new GarrisonRaid()
                {
                    Site = nearest.Id,
                    Contact = contact,
                    Return = enemy.Position,
                    Until = Elapsed + (siege ? 55f : 28f),
                    Siege = siege
                };
                garrisonRaids.Add(enemy.Id, raid);
                BreakMarch(enemy);
            }

            ForwardOutpostState site = Outposts.States[raid.Site];
            // The raid turns for home when the outpost becomes untargetable or locked, or when the
            // 28 s or 55 s limit passes.
            if (!site.Targetable || site.UnlockWave > WaveNumber || Elapsed >= raid.Until) raid.Returning = true;
            if (raid.Returning)
            {
                // 0.09 is 0.3 squared. Reaching home or being blocked ends the raid and blocks a
                // new search for 10 s.
                if (FlatSqr(enemy.Position, raid.Return) < 0.09f || !MoveGarrisonRaider(enemy, raid.Return, dt))
                {
                    garrisonRaids.Remove(enemy.Id);
                    nextGarrisonSearch[enemy.Id] = Elapsed + 10f;
                    return false;
                }
                return true;
            }
            bool archer = GarrisonRanged(enemy);
            // For ranged raiders the contact is where the raid began, so a raider pushed beyond
            // strike range walks back toward that point.
            if (archer && FlatSqr(enemy.Position, site.Position) > GarrisonStrikeRange(enemy) * GarrisonStrikeRange(enemy))
            {
                if (!MoveGarrisonRaider(enemy, raid.Contact, dt)) raid.Returning = true;
                return true;
            }
            // Non-siege raiders let go this tick when a defender is near, but the raid entry is
            // kept so they can resume later.
            if (!raid.Siege && FindDefender(enemy.Position, enemy.Kind == EnemyKind.OrcShaman ? ShamanBoltRange : archer ? 20f : 6f, archer, false).Member != null) return false;
            if (heavy && enemy.AttackUntil > Elapsed) return true;
            if (!archer && FlatSqr(enemy.Position, raid.Contact) > 0.4f * 0.4f)
            {
                if (!MoveGarrisonRaider(enemy, raid.Contact, dt)) raid.Returning = true;
                return true;
            }
            // Only the first 8 non-siege attackers counted on a site this tick may strike; any
            // extra ones hold their position.
            if (!raid.Siege && ++garrisonAttackers[raid.Site] > 8) return true;
            Face(enemy, site.Position);
            if (enemy.Cooldown <= 0f)
            {
                StartGarrisonStrike(enemy, site, archer);
            }
            return true;
        }

        /// <summary>
        /// Tries ring spots at the contact distance from the site: 7 units for rams and skeleton
        /// giants, 5.7 for others. It starts from the site-to-enemy direction and rotates it
        /// through garrisonContactAngles in order.
        /// </summary>
        private bool TryGarrisonContact(EnemyState enemy, ForwardOutpostState site, out Vector3 contact)
        {
            float distance = enemy.Kind == EnemyKind.Ram || enemy.Kind == EnemyKind.SkeletonGiant ? 7f : 5.7f;
            float width = GarrisonGroundClearance(enemy.Kind);
            Vector3 outward = enemy.Position - site.Position;
            outward.y = 0f;
            // An enemy standing on the site centre has no direction, so +z is used.
            if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;
            outward.Normalize();
            foreach (float angle in garrisonContactAngles)
            {
                contact = site.Position + Quaternion.Euler(0f, angle, 0f) * outward * distance;
                contact.y = map.GroundHeight(contact);
                bool occupied = false;
                foreach (GarrisonRaid queued in garrisonRaids.Values)
                    if (!queued.Returning && queued.Site == site.Id && FlatSqr(queued.Contact, contact) < 1.1f * 1.1f) { occupied = true; break; }
                // The first free spot with a straight ground path at the enemy's clearance wins.
                if (!occupied && map.CombatGroundSegment(enemy.Position, contact, width)) return true;
            }
            contact = default;
            return false;
        }

        /// <summary>
        /// Moves one step at effective speed. If the step is not walkable at the kind's clearance,
        /// the enemy is left where it was and false is returned.
        /// </summary>
        private bool MoveGarrisonRaider(EnemyState enemy, Vector3 destination, float dt)
        {
            Vector3 next = Vector3.MoveTowards(enemy.Position, destination, EffectiveSpeed(enemy) * dt);
            next.y = map.GroundHeight(next);
            if (!map.CombatGroundSegment(enemy.Position, next, GarrisonGroundClearance(enemy.Kind))) return false;
            Face(enemy, destination);
            enemy.Position = next;
            return true;
        }

        private static float GarrisonGroundClearance(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.SkeletonGiant: return 0.95f;
                case EnemyKind.Ram: return 1f;
                case EnemyKind.DeathKnight: return 0.6f;
                default: return 0.35f;
            }
        }

        /// <summary>
        /// Rams and skeleton giants strike from 8 units, just past their 7-unit contact ring, and
        /// other melee raiders from 7 units, past the 5.7-unit ring.
        /// </summary>
        private static float GarrisonStrikeRange(EnemyState enemy)
        {
            if (enemy.Kind == EnemyKind.OrcShaman) return ShamanBoltRange;
            if (enemy.Kind == EnemyKind.TimberSiegeTank) return 32f;
            if (enemy.Kind == EnemyKind.BlightHurler) return 26f;
            if (enemy.Kind == EnemyKind.Ram || enemy.Kind == EnemyKind.SkeletonGiant) return 8f;
            return GarrisonRanged(enemy) ? 21f : 7f;
        }

        private void CancelGarrisonWindup(EnemyState enemy)
        {
            for (int i = garrisonStrikes.Count - 1; i >= 0; i--)
                if (garrisonStrikes[i].Enemy == enemy && !garrisonStrikes[i].Launched) garrisonStrikes.RemoveAt(i);
            // Heavies also drop their channel and end the attack now, so they are free to act this
            // tick.
            if (UndeadGarrisonHeavy(enemy.Kind))
            {
                enemy.ChannelUntil = 0f;
                enemy.AttackUntil = Elapsed;
            }
        }

        /// <summary>
        /// Queues one strike on the outpost; the damage lands at ImpactAt after the windup. Windup,
        /// damage and cooldown come from the kind, for example a Troll winds up 0.85 s, deals 45
        /// and reloads in 2.8 s.
        /// </summary>
        private void StartGarrisonStrike(EnemyState enemy, ForwardOutpostState site, bool ranged)
        {
            bool ram = enemy.Kind == EnemyKind.Ram;
            bool timber = enemy.Kind == EnemyKind.TimberSiegeTank;
            bool blight = enemy.Kind == EnemyKind.BlightHurler;
            bool skeletonGiant = enemy.Kind == EnemyKind.SkeletonGiant;
            bool deathKnight = enemy.Kind == EnemyKind.DeathKnight;
            float windup = skeletonGiant ? 1.2f : deathKnight ? 0.55f : (ram ? .9f : (timber ? 1.6f : (blight ? .9f : (enemy.Kind == EnemyKind.Troll
                ? .85f : enemy.Kind == EnemyKind.OrcBrute ? 0.6f : 0.36f))));
            float damage = skeletonGiant ? 65f : deathKnight ? 32f : (ram ? 92f : (timber ? 110f : (blight ? 48f : (enemy.Kind == EnemyKind.Troll ? 45f : (enemy.Kind == EnemyKind.OrcBrute ? 30f
                : (enemy.Kind == EnemyKind.Charger ? 24f : (ranged ? 16f : 8f)))))));
            enemy.Cooldown = skeletonGiant ? 4.4f : deathKnight ? 2.8f : (ram ? 3.6f : (timber ? TimberSiegeReload : (blight ? 4f
                : (enemy.Kind == EnemyKind.Troll ? 2.8f : (ranged ? 2.4f : 1.6f)))));
            // Heavies mark a ground telegraph 4 units from the site toward themselves and channel
            // through the windup.
            if (skeletonGiant || deathKnight)
            {
                Vector3 direction = enemy.Position - site.Position;
                direction.y = 0f;
                enemy.TelegraphPosition = site.Position + direction.normalized * 4f;
                enemy.TelegraphPosition.y = map.GroundHeight(enemy.TelegraphPosition);
                enemy.ChannelUntil = Elapsed + windup;
            }
            MarkEnemyAttack(enemy, skeletonGiant || deathKnight ? enemy.TelegraphPosition : site.Position + Vector3.up * 2f,
                skeletonGiant ? SkeletonGiantAttackDuration : deathKnight ? 1.15f : windup + 0.25f);
            // Timber and blight shots add a flight time after the windup. For a blight hurler 18
            // units away it is 18/12 = 1.5 s, clamped to 0.6–1.8 s.
            float flight = timber ? TimberSiegeFlightSeconds(enemy.Position, site.Position) : blight ? Mathf.Clamp(FlatDistance(enemy.Position, site.Position) / 12f, 0.6f, 1.8f) : 0f;
            garrisonStrikes.Add(new GarrisonStrike()
            {
                Enemy = enemy,
                Site = site.Id,
                StartedAt = Elapsed,
                ImpactAt = Elapsed + windup,
                Damage = damage * CouncilModel.StarScale(enemy.Star),
                Range = GarrisonStrikeRange(enemy),
                Flight = flight
            });
            // Instant ranged attacks get a visible bolt lasting the windup. The last argument
            // offsets the kind index past the defender definitions.
            if (ranged && flight == 0f)
            {
                AddEffect(
                    enemy.Position + Vector3.up * 1.3f,
                    site.Position + Vector3.up * 3f,
                    new Color(0.58f, 0.34f, 0.8f),
                    windup, 0.28f, 0, false, -1, default, 1,
                    CouncilModel.Definitions.Length + (int)enemy.Kind);
            }
        }

        public static float GarrisonRecoilDistance(EnemyState enemy)
        {
            // Bosses barely move (0.25). Large enemies are pushed 0.7 units and others 1.8.
            if (enemy.ContractWave > 0 || enemy.Kind == EnemyKind.Warboss) return 0.25f;
            return LargeEnemy(enemy) ? 0.7f : 1.8f;
        }

        private void ResetGarrisonRecoils()
        {
            garrisonRecoils.Clear();
            expiredGarrisonRecoils.Clear();
            nextGarrisonRecoilCleanup = 0f;
        }

        private void StartGarrisonRecoil(EnemyState enemy, Vector3 cannon, float protection)
        {
            StartGroundRecoil(enemy, cannon, protection);
        }

        /// <summary>
        /// Starts a knockback away from the given point when the enemy can be pushed. protection
        /// scales the distance and is clamped to 0–1, and a positive distanceOverride replaces the
        /// kind-based distance.
        /// </summary>
        private void StartGroundRecoil(EnemyState enemy, Vector3 cannon, float protection, float distanceOverride = 0f)
        {
            if (map == null || !enemy.Alive || enemy.Flying || enemy.Burrowed || enemy.Enraged || protection <= 0f || enemy.GraveRiseUntil > Elapsed || enemy.KnockbackVelocity.sqrMagnitude > 0.05f) return;
            bool boss = enemy.ContractWave > 0 || enemy.Kind == EnemyKind.Warboss;
            // Bosses cannot be pushed while channelling, attacking, death-coiling or whirlwinding.
            if (boss && (enemy.ChannelUntil > Elapsed || enemy.AttackUntil > Elapsed || enemy.DeathCoilUntil > Elapsed || enemy.WhirlwindUntil > Elapsed)) return;
            // An enemy already in a recoil, or within 3 s of starting its last one, is not pushed
            // again.
            if (garrisonRecoils.TryGetValue(enemy, out GarrisonRecoil existing) && (!existing.Finished || Elapsed < existing.ReadyAt)) return;
            if (Elapsed >= nextGarrisonRecoilCleanup)
            {
                nextGarrisonRecoilCleanup = Elapsed + 1f;
                expiredGarrisonRecoils.Clear();
                foreach (KeyValuePair<EnemyState, GarrisonRecoil> entry in garrisonRecoils)
                    if (!entry.Key.Alive || entry.Value.Finished && Elapsed >= entry.Value.ReadyAt) expiredGarrisonRecoils.Add(entry.Key);
                foreach (EnemyState expired in expiredGarrisonRecoils) garrisonRecoils.Remove(expired);
            }
            // No more than 128 enemies are tracked at once. New enemies are refused while the
            // tracker is full.
            if (garrisonRecoils.Count >= 128 && !garrisonRecoils.ContainsKey(enemy)) return;
            Vector3 direction = enemy.Position - cannon;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) return;
            direction.Normalize();
            float maximum = (distanceOverride > 0f ? distanceOverride : GarrisonRecoilDistance(enemy)) * Mathf.Clamp01(protection);
            float clearance = LargeEnemy(enemy) ? 0.65f : 0.35f;
            Vector3 destination = enemy.Position;
            // Halves the push until a walkable straight path is found. For example: 1.8, 0.9,
            // 0.45, 0.225, 0.1125, then 0.05625 is below 0.06 and no recoil happens.
            for (; maximum >= 0.06f; maximum *= 0.5f)
            {
                destination = enemy.Position + direction * maximum;
                destination.y = map.GroundHeight(destination);
                if (map.CombatGroundSegment(enemy.Position, destination, clearance)) break;
            }
            if (maximum < 0.06f) return;
            // Non-bosses must accept a 0.3 s control effect, or the push is cancelled.
            if (!boss && !ApplyControl(enemy, 0.3f, 0f)) return;
            Vector3 origin = enemy.Position;
            origin.y = map.GroundHeight(origin);
            GarrisonRecoil recoil = new GarrisonRecoil()
            {
                Origin = origin,
                Destination = destination,
                Distance = maximum,
                ReadyAt = Elapsed + 3f,
                Clearance = clearance
            };
            garrisonRecoils[enemy] = recoil;
            // The speed is chosen so the outward push always takes 0.3 s; for example, 1.8 units
            // at 6 units per second.
            enemy.KnockbackVelocity = direction * (maximum / 0.3f);
            BreakMarch(enemy);
            marchFollowers.Remove(enemy.Id);
        }

        /// <summary>
        /// Returns true while the recoil controls the enemy's movement. The enemy is pushed out
        /// over 0.3 s, then walks back to its origin at normal speed unless it is stunned and not
        /// enraged.
        /// </summary>
        private bool TickGarrisonRecoil(EnemyState enemy, float dt)
        {
            if (!garrisonRecoils.TryGetValue(enemy, out GarrisonRecoil recoil) || recoil.Finished) return false;
            if (!enemy.Alive || enemy.Flying || enemy.Burrowed) { FinishGarrisonRecoil(enemy, recoil); return false; }
            if (dt <= 0f) return true;
            if (!recoil.Returning)
            {
                // Travel grows by Distance/0.3 per second and is capped at the full distance.
                float traveled = Mathf.Min(recoil.Distance, recoil.Travelled + recoil.Distance / 0.3f * dt);
                Vector3 next = Vector3.Lerp(recoil.Origin, recoil.Destination, traveled / recoil.Distance);
                next.y = map.GroundHeight(next);
                // A blocked step ends the recoil early, leaving the enemy where it is.
                if (!map.CombatGroundSegment(enemy.Position, next, recoil.Clearance)) { FinishGarrisonRecoil(enemy, recoil); return true; }
                enemy.Position = next;
                recoil.Travelled = traveled;
                if (traveled >= recoil.Distance - 0.0001f) { recoil.Returning = true; enemy.KnockbackVelocity = Vector3.zero; }
                return true;
            }
            if (!enemy.Enraged && enemy.StunnedUntil > Elapsed) return true;
            Vector3 back = Vector3.MoveTowards(enemy.Position, recoil.Origin, EffectiveSpeed(enemy) * dt);
            back.y = map.GroundHeight(back);
            if (!map.CombatGroundSegment(enemy.Position, back, recoil.Clearance)) { FinishGarrisonRecoil(enemy, recoil); return true; }
            enemy.Position = back;
            // Done once within 0.01 units of the origin (0.0001 squared).
            if (FlatSqr(back, recoil.Origin) < 0.0001f) FinishGarrisonRecoil(enemy, recoil);
            return true;
        }

        /// <summary>
        /// Marks the recoil finished but keeps the entry, so the 3 s ReadyAt cooldown still blocks
        /// a new push until cleanup removes it.
        /// </summary>
        private static void FinishGarrisonRecoil(EnemyState enemy, GarrisonRecoil recoil)
        {
            recoil.Finished = true;
            enemy.KnockbackVelocity = Vector3.zero;
        }
        /// <summary>
        /// Integer division groups sites into pairs: sites 0–1 deal 180, 2–3 deal 210 and 4–5 deal
        /// 240. The ballista below gives 48, 64 and 80 for the same pairs.
        /// </summary>
        public static float GarrisonCannonDamage(int site) => 180f + Mathf.Clamp(site, 0, 5) / 2 * 30f;
        public static float GarrisonBallistaDamage(int site) => 48f + Mathf.Clamp(site, 0, 5) / 2 * 16f;

        /// <summary>
        /// Spawns already in a march group never get an outpost assignment; only the listed kinds
        /// qualify.
        /// </summary>
        public static bool GarrisonEligible(EnemySpawn spawn)
        {
            if (spawn.MarchGroup >= 0) return false;
            switch (spawn.Kind)
            {
                case EnemyKind.Orc:
                case EnemyKind.Wolf:
                case EnemyKind.Troll:
                case EnemyKind.Skitterer:
                case EnemyKind.Phalanx:
                case EnemyKind.Charger:
                case EnemyKind.Skeleton:
                case EnemyKind.OrcBrute:
                case EnemyKind.OrcShaman:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Returns one entry per spawn: an outpost index, or -1 for none. Every 4th eligible spawn
        /// is handed indices 0 to unlocked-1 in turn; with 3 unlocked sites, the 4th, 8th, 12th and
        /// 16th eligible spawns get 0, 1, 2 and 0.
        /// </summary>
        public static int[] GarrisonAssignments(int wave, int players, EnemySpawn[] army = null)
        {
            army = army ?? RankedComposition(wave, players);
            int[] result = new int[army.Length];
            int unlocked = 0, eligibleSeen = 0, picks = 0;
            for (int site = 0; site < 6; site++)
                if (wave >= GarrisonLayout.UnlockWave(site)) unlocked++;
            for (int i = 0; i < army.Length; i++)
            {
                result[i] = -1;
                if (unlocked == 0 || !GarrisonEligible(army[i])) continue;
                if (++eligibleSeen % 4 != 0) continue;
                result[i] = picks++ % unlocked;
            }
            return result;
        }

        /// <summary>
        /// Clears every garrison collection and counter, including the 6 per-site attacker counts,
        /// before a new encounter.
        /// </summary>
        private void ResetGarrisonEncounter()
        {
            garrisonSchedule = Array.Empty<int>();
            garrisonBolts.Clear();
            garrisonShells.Clear();
            garrisonStrikes.Clear();
            garrisonTargets.Clear();
            Array.Clear(garrisonAttackers, 0, 6);
            ResetGarrisonRaids();
            ResetGarrisonRecoils();
        }
        private void InitializeGarrisonEnemy(EnemyState enemy, int scheduledIndex)
        {
            // Enemies with no schedule entry, or with -1, keep their normal spawn.
            if (scheduledIndex < 0 || scheduledIndex >= garrisonSchedule.Length) return;

            int site = garrisonSchedule[scheduledIndex];
            if (site < 0) return;
            Vector3[] approach = map.GarrisonApproach(site, WaveNumber);
            // The approach needs at least two points: the first is the spawn point and the second
            // sets the facing.
            if (approach == null || approach.Length < 2) return;

            enemy.GarrisonSiteId = site;
            enemy.GarrisonSegment = 1;
            enemy.Position = approach[0];
            enemy.Position.y = map.GroundHeight(enemy.Position);
            // Even sites use route 0 and odd sites route 3. The segment starts one past that
            // route's start segment.
            enemy.Route = site % 2 == 0 ? 0 : 3;
            enemy.Segment = map.StartSegment(enemy.Route, WaveNumber) + 1;
            enemy.MarchGroup = -1;
            Face(enemy, approach[1]);
            Exploration.RevealCircle(approach[0], 45f);
        }

        /// <summary>
        /// Enemies without an outpost go to the passing-raid logic. The rest return false while
        /// still outside engage range (12 melee, 18 ranged, or bolt range for shamans) or when a
        /// defender is near.
        /// </summary>
        private bool TickGarrisonAssault(EnemyState enemy, float dt)
        {
            if (enemy.GarrisonSiteId < 0) return TickPassingGarrisonRaid(enemy, dt);
            int siteId = enemy.GarrisonSiteId;
            if (siteId < 0 || siteId >= Outposts.States.Length)
                return false;
            ForwardOutpostState site = Outposts.States[siteId];
            if (!site.Targetable)
                return false;
            bool ranged = enemy.Kind == EnemyKind.OrcShaman || enemy.ThrowsAxes;
            float targetRange = enemy.Kind == EnemyKind.OrcShaman ? ShamanBoltRange : ranged ? 18 : 12f;
            if (FlatSqr(enemy.Position, site.Position) > targetRange * targetRange)
                return false;
            if (FindDefender(enemy.Position, enemy.Kind == EnemyKind.OrcShaman ? ShamanBoltRange
                : ranged ? 20f : 6f, ranged, false).Member != null)
                return false;
            if (++garrisonAttackers[siteId] > 8)
            {
                // Extra villains crowd the platform legally instead of vanishing beneath each other.
                SoftSeparate(enemy, dt);
                return true;
            }
            // Eight fixed slots, 45 degrees apart, chosen by id modulo 8. For example, id 11 gives
            // slot 3 at 135 degrees, 5.7 units out for melee and 12 for ranged.
            float angle = (enemy.Id % 8) * Mathf.PI * 0.25f;
            Vector3 contact = site.Position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle))
                * (ranged ? 12f : 5.7f);
            contact.y = map.GroundHeight(contact);
            // Only melee enemies walk to their slot. They move straight in without a ground-path
            // check and stop within 0.45 units; ranged enemies strike from where they are.
            if (!ranged && FlatSqr(enemy.Position, contact) > 0.45f * 0.45f)
            {
                Face(enemy, contact);
                enemy.Position = Vector3.MoveTowards(enemy.Position, contact, EffectiveSpeed(enemy) * dt);
                enemy.Position.y = map.GroundHeight(enemy.Position);
                return true;
            }
            Face(enemy, site.Position);
            if (enemy.Cooldown <= 0f)
            {
                StartGarrisonStrike(enemy, site, ranged);
            }
            return true;
        }
    }
}
