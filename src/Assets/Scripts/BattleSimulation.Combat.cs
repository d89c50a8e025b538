/*
 * Runs the per-tick combat for defender squads: TickDefender recovers fallen members, moves
 * soldiers, picks targets and resolves each able member's basic attack or ability. The target
 * pickers (gyro, committed, scout and melee engagement) store a member's choice in AttackTargetId
 * and TargetCommitUntil, so a later tick reuses that enemy while the commitment holds. Healing,
 * rallying and revival share the revivalReadyAt cooldowns and end by calling UpdateHealth to fold
 * member health into squad totals. The scratch lists nearby, movementTargets, shatterTargets and
 * recoveryTargets are refilled by Collect right before each use. CastAbility temporarily sets the
 * shared ability flags and restores them afterwards.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Advances one squad by dt seconds. Orders and recovery run first, then the method returns
        /// if the squad is not alive. Otherwise it refreshes positions, decides whether any member
        /// can act, moves soldiers, resolves each able member's attack or cast, and ends with
        /// UpdateHealth.
        /// </summary>
        private void TickDefender(DefenderState d, float dt)
        {
            TickCombatOrder(d);
            TickRecovery(d, dt);
            // Recovery runs before this check so a routed squad can still rally. Everything after
            // it is for living squads only.
            if (!d.Alive) return;
            EnsureFriendlySpace();
            UpdateMemberPositions(d);
            TickAutoResponse(d);
            // Definitions is indexed by the UnitKind value cast to int, so enum order and
            // definition order must match.
            var definition = CouncilModel.Definitions[(int)d.Squad.Kind];
            var awake = false;
            // awake is true when at least one living member is not frozen for the wave, not
            // stunned and not feared. Frozen areas are tested first, so a member standing in one
            // is frozen before it can count.
            foreach (var member in d.Members)
                if (member.Alive)
                {
                    ExpireShield(member);
                    foreach (var area in FrozenAreas)
                        if (area.Contains(member.Position)) { FreezeByDrake(member); break; }
                    if (!member.FrozenForWave && member.StunnedUntil <= Elapsed && member.FearUntil <= Elapsed)
                        awake = true;
                }
            // Only melee squads with an awake member look up an engagement. MeleeEngagement also
            // resets and sets d.Assisting.
            var meleeTarget = awake && definition.IsMelee ? MeleeEngagement(d) : null;
            d.EngagementTargetId = meleeTarget == null ? -1 : meleeTarget.Id;
            // Clears the assist flag when MeleeEngagement was skipped, because only that method
            // would otherwise reset it.
            if (!awake || !definition.IsMelee) d.Assisting = false;
            // movementTargets is refilled from the leash around the anchor before MoveSoldier
            // runs, and only for awake melee squads.
            if (awake && definition.IsMelee)
                Collect(d.Anchor, SoldierLeash(d), movementTargets);
            // Every member is passed, alive or not. meleeTarget is null for ranged or sleeping
            // squads.
            foreach (var member in d.Members) MoveSoldier(d, member, meleeTarget, dt);
            // With no squad-level target, the first able member that already has its own
            // TargetEnemyId supplies the engagement id.
            if (awake && definition.IsMelee && d.EngagementTargetId < 0)
                foreach (var member in d.Members)
                    if (member.Alive && !member.FrozenForWave && member.StunnedUntil <= Elapsed && member.TargetEnemyId >= 0) { d.EngagementTargetId = member.TargetEnemyId; break; }
            // Positions are refreshed again because members may have moved since the earlier
            // refresh.
            UpdateMemberPositions(d);
            foreach (var member in d.Members)
            {
                // Dead, frozen, stunned or feared members skip the whole step, including the timer
                // countdown, so their cooldown pauses.
                if (!member.Alive || member.FrozenForWave || member.StunnedUntil > Elapsed || member.FearUntil > Elapsed) continue;
                // The cooldown drains at a scaled rate. With a multiplier of 0.5 and dt of 0.1,
                // only 0.05 seconds is removed.
                member.AttackTimer -= dt * ParasiteAttackMultiplier(member, Elapsed);
                // Rifle ammo refills to 3 at once after the reload time has passed. The refill
                // happens before targeting, so a reloaded scout can fire this tick.
                if (d.Squad.Kind == UnitKind.ScoutBrigade && member.RifleAmmo <= 0 && Elapsed >= member.RifleReloadUntil)
                    member.RifleAmmo = 3;
                // Dawnwarden and BattleCleric members hand their whole turn to their own routines
                // and skip the generic attack below.
                if (d.Squad.Kind == UnitKind.Dawnwarden)
                {
                    TickDawnwarden(d, member);
                    continue;
                }
                if (d.Squad.Kind == UnitKind.BattleCleric)
                {
                    TickCleric(d, member);
                    continue;
                }
                // Flying friendly kinds pick targets by firing cone. Other kinds use the
                // range-based committed picker.
                var target = IsFriendlyFlying(d.Squad.Kind)
                    ? GyroAttackTarget(d, member)
                    : CommittedAttackTarget(d, member, Range(d));
                var rifle = false;
                // Scouts switch to the rifle when they have ammo and either have no target or the
                // target flies. rifle records whether a rifle target was found, and it changes
                // damage, timing and delivery below.
                if (d.Squad.Kind == UnitKind.ScoutBrigade
                    && (target == null || target.Flying)
                    && member.RifleAmmo > 0)
                {
                    target = ScoutTarget(d, member, ScoutRifleRange(d));
                    rifle = target != null;
                }
                // Only ground units turn toward the target here. Flying units are checked against
                // their current facing by GyroFacesTarget.
                if (target != null && !IsFriendlyFlying(d.Squad.Kind)) FaceSoldier(member, target.Position, dt);
                var aligned = IsFriendlyFlying(d.Squad.Kind)
                    ? target != null && GyroFacesTarget(member, target)
                    : FacesTarget(member, target);
                // A winding-up Aether Colossus does nothing more this tick. It has already turned
                // toward its target above.
                if (d.Squad.Kind == UnitKind.AetherColossus && AetherWindingUp(member))
                    continue;
                // A full mana bar casts instead of attacking, but only when aligned and MaxMana is
                // positive. A successful cast empties mana and sets the cast and attack windows.
                // It also raises the timer to at least 0.45 seconds, so a basic attack does not
                // follow at once.
                if (aligned && member.Mana >= member.MaxMana && member.MaxMana > 0 && CastAbility(d, member, target))
                {
                    member.Mana = 0;
                    ++member.Casts;
                    member.CastUntil = Elapsed + 0.85f;
                    member.AttackUntil = Mathf.Max(member.AttackUntil, Elapsed + 0.55f);
                    member.AttackTimer = Mathf.Max(member.AttackTimer, 0.45f);
                    continue;
                }
                // A basic attack needs a living target, an elapsed cooldown and alignment.
                if (target == null || !target.Alive || member.AttackTimer > 0) continue;
                if (!aligned) continue;
                // Sapper, Aether Colossus and Ranger attacks wait while their pending queues are
                // full. The timer stays at or below zero, so the attack is retried next tick.
                if (d.Squad.Kind == UnitKind.Sapper && sapperBombs.Count >= 2048) continue;
                if (d.Squad.Kind == UnitKind.AetherColossus && aetherShots.Count >= MaxPendingAetherShots) continue;
                if (d.Squad.Kind == UnitKind.Ranger && !CanQueueRangerArrows(1)) continue;
                // AttackUntil is an animation window: 0.45 s for the rifle, 0.6 s for melee, 0.75
                // s for Sapper, 1.1 s for Mortar Battery and 0.26 s otherwise. Max keeps a longer
                // window already set by a cast.
                member.AttackUntil = Mathf.Max(
                    member.AttackUntil,
                    Elapsed + (rifle ? 0.45f
                        : definition.IsMelee ? 0.6f
                        : d.Squad.Kind == UnitKind.Sapper ? 0.75f
                        : d.Squad.Kind == UnitKind.MortarBattery ? 1.1f
                        : 0.26f));
                // Facing is in degrees from Atan2(dx, dz), so 0 points along +z. A target at dx 1,
                // dz 1 gives 45.
                if (!IsFriendlyFlying(d.Squad.Kind))
                    member.Facing = Mathf.Atan2(target.Position.x - member.Position.x, target.Position.z - member.Position.z) * Mathf.Rad2Deg;
                // Attack boost halves the interval, and overclock divides it by 1.4; boost wins
                // when both are active. A 1.2 s interval becomes 0.6 s under boost and about 0.857
                // s under overclock.
                member.AttackTimer = definition.AttackInterval * (member.AttackBoostUntil > Elapsed ? 0.5f : member.OverclockUntil > Elapsed ? 1f / 1.4f : 1f);
                ++member.Attacks;
                member.AttackTargetId = target.Id;
                // The member stays committed for the cooldown, and for at least 0.8 seconds.
                member.TargetCommitUntil = Elapsed + Mathf.Max(0.8f, member.AttackTimer);
                // Squad damage is split across every member slot, dead ones included. Damage 30
                // with DamageScale 1.2 and 4 members gives 9 per hit. The melee multiplier is
                // floored at 1 and is skipped for rifle shots.
                var damage = definition.Damage * d.DamageScale / d.Members.Length
                    * (definition.IsMelee && !rifle ? Mathf.Max(1, d.Bonuses.MeleeDamageMultiplier) : 1);
                // Multipliers stack by multiplication. For example, 9 with holy empower and a crit
                // becomes 9 × 1.25 × 2 = 22.5.
                if (member.HolyEmpowerUntil > Elapsed) damage *= 1.25f;
                if (d.Squad.Kind == UnitKind.Pikeman && LargeEnemy(target)) damage *= 1.75f;
                if (d.Squad.Kind == UnitKind.WyrmBane && HunterPrey(target)) damage *= 2f;
                if (d.Squad.Kind == UnitKind.WindrunnerSentinel && target.Flying) damage *= 1.35f;
                // NextDouble returns a value in [0,1), so a CriticalChance of 0.2 doubles damage
                // on 20% of attacks.
                if (random.NextDouble() < d.Bonuses.CriticalChance) damage *= 2f;
                // A rifle shot hits at once for 1.6 times damage and spends one round. It resets
                // the timer to a fixed 1 second, about 0.714 s under overclock, instead of the
                // squad interval. The last round starts a 7 second reload.
                if (rifle)
                {
                    member.RifleAmmo--;
                    member.RifleAttackUntil = Elapsed + 0.45f;
                    member.AttackTimer = 1f
                        / (member.OverclockUntil > Elapsed ? 1.4f : 1f);
                    if (member.RifleAmmo == 0)
                        member.RifleReloadUntil = Elapsed + 7f;
                    // Star level scales the muzzle offset: 0.88 at 1 star, 1.08 at 2, and 1.34 at
                    // 3 or more. The offset is rotated by facing so the tracer starts at the
                    // weapon.
                    var elite = d.Squad.Star >= 3 ? 1.34f : d.Squad.Star == 2 ? 1.08f : 0.88f;
                    var muzzle = member.Position + Quaternion.Euler(0f, member.Facing, 0f)
                        * new Vector3(-0.37f, 1.73f, 1.09f) * elite;
                    AddEffect(muzzle, target.Position + Vector3.up * 0.6f, Amber, 0.18f,
                        .12f, 0, false, -1, default, 1, (int)d.Squad.Kind, false, 1f, 1);
                    // Mana is granted only when Hit reports a landed hit.
                    if (Hit(target, damage * 1.6f, d, member, false, true, true, -1))
                        GrantBasicMana(d, member);
                }
                else if (d.Squad.Kind == UnitKind.BombardCannon || d.Squad.Kind == UnitKind.MortarBattery)
                    QueueSiege(d, member, target, damage);
                else if (d.Squad.Kind == UnitKind.WyrmBane)
                    QueueHunterBolt(d, member, target, damage);
                else if (d.Squad.Kind == UnitKind.AetherColossus)
                    QueueAetherShot(d, member, target, damage);
                else if (d.Squad.Kind == UnitKind.Sapper)
                    sapperBombs.Add(new SapperBomb
                    {
                        Source = d,
                        Member = member,
                        TargetEnemy = target.Id,
                        Landing = target.Position,
                        ReleaseAt = Elapsed + 0.3f,
                        Damage = damage,
                        Radius = definition.SplashRadius * d.Bonuses.SplashMultiplier * (d.Squad.Star == 3 ? 1.3f : 1f)
                    });
                else if (d.Squad.Kind == UnitKind.Ranger)
                {
                    if (QueueRangerArrow(d, member, target, damage))
                        GrantBasicMana(d, member);
                }
                else if (d.Squad.Kind == UnitKind.IronrootAncient || d.Squad.Kind == UnitKind.TempestArchon)
                {
                    if (LegendaryBasic(d, member, target, damage))
                        GrantBasicMana(d, member);
                }
                else
                {
                    // Generic attacks resolve at once. The tracer starts one unit above the member
                    // or, for flying units, at a star-scaled forward offset.
                    var origin = member.Position + Vector3.up;
                    if (IsFriendlyFlying(d.Squad.Kind))
                    {
                        var elite = d.Squad.Star >= 3 ? 1.34f : d.Squad.Star == 2 ? 1.08f : 0.88f;
                        origin = member.Position + Quaternion.Euler(0f, member.Facing, 0f)
                            * new Vector3(0f, 0.405f, 1.4f) * elite;
                    }
                    AddEffect(origin, target.Position + Vector3.up * 0.5f,
                        d.Squad.Kind == UnitKind.FrostMage ? Ice : Amber, 0.25f, 0.16f, kind: (int)d.Squad.Kind, star: d.Squad.Star);
                    bool hitTarget;
                    // The Frost Mage hits the main target fully, then shatters to up to three
                    // other hittable enemies within the splash radius for 45% each. hitTarget is
                    // true if any of these hits landed.
                    if (d.Squad.Kind == UnitKind.FrostMage)
                    {
                        hitTarget = Hit(target, damage, d, member, false, true, true, -1);
                        Collect(target.Position, definition.SplashRadius, shatterTargets);
                        var shattered = 0;
                        foreach (var other in shatterTargets)
                        {
                            if (other == target || !CanHit(definition, other)) continue;
                            AddEffect(target.Position + Vector3.up * 0.5f, other.Position + Vector3.up * 0.5f,
                                Ice, 0.22f, 0.1f, kind: (int)UnitKind.FrostMage);
                            hitTarget |= Hit(other, damage * 0.45f, d, member, false, true, true, -1);
                            // The counter is incremented before the comparison, so the loop stops
                            // after the third secondary hit.
                            if (++shattered >= 3) break;
                        }
                    }
                    else
                        hitTarget = definition.SplashRadius > 0f
                            ? DamageArea(d, member, target.Position, definition.SplashRadius
                                * d.Bonuses.SplashMultiplier * (d.Squad.Star == 3 ? 1.3f : 1f), damage,
                                definition.HeavySplash)
                            : Hit(target, damage, d, member, definition.HeavySplash);
                    // Attacks was already incremented, so this fires on the 5th, 10th, 15th attack
                    // and so on, adding a torrent at 60% damage.
                    if (d.Squad.Kind == UnitKind.WindrunnerSentinel && member.Attacks % 5 == 0)
                        ArrowTorrent(d, member, target.Position, damage * 0.6f, 3.2f, 6);
                    if (hitTarget) GrantBasicMana(d, member);
                }
            }
            // Runs once after all members, so squad health reflects every change made this tick.
            UpdateHealth(d);
        }
        /// <summary>
        /// DeltaAngle handles wrap-around, so facings of 350 and 10 differ by 20 degrees, not 340.
        /// </summary>
        private static bool GyroFacesTarget(MemberCombatState member, EnemyState target) =>
            target != null && Mathf.Abs(Mathf.DeltaAngle(member.Facing,
                Mathf.Atan2(target.Position.x - member.Position.x,
                    target.Position.z - member.Position.z) * Mathf.Rad2Deg)) <= GyroFiringHalfAngle;

        /// <summary>
        /// Target picker for flying units. Every candidate must lie inside the firing cone, so a
        /// unit that is still turning may find nothing. The order is the preferred target, then a
        /// still-committed target, then the best nearby enemy. groundOnly excludes flyers at each
        /// step.
        /// </summary>
        private EnemyState GyroAttackTarget(DefenderState d, MemberCombatState member,
            bool groundOnly = false)
        {
            var range = Range(d);
            var definition = CouncilModel.Definitions[(int)d.Squad.Kind];
            var preferred = PreferredCombatTarget(d, member.Position, range, false);
            if (preferred != null && (!groundOnly || !preferred.Flying)
                && GyroFacesTarget(member, preferred)) return preferred;
            if (member.TargetCommitUntil > Elapsed
                && livingById.TryGetValue(member.AttackTargetId, out var committed)
                && CanHit(definition, committed) && !committed.Burrowed
                && !committed.ShadowConcealed && (!groundOnly || !committed.Flying)
                && FlatSqr(member.Position, committed.Position) <= range * range
                && GyroFacesTarget(member, committed)) return committed;
            Collect(member.Position, range, nearby);
            EnemyState best = null;
            var bestScore = float.MaxValue;
            foreach (var enemy in nearby)
            {
                if (!CanHit(definition, enemy) || enemy.Burrowed || enemy.ShadowConcealed) continue;
                if (groundOnly && enemy.Flying) continue;
                if (!GyroFacesTarget(member, enemy)) continue;
                // The lowest score wins. AirFirst subtracts 100000 from flyers, and Strongest
                // subtracts 100 times max health (a 300-health enemy gets -30000). Both outweigh
                // normal squared distances.
                var score = FlatSqr(member.Position, enemy.Position);
                if (d.Squad.Priority == TargetPriority.AirFirst && enemy.Flying) score -= 100000f;
                if (d.Squad.Priority == TargetPriority.Strongest) score -= enemy.MaxHealth * 100f;
                if (score >= bestScore) continue;
                bestScore = score;
                best = enemy;
            }
            // Only a freshly chosen target starts a new 0.85-second commitment. Preferred or
            // committed returns leave the commit fields unchanged.
            if (best != null)
            {
                member.AttackTargetId = best.Id;
                member.TargetCommitUntil = Elapsed + .85f;
            }
            return best;
        }
        /// <summary>
        /// Ground target order: the preferred target, the auto-response target, a still-valid
        /// commitment, then SelectTarget. Melee units reject flyers and committed enemies more than
        /// 1.6 units away vertically.
        /// </summary>
        private EnemyState CommittedAttackTarget(DefenderState d, MemberCombatState m, float range)
        {
            var definition = CouncilModel.Definitions[(int)d.Squad.Kind];
            var preferred = PreferredCombatTarget(d, m.Position, range, false);
            if (preferred != null) return preferred;
            var responding = AutoResponseTarget(d, m.Position, range, false);
            if (responding != null) return responding;
            if (m.TargetCommitUntil > Elapsed && livingById.TryGetValue(m.AttackTargetId, out var committed)
                && CanHit(definition, committed) && !committed.Burrowed && !committed.ShadowConcealed
                && FlatSqr(m.Position, committed.Position) <= range * range
                && (!definition.IsMelee || !committed.Flying
                    && Mathf.Abs(committed.Position.y - m.Position.y) <= 1.6f)) return committed;
            var target = SelectTarget(d, m.Position, range, d.Squad.Priority);
            if (definition.IsMelee && target != null && target.Flying) target = null;
            if (target != null)
            {
                m.AttackTargetId = target.Id;
                m.TargetCommitUntil = Elapsed + .85f;
            }
            else
                m.AttackTargetId = -1;
            return target;
        }
        /// <summary>
        /// Rifle target picker. It passes true to the preferred and auto-response lookups. Its own
        /// scan skips only burrowed and concealed enemies, with no CanHit test, so flyers remain
        /// candidates.
        /// </summary>
        private EnemyState ScoutTarget(DefenderState d, MemberCombatState m, float range)
        {
            var preferred = PreferredCombatTarget(d, m.Position, range, true);
            if (preferred != null) return preferred;
            var responding = AutoResponseTarget(d, m.Position, range, true);
            if (responding != null) return responding;
            if (m.TargetCommitUntil > Elapsed && livingById.TryGetValue(m.AttackTargetId, out var committed)
                && committed.Alive && !committed.Burrowed && !committed.ShadowConcealed
                && FlatSqr(m.Position, committed.Position) <= range * range) return committed;
            Collect(m.Position, range, nearby);
            EnemyState best = null;
            float bestCost = float.MaxValue;
            foreach (var enemy in nearby)
            {
                if (enemy.Burrowed || enemy.ShadowConcealed) continue;
                // Scoring matches the gyro picker. The commitment here lasts 0.8 seconds.
                var cost = FlatSqr(m.Position, enemy.Position)
                    - (d.Squad.Priority == TargetPriority.AirFirst && enemy.Flying ? 100000 : 0);
                if (d.Squad.Priority == TargetPriority.Strongest) cost -= enemy.MaxHealth * 100;
                if (cost >= bestCost) continue;
                bestCost = cost;
                best = enemy;
            }
            if (best != null)
            {
                m.AttackTargetId = best.Id;
                m.TargetCommitUntil = Elapsed + 0.8f;
            }
            return best;
        }
        /// <summary>
        /// Pikemen deal 1.75 times damage to these kinds, and HunterPrey includes them.
        /// </summary>
        private static bool LargeEnemy(EnemyState e) =>
            e.Kind == EnemyKind.Troll || e.Kind == EnemyKind.Ram || e.Kind == EnemyKind.Charger
            || e.Kind == EnemyKind.HuskCarrier || e.Kind == EnemyKind.Wurm || e.Kind == EnemyKind.OrcBrute
            || e.Kind == EnemyKind.Warboss || e.Kind == EnemyKind.TimberSiegeTank || e.Kind == EnemyKind.SkeletonGiant
            || e.Kind == EnemyKind.OrcCatapult || e.Kind == EnemyKind.OrcAirship || e.Kind == EnemyKind.OrcWarAirship;
        /// <summary>
        /// WyrmBane doubles damage against these kinds, which include any enemy with ContractWave
        /// above 0.
        /// </summary>
        public static bool HunterPrey(EnemyState enemy) =>
            enemy != null && (LargeEnemy(enemy) || enemy.Kind == EnemyKind.FrostDrake
            || enemy.Kind == EnemyKind.Phalanx || enemy.ContractWave > 0);
        /// <summary>
        /// Unlike the awake test in TickDefender, fear is not checked here.
        /// </summary>
        private bool AwakeMelee(DefenderState d)
        {
            if (!d.Alive || !IsMelee(d.Squad.Kind)) return false;
            foreach (var member in d.Members)
                if (member.Alive && !member.FrozenForWave && member.StunnedUntil <= Elapsed) return true;
            return false;
        }
        /// <summary>
        /// An enemy qualifies when it is alive, grounded, visible and within the leash of the
        /// anchor. Squads without a combat station also require it to be within 1.6 units of the
        /// anchor's height.
        /// </summary>
        private bool InsideMeleeLeash(DefenderState d, EnemyState enemy)
        {
            if (enemy == null || !enemy.Alive || enemy.Flying || enemy.Burrowed || enemy.ShadowConcealed
                || !d.HasCombatStation && Mathf.Abs(enemy.Position.y - d.Anchor.y) > 1.6f
                || FlatSqr(enemy.Position, d.Anchor) > SoldierLeash(d) * SoldierLeash(d)) return false;
            return true;
        }
        /// <summary>
        /// Keeps the current engagement while it stays inside the leash. Otherwise the squad picks
        /// its own target in aggro range of AutoStation. Failing that, it joins the nearest target
        /// held by another awake melee squad within 12 units (144 squared) of this anchor.
        /// Assisting is true only in that last case.
        /// </summary>
        private EnemyState MeleeEngagement(DefenderState d)
        {
            d.Assisting = false;
            if (livingById.TryGetValue(d.EngagementTargetId, out var held)
                && InsideMeleeLeash(d, held)) return held;
            var own = SelectTarget(d, AutoStation(d), AggroRadius(d.Squad.Kind, council.Wave), d.Squad.Priority);
            if (own != null) return own;
            EnemyState best = null;
            float bestCost = float.MaxValue;
            foreach (var other in Defenders)
            {
                if (other == d || !AwakeMelee(other) || FlatSqr(d.Anchor, other.Position) > 144f) continue;
                if (!livingById.TryGetValue(other.EngagementTargetId, out var shared)) continue;
                if (!InsideMeleeLeash(d, shared)) continue;
                // Cost is measured from the squad's position, while the neighbor and leash checks
                // use the anchor.
                var cost = FlatSqr(d.Position, shared.Position);
                if (cost >= bestCost) continue;
                bestCost = cost;
                best = shared;
            }
            d.Assisting = best != null;
            return best;
        }
        private static bool IsSiege(UnitKind kind) =>
            kind == UnitKind.BombardCannon || kind == UnitKind.MortarBattery || kind == UnitKind.WyrmBane
            || kind == UnitKind.AetherColossus;
        /// <summary>
        /// Rallying is unsafe while any enemy is within 9 units of a fallen member's post. The
        /// collection radius adds member reach plus 2 so enemies near outlying posts are still
        /// gathered. Scouts use their own rule.
        /// </summary>
        private bool RecoverySafe(DefenderState d)
        {
            if (d.Squad.Kind == UnitKind.ScoutBrigade) return ScoutRecoverySafe(d);
            Collect(d.Anchor, 9f + d.MemberReach + 2f, recoveryTargets);
            foreach (var enemy in recoveryTargets)
                foreach (var member in d.Members)
                    if (!member.Alive && !member.FrozenForWave && FlatSqr(enemy.Position, member.Post) <= 81f)
                        return false;
            return true;
        }
        /// <summary>
        /// Returns a member to its post with health capped at max and its buffs, timers and target
        /// ids cleared. The 0.8 s stun and timer stop it acting right away. It cannot be revived
        /// again for 12 seconds.
        /// </summary>
        private void RestoreMember(MemberCombatState m, float health)
        {
            revivalReadyAt[m] = Elapsed + 12f;
            m.AcidUntil = 0f;
            m.Health = Mathf.Min(m.MaxHealth, health);
            m.Mana = 0f;
            m.ShieldHealth = m.ShieldwallHealth = 0f;
            m.OverclockUntil = m.OverclockShield = 0f;
            m.BodyPosition = m.Position = m.Post;
            m.Displacement = Vector3.zero;
            m.AttackUntil = m.CastUntil = m.LungeUntil = m.HolyEmpowerUntil = m.DaybreakUntil = m.WingBuffetUntil = 0f;
            m.AttackTimer = 0.8f; m.StunnedUntil = Elapsed + 0.8f;
            m.AttackTargetId = m.TargetEnemyId = m.AwarenessTargetId = -1;
            m.TargetCommitUntil = m.EngagementHoldUntil = 0f;
            m.ContactEnemyId = m.ContactSlot = -1;
            m.LastTurnAt = -1f;
        }
        /// <summary>
        /// A member with no entry in revivalReadyAt has never been restored and is eligible at
        /// once.
        /// </summary>
        private bool CanReviveMember(MemberCombatState m) =>
            !m.Alive && !m.FrozenForWave
            && (!revivalReadyAt.TryGetValue(m, out var ready) || Elapsed >= ready);

        /// <summary>
        /// Fallen members whose post, or scout casualty spot, lies in a frozen area are frozen
        /// first. Progress then builds while the area is safe. At RecoverySeconds every revivable
        /// member returns with 40% health.
        /// </summary>
        private void TickRecovery(DefenderState d, float dt)
        {
            var scout = d.Squad.Kind == UnitKind.ScoutBrigade;
            ObserveScoutCasualties(d);
            foreach (var member in d.Members)
                if (!member.Alive && !member.FrozenForWave)
                    foreach (var area in FrozenAreas)
                        if (area.Contains(member.Post) || scout && area.Contains(ScoutCasualtyPosition(member)))
                        { FreezeByDrake(member); break; }

            var defeated = false;
            foreach (var member in d.Members)
                if (!member.Alive && !member.FrozenForWave) { defeated = true; break; }
            // With no fallen, rallyable member, progress resets and the block flag clears.
            if (!defeated) { d.RallyProgress = 0f; d.RallyBlocked = false; return; }

            d.RallyBlocked = !RecoverySafe(d);
            if (d.RallyBlocked)
            {
                // Scouts lose their progress when blocked. Other squads keep it and resume later.
                if (scout) d.RallyProgress = 0f;
                return;
            }

            d.RallyProgress += dt;
            if (d.RallyProgress < RecoverySeconds(d)) return;
            var restored = false;
            var center = Vector3.zero;
            var count = 0;
            foreach (var member in d.Members)
            {
                if (!CanReviveMember(member)) continue;
                RestoreRecoveredMember(d, member, member.MaxHealth * 0.4f);
                restored = true;
                center += member.Position;
                ++count;
            }
            // Progress is full but every member is still on its 12-second cooldown. This counts as
            // blocked and keeps progress, so restoring happens on the first eligible tick.
            if (!restored) { d.RallyBlocked = true; return; }
            d.RallyProgress = 0f;
            UpdateHealth(d);
            // count is at least 1 here because restored is true, so the scout average is defined.
            var shelterCenter = scout ? center / count : d.Anchor;
            AddEffect(shelterCenter, shelterCenter, new Color(0.64f, 0.87f, 0.53f), 1f, 2.2f, 1, false, -1, default, 1, 18, true);
        }
        /// <summary>
        /// Assists a routed non-scout squad at most once per second when it is safe. Each assist
        /// adds 2 seconds of rally progress, capped at RallySeconds, and returns true.
        /// </summary>
        private bool HelpRouted(DefenderState d)
        {
            if (d.Squad.Kind == UnitKind.ScoutBrigade) return false;
            if (d.Alive || Elapsed < d.RecoverySupportAt || !RecoverySafe(d)) return false;
            d.RallyBlocked = false;
            d.RecoverySupportAt = Elapsed + 1f;
            d.RallyProgress = Mathf.Min(RallySeconds, d.RallyProgress + 2f);
            return true;
        }
        /// <summary>
        /// Fills living, unfrozen members in order, each up to its missing health. With revive, the
        /// leftover brings back eligible non-scout members at up to half health each. It returns
        /// the amount used: 50 on members missing 20 and 10 returns 30. A routed squad only gets
        /// HelpRouted and returns 0.
        /// </summary>
        private float HealSquad(DefenderState d, float amount, bool revive)
        {
            if (amount <= 0f) return 0f;
            if (!d.Alive)
            {
                if (revive) HelpRouted(d);
                return 0f;
            }
            var requested = amount;
            foreach (var member in d.Members)
                if (member.Alive && !member.FrozenForWave)
                {
                    var restored = Mathf.Min(amount, member.MaxHealth - member.Health);
                    member.Health += restored;
                    amount -= restored;
                }
            if (revive && amount > 0f && d.Squad.Kind != UnitKind.ScoutBrigade)
                foreach (var member in d.Members)
                {
                    if (!CanReviveMember(member)) continue;
                    var revived = Mathf.Min(amount, member.MaxHealth * 0.5f);
                    RestoreMember(member, revived);
                    amount -= revived;
                    if (amount <= 0f) break;
                }
            UpdateHealth(d);
            return requested - amount;
        }
        private void HealFormation(DefenderState source, float amount, float radius, bool revive)
        {
            // Each squad in radius, measured from its anchor when routed, receives the full
            // amount, not a share.
            foreach (var squad in Defenders)
                if (FlatSqr(squad.Alive ? squad.Position : squad.Anchor, source.Position) <= radius * radius)
                    HealFrom(source, squad, amount, revive);
        }
        /// <summary>
        /// Living members are counted before and after healing to credit the source's wave stats.
        /// Stats change only if health was restored or soldiers returned.
        /// </summary>
        private float HealFrom(DefenderState source, DefenderState target, float amount, bool revive)
        {
            var before = 0;
            foreach (var member in target.Members) if (member.Alive) ++before;
            var restored = HealSquad(target, amount, revive);
            var after = 0;
            foreach (var member in target.Members) if (member.Alive) ++after;
            if (restored > 0f || after > before)
            {
                var stats = WaveStats(source);
                stats.Healing += restored;
                stats.RestoredSoldiers += Mathf.Max(0, after - before);
            }
            return restored;
        }
        /// <summary>
        /// The cleric casts when mana is full. Otherwise, once the cooldown is up, it heals the
        /// in-range squad with the lowest health fraction. Routed squads qualify only when a rally
        /// assist would be accepted.
        /// </summary>
        private void TickCleric(DefenderState d, MemberCombatState m)
        {
            if (m.Mana >= m.MaxMana && m.MaxMana > 0f && CastAbility(d, m, null))
            {
                m.Mana = 0f; ++m.Casts; m.CastUntil = Elapsed + .85f;
                m.AttackUntil = Elapsed + 0.6f; m.AttackTimer = Mathf.Max(0.6f, m.AttackTimer);
                return;
            }
            if (m.AttackTimer > 0f) return;
            DefenderState target = null;
            // Starting just above 1 lets any damaged squad qualify. Ties keep the earlier squad in
            // Defenders.
            var lowest = 1.001f;
            foreach (var squad in Defenders)
            {
                if (FlatSqr(m.Position, squad.Alive ? squad.Position : squad.Anchor) > Range(d) * Range(d) || squad.Health >= squad.MaxHealth - 0.01f) continue;
                if (squad.Squad.Kind == UnitKind.ScoutBrigade && !ScoutNeedsHealing(squad)) continue;
                if (!squad.Alive && (squad.Squad.Kind == UnitKind.ScoutBrigade
                    || Elapsed < squad.RecoverySupportAt || !RecoverySafe(squad))) continue;
                var value = squad.Health / Mathf.Max(1f, squad.MaxHealth);
                if (value >= lowest) continue;
                lowest = value; target = squad;
            }
            if (target == null) return;
            var wasRouted = target.Routed;
            var amount = CouncilModel.Definitions[(int)UnitKind.BattleCleric].Damage * d.DamageScale / d.Members.Length;
            // Healing a routed squad returns 0 but still counts as an action, since HelpRouted
            // advanced its rally.
            if (HealFrom(d, target, amount, true) <= 0f && !wasRouted) return;
            m.AttackTimer = CouncilModel.Definitions[(int)UnitKind.BattleCleric].AttackInterval
                / (m.OverclockUntil > Elapsed ? 1.4f : 1f);
            m.AttackUntil = Elapsed + 0.6f; ++m.Attacks;
            GrantBasicMana(d, m);
            AddEffect(m.Position + Vector3.up, target.Alive ? target.Position + Vector3.up : target.Anchor,
                new Color(0.65f, 0.95f, 0.58f), 0.5f, 0.2f, kind: (int)UnitKind.BattleCleric);
        }
        /// <summary>
        /// Each landed basic attack adds 10 mana plus BasicAttackMana, ignoring negative bonuses,
        /// capped at MaxMana. It also interrupts scout recovery while source and member live.
        /// </summary>
        private void GrantBasicMana(DefenderState source, MemberCombatState member)
        {
            if (source.Alive && member.Alive) InterruptScoutRecovery(source);
            if (!source.Alive || !member.Alive || member.MaxMana <= 0f) return;
            member.Mana = Mathf.Min(member.MaxMana, member.Mana
                + 10f + Mathf.Max(0, source.Bonuses.BasicAttackMana));
        }
        /// <summary>
        /// Sets the ability flags to this squad's kind around ResolveAbility and restores the
        /// previous values in finally, even if it throws. Holy healers then wait 8 seconds after a
        /// successful cast.
        /// </summary>
        private bool CastAbility(DefenderState d, MemberCombatState m, EnemyState target = null)
        {
            if (!d.Alive || !m.Alive || m.FrozenForWave || m.StunnedUntil > Elapsed) return false;
            if ((d.Squad.Kind == UnitKind.Ironbound || d.Squad.Kind == UnitKind.Dawnwarden)
                && !ChampionRecruitReady(m)) return false;
            var holy = HolyHealer(d.Squad.Kind);
            if (holy && holyHealingReadyAt.TryGetValue(m, out var ready) && Elapsed < ready) return false;
            var wasEffect = abilityEffects;
            var wasSource = abilitySourceKind;
            abilityEffects = true; abilitySourceKind = (int)d.Squad.Kind;
            try
            {
                var cast = ResolveAbility(d, m, target);
                if (cast && holy) holyHealingReadyAt[m] = Elapsed + 8f;
                return cast;
            }
            finally
            {
                abilityEffects = wasEffect; abilitySourceKind = wasSource;
            }
        }
    }
}
