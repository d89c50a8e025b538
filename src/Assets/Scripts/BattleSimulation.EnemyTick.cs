/*
 * Advances one enemy by one simulation step. Each call first cancels catapult, warboss and
 * channelled actions when the enemy is dead, stunned or knocked back. It then handles waiting
 * states, cooldown, troll regeneration and knockback physics, and finally hands the enemy to the
 * first matching behaviour handler, falling back to a generic attack-or-advance routine. Milestone
 * bosses run a cast cycle whose state lives on the active bounty contract: TickMilestoneBoss
 * starts a telegraphed cast at the squad chosen by BossClusterTarget, and ResolveBossMarks applies
 * the hit when the windup ends. The shadow assassin picks and keeps a victim through ShadowTarget
 * and ShadowMember, and ShadowLanding looks for a level, free spot behind that victim.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Order matters throughout: the interrupt checks run before the alive and stun early
        /// returns so cleanup happens even on the tick an enemy dies or is stunned, and every
        /// dispatch branch below returns, so an enemy gets at most one behaviour handler per call.
        /// A squared knockback speed above 0.05 (about 0.22 units per second) counts as being
        /// knocked back everywhere in this method.
        /// </summary>
        private void TickEnemyCore(EnemyState e, float dt)
        {
            // Checked before the alive return so a dead, stunned or knocked-back catapult drops
            // its pending shot.
            if (e.Kind == EnemyKind.OrcCatapult && (!e.Alive || e.StunnedUntil > Elapsed || e.KnockbackVelocity.sqrMagnitude > 0.05f))
            {
                CancelOrcCatapult(e);
            }
            // Applies to every kind, not only warbosses, and must run before the dead-enemy return
            // below.
            if (!e.Alive || e.StunnedUntil > Elapsed || e.KnockbackVelocity.sqrMagnitude > 0.05f)
            {
                CancelWarbossAction(e);
            }
            if (!e.Alive)
            {
                return;
            }
            // Phase 9 hands control to TickAirDrop and skips everything after, including cooldown,
            // stun and knockback handling.
            if (e.CreaturePhase == 9)
            {
                TickAirDrop(e);
                return;
            }
            // A rising skeleton is inert: even its cooldown does not tick.
            if (e.Kind == EnemyKind.Skeleton && e.GraveRiseUntil > Elapsed)
            {
                return;
            }
            // When the expiry check reports true the parasite is finished for this tick.
            if (e.Kind == EnemyKind.Parasite && TickParasiteExpiry(e))
            {
                return;
            }
            // Enrage drains the attack cooldown 15% faster: with dt 0.1 an enraged enemy loses
            // 0.115 instead of 0.1. The value may go below zero; attacks test for <= 0.
            e.Cooldown -= dt * (e.Enraged ? 1.15f : 1f);
            if (e.Kind == EnemyKind.Phalanx)
            {
                TickPhalanxShield(e);
            }
            if (e.Kind == EnemyKind.OrcWarAirship && e.StunnedUntil > Elapsed)
            {
                CancelWarAirshipSalvo(e);
            }
            // A MarchGroup of zero or more means the enemy is in a march; stun or knockback pulls
            // it out.
            if (e.MarchGroup >= 0 && (e.StunnedUntil > Elapsed || e.KnockbackVelocity.sqrMagnitude > 0.05f))
            {
                BreakMarch(e);
            }
            // Regenerates 14 HP per second scaled by star level, cut by the anti-heal fraction
            // while that debuff lasts. Example: star scale 1, dt 0.5, anti-heal 0.5 gives +3.5 HP;
            // the total is capped at MaxHealth.
            if (e.Kind == EnemyKind.Troll && CanRegenerateTroll(e))
            {
                float antiHeal = e.AntiHealUntil > Elapsed ? e.AntiHealAmount : 0f;
                e.Health = Mathf.Min(e.MaxHealth, e.Health + 14f * CouncilModel.StarScale(e.Star) * dt * (1f - antiHeal));
            }
            // A stunned, non-enraged assassin drops its channel and pending stab, ends its attack
            // now, stops returning, and is forced to wait at least 0.8 s before attacking and 1.5
            // s from now before its ability.
            if (!e.Enraged && e.StunnedUntil > Elapsed && e.Kind == EnemyKind.ShadowAssassin)
            {
                e.ChannelUntil = e.ShadowStabAt = 0f;
                e.AttackUntil = Elapsed;
                e.ShadowReturning = false;
                e.Cooldown = Mathf.Max(e.Cooldown, 0.8f);
                e.AbilityClock = Mathf.Max(e.AbilityClock, Elapsed + 1.5f);
            }
            // Because && binds tighter than ||, this reads (not enraged and stunned) or knocked
            // back: knockback interrupts even enraged creatures.
            if (!e.Enraged && e.StunnedUntil > Elapsed || e.KnockbackVelocity.sqrMagnitude > 0.05f)
            {
                InterruptCreature(e);
            }
            // Same grouping as above: knockback interrupts an enraged shaman's channel, stun only
            // a calm one.
            if (e.Kind == EnemyKind.OrcShaman && (!e.Enraged && e.StunnedUntil > Elapsed || e.KnockbackVelocity.sqrMagnitude > 0.05f))
            {
                e.ChannelUntil = 0f;
                e.AttackUntil = Elapsed;
            }
            // These two kinds are interrupted by stun even while enraged.
            if ((e.Kind == EnemyKind.SkeletonGiant || e.Kind == EnemyKind.RiftHorror) && (e.StunnedUntil > Elapsed || e.KnockbackVelocity.sqrMagnitude > 0.05f))
            {
                e.ChannelUntil = 0f;
                e.AttackUntil = Elapsed;
            }
            // Garrison recoil takes over the whole tick; the catapult is cancelled here because it
            // will not reach its own handler this step.
            if (TickGarrisonRecoil(e, dt))
            {
                if (e.Kind == EnemyKind.OrcCatapult)
                {
                    CancelOrcCatapult(e);
                }
                return;
            }
            // Stun or knockback ends the boss melee phase outright, resetting the phase to 0 and
            // clearing its timers.
            if (e.CreaturePhase == BattleSimulation.BossMeleePhase && (e.StunnedUntil > Elapsed || e.KnockbackVelocity.sqrMagnitude > 0.05f))
            {
                e.CreaturePhase  = 0;
                e.ChannelUntil = e.CreaturePhaseUntil = 0f;
                e.AttackUntil    = Elapsed;
            }
            // A calm stunned enemy stops here. Enraged enemies keep acting through stun, and a
            // stunned enemy that is being knocked back still falls through to the physics below.
            if (!e.Enraged && e.StunnedUntil > Elapsed && e.KnockbackVelocity.sqrMagnitude < 0.05f)
            {
                return;
            }
            // Ballistic knockback for ground enemies: gravity pulls 14 units/s², and horizontal
            // speed is scaled by 1 - 3·dt (0.7 at dt 0.1, clamped at zero for long steps). Flying
            // enemies skip this movement, though their knockback still triggers the interrupts
            // above.
            if (e.KnockbackVelocity.sqrMagnitude > 0.05f && !e.Flying)
            {
                e.Position += e.KnockbackVelocity * dt;
                e.KnockbackVelocity.y -= 14f * dt;
                e.KnockbackVelocity.x *= Mathf.Max(0f, 1f - dt * 3f);
                e.KnockbackVelocity.z *= Mathf.Max(0f, 1f - dt * 3f);
                float g = map.GroundHeight(e.Position);
                // On landing the enemy snaps to the ground and loses vertical speed; a remaining
                // squared speed under 0.7 (about 0.84 units/s) stops the slide entirely.
                if (e.Position.y <= g)
                {
                    e.Position.y = g;
                    e.KnockbackVelocity.y = 0f;
                    if (e.KnockbackVelocity.sqrMagnitude < 0.7f)
                    {
                        e.KnockbackVelocity = Vector3.zero;
                    }
                }
                // g was sampled before the clamp, so the airborne test below compares the clamped
                // position with the earlier ground height.
                ClampToWorld(e);
                // While more than 0.1 above the ground the enemy does nothing else; once grounded
                // it keeps sliding while its normal behaviour runs.
                if (e.Position.y > g + 0.1f)
                {
                    return;
                }
            }
            // Runs for every enemy that gets past knockback, before any behaviour dispatch.
            TickBlackwakeMutation(e);
            // From here the first matching handler owns the tick. For example, a rift horror never
            // reaches garrison assault or march logic.
            if (e.Kind == EnemyKind.RiftHorror)
            {
                TickRiftHorror(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.BlackwakeThrall || e.Kind == EnemyKind.FallenVanguard || e.Kind == EnemyKind.FallenRanger)
            {
                TickBlackwakeTroop(e, dt);
                return;
            }
            // Checked for all kinds; a true result means the counter-battery behaviour handled
            // this enemy.
            if (TickIronCounterBattery(e))
            {
                return;
            }
            if (e.Kind == EnemyKind.OrcLightGunship)
            {
                TickLightGunship(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.OrcWarAirship)
            {
                TickWarAirship(e, dt);
                return;
            }
            // Only the timber tank on the contract's boss wave fires its guns each tick, then
            // assaults the garrison or, failing that, sieges.
            if (e.Kind == EnemyKind.TimberSiegeTank && e.ContractWave == BattleSimulation.TimberBossWave)
            {
                TickTimberBossGuns(e);
                if (!TickGarrisonAssault(e, dt))
                {
                    TickTimberSiege(e, dt);
                }
                return;
            }
            // When the milestone cast cycle holds the boss, a warboss's own phase state is cleared
            // so it does not resume a stale phase afterwards.
            if (TickMilestoneBoss(e))
            {
                if (e.Kind == EnemyKind.Warboss)
                {
                    e.CreaturePhase = 0;
                    e.CreaturePhaseUntil = 0f;
                }
                return;
            }
            if (TickBossCloseCombat(e))
            {
                return;
            }
            if (TickBridgebreakerMarch(e, dt))
            {
                return;
            }
            // A swordsman whose combat handler returns false continues to the garrison, march and
            // ground movement checks below.
            if (e.Kind == EnemyKind.OrcSwordsman && TickOrcCombat(e, dt))
            {
                return;
            }
            if (e.Kind == EnemyKind.OrcAirship)
            {
                TickOrcAirship(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.OrcCatapult)
            {
                TickOrcCatapult(e, dt);
                return;
            }
            // Garrison assault and marching come after all kind-specific handlers above and before
            // the remaining ones below.
            if (TickGarrisonAssault(e, dt))
            {
                return;
            }
            if (TickMarch(e, dt))
            {
                return;
            }
            if (e.Kind == EnemyKind.TimberSiegeTank)
            {
                TickTimberSiege(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.Harpy)
            {
                TickHarpyFlock(e, dt);
                return;
            }
            // Frost drakes outside contracts try TickDrake first, then any drake tries patrol.
            // Otherwise a flyer heads straight for the last point of its route at a fixed absolute
            // height (10 for drakes, 6 for others) and leaks once within 0.3 units horizontally.
            // Assumes the route array is not empty.
            if (e.Flying)
            {
                if (e.Kind == EnemyKind.FrostDrake && e.ContractWave == 0 && TickDrake(e))
                {
                    return;
                }
                if (e.Kind == EnemyKind.FrostDrake && TickFlyingPatrol(e, dt))
                {
                    return;
                }
                Vector3 g = map.Routes[e.Route][map.Routes[e.Route].Length - 1];
                g.y = e.Kind == EnemyKind.FrostDrake ? 10 : 6;
                Face(e, g);
                e.Position = Vector3.MoveTowards(e.Position, g, EffectiveSpeed(e) * dt);
                if (FlatDistance(e.Position, g) < 0.3f)
                {
                    Leak(e);
                }
                return;
            }
            if (e.Kind == EnemyKind.OrcSwordsman)
            {
                MoveGround(e, dt, 1f, null);
                return;
            }
            if (e.Kind == EnemyKind.OrcShaman)
            {
                TickShaman(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.DeathKnight)
            {
                TickDeathKnight(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.SkeletonArcher)
            {
                TickSkeletonArcher(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.SkeletonGiant)
            {
                TickSkeletonGiant(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.ShadowAssassin)
            {
                TickShadowAssassin(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.Troll)
            {
                TickTroll(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.Warboss)
            {
                TickWarboss(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.Skitterer)
            {
                TickSkitterer(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.Parasite)
            {
                TickParasite(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.Wolf)
            {
                TickWolf(e, dt);
                return;
            }
            if (e.Kind == EnemyKind.HuskCarrier && TickHuskCarrier(e))
            {
                return;
            }
            // Resolves the brute's slam started in the generic attack below. Nothing happens until
            // the windup ends, then a 2.1-radius area deals 24 × star scale at the telegraphed
            // spot fixed at windup start, so defenders who moved away escape it. Cooldown becomes
            // 2.2.
            if (e.Kind == EnemyKind.OrcBrute && e.ChannelUntil > 0f)
            {
                if (Elapsed < e.ChannelUntil)
                {
                    return;
                }
                e.ChannelUntil = 0f;
                e.Cooldown = 2.2f;
                MarkEnemyAttack(e, e.TelegraphPosition, 0.95f);
                EnemyArea(e.TelegraphPosition, 2.1f, 24f * CouncilModel.StarScale(e.Star), true, 0.25f);
                AddEffect(e.TelegraphPosition, e.TelegraphPosition, Amber, 0.55f, 2.1f);
                return;
            }
            // If TickWurm returns false, a burrowed wurm falls through to the ram, hurler and
            // generic logic.
            if (e.Kind == EnemyKind.Wurm && e.Burrowed)
            {
                if (TickWurm(e, dt))
                {
                    return;
                }
            }
            // 144 is 12 squared: within 12 units of an intact barrier, the ram walks to the
            // barrier's ground point until within 2.75 units, then breaks it. It then moves on in
            // the same tick, and later rams skip this once BarrierBroken is set.
            if (e.Kind == EnemyKind.Ram)
            {
                if (!map.BarrierBroken && FlatSqr(e.Position, map.BarrierPosition) < 144f)
                {
                    Vector3 barrierGround = map.BarrierPosition;
                    barrierGround.y = map.GroundHeight(barrierGround);
                    if (FlatSqr(e.Position, barrierGround) > 2.75f * 2.75f)
                    {
                        Face(e, barrierGround);
                        e.Position = Vector3.MoveTowards(e.Position, barrierGround, EffectiveSpeed(e) * dt);
                        e.Position.y = map.GroundHeight(e.Position);
                        return;
                    }
                    MarkEnemyAttack(e, map.BarrierPosition, 0.7f);
                    map.BreakBarrier();
                    EventMessage = "STONE SEAL BREACHED — the shortcut stays open for the campaign.";
                    AddEffect(map.BarrierPosition, map.BarrierPosition, Amber, 1.2f, 4f, 1, true);
                    OnImpact?.Invoke(3);
                }
                MoveGround(e, dt, 1f, null);
                return;
            }
            // The hurler's battery handler takes precedence; otherwise it just moves along the
            // ground.
            if (e.Kind == EnemyKind.BlightHurler)
            {
                if (TickBlightBattery(e))
                {
                    return;
                }
                MoveGround(e, dt, 1f, null);
                return;
            }
            // Generic fallback. The wurm term groups as (Wurm && Emerged). Search range is 9.5 for
            // axe throwers, 6 for stand-and-fight, 4 for melee and 1.9 otherwise. Reached means
            // within 1.9 units horizontally and 1.6 vertically.
            bool melee = e.ContractStandAndFight || e.Kind == EnemyKind.Troll || e.Kind == EnemyKind.Charger || e.Kind == EnemyKind.OrcBrute || e.Kind == EnemyKind.Wurm && e.Emerged;
            float range = e.ThrowsAxes ? 9.5f : e.ContractStandAndFight ? 6f : melee ? 4f : 1.9f;
            DefenderTarget target = FindDefender(e.Position, range, e.ThrowsAxes, false);
            bool reached = target.Member != null && target.Distance < 1.9f && Mathf.Abs(target.Member.Position.y - e.Position.y) <= 1.6f;
            if (target.Member != null)
            {
                // Melee enemies close in first; only chargers set Charging and move at 2.1× speed.
                // The height is not snapped to the ground during this approach.
                if (melee && target.Distance > 1.9f)
                {
                    e.Charging = e.Kind == EnemyKind.Charger;
                    Face(e, target.Member.Position);
                    e.Position = Vector3.MoveTowards(e.Position, target.Member.Position, EffectiveSpeed(e) * (e.Charging ? 2.1f : 1f) * dt);
                    return;
                }
                // Attacks only when the cooldown has run down.
                if (e.Cooldown <= 0f)
                {
                    // The brute only telegraphs here and deals no damage; the branch near the top
                    // of the generic section lands the slam 0.65 s later.
                    if (e.Kind == EnemyKind.OrcBrute)
                    {
                        e.ChannelUntil = Elapsed + 0.65f;
                        e.TelegraphPosition = target.Member.Position;
                        MarkEnemyAttack(e, e.TelegraphPosition, 0.65f);
                        AddEffect(e.TelegraphPosition, e.TelegraphPosition, Amber, 0.65f, 2.1f);
                        return;
                    }
                    // Axe throwers throw only when not already in reach. Base damage checks kinds
                    // in this order: troll 15, charger 20, wurm 8, warboss 2.5, axe 8, skeleton
                    // 2.6, skitterer or parasite 1.4, else 3.2. Each value is scaled by star
                    // level; for example, a charger at star scale 1.5 deals 30.
                    bool axe = e.ThrowsAxes && !reached;
                    float damage = e.Kind == EnemyKind.Troll ? 15f : e.Kind == EnemyKind.Charger ? 20f : e.Kind == EnemyKind.Wurm ? 8f : e.Kind == EnemyKind.Warboss ? 2.5f : axe ? 8f : e.Kind == EnemyKind.Skeleton ? 2.6f : e.Kind == EnemyKind.Skitterer || e.Kind == EnemyKind.Parasite ? 1.4f : 3.2f;
                    MarkEnemyAttack(e, target.Member.Position, melee ? 0.75f : 0.6f);
                    // Wolves and skitterers attack every 0.85 s, everything else every 1.3 s.
                    e.Cooldown = e.Kind == EnemyKind.Wolf || e.Kind == EnemyKind.Skitterer ? 0.85f : 1.3f;
                    if (axe)
                    {
                        QueueEnemyProjectile(e, target, damage * CouncilModel.StarScale(e.Star), 0f, -1f);
                    }
                    else
                    {
                        DamageSoldier(target.Squad, target.Member, damage * CouncilModel.StarScale(e.Star), true);
                    }
                    // Each swordsman hit adds 15 mana, capped at MaxMana.
                    if (e.Kind == EnemyKind.OrcSwordsman)
                    {
                        e.Mana = Mathf.Min(e.MaxMana, e.Mana + 15f);
                    }
                    // Only a hit that lands while still charging stuns for 3 s and pushes the
                    // defender 3.8 units horizontally away; the charge is then spent.
                    if (e.Kind == EnemyKind.Charger && e.Charging)
                    {
                        target.Member.StunnedUntil = Elapsed + 3f;
                        // Launch the defender clear of the charge line. The
                        // seconds-long removal from combat provides the knockdown.
                        Vector3 launch = target.Member.Position - e.Position;
                        launch.y = 0f;
                        target.Member.Displacement += launch.normalized * 3.8f;
                        e.Charging = false;
                        AddEffect(target.Member.Position, target.Member.Position, Amber, 0.65f, 2f);
                    }
                    // Trolls also splash 4 × star scale in a 1.7 radius around the target.
                    if (e.Kind == EnemyKind.Troll)
                    {
                        EnemyArea(target.Member.Position, 1.7f, 4f * CouncilModel.StarScale(e.Star), true, 0f);
                    }
                    // Wurms splash 3 × star scale in a 3.5 radius centred on themselves, not on
                    // the target.
                    if (e.Kind == EnemyKind.Wurm)
                    {
                        EnemyArea(e.Position, 3.5f, 3f * CouncilModel.StarScale(e.Star), true, 0f);
                    }
                    // The red hit streak is drawn only for direct hits, not for thrown axes.
                    if (!axe)
                    {
                        AddEffect(
                            e.Position + Vector3.up * 0.7f,
                            target.Member.Position + Vector3.up,
                            new Color(0.94f, 0.34f, 0.2f),
                            0.2f,
                            0.14f,
                            0);
                    }
                }
                // Melee enemies hold position once they have a target; ranged ones keep walking.
                if (melee)
                {
                    return;
                }
            }
            // Ranged enemies slow to 60% while a target is in reach and pass it along. Enemies
            // that found no target, melee included, move at full speed.
            MoveGround(e, dt, reached ? 0.6f : 1f, reached ? target.Member : null);
        }

        /// <summary>
        /// Enrage sets the multiplier to 1.5 and ignores haste and slow. Otherwise haste gives
        /// 1.2×, and slow gives 1 - SlowFraction, or 0.65× when no fraction is set. Example: speed
        /// 4, hasted and slowed by 0.5 gives 4 × 1.2 × 0.5 = 2.4.
        /// </summary>
        private float EffectiveSpeed(EnemyState e) => e.Speed * (e.Enraged ? 1.5f : (e.HasteUntil > Elapsed ? 1.2f : 1f) * (e.SlowUntil > Elapsed ? 1f - (e.SlowFraction > 0f ? e.SlowFraction : 0.35f) : 1f));

        /// <summary>
        /// Runs only for the active contract's target enemy on a non-zero contract wave. Returns
        /// true when the cast cycle holds the boss this tick (winding up, just resolved, or just
        /// started) and false to let normal behaviour run. A non-zero BossCastAt on the contract
        /// marks a windup in progress.
        /// </summary>
        private bool TickMilestoneBoss(EnemyState boss)
        {
            BountyContractState c = Contract;
            if (c == null || c.Status != BountyContractStatus.Active || boss.Id != c.EnemyId || boss.ContractWave == 0)
            {
                return false;
            }
            // No abilities are cast while the boss is in its melee phase.
            if (boss.CreaturePhase == BattleSimulation.BossMeleePhase)
            {
                return false;
            }
            // A scheduled aftershock fires on time regardless of what else the boss is doing.
            if (c.BossAftershockAt > 0f && Elapsed >= c.BossAftershockAt)
            {
                c.BossAftershockAt = 0f;
                ResolveBossMarks(boss, true);
            }
            if (c.BossCastAt > 0f)
            {
                // If the boss's ChannelUntil has been cleared, for example by the stun or
                // knockback resets in TickEnemyCore, the cast is abandoned and the next attempt
                // waits 4 s.
                if (boss.ChannelUntil <= 0f)
                {
                    c.BossCastAt = 0f;
                    c.BossNextAbilityAt = Elapsed + 4f;
                    return false;
                }
                if (Elapsed < c.BossCastAt)
                {
                    return true;                                           // still winding up — holds the boss in place
                }
                // The cast lands: it is counted, its marks are resolved, the next ability waits
                // for the wave's cooldown, and a short basic-attack cooldown of at least 0.75 s is
                // kept.
                c.BossCastAt = 0f;
                boss.ChannelUntil = 0f;
                c.BossCasts++;
                ResolveBossMarks(boss, false);
                c.BossNextAbilityAt = Elapsed + BountyContracts.BossCooldown(c.Wave);
                boss.Cooldown = Mathf.Max(boss.Cooldown, 0.75f);
                return true;
            }
            // An unrelated channel also blocks starting a new cast.
            if (Elapsed < c.BossNextAbilityAt || boss.ChannelUntil > 0f)
            {
                return false;
            }
            // Set before searching so a failed search retries in 0.6 s rather than every tick.
            c.BossNextAbilityAt = Elapsed + 0.6f;
            // Search range grows with wave: 22 for wave 5, 26 for wave 10, 28 otherwise. Only wave
            // 15 may pick flying squads.
            DefenderTarget target = BossClusterTarget(boss, c.Wave == 5 ? 22f : c.Wave == 10 ? 26f : 28f, c.Wave != 15);
            if (target.Member == null)
            {
                return false;
            }
            // Marks are raised 0.08 above the ground. They are stored on the contract so the
            // strike lands where it was telegraphed even if the boss moves.
            c.BossOrigin = boss.Position;
            c.BossOrigin.y = map.GroundHeight(c.BossOrigin) + 0.08f;
            c.BossAim = target.Member.Position;
            c.BossAim.y = map.GroundHeight(c.BossAim) + 0.08f;
            Vector3 along = c.BossAim - c.BossOrigin;
            along.y = 0f;
            // Falls back to world forward when the target stands on the boss, so Normalize does
            // not act on a zero vector.
            if (along.sqrMagnitude < 0.01f)
            {
                along = Vector3.forward;
            }
            along.Normalize();
            // A horizontal perpendicular to along: along (1,0,0) gives side (0,0,-1).
            Vector3 side = new Vector3(along.z, 0f, -along.x);
            // Wave 5 turns the aim into a fixed 16-unit line toward the target, wave 10 centres on
            // the boss, and later waves keep the target point. The side points 8 units either way
            // are used only by the three-point strikes.
            if (c.Wave == 5)
            {
                c.BossAim = c.BossOrigin + along * 16f;
                c.BossAim.y = map.GroundHeight(c.BossAim) + 0.08f;
            }
            if (c.Wave == 10)
            {
                c.BossAim = c.BossOrigin;
            }
            c.BossSideA = c.BossAim + side * 8f;
            c.BossSideB = c.BossAim - side * 8f;
            c.BossSideA.y = map.GroundHeight(c.BossSideA) + 0.08f;
            c.BossSideB.y = map.GroundHeight(c.BossSideB) + 0.08f;
            // ChannelUntil mirrors the cast time, which is what lets interrupts cancel the cast
            // through the check above.
            c.BossCastAt = Elapsed + BountyContracts.BossWindup(c.Wave);
            boss.ChannelUntil = c.BossCastAt;
            boss.TelegraphPosition = c.BossAim;
            boss.Mana = 0f;
            MarkEnemyAttack(boss, c.BossAim, BountyContracts.BossWindup(c.Wave) + 0.3f);  // keeps the facing lock through the whole cast
            // The creature index offsets the enemy kind past the defender definitions and is
            // passed to the effects.
            int creature = CouncilModel.Definitions.Length + (int)boss.Kind;
            Color color = c.Wave == 15 ? Ice
                : c.Wave == 20 ? new Color(1f, 0.32f, 0.12f)
                : Amber;
            AddEffect(c.BossAim, c.BossAim, color, BountyContracts.BossWindup(c.Wave), 0.7f, 1, false, -1, Vector3.zero, 1, creature, true);
            EventMessage = c.Name.ToUpperInvariant() + " — " + (c.Wave == 5 ? "FAULTLINE SLAM" : c.Wave == 10 ? "IRON REQUIEM" : c.Wave == 15 ? "RIMEFALL" : "ASHFALL") + ". Interrupt the cast or hold outside the marked ground.";
            return true;
        }

        /// <summary>
        /// Picks the ground squad (or any squad when groundOnly is false) with the most living,
        /// unfrozen members within range horizontally of the boss. Ties go to the smaller distance
        /// of each squad's first in-range member in array order, not its nearest. Returns an empty
        /// target when no squad qualifies.
        /// </summary>
        private DefenderTarget BossClusterTarget(EnemyState boss, float range, bool groundOnly)
        {
            DefenderTarget result = new DefenderTarget();
            int bestCount = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < Defenders.Count; i++)
            {
                DefenderState d = Defenders[i];
                if (!d.Alive || groundOnly && IsFriendlyFlying(d.Squad.Kind))
                    {
                        continue;
                }
                int count = 0;
                MemberCombatState first = null;
                for (int m = 0; m < d.Members.Length; m++)
                {
                    MemberCombatState member = d.Members[m];
                    if (!member.Alive || member.FrozenForWave || FlatSqr(member.Position, boss.Position) > range * range)
                    {
                        continue;
                    }
                    count++;
                    if (first == null)
                    {
                        first = member;
                    }
                }
                if (first == null)
                {
                    continue;
                }
                float dist = FlatSqr(first.Position, boss.Position);
                // Example: squads A and B both have 3 members in range; B wins if its first
                // in-range member is closer than A's.
                if (count > bestCount || count == bestCount && dist < bestDist)
                {
                    bestCount = count;
                    bestDist = dist;
                    result = new DefenderTarget {
                        Squad = d,
                        Member = first,
                        Distance = Mathf.Sqrt(dist),
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the geometry stored on the contract when the cast began. Wave 5 ignores the
        /// aftershock flag and hits a capsule along the stored line; wave 10 strikes at the boss
        /// origin; other waves strike three circles.
        /// </summary>
        private void ResolveBossMarks(EnemyState boss, bool aftershock)
        {
            BountyContractState c = Contract;
            float scale = CouncilModel.StarScale(boss.Star);
            float width = BountyContracts.BossRadius(c.Wave);
            int creature = CouncilModel.Definitions.Length + (int)boss.Kind;
            if (c.Wave == 5)
            {
                Vector3 axis = c.BossAim - c.BossOrigin;
                axis.y = 0f;
                foreach (DefenderState defender in Defenders)
                {
                    if (!defender.Alive || IsFriendlyFlying(defender.Squad.Kind))
                    {
                        continue;
                    }
                    foreach (MemberCombatState member in defender.Members)
                    {
                        // The line slam only catches members within 1.6 of the ground under them.
                        if (!member.Alive || Mathf.Abs(member.Position.y - map.GroundHeight(member.Position)) > 1.6f)
                        {
                            continue;
                        }
                        Vector3 relative = member.Position - c.BossOrigin;
                        relative.y = 0f;
                        // Projects the member onto the segment with t clamped to 0..1, giving
                        // rounded ends. Example: origin (0,0,0), aim (16,0,0), member (8,0,3),
                        // width 4: t is 0.5, the closest point is (8,0,0), and the distance 3 is
                        // within width, so it deals 32 × scale, stuns 0.85 s and pushes 1.5 along
                        // the line.
                        float distanceAlong = Mathf.Clamp01(Vector3.Dot(relative, axis) / Mathf.Max(0.01f, axis.sqrMagnitude));
                        if (FlatSqr(member.Position, c.BossOrigin + axis * distanceAlong) > width * width)
                        {
                            continue;
                        }
                        DamageSoldier(defender, member, 32f * scale, true);
                        member.StunnedUntil = Mathf.Max(member.StunnedUntil, Elapsed + 0.85f);
                        member.Displacement += axis.normalized * 1.5f;
                    }
                }
                // Seven markers at fractions 0/6 to 6/6 along the line.
                for (int step = 0; step <= 6; step++)
                {
                    Vector3 segment = Vector3.Lerp(c.BossOrigin, c.BossAim, step / 6f);
                    segment.y = map.GroundHeight(segment) + 0.08f;
                    AddEffect(segment, segment, Amber, 0.65f, width, 1, true, -1, Vector3.zero, 1, creature, true);
                }
                AddEffect(boss.Position + Vector3.up * 3f, c.BossAim, new Color(0.76f, 0.55f, 0.3f), 0.6f, 2.5f, 0, false, -1, Vector3.zero, 1, creature, true);
            }
            else if (c.Wave == 10)
            {
                // Besides the area hit, ground allies within 16 units of the boss are hasted for
                // at least 6 s.
                EnemyArea(c.BossAim, width, 16f * scale, true, 0.5f);
                foreach (EnemyState ally in Enemies)
                {
                    if (ally != boss && ally.Alive && !ally.Flying && FlatSqr(ally.Position, boss.Position) <= 16f * 16f)
                    {
                        ally.HasteUntil = Mathf.Max(ally.HasteUntil, Elapsed + 6f);
                    }
                }
                AddEffect(c.BossAim, c.BossAim, Amber, 0.8f, width, 1, true, -1, Vector3.zero, 1, creature, true);
            }
            else
            {
                // A member standing where circles overlap is hit once per circle. Wave 15 deals 12
                // × scale, can hit flyers and stuns for 2.5 s; other waves deal 18, or 8 on the
                // aftershock.
                Vector3[] points = { c.BossAim, c.BossSideA, c.BossSideB };
                for (int i = 0; i < points.Length; i++)
                {
                    Vector3 point = points[i];
                    float baseDamage = (c.Wave == 15 ? 12f : aftershock ? 8f : 18f) * scale;
                    foreach (DefenderState defender in Defenders)
                    {
                        if (!defender.Alive || c.Wave != 15 && IsFriendlyFlying(defender.Squad.Kind))
                        {
                            continue;
                        }
                        foreach (MemberCombatState member in defender.Members)
                        {
                            if (!member.Alive || FlatSqr(member.Position, point) > width * width)
                            {
                                continue;
                            }
                            DamageSoldier(defender, member, baseDamage, false);
                            if (c.Wave == 15)
                            {
                                member.StunnedUntil = Mathf.Max(member.StunnedUntil, Elapsed + 2.5f);
                            }
                        }
                    }
                    AddEffect(point, point, c.Wave == 15 ? Ice : new Color(1f, 0.32f, 0.12f), 0.6f, width, 1, true, -1, Vector3.zero, 1, creature, true);
                }
                // Only the main wave-20 cast schedules an aftershock, so it repeats once and does
                // not chain.
                if (c.Wave == 20 && !aftershock)
                {
                    c.BossAftershockAt = Elapsed + 2f;
                    EventMessage = "ASHFALL AFTERSHOCK — the marked ground erupts again in two seconds.";
                }
            }
        }

        /// <summary>
        /// Looks up one member by id among ground squads. The squad is pre-filtered by its centre
        /// within radius plus MemberReach so spread-out members are not missed. The member must
        /// also be within radius horizontally and, unless ignoreHeight, within 1.6 vertically.
        /// Returns an empty target if none match.
        /// </summary>
        private DefenderTarget ShadowMember(EnemyState e, int memberId, float radius, bool ignoreHeight)
        {
            foreach (DefenderState d in Defenders)
            {
                if (IsFriendlyFlying(d.Squad.Kind) || !d.Alive || FlatSqr(d.Position, e.Position) > (radius + d.MemberReach) * (radius + d.MemberReach))
                    continue;
                foreach (MemberCombatState m in d.Members)
                    if (m.Id == memberId && m.Alive && FlatSqr(m.Position, e.Position) <= radius * radius && (ignoreHeight || Mathf.Abs(m.Position.y - e.Position.y) <= 1.6f))
                        return new DefenderTarget { Squad = d, Member = m, Distance = FlatDistance(m.Position, e.Position) };
            }
            return new DefenderTarget();
        }

        private DefenderTarget ShadowTarget(EnemyState e)
        {
            // With full mana and the ability ready, height differences stop excluding targets.
            bool ignoreHeight = e.Mana >= e.MaxMana && Elapsed >= e.AbilityClock;
            DefenderTarget locked = ShadowMember(e, e.ShadowTargetMemberId, 14f, ignoreHeight);
            // Full re-evaluation runs at most every 0.3 s; in between the locked target, or an
            // empty one, is returned.
            if (Elapsed < e.NextShadowSearch)
            {
                return locked;
            }
            e.NextShadowSearch = Elapsed + 0.3f;
            // A non-melee defender that hit the assassin within the last 6 s takes priority and
            // becomes the new lock.
            if (Elapsed - e.LastAttackedAt <= 6f)
            {
                DefenderTarget attacker = ShadowMember(e, e.LastAttackerMemberId, 14f, ignoreHeight);
                if (attacker.Member != null && !IsMelee(attacker.Squad.Squad.Kind))
                {
                    e.ShadowTargetMemberId = attacker.Member.Id;
                    return attacker;
                }
            }
            if (locked.Member != null)
            {
                return locked;
            }
            DefenderTarget result = new DefenderTarget();
            float best = float.MaxValue;
            foreach (DefenderState d in Defenders)
            {
                if (IsFriendlyFlying(d.Squad.Kind) || !d.Alive || FlatSqr(d.Position, e.Position) > (14f + d.MemberReach) * (14f + d.MemberReach))
                    continue;
                foreach (MemberCombatState m in d.Members)
                    if (m.Alive && (ignoreHeight || Mathf.Abs(m.Position.y - e.Position.y) <= 1.6f))
                    {
                        float distance = FlatSqr(m.Position, e.Position);
                        if (distance > 14f * 14f)
                        {
                            continue;
                        }
                        // Lower score wins: squared distance, plus 1000 for melee squads, plus 0.3
                        // × max health. Example: a ranged member 10 units away with 50 max health
                        // scores 115, while a melee member 2 units away with 40 scores 1016.
                        float score = distance + (IsMelee(d.Squad.Kind) ? 1000f : 0f) + m.MaxHealth * 0.3f;
                        if (score < best)
                        {
                            best = score;
                            result = new DefenderTarget { Squad = d, Member = m, Distance = Mathf.Sqrt(distance) };
                        }
                    }
            }
            // Stores -1 when nothing was found, so the next locked lookup comes up empty.
            e.ShadowTargetMemberId = result.Member == null ? -1 : result.Member.Id;
            return result;
        }

        /// <summary>
        /// Tries up to seven spots 1.15 units behind the target's facing, rotated 0, +30, -30, +60,
        /// -60, +90 and -90 degrees; (step+1)/2 is integer division, so steps 1 and 2 both give 30.
        /// Returns false with landing set to the assassin's own position when none fits.
        /// </summary>
        private bool ShadowLanding(EnemyState e, MemberCombatState target, out Vector3 landing)
        {
            Vector3 behind = Quaternion.Euler(0f, target.Facing, 0f) * Vector3.back;
            for (int step = 0; step < 7; step++)
            {
                float side = step == 0 ? 0f : (step + 1) / 2 * 30f * (step % 2 == 1 ? 1f : -1f);
                Vector3 candidate = target.Position + Quaternion.Euler(0f, side, 0f) * behind * 1.15f;
                // A spot must be within 14 units of the assassin and within 1 vertically of the
                // target.
                if (FlatSqr(candidate, e.Position) > 14f * 14f)
                    continue;
                candidate.y = map.GroundHeight(candidate) + 0.02f;
                if (Mathf.Abs(candidate.y - target.Position.y) > 1f)
                    continue;
                // reject a tilted landing: probe the four cardinal points around
                // the spot and require level ground
                bool tilted = false;
                for (int side2 = 0; side2 < 4; side2++)
                {
                    Vector3 probe = candidate + (Quaternion.Euler(0f, side2 * 90f, 0f) * Vector3.forward) * 0.4f;
                    // Probes 0.4 units away in the four cardinal directions; a ground difference
                    // over 0.38 counts as tilted.
                    if (Mathf.Abs(map.GroundHeight(probe) + 0.02f - candidate.y) > 0.38f)
                    {
                        tilted = true;
                        break;
                    }
                }
                if (tilted)
                    continue;
                // refuse a spot whose footprint is currently occupied by any
                // living defender member
                bool claimed = false;
                // Checks every living squad, flyers included; the 1.6 vertical window and 0.65
                // radius decide occupancy. The target itself, 1.15 away, does not block.
                foreach (DefenderState other in Defenders)
                {
                    if (!other.Alive || FlatSqr(other.Position, candidate) > (other.MemberReach + 1f) * (other.MemberReach + 1f))
                        continue;
                    foreach (MemberCombatState member in other.Members)
                        if (member.Alive && Mathf.Abs(member.Position.y - candidate.y) < 1.6f && FlatSqr(member.Position, candidate) < 0.65f * 0.65f)
                        {
                            claimed = true;
                            break;
                        }
                    if (claimed)
                        break;
                }
                if (claimed)
                    continue;
                landing = candidate;
                return true;
            }
            landing = e.Position;
            return false;
        }
    }
}
