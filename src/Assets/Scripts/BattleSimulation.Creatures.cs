using System;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor
{
public sealed partial class BattleSimulation
{
    /// <summary>
    /// Moves one soldier along its squad's combat navigation path for one tick. It returns false
    /// only when the squad has no active combat order or no navigation entry. Every other branch
    /// returns true, even when the soldier stands still. LastProgressAt is refreshed when the
    /// soldier turns toward a target, reaches a waypoint, or actually moves more than 0.01 units.
    /// </summary>
    bool MoveCombatSoldier(DefenderState d, MemberCombatState m, float dt)
    {
        if (!d.CombatOrder.Active || !combatNavigation.TryGetValue(d.Squad.Id, out SquadNavigation nav))
            return false;
        // Index selects this soldier's own path in nav.Paths and its own waypoint cursor in
        // nav.Next, which are kept as parallel per-member arrays.
        int i = m.Index;
        Vector3[] p = nav.Paths[i];
        bool flyer = IsFriendlyFlying(d.Squad.Kind);
        // Scout brigades with rifle ammo left search at ScoutRifleRange and pass true as the last
        // argument. All other cases use Range(d) and pass false.
        EnemyState target = PreferredCombatTarget(d, m.Position, d.Squad.Kind == UnitKind.ScoutBrigade && m.RifleAmmo > 0 ? ScoutRifleRange(d) : Range(d), d.Squad.Kind == UnitKind.ScoutBrigade && m.RifleAmmo > 0);
        // This check runs before the path checks, so a flyer with a target only turns toward it
        // and never moves. That holds even when it has no path or has finished it.
        if (target != null && flyer)
        {
            Vector3 turn = target.Position - m.Position; turn.y = 0f;
            // The squared-length guard skips turning when the target is almost straight above or
            // below, where the heading would be unstable. Atan2(x, z) measures heading from +z
            // toward +x: direction (1,0,0) gives 90 degrees, and the turn is capped at 150 degrees
            // per second.
            if (turn.sqrMagnitude > 0.0001f) m.Facing = Mathf.MoveTowardsAngle(m.Facing, Mathf.Atan2(turn.x, turn.z) * Mathf.Rad2Deg, 150f * dt);
            nav.LastProgressAt = Elapsed;
            return true;
        }
        // A missing path, or a cursor past the last waypoint, leaves the soldier in place but
        // still reports the tick as handled.
        if (p == null || nav.Next[i] >= p.Length)
            return true;
        // A ground soldier with a target stops walking and only turns to face it.
        if (target != null)
        {
            FaceSoldier(m, target.Position, dt);
            nav.LastProgressAt = Elapsed;
            return true;
        }
        // While an attack, cast or lunge window is still open, the soldier holds position.
        if (m.AttackUntil > Elapsed || m.CastUntil > Elapsed || m.LungeUntil > Elapsed)
            return true;
        Vector3 goal = p[nav.Next[i]];
        // A waypoint counts as reached within 0.4 units of flat distance (0.16 is 0.4 squared).
        // The cursor advances, and walking toward the next waypoint starts on the following tick.
        if (FlatSqr(m.BodyPosition, goal) < 0.16f)
        {
            nav.Next[i]++;
            nav.LastProgressAt = Elapsed;
            return true;
        }
        Vector3 next;
        // Flyers fly straight at the waypoint and turn gradually. Ground soldiers go through
        // SteerMelee with the same per-tick step length.
        if (flyer)
        {
            Vector3 forward = goal - m.BodyPosition;
            forward.y = 0f;
            float desired = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            m.Facing = Mathf.MoveTowardsAngle(m.Facing, desired, 150f * dt);
            next = Vector3.MoveTowards(m.BodyPosition, goal, CombatMoveSpeed(d.Squad.Kind) * dt);
        }
        else next = SteerMelee(d, m, goal, CombatMoveSpeed(d.Squad.Kind) * dt);
        if (FlatSqr(next, m.BodyPosition) > 0.0001f)
            nav.LastProgressAt = Elapsed;
        // Ground soldiers turn toward the waypoint after steering; flyers already turned in the
        // branch above.
        if (!flyer) FaceSoldier(m, goal, dt);
        // Height is taken from the terrain every tick: flyers hover 7 units above the ground and
        // ground soldiers sit 0.02 above it.
        next.y = map.GroundHeight(next) + (flyer ? 7f : 0.02f);
        m.BodyPosition = next;
        // Displacement is an offset added on top of BodyPosition and decays toward zero at 2.2
        // units per second. For example, an offset of 1.1 fades out in half a second. The rendered
        // Position is always body plus offset.
        m.Displacement = Vector3.MoveTowards(m.Displacement, Vector3.zero, dt * 2.2f);
        m.Position = m.BodyPosition + m.Displacement;
        // Only ground soldiers have their friendly grid cell refreshed here.
        if (!flyer)
            UpdateFriendlyCell(d, m);
        return true;
    }
    /// <summary>
    /// Attack output drops to 70% while the acid window is open. Because it is a single expiry
    /// time, repeated acid only extends the window and never compounds.
    /// </summary>
    public static float ParasiteAttackMultiplier(MemberCombatState member, float elapsed)
    {
        if (member.AcidUntil > elapsed)
            return 0.7f;
        return 1f;
    }
    /// <summary>
    /// The same acid window scales movement to 75%.
    /// </summary>
    public static float ParasiteMovementMultiplier(MemberCombatState member, float elapsed)
    {
        return member.AcidUntil > elapsed ? 0.75f : 1f;
    }
    /// <summary>
    /// Factor applied to the wolf pounce bite by victim kind: pounce damage is 18 times star scale
    /// times this value. ShieldInfantry takes a quarter of it, and any kind not listed takes the
    /// full amount.
    /// </summary>
    public static float WolfPounceArmorMultiplier(UnitKind kind)
    {
        switch (kind)
        {
            case UnitKind.ShieldInfantry: return 0.25f;
            case UnitKind.Paladin: case UnitKind.SunTemplar: case UnitKind.DawnKnight: case UnitKind.IronrootAncient: return 0.4f;
            case UnitKind.Pikeman: return 0.6f;
            default: return 1f;
        }
    }
    /// <summary>
    /// Number of brood bundles still in flight; TickHuskCarrier will not throw more once this
    /// reaches 128.
    /// </summary>
    public int PendingBroodProjectiles { get { return broodProjectiles.Count; } }
    /// <summary>
    /// Returns tooltip text for an enemy kind. Skeleton kinds delegate to UndeadThreatHint, and the
    /// orc aircraft and catapult kinds return shared constants. Kinds without a branch fall through
    /// to the final return.
    /// </summary>
    public static string CreatureThreatHint(EnemyKind kind)
    {
        if (kind == EnemyKind.SkeletonArcher || kind == EnemyKind.SkeletonGiant)
            return UndeadThreatHint(kind);
        if (kind == EnemyKind.RiftHorror)
            return "Sky-rift horror: attack its ground-level anchoring limbs. A giant tendril marks troops or a constructed garrison for 2.4s before smashing the area and briefly stunning troops. Interrupt the wind-up or scatter.";
        if (kind == EnemyKind.BlackwakeThrall || kind == EnemyKind.FallenVanguard || kind == EnemyKind.FallenRanger)
            return kind == EnemyKind.FallenRanger
                ? "Blackwake-corrupted Ranger: fires arrows from 14.5m. Recognizable enemy colors and extra ooze limbs distinguish it from allied recruits."
                : "Blackwake infantry: fights nearby defenders while auxiliary ooze tendrils stab close targets. The Fallen Vanguard retains a tougher armored frame.";
        if (kind == EnemyKind.OrcLightGunship) return LightGunshipHint;
        if (kind == EnemyKind.OrcAirship) return OrcAirshipHint;
        if (kind == EnemyKind.OrcWarAirship) return WarAirshipHint;
        if (kind == EnemyKind.OrcCatapult) return OrcCatapultHint;
        if (kind == EnemyKind.ShadowAssassin)
            return "Concealed ambush: approaches unseen, then shadow-steps behind a ground target, including hilltop archers. Its first undetected stab deals 30 damage; later stabs deal 18. Nearby ground defenders within 3.2m or splash damage reveal it and cancel the ambush bonus. Protect ranged troops with escorts; the assassin becomes fully visible when attacking.";
        if (kind == EnemyKind.Wolf)
            return "Throat pounce: crouches for 0.6s, then leaps at a fixed nearby landing for a heavy single-target bite. Sidestep or stun the wind-up. Vanguard shields reduce the pounce by 75%; other heavy infantry also blunt it. Amber-marked packs climb reachable slopes toward exposed ranged squads; melee escorts intercept them.";
        if (kind == EnemyKind.Harpy)
            return "Loose flying flocks spread across the violet corridor and pass over ground defenders. Arrowheads and wide entrance markers show their actual airspace; bring anti-air coverage across its full width.";
        if (kind == EnemyKind.Skitterer)
            return "Acid pounce: crouches, leaps at nearby ground troops, then self-destructs in a small acid burst. Kill or stun it before landing; hills and aircraft are safe from the pounce.";
        if (kind == EnemyKind.HuskCarrier)
            return "Carries 24 parasites; throws four bundles of six. Parasites seek troops and burst into acid on contact: a small blast slows attacks by 30% and movement by 25% for 3s without stacking. Brood withers after 7s. Remaining brood spills on death; heavy splash incinerates brood still carried.";
        if (kind == EnemyKind.Parasite)
            return "Contact acid: seeks nearby ground troops, swells briefly, then bursts for 5 damage in a 1.2m radius (up to 3 soldiers). Acid slows attacks by 30% and movement by 25% for 3s; repeated hits refresh rather than stack. Kill or move away before it bursts. Withers harmlessly after 7s and never attacks the gate.";
        if (kind == EnemyKind.Phalanx)
            return "Heavier armor and larger shields mark veteran and elite Phalanxes. Raised shields block 65% / 72% / 80% of arrows and light bombs at 1 / 2 / 3 stars for ground allies within 5.5m. Only the strongest cover applies. Mortar shells, cannonballs, magic and planted mines bypass the canopy. Heavy artillery also ignores frontal shields and shield HP. Melee, stuns and engineer drills disrupt cover. The shield has 80 HP before rank scaling. Cover lasts 5s with an 8s cooldown.";
        if (kind == EnemyKind.Warboss)
            return "Dread cleave: winds up for 1.1s, then sweeps a wide forward arc. Move behind it or interrupt the raised weapon. Command presence within 12m hastens Orc infantry, Phalanxes, Brutes and Shamans; nearby Orc infantry can charge ground troops and briefly stun them. Slay the commander to stop its charges and break the advance.";
        if (kind == EnemyKind.Troll)
            return "Earthshaker: every third attack raises its club for a heavy ground-pound, striking a wide marked area and briefly stunning nearby ground troops. Flank it or interrupt the long wind-up. Taking damage stops regeneration for 3 seconds. The Bridgebreaker has no passive regeneration.";
        return "";
    }
    /// <summary>
    /// Cancels a running ability, but only for these four creature kinds and only while a phase is
    /// active. Clearing the phase and timers sends the creature back to its normal tick branch.
    /// AbilityClock moves to at least one second from now and keeps any later value. AttackUntil is
    /// set to now so the attack pose ends immediately.
    /// </summary>
    void InterruptCreature(EnemyState e)
    {
        if (e.CreaturePhase == 0 || (e.Kind != EnemyKind.Skitterer && e.Kind != EnemyKind.HuskCarrier && e.Kind != EnemyKind.Wolf && e.Kind != EnemyKind.Parasite))
            return;
        e.CreaturePhase = 0;
        e.CreaturePhaseUntil = 0f;
        e.ChannelUntil = 0f;
        e.AbilityClock = Mathf.Max(e.AbilityClock, Elapsed + 1f);
        e.AttackUntil = Elapsed;
    }
    /// <summary>
    /// Returns the nearest reachable ground defender within radius. A cached target is reused while
    /// it stays alive, unfrozen, inside the flat radius and within 1.6 in height. The cached path
    /// does not repeat the ground segment check. Otherwise a throttled grid search runs and its
    /// result becomes the new cache.
    /// </summary>
    DefenderTarget CreaturePrey(EnemyState e, float radius)
    {
        if (e.CreatureTarget != null && e.CreatureTarget.Alive && e.CreatureTargetSquad != null &&
            e.CreatureTargetSquad.Alive && !e.CreatureTarget.FrozenForWave &&
            FlatSqr(e.CreatureTarget.Position, e.Position) < radius * radius &&
            Mathf.Abs(e.CreatureTarget.Position.y - e.Position.y) < 1.6f)
        {
            return new DefenderTarget
            {
                Squad = e.CreatureTargetSquad,
                Member = e.CreatureTarget,
                Distance = FlatDistance(e.Position, e.CreatureTarget.Position)
            };
        }
        // Between searches, with no valid cached target, the caller gets an empty target whose
        // Member is null.
        if (Elapsed < e.CreatureSearchAt) return new DefenderTarget();
        // The next search is spaced 0.35 s plus a stagger based on Id. For example, Id 7 gives 7 %
        // 4 = 3 and a delay of 0.35 + 0.105 = 0.455 s, so creatures spawned together do not all
        // search on the same tick.
        e.CreatureSearchAt = Elapsed + 0.35f + (e.Id % 4) * 0.035f;
        // The cache is cleared before searching so a failed search leaves no stale target behind.
        e.CreatureTarget = null;
        e.CreatureTargetSquad = null;
        EnsureFriendlySpace();
        DefenderTarget best = new DefenderTarget();
        float bestDistance = radius;
        int inspected = 0;
        // Grid cells are 3 units wide, and the cell range covers the square around the search
        // radius. For example, x = 10 with radius 4.5 spans cells floor(5.5/3) = 1 to
        // floor(14.5/3) = 4.
        int minX = Mathf.FloorToInt((e.Position.x - radius) / 3f);
        int maxX = Mathf.FloorToInt((e.Position.x + radius) / 3f);
        int minZ = Mathf.FloorToInt((e.Position.z - radius) / 3f);
        int maxZ = Mathf.FloorToInt((e.Position.z + radius) / 3f);
        // No more than 96 bodies are examined per search. In a crowded area a closer soldier in a
        // later cell can therefore be missed, and the nearest one seen so far wins.
        for (int x = minX; x <= maxX && inspected < 96; x++)
            for (int z = minZ; z <= maxZ && inspected < 96; z++)
            {
                if (!friendlyGrid.TryGetValue(Key(x, z), out List<FriendlyBody> bodies)) continue;
                foreach (FriendlyBody body in bodies)
                {
                    // The counter increments before the comparison, so the 97th body breaks out of
                    // the loop. The outer loops' own inspected < 96 checks then stop further
                    // cells.
                    if (++inspected > 96) break;
                    MemberCombatState m = body.Member;
                    DefenderState d = body.Squad;
                    if (!m.Alive || !d.Alive || m.FrozenForWave || IsFriendlyFlying(d.Squad.Kind)) continue;
                    float distance = FlatDistance(e.Position, m.Position);
                    // A candidate must be strictly closer than the current best, which starts at
                    // radius, so anything at or beyond the radius is rejected. It must also be
                    // within 1.6 in height and reachable along a creature ground segment.
                    if (distance >= bestDistance || Mathf.Abs(e.Position.y - m.Position.y) > 1.6f ||
                        !map.CreatureGroundSegment(e.Position, m.Position)) continue;
                    best = new DefenderTarget { Squad = d, Member = m, Distance = distance };
                    bestDistance = distance;
                }
            }
        e.CreatureTarget = best.Member;
        e.CreatureTargetSquad = best.Squad;
        return best;
    }
    /// <summary>
    /// A parasite chases in phase 0, swells for 0.25 s in phase 1, and then bursts at the point
    /// stored in CreatureTo.
    /// </summary>
    void TickParasite(EnemyState e, float dt)
    {
        if (e.CreaturePhase == 1)
        {
            // The burst waits both for the swell to end and for a free effect slot; if no slot is
            // free it is retried on the next tick.
            if (Elapsed < e.CreaturePhaseUntil || !ReserveCreatureEffect()) return;
            int affected = 0;
            foreach (DefenderState d in Defenders)
            {
                // A cheap squad-level test keeps squads whose centre lies within 1.2 + MemberReach
                // of the burst. Each member is then tested against the real 1.2 radius (1.44
                // squared).
                if (!d.Alive || IsFriendlyFlying(d.Squad.Kind) || FlatSqr(d.Position, e.CreatureTo) > (1.2f + d.MemberReach) * (1.2f + d.MemberReach)) continue;
                foreach (MemberCombatState m in d.Members)
                {
                    // At most three soldiers are hit, taken in Defenders order rather than by
                    // nearness.
                    if (affected >= 3) break;
                    if (!m.Alive || m.FrozenForWave || Mathf.Abs(m.Position.y - e.CreatureTo.y) > 1.6f || FlatSqr(m.Position, e.CreatureTo) > 1.44f) continue;
                    DamageSoldier(d, m, 5f * CouncilModel.StarScale(e.Star), false);
                    // Acid only goes on survivors, and Max keeps the later expiry, so a second hit
                    // refreshes the window instead of stacking.
                    if (m.Alive) m.AcidUntil = Mathf.Max(m.AcidUntil, Elapsed + 3f);
                    affected++;
                }
                if (affected >= 3) break;
            }
            AddEffect(e.CreatureTo, e.CreatureTo, Corrosion, 0.8f, 1.2f, 1, false, -1, Vector3.zero, 1, CouncilModel.Definitions.Length + 7, true);
            ClearBurn(e);
            // The parasite kills itself by bursting and is counted in SelfDestructed.
            e.Health = 0f;
            e.CreaturePhase = 0;
            SelfDestructed++;
            return;
        }
        DefenderTarget target = CreaturePrey(e, 9f);
        // With no prey in the 9-unit radius the parasite only separates from its neighbours and
        // does not advance.
        if (target.Member == null) { SoftSeparate(e, dt); return; }
        Face(e, target.Member.Position);
        // The burst is centred on the parasite's own grounded position, not on the soldier. It
        // needs contact range and a ready AbilityClock.
        if (target.Distance <= ParasiteContactRange && Elapsed >= e.AbilityClock)
        { e.CreatureTo = e.Position; e.CreatureTo.y = map.GroundHeight(e.CreatureTo) + 0.04f; e.TelegraphPosition = e.CreatureTo; e.CreaturePhase = 1; e.ChannelUntil = e.CreaturePhaseUntil = Elapsed + 0.25f; return; }
        Vector3 next = Vector3.MoveTowards(e.Position, target.Member.Position, EffectiveSpeed(e) * dt);
        next.y = map.GroundHeight(next) + 0.02f;
        // If the step's ground segment is blocked, the parasite stays put this tick, drops its
        // target and waits 0.4 s before searching again.
        if (map.CreatureGroundSegment(e.Position, next)) { e.Position = next; SoftSeparate(e, dt); }
        else { e.CreatureTarget = null; e.CreatureSearchAt = Elapsed + 0.4f; }
    }
    /// <summary>
    /// Once a pounce phase starts it owns the wolf entirely. Otherwise the wolf settles to the
    /// ground, tries flanking, then hunts within 4.5 units, and either pounces or bites.
    /// </summary>
    void TickWolf(EnemyState e, float dt)
    {
        if (e.CreaturePhase > 0)
        {
            TickWolfPounce(e);
            return;
        }
        float ground = map.GroundHeight(e.Position) + 0.02f;
        // A wolf more than 0.1 above the ground sinks toward it at 7 units per second.
        if (e.Position.y > ground + .10f)
            e.Position = new Vector3(e.Position.x, Mathf.MoveTowards(e.Position.y, ground, 7f * dt), e.Position.z);
        if (TickWolfFlank(e, dt)) return;
        DefenderTarget target = CreaturePrey(e, 4.5f);
        if (target.Member == null) { MoveGround(e, dt, 1f); return; }
        if (TryWolfPounce(e, target)) return;
        Face(e, target.Member.Position);
        // Within 1.75 units the wolf bites for 3.2 times star scale whenever Cooldown has reached
        // zero, resetting it to 0.85 s. It does not move while in range.
        if (target.Distance <= 1.75f)
        {
            if (e.Cooldown <= 0f)
            {
                MarkEnemyAttack(e, target.Member.Position, 0.6f);
                e.Cooldown = .85f;
                DamageSoldier(target.Squad, target.Member, 3.2f * CouncilModel.StarScale(e.Star), true);
            }
            return;
        }
        Vector3 next = Vector3.MoveTowards(e.Position, target.Member.Position, EffectiveSpeed(e) * dt);
        next.y = map.GroundHeight(next) + 0.02f;
        // On a blocked step the wolf drops its target, delays the next search by 0.4 s and falls
        // back to MoveGround, so it keeps advancing.
        if (map.CreatureGroundSegment(e.Position, next))
        {
            e.Position = next;
            SoftSeparate(e, dt);
        }
        else
        {
            e.CreatureTarget = null;
            e.CreatureSearchAt = Elapsed + 0.4f;
            MoveGround(e, dt, 1f);
        }
    }
    /// <summary>
    /// Starts a pounce only when the wolf is idle, the clock and cooldown are ready, and the target
    /// is within 4.5 with a clear ground line and segment. A melee defender found within the
    /// target's own distance (plus 0.01) replaces the target if it also has a clear ground line.
    /// </summary>
    bool TryWolfPounce(EnemyState e, DefenderTarget target)
    {
        if (target.Member == null || e.CreaturePhase != 0 || Elapsed < e.AbilityClock || e.Cooldown > 0f ||
            target.Distance > 4.5f || !CreatureGroundLine(e.Position, target.Member.Position) ||
            !map.CreatureGroundSegment(e.Position, target.Member.Position)) return false;
        DefenderTarget adjacent = FindDefender(e.Position, Mathf.Min(4.5f, target.Distance + 0.01f), false);
        if (adjacent.Member != null && IsMelee(adjacent.Squad.Squad.Kind) &&
            CreatureGroundLine(e.Position, adjacent.Member.Position)) target = adjacent;
        Vector3 offset = target.Member.Position - e.Position;
        offset.y = 0f;
        e.CreatureFrom = e.Position;
        // The landing stops short of the soldier by a quarter of the gap, capped at 0.55. For
        // example, 4 units away gives 0.55 and 1.2 units away gives 0.3. The landing is fixed
        // here, so a soldier who moves during the wind-up can avoid it.
        e.CreatureTo = target.Member.Position - offset.normalized * Mathf.Min(0.55f, offset.magnitude * 0.25f);
        e.CreatureTo.y = map.GroundHeight(e.CreatureTo) + 0.02f;
        e.TelegraphPosition = e.CreatureTo;
        Face(e, target.Member.Position);
        e.CreaturePhase = 1;
        // The 0.6 s crouch is also the channel window that InterruptCreature clears. The next
        // pounce is gated 5.5 s from now.
        e.ChannelUntil = e.CreaturePhaseUntil = Elapsed + 0.6f;
        e.AbilityClock = Elapsed + 5.5f;
        return true;
    }
    /// <summary>
    /// Runs the pounce phases: 1 is the crouch, 2 is the 0.4 s leap, 3 is a 0.55 s recovery, and
    /// then the wolf returns to 0. Phase 1 falls straight into phase 2 on the same tick it ends.
    /// </summary>
    void TickWolfPounce(EnemyState e)
    {
        if (e.CreaturePhase == 1)
        {
            if (Elapsed < e.CreaturePhaseUntil) return;
            e.CreaturePhase = 2;
            e.ChannelUntil = 0f;
            e.CreaturePhaseUntil = Elapsed + 0.4f;
            // The attack marker spans both the leap and the recovery, 0.4 + 0.55 = 0.95 s.
            MarkEnemyAttack(e, e.CreatureTo, 0.4f + 0.55f);
        }
        if (e.CreaturePhase == 2)
        {
            // blend runs from 0 to 1 over the leap and the arc height follows sin(blend·π)·1.15.
            // With 0.1 s left, blend is 0.75 and the wolf is about 0.81 above the line.
            float blend = Mathf.Clamp01(1f - (e.CreaturePhaseUntil - Elapsed) / 0.4f);
            e.Position = Vector3.Lerp(e.CreatureFrom, e.CreatureTo, blend) + Vector3.up * (Mathf.Sin(blend * Mathf.PI) * 1.15f);
            // At the landing the wolf stays in phase 2 at the end point until an effect slot is
            // free, and only then resolves the hit.
            if (blend < 1f || !ReserveCreatureEffect()) return;
            // The bite lands on whichever defender is within 1.35 of the landing point, which need
            // not be the original target.
            DefenderTarget hit = FindDefender(e.CreatureTo, 1.35f, false);
            bool landed = hit.Member != null && CreatureGroundLine(e.CreatureTo, hit.Member.Position);
            if (landed) DamageSoldier(hit.Squad, hit.Member, 18f * CouncilModel.StarScale(e.Star) * WolfPounceArmorMultiplier(hit.Squad.Squad.Kind), true);
            AddEffect(e.CreatureFrom, landed ? hit.Member.Position + Vector3.up * 0.75f : e.CreatureTo,
                Amber, 0.4f, 0.8f, 1, false, -1, Vector3.zero, 1, CouncilModel.Definitions.Length + 1, true, 1f, landed ? 1 : 0);
            e.CreaturePhase = 3;
            e.CreaturePhaseUntil = Elapsed + 0.55f;
            // Cooldown is reset to 0.85 s, so the normal bite cannot follow the pounce instantly.
            e.Cooldown = .85f;
        }
        if (e.CreaturePhase == 3 && Elapsed >= e.CreaturePhaseUntil) { e.CreaturePhase = 0; e.ChannelUntil = 0f; }
    }
    /// <summary>
    /// Two points count as connected when their heights differ by at most 1.6. In addition, six
    /// terrain samples (from 1/6 through the end point) must not rise more than 0.6 above the
    /// higher endpoint. For example, going from y = 2 to y = 3 allows terrain up to 3.6.
    /// </summary>
    bool CreatureGroundLine(Vector3 from, Vector3 to)
    {
        if (Mathf.Abs(from.y - to.y) > 1.6f) return false;
        float height = Mathf.Max(from.y, to.y) + 0.6f;
        for (int i = 1; i <= 6; i++)
            if (map.GroundHeight(Vector3.Lerp(from, to, i / 6f)) > height) return false;
        return true;
    }
    /// <summary>
    /// A skitterer crouches for 0.65 s, leaps for SkittererLeapSeconds on a 1.35-high arc, then
    /// bursts for 2.4 times star scale in a 1.65 radius and dies. The landing point is the
    /// soldier's position when the crouch started.
    /// </summary>
    void TickSkitterer(EnemyState e, float dt)
    {
        if (e.CreaturePhase == 1)
        {
            if (Elapsed < e.CreaturePhaseUntil) return;
            e.CreaturePhase = 2;
            e.ChannelUntil = 0f;
            e.CreaturePhaseUntil = Elapsed + SkittererLeapSeconds;
            MarkEnemyAttack(e, e.CreatureTo, SkittererLeapSeconds);
        }
        if (e.CreaturePhase == 2)
        {
            float blend = Mathf.Clamp01(1f - (e.CreaturePhaseUntil - Elapsed) / SkittererLeapSeconds);
            e.Position = Vector3.Lerp(e.CreatureFrom, e.CreatureTo, blend) + Vector3.up * (Mathf.Sin(blend * Mathf.PI) * 1.35f);
            if (blend < 1f) return;
            // If no effect slot is free, the skitterer waits at the landing point and retries the
            // burst next tick.
            if (!ReserveCreatureEffect()) return;
            GroundCreatureBurst(e.CreatureTo, 1.65f, 2.4f * CouncilModel.StarScale(e.Star));
            AddEffect(e.Position, e.Position, Corrosion, 0.65f, 1.65f, 1, true, -1,
                Vector3.zero, 1, CouncilModel.Definitions.Length + (int)e.Kind, true);
            ClearBurn(e);
            e.Health = 0f;
            e.CreaturePhase = 0;
            SelfDestructed++;
            AddEffect(e.Position, e.Position, Corrosion, .85f, 0.65f, 2, true,
                (int)e.Kind, Vector3.up * 2.5f, e.Star, CouncilModel.Definitions.Length + (int)e.Kind, false);
            return;
        }
        // Outside a leap, a skitterer more than 0.15 above the ground sinks toward it at 7 units
        // per second.
        if (e.Position.y > map.GroundHeight(e.Position) + .15f)
            e.Position = new Vector3(e.Position.x, Mathf.MoveTowards(e.Position.y, map.GroundHeight(e.Position), 7f * dt), e.Position.z);
        if (Elapsed >= e.AbilityClock)
        {
            DefenderTarget target = FindDefender(e.Position, SkittererLeapRange, false);
            // A leap starts only when AbilityClock is ready and FindDefender returns a soldier
            // within SkittererLeapRange that also has a clear ground line.
            if (target.Member != null && CreatureGroundLine(e.Position, target.Member.Position))
            {
                e.CreatureFrom = e.Position;
                e.CreatureTo = target.Member.Position;
                e.CreatureTo.y = map.GroundHeight(e.CreatureTo);
                e.TelegraphPosition = e.CreatureTo;
                Face(e, e.CreatureTo);
                e.CreaturePhase = 1;
                e.ChannelUntil = e.CreaturePhaseUntil = Elapsed + 0.65f;
                return;
            }
        }
        // With no leap to start, the skitterer tries flanking first and only then walks along the
        // ground.
        if (!TickWolfFlank(e, dt)) MoveGround(e, dt, 1f);
    }
    /// <summary>
    /// Returns true while the carrier is busy with its throw, and false when it has nothing to
    /// throw, no valid target, or a finished wind-up that could not throw.
    /// </summary>
    bool TickHuskCarrier(EnemyState e)
    {
        if (e.CreaturePhase == 1)
        {
            if (Elapsed < e.CreaturePhaseUntil) return true;
            if (!ReserveCreatureEffect()) return true;
            e.CreaturePhase = 0;
            e.ChannelUntil = 0f;
            // AbilityClock is reset 5 s ahead whether or not the throw below succeeds.
            e.AbilityClock = Elapsed + 5f;
            // Payloads, at least six brood and room under the 128-projectile limit are checked
            // again after the wind-up; any failure cancels the throw.
            if (e.HuskPayloads <= 0 || e.HuskBrood < 6 || broodProjectiles.Count >= 128) return false;
            e.HuskPayloads--;
            e.HuskBrood -= 6;
            // Flight time is the flat distance divided by 12, clamped to 0.65–1.05 s. For example,
            // 6 units gives 0.65, 11 gives about 0.92, and 15 gives 1.05.
            float flight = Mathf.Clamp(FlatDistance(e.Position, e.CreatureTo) / 12f, 0.65f, 1.05f);
            // The projectile keeps the carrier so its star rank scales the landing damage and the
            // released parasites.
            broodProjectiles.Add(new BroodProjectile { Carrier = e, Landing = e.CreatureTo, ArrivesAt = Elapsed + flight });
            MarkEnemyAttack(e, e.CreatureTo, 0.7f);
            AddEffect(e.Position + Vector3.up * 1.5f, e.CreatureTo + Vector3.up * 0.2f, Corrosion, flight, 0.6f, 0, false, -1, Vector3.zero, 1, CouncilModel.Definitions.Length + (int)e.Kind, true, 1f, 1);
            return true;
        }
        // A carrier with no payloads left or fewer than six brood never starts a throw.
        if (e.HuskPayloads <= 0 || e.HuskBrood < 6) return false;
        DefenderTarget target = FindDefender(e.Position, 11f, false);
        if (target.Member == null || !CreatureGroundLine(e.Position, target.Member.Position)) return false;
        // With a valid target but the clock or projectile limit not ready, it returns true without
        // starting a wind-up.
        if (Elapsed < e.AbilityClock || broodProjectiles.Count >= 128) return true;
        e.CreatureFrom = e.Position;
        e.CreatureTo = target.Member.Position;
        e.CreatureTo.y = map.GroundHeight(e.CreatureTo);
        e.TelegraphPosition = e.CreatureTo;
        Face(e, e.CreatureTo);
        e.CreaturePhase = 1;
        e.ChannelUntil = e.CreaturePhaseUntil = Elapsed + 0.75f;
        return true;
    }
    void TickBroodProjectiles()
    {
        // Pending bundles are dropped whenever this is a replica, the simulation is not running,
        // or the council is outside the combat phase.
        if (replica || !Running || council.Phase != Phase.Combat) { broodProjectiles.Clear(); return; }
        // Iterating backward lets RemoveAt remove entries without skipping the next one.
        for (int i = broodProjectiles.Count - 1; i >= 0; i--)
        {
            BroodProjectile projectile = broodProjectiles[i];
            // A bundle that has not arrived yet, or that has no free effect slot, stays in the
            // list for a later tick.
            if (Elapsed < projectile.ArrivesAt || !ReserveCreatureEffect()) continue;
            broodProjectiles.RemoveAt(i);
            GroundCreatureBurst(projectile.Landing, HuskBurstRadius, 3f * CouncilModel.StarScale(projectile.Carrier.Star));
            AddEffect(projectile.Landing, projectile.Landing, Corrosion, 0.65f, HuskBurstRadius, 1, false, -1,
                Vector3.zero, 1, CouncilModel.Definitions.Length + 6, true, 1f, 1);
            // Six parasites are spawned 60 degrees apart on a ring of radius 0.85. Slot 1, at π/3,
            // sits at offset (0.425, 0, 0.736) from the landing point.
            for (int slot = 0; slot < 6; slot++)
            {
                float angle = slot * Mathf.PI * 2f / 6f;
                Vector3 point = projectile.Landing + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * .85f;
                point.y = map.GroundHeight(point);
                ReleaseParasite(projectile.Carrier, point);
            }
        }
    }
    /// <summary>
    /// A parasite with a positive expiry time dies once that time passes; zero or negative means it
    /// never expires. Returns true only when it killed the parasite.
    /// </summary>
    bool TickParasiteExpiry(EnemyState e)
    {
        if (e.ParasiteExpiresAt <= 0f || Elapsed < e.ParasiteExpiresAt) return false;
        ClearBurn(e); e.Health = 0f; SelfDestructed++;
        AddEffect(e.Position, e.Position, Corrosion, 0.45f, 0.45f, 1, false, -1,
            Vector3.zero, 1, CouncilModel.Definitions.Length + 6, false);
        return true;
    }
    /// <summary>
    /// Damages every living ground soldier within radius (flat) and 1.6 in height of center, with
    /// no cap on how many are hit. Flying squads are skipped, and a squad-level test using
    /// MemberReach filters squads first.
    /// </summary>
    void GroundCreatureBurst(Vector3 center, float radius, float damage)
    {
        foreach (DefenderState d in Defenders)
        {
            if (!d.Alive || IsFriendlyFlying(d.Squad.Kind) || FlatSqr(d.Position, center) > (radius + d.MemberReach) * (radius + d.MemberReach)) continue;
            foreach (MemberCombatState m in d.Members)
                if (m.Alive && Mathf.Abs(m.Position.y - center.y) <= 1.6f && FlatSqr(m.Position, center) <= radius * radius)
                    DamageSoldier(d, m, damage, false);
        }
    }
    /// <summary>
    /// Effects are capped at 450. At the cap, the first effect whose Type is non-zero is removed to
    /// make room. If none qualifies it returns false, and each caller postpones its work to a later
    /// tick.
    /// </summary>
    bool ReserveCreatureEffect()
    {
        if (Effects.Count < 450) return true;
        for (int i = 0; i < Effects.Count; i++)
            if (Effects[i].Type != 0)
            {
                Effects.RemoveAt(i);
                return true;
            }
        return false;
    }
    void ResetDawnBuffets() { dawnBuffets.Clear(); }
    /// <summary>
    /// An enemy is eligible to be buffeted only if it is alive, grounded, not burrowed, not
    /// enraged, has ContractWave 0, and is not a ram, siege tank or catapult.
    /// </summary>
    static bool WingBuffetTarget(EnemyState enemy)
    {
        return enemy.Alive && !enemy.Flying && !enemy.Burrowed && !enemy.Enraged &&
            enemy.ContractWave == 0 && enemy.Kind != EnemyKind.Ram && enemy.Kind != EnemyKind.TimberSiegeTank && enemy.Kind != EnemyKind.OrcCatapult;
    }
    /// <summary>
    /// Narrows eligibility to enemies that threaten in melee: it excludes the listed ranged kinds,
    /// and excludes BoneBrutes only when they throw axes.
    /// </summary>
    static bool WingBuffetMelee(EnemyState enemy)
    {
        return WingBuffetTarget(enemy) && enemy.Kind != EnemyKind.OrcShaman && enemy.Kind != EnemyKind.SkeletonArcher &&
            enemy.Kind != EnemyKind.FallenRanger && enemy.Kind != EnemyKind.BlightHurler && (enemy.Kind != EnemyKind.BoneBrute || !enemy.ThrowsAxes);
    }
    /// <summary>
    /// Starts a wing buffet only when the member is free to act and its attack timer is ready. An
    /// eligible melee enemy must also be within 3.5 units flat, with a clear combat ground segment.
    /// </summary>
    bool TryStartWingBuffet(DefenderState source, MemberCombatState member)
    {
        if (!member.Alive || member.FrozenForWave || member.StunnedUntil > Elapsed ||
            member.FearUntil > Elapsed || member.DaybreakUntil > Elapsed || member.WingBuffetUntil > Elapsed ||
            member.AttackTimer > 0f) return false;
        bool threatened = false;
        foreach (EnemyState enemy in Enemies)
            if (WingBuffetMelee(enemy) && FlatSqr(member.Position, enemy.Position) <= 3.5f * 3.5f &&
                map.CombatGroundSegment(member.Position, enemy.Position, 0.2f)) { threatened = true; break; }
        if (!threatened) return false;
        // The buffet pose also fills the attack window, and the attack timer is reset, so the
        // buffet uses up this member's attack.
        member.WingBuffetUntil = member.AttackUntil = Elapsed + WingBuffetPoseSeconds;
            member.AttackTimer = CouncilModel.Definitions[24].AttackInterval;
        // The buffet is queued with its origin captured now and a due time 0.4 s later. It stays
        // in dawnBuffets until handled or until ResetDawnBuffets empties the list.
        dawnBuffets.Add(new DawnBuffet { Source = source, Caster = member, Origin = member.Position, At = Elapsed + 0.4f });
        return true;
    }
}
}
