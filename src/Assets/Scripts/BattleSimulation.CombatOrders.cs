/*
 * Runs several timed unit behaviours and the player's combat orders inside the battle tick.
 * Delayed attacks are queued as records (slams, dawn invocations) that carry a release time. Tick
 * methods resolve them by walking the lists backwards and cancel any entry whose caster died,
 * froze or was disabled before release. Enemy marching columns choose cover stations for their
 * Phalanx members in PlanColumnCover and ColumnCoverScore, and TickColumnCover steers each guard
 * toward its station. A combat order starts in TryCombatOrder, which validates it and builds
 * per-member paths with BuildCombatNavigation. TickCombatOrder then repaths or ends it, and
 * ReleaseCombatOrder drops the navigation and leaves the squad holding its current position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Ticks the other dawn timers first, then resolves pending slams whose release time has
        /// passed. A slam is dropped without effect if its member died, is stunned or is frozen for
        /// the wave before it lands.
        /// </summary>
        private void TickIronboundSlams()
        {
            TickDaybreak();
            TickDawnBuffets();
            TickDawnInvocations();
            // Iterating from the end keeps indices valid while entries are removed with RemoveAt.
            for (int i = ironboundSlams.Count - 1; i >= 0; i--)
            {
                IronboundSlam slam = ironboundSlams[i];
                if (!slam.Member.Alive || slam.Member.StunnedUntil > Elapsed || slam.Member.FrozenForWave)
                {
                    ironboundSlams.RemoveAt(i);
                    continue;
                }
                if (Elapsed < slam.At)
                    continue;

                // The entry is removed before it resolves, so each slam lands exactly once even
                // when it hits nothing.
                ironboundSlams.RemoveAt(i);
                // Only the first count entries of legendaryTargets are read below, so the returned
                // count bounds the candidate loop.
                int count = SelectLegendaryTargets(slam.Origin, 6f, CouncilModel.Definitions[23], 16, true, null, null, 2.5f);
                int hits = 0;
                // Candidates that fail a check do not use up the cap; at most 8 successful hits
                // are applied.
                for (int candidate = 0; candidate < count && hits < 8; candidate++)
                {
                    EnemyState enemy = legendaryTargets[candidate];
                    Vector3 offset = enemy.Position - slam.Origin;
                    offset.y = 0f;
                    // Forward cone test: when Direction is unit length, a dot of 0.5 is 60 degrees
                    // off-axis. An enemy 45 degrees off (dot ≈ 0.707) is hit, and one 90 degrees
                    // off (dot 0) is skipped. Enemies within 0.1 units of the origin skip the test
                    // because their normalized offset is unreliable.
                    if (offset.sqrMagnitude > 0.01f && Vector3.Dot(offset.normalized, slam.Direction) < 0.5f)
                        continue;
                    if (!map.CombatGroundSegment(slam.Origin, enemy.Position, .15f))
                        continue;
                    // Only hits that Hit reports as landed count toward the cap and receive the
                    // shred, control and knockback.
                    if (!Hit(enemy, slam.Damage, slam.Source, slam.Member))
                        continue;
                    hits++;
                    // Max keeps a longer or stronger shred already on the enemy instead of
                    // shortening it.
                    enemy.ShredUntil = Mathf.Max(enemy.ShredUntil, Elapsed + 4f);
                    enemy.ArmorShred = Mathf.Max(enemy.ArmorShred, 0.35f);
                    // Enemies with a nonzero ContractWave get 0.4 in the first control value
                    // instead of 1, and the knockback below is skipped for them.
                    ApplyControlCore(
                        enemy,
                        enemy.ContractWave > 0 ? 0.4f : 1f,
                        0f,
                        0f);
                    if (enemy.ContractWave == 0)
                        ExplosiveKnockback(enemy, slam.Origin, 3f);
                }
                AddEffect(
                    slam.Origin,
                    slam.Origin + slam.Direction * 3f,
                    Amber,
                    0.75f,
                    6f,
                    1,
                    true,
                    -1,
                    default(Vector3),
                    1,
                    23,
                    true,
                    1f,
                    1,
                    slam.Source.Squad.Star,
                    null);
                // Fired once per resolved slam, whether or not any enemy was hit.
                OnImpact?.Invoke(2);
            }
        }

        /// <summary>
        /// Chooses the member's action by priority: nothing while an attack is still playing, then
        /// Daybreak, then Wing Buffet, then the full-mana ability below three stars, and finally a
        /// basic invocation. The invocation is queued in dawnInvocations and lands after
        /// DawnwardenReleaseDelay through TickDawnInvocations.
        /// </summary>
        private void TickDawnwarden(DefenderState source, MemberCombatState member)
        {
            if (member.AttackUntil > Elapsed)
                return;
            if (TryStartDaybreak(source, member))
                return;
            if (TryStartWingBuffet(source, member))
                return;
            // The mana ability is only tried below star 3, and only when ChampionRecruitReady
            // allows it.
            if (source.Squad.Star < 3
                && member.Mana >= member.MaxMana && ChampionRecruitReady(member)
                && CastAbility(source, member))
            {
                // A successful cast spends all mana and locks casting and attacking for 0.85 s. It
                // also raises AttackTimer to at least 0.85 so the basic attack cannot fire during
                // the cast.
                member.Mana = 0f;
                member.Casts++;
                member.CastUntil = Elapsed + .85f;
                member.AttackUntil = Elapsed + .85f;
                member.AttackTimer = Mathf.Max(member.AttackTimer, .85f);
                return;
            }
            if (member.AttackTimer > 0f)
                return;

            DefenderState ally = null;
            MemberCombatState friend = null;
            // Starting at 0.98 means only allies under 98% health qualify. Strict less-than keeps
            // the first ally found when ratios tie.
            float severest = 0.98f;
            foreach (DefenderState candidateSquad in Defenders)
            {
                if (!candidateSquad.Alive)
                    continue;
                foreach (MemberCombatState candidate in candidateSquad.Members)
                {
                    if (candidate == member || !candidate.Alive || candidate.FrozenForWave)
                        continue;
                    // Squared flat distances are compared against the squared range to avoid a
                    // square root.
                    if (FlatSqr(candidate.Position, member.Position) > Range(source) * Range(source))
                        continue;
                    float ratio = candidate.Health / candidate.MaxHealth;
                    if (ratio >= severest)
                        continue;
                    severest = ratio;
                    friend = candidate;
                    ally = candidateSquad;
                }
            }
            EnemyState target = CommittedAttackTarget(source, member, Range(source));
            // The invocation is queued if there is either an injured ally or an enemy in range;
            // with neither, the attack timer is left untouched.
            if (friend == null && target == null)
                return;
            member.AttackTimer = CouncilModel.Definitions[24].AttackInterval;
            member.AttackUntil = Elapsed + 1.25f;
            // CastUntil is set only for a pure heal, with an ally and no enemy; otherwise it is
            // cleared to 0.
            member.CastUntil = friend != null && target == null ? member.AttackUntil : 0f;
            Vector3 direction = (target != null ? target.Position : friend.Position) - member.Position;
            // Atan2(x, z) gives yaw in degrees with 0 along +z. A direction of (1, 0, 0) yields
            // 90.
            member.Facing = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            dawnInvocations.Add(new DawnInvocation
            {
                Source = source,
                Caster = member,
                Ally = ally,
                Friend = friend,
                Enemy = target,
                At = Elapsed + DawnwardenReleaseDelay,
            });
        }

        /// <summary>
        /// Releases queued dawn invocations. A caster that dies, is frozen, stunned or feared
        /// before the release time loses the invocation. At release it heals when an ally was
        /// chosen and strikes the stored enemy if it is still valid. Attack count and mana are
        /// granted only if at least one of these succeeds.
        /// </summary>
        private void TickDawnInvocations()
        {
            for (int i = dawnInvocations.Count - 1; i >= 0; i--)
            {
                DawnInvocation invocation = dawnInvocations[i];
                MemberCombatState caster = invocation.Caster;
                if (!caster.Alive || caster.FrozenForWave
                    || caster.StunnedUntil > Elapsed || caster.FearUntil > Elapsed)
                {
                    dawnInvocations.RemoveAt(i);
                    continue;
                }
                if (Elapsed < invocation.At)
                    continue;

                dawnInvocations.RemoveAt(i);
                bool invoked = false;
                // Friend only decides whether healing happens; MendDawnFormation chooses its
                // patients again at release time, so they can differ from the ally picked when the
                // invocation was queued.
                if (invocation.Friend != null)
                    invoked = MendDawnFormation(invocation.Source, caster);
                EnemyState target = invocation.Enemy;
                // The enemy is checked again at release because it may have died, become concealed
                // or left range during the delay.
                if (target != null && target.Alive && !target.ShadowConcealed
                    && FlatSqr(caster.Position, target.Position)
                    <= Range(invocation.Source) * Range(invocation.Source))
                {
                    // Base damage comes from the unit definition and is multiplied by the squad's
                    // DamageScale.
                    float damage = CouncilModel.Definitions[24].Damage * invocation.Source.DamageScale;
                    if (Hit(target, damage, invocation.Source, caster))
                    {
                        invoked = true;
                        float stageScale = BattlePresentation.FriendlyScale(invocation.Source.Squad.Star);
                        // The effect starts from a hand point rotated by the caster's facing and
                        // scaled by the star-based friendly scale.
                        Vector3 hand = caster.Position + Quaternion.Euler(0f, caster.Facing, 0f)
                            * new Vector3(0.6f, 2.16f, 0.29f) * stageScale;
                        AddEffect(
                            hand,
                            target.Position + Vector3.up * .9f,
                            Amber,
                            0.72f,
                            1f,
                            0,
                            false,
                            -1,
                            default(Vector3),
                            1,
                            24,
                            false,
                            1f,
                            3,
                            invocation.Source.Squad.Star,
                            null);
                    }
                }
                if (invoked)
                {
                    caster.Attacks++;
                    GrantBasicMana(invocation.Source, caster);
                }
            }
        }

        /// <summary>
        /// Heals up to DawnwardenHealTargets(star) of the most injured allies in range, other than
        /// the caster. It splits DawnwardenHealingBudget(star) among them, records the total in
        /// wave stats, and returns whether any health was restored.
        /// </summary>
        private bool MendDawnFormation(
            DefenderState source,
            MemberCombatState caster)
        {
            // dawnPatients is shared scratch state, so it is cleared on every call.
            dawnPatients.Clear();
            int capacity = DawnwardenHealTargets(source.Squad.Star);
            float range = Range(source);
            foreach (DefenderState squad in Defenders)
            {
                if (!squad.Alive)
                    continue;
                foreach (MemberCombatState candidate in squad.Members)
                {
                    if (candidate == caster || !candidate.Alive || candidate.FrozenForWave
                        || candidate.Health >= candidate.MaxHealth * 0.98f
                        || FlatSqr(candidate.Position, caster.Position) > range * range)
                        continue;
                    float ratio = candidate.Health / candidate.MaxHealth;
                    int index = 0;
                    // Finds the insertion point that keeps the list sorted by ascending health
                    // ratio. Equal ratios go after existing entries, so ties keep the
                    // earlier-found member ahead.
                    while (index < dawnPatients.Count
                        && dawnPatients[index].Member.Health / dawnPatients[index].Member.MaxHealth <= ratio)
                        index++;
                    // A candidate that would land at or past capacity is healthier than every kept
                    // patient, so it is skipped.
                    if (index >= capacity)
                        continue;
                    dawnPatients.Insert(index, new DawnPatient { Squad = squad, Member = candidate });
                    // Inserting into a full list pushes one entry past capacity; that healthiest
                    // extra entry is dropped.
                    if (dawnPatients.Count > capacity)
                        dawnPatients.RemoveAt(capacity);
                }
            }
            float remaining = DawnwardenHealingBudget(source.Squad.Star);
            float healed = 0f;
            for (int pass = 0; pass < dawnPatients.Count; pass++)
            {
                DawnPatient patient = dawnPatients[pass];
                MemberCombatState member = patient.Member;
                float missing = member.MaxHealth - member.Health;
                // Each patient gets an even share of what remains, capped by its missing health,
                // so unused share flows to later patients. Example: budget 300 and patients
                // missing 50, 200 and 200 receive 50 (min of 50 and 100), then 125 (250 / 2), then
                // 125.
                float portion = Mathf.Min(missing, remaining / (dawnPatients.Count - pass));
                // Once the budget is spent, later patients get a zero portion and no effect.
                if (portion <= 0f)
                    continue;
                member.Health += portion;
                remaining -= portion;
                healed += portion;
                UpdateHealth(patient.Squad);
                Vector3 position = member.Position;
                AddEffect(
                    position + Vector3.up * (source.Squad.Star >= 3 ? 11 : 8),
                    position,
                    Amber,
                    .85f,
                    1f,
                    0,
                    false,
                    -1,
                    default(Vector3),
                    1,
                    24,
                    false,
                    1f,
                    2,
                    source.Squad.Star,
                    null);
            }
            WaveStats(source).Healing += healed;
            // Returns true only if some health was restored, which TickDawnInvocations uses to
            // count the attack and grant mana.
            return healed > 0f;
        }

        /// <summary>
        /// Shields up to 12 of the lowest-health living, unfrozen members within 12 units (144
        /// squared), the caster included. It does nothing and returns false unless at least one
        /// collected member is below 98% health. On success it puts the ability on a 12 s cooldown
        /// in championReady.
        /// </summary>
        private bool CastDawnwarden(DefenderState source, MemberCombatState member)
        {
            ironrootFriends.Clear();
            bool damaged = false;
            foreach (DefenderState candidateSquad in Defenders)
            {
                if (!candidateSquad.Alive)
                    continue;
                foreach (MemberCombatState candidate in candidateSquad.Members)
                {
                    if (!candidate.Alive || candidate.FrozenForWave || FlatSqr(candidate.Position, member.Position) > 144f)
                        continue;
                    int index = 0;
                    float ratio = candidate.Health / candidate.MaxHealth;
                    // Same sorted insertion as MendDawnFormation: ascending health ratio, ties
                    // kept in discovery order, capped at 12 entries.
                    while (index < ironrootFriends.Count
                        && ironrootFriends[index].Health / ironrootFriends[index].MaxHealth <= ratio)
                        index++;
                    if (index >= 12)
                        continue;
                    ironrootFriends.Insert(index, candidate);
                    if (ironrootFriends.Count > 12)
                        ironrootFriends.RemoveAt(12);
                    damaged |= ratio < 0.98f;
                }
            }
            if (ironrootFriends.Count == 0 || !damaged)
                return false;

            // The scaled budget is split equally among every collected member, healthy ones
            // included. Example: a scaled budget of 600 over 4 members gives each a share of 150.
            float shareBudget = DawnwardenShieldBudget * CouncilModel.StarScale(source.Squad.Star) / ironrootFriends.Count;
            foreach (MemberCombatState friend in ironrootFriends)
            {
                ExpireShield(friend);
                // Each share is capped by a fraction of the member's own MaxHealth. If the cap
                // fraction were 0.5, a 200-health member's share of 150 would be cut to 100.
                float healthCeiling = friend.MaxHealth * DawnwardenShieldCap(source.Squad.Star);
                float coveredHealth = Mathf.Min(healthCeiling, shareBudget);
                // Reapplying tops the shield up instead of stacking it. With an existing
                // ShieldwallHealth of 80 and a covered value of 100, ShieldHealth gains 20 and the
                // shieldwall becomes 100. An existing 120 stays 120 and adds nothing.
                float target = Mathf.Max(friend.ShieldwallHealth, coveredHealth);
                friend.ShieldHealth += target - friend.ShieldwallHealth;
                friend.ShieldwallHealth = target;
                // Max keeps a longer shield duration already in place.
                friend.ShieldUntil = Mathf.Max(friend.ShieldUntil, Elapsed + 6f);
                AddEffect(friend.Position, friend.Position, Amber,
                    6f, 1f, 1, false, -1, default(Vector3), 1, 24, false, 1f, 1,
                    source.Squad.Star, null);
            }
            championReady[member] = Elapsed + 12f;
            return true;
        }

        /// <summary>
        /// Moves one Phalanx guard toward its planned cover station and returns true when it
        /// handled the guard's movement this tick. It returns false in replicas, before the column
        /// is ready, for broken columns, or when the guard has no station, so other movement logic
        /// can take over. Cover is replanned at most every 1.25 s via NextCoverPlan.
        /// </summary>
        private bool TickColumnCover(
            EnemyState guard, MarchPlatoon column, float progress, float dt)
        {
            if (replica || column.Broken || Elapsed < column.ReadyAt)
                return false;
            // With no stations yet and the canopy inactive, there is nothing to plan or follow.
            if (column.CoverStations.Count == 0 && !PhalanxCanopyActive(guard, Elapsed))
                return false;
            if (Elapsed >= column.NextCoverPlan)
                PlanColumnCover(column, progress);
            if (!column.CoverStations.TryGetValue(guard.Id, out ColumnCoverStation station))
                return false;

            float baseline = MarchPathDistance(column, guard);
            float destinationProgress = progress + station.Offset;
            // Taking the larger value means a station behind the guard never pulls it backwards
            // along the path; the guard only waits or advances.
            float movingProgress = Mathf.Max(baseline, destinationProgress);
            if (TickShoulderMarch(
                guard, column, movingProgress, station.Lane, dt, column.CoverMembers))
                return true;
            Vector3 destination = MarchPoint(column, movingProgress, station.Lane, out int candidateSegment);
            // A station point on a later route segment would make the guard cut the corner, so it
            // first walks to the corner itself.
            bool defensiveTurn = candidateSegment > guard.Segment;
            if (defensiveTurn)
            {
                Vector3[] route = map.Routes[column.Route];
                // The clamp keeps turn - 1 a valid index and starts no earlier than the segment
                // after the column's first waypoint.
                int turn = Mathf.Clamp(guard.Segment, column.Start + 1, route.Length - 1);
                Vector3 heading = route[turn] - route[turn - 1];
                heading.y = 0f;
                heading.Normalize();
                // From wave 10 the lane offset at corners is clamped to ±1.25. In earlier waves
                // the full station lane is used.
                float turnLane = WaveNumber >= 10
                    ? Mathf.Clamp(station.Lane, -1.25f, 1.25f)
                    : station.Lane;
                // (-z, 0, x) is the heading rotated 90 degrees in the ground plane. A heading of
                // (0, 0, 1) with lane 2 places the point 2 units toward -x of the corner.
                destination = route[turn] + new Vector3(-heading.z, 0f, heading.x) * turnLane;
                destination.y = map.GroundHeight(destination);
            }
            // Cover movement never exceeds 1.65 units per second, even when the guard's own speed
            // is higher.
            float speed = Mathf.Min(1.65f, EffectiveSpeed(guard));
            Vector3 next = Vector3.MoveTowards(guard.Position, destination, speed * Mathf.Max(0f, dt));
            foreach (EnemyState other in column.CoverMembers)
            {
                // Members more than 3 units apart vertically are treated as being on different
                // levels and are ignored.
                if (other == guard || !other.Alive || Mathf.Abs(other.Position.y - next.y) > 3f)
                    continue;
                float separation = FlatSqr(next, other.Position);
                // The guard is held only when the step would bring it within 0.8 of a cover member
                // and closer than it already is. Units already overlapping can still move apart:
                // going from 0.6 to 0.7 apart is allowed.
                if (separation < 0.8f * 0.8f && separation < FlatSqr(guard.Position, other.Position))
                {
                    next = guard.Position;
                    break;
                }
            }
            // The guard faces a point 1 unit ahead on its own baseline, so it looks down the march
            // rather than at its station.
            Vector3 rank = MarchPoint(column, baseline + 1f, station.Lane, out _);
            Face(guard, rank);
            guard.Position = next;
            // Reaching within 0.2 units (0.04 squared) of the corner advances the guard's segment,
            // capped at the route's last index.
            if (defensiveTurn && FlatSqr(guard.Position, destination) < 0.04f)
                guard.Segment = Mathf.Min(guard.Segment + 1, map.Routes[column.Route].Length - 1);
            Vector3[] fullRoute = map.Routes[column.Route];
            // Within 1.5 units (2.25 squared) of the route's final point, the guard leaves the
            // march.
            if (FlatSqr(guard.Position, fullRoute[fullRoute.Length - 1]) < 2.25f)
                BreakMarch(guard);
            return true;
        }

        /// <summary>
        /// Rebuilds the column's cover plan. It collects cover members up to MaxColumnCoverMembers:
        /// first live members with a non-negative MarchGroup, then followers still mapped to this
        /// column. Up to 6 Phalanx members become guards, ordered by distance from the lane center,
        /// and stations of guards no longer chosen are dropped. Each guard then takes the best
        /// scoring station in a small grid around its baseline. Guards are processed in order so
        /// later ones can avoid the positions chosen by earlier ones.
        /// </summary>
        private void PlanColumnCover(MarchPlatoon column, float progress)
        {
            column.NextCoverPlan = Elapsed + 1.25f;
            column.CoverMembers.Clear();
            column.CoverGuards.Clear();
            foreach (EnemyState member in column.Members)
            {
                if (column.CoverMembers.Count >= MaxColumnCoverMembers)
                    break;
                if (member.Alive && member.MarchGroup >= 0)
                    column.CoverMembers.Add(member);
            }
            foreach (EnemyState follower in column.CoverFollowers)
            {
                if (column.CoverMembers.Count >= MaxColumnCoverMembers)
                    break;
                if (follower.Alive && marchFollowers.TryGetValue(follower.Id, out MarchPlatoon owner)
                    && owner == column)
                    column.CoverMembers.Add(follower);
            }
            // Guards come only from the collected cover members, so a capped member list also
            // limits the guards.
            foreach (EnemyState member in column.CoverMembers)
                if (member.Kind == EnemyKind.Phalanx && column.CoverGuards.Count < 6)
                    column.CoverGuards.Add(member);
            // Deterministic insertion sort by lane distance from the center.
            for (int i = 1; i < column.CoverGuards.Count; i++)
            {
                EnemyState guard = column.CoverGuards[i];
                int slot = i;
                while (slot > 0)
                {
                    EnemyState left = column.CoverGuards[slot - 1];
                    float leftLane = Mathf.Abs(left.Lane), guardLane = Mathf.Abs(guard.Lane);
                    // Stops shifting once the left guard is strictly closer to center, or equally
                    // close with a lower Id. Equal lanes therefore always sort by Id, and the
                    // order does not change between replans.
                    if (leftLane < guardLane || Mathf.Approximately(leftLane, guardLane) && left.Id < guard.Id)
                        break;
                    column.CoverGuards[slot] = left;
                    slot--;
                }
                column.CoverGuards[slot] = guard;
            }

            // Stale keys are collected first because the dictionary cannot be modified while it is
            // being enumerated.
            staleColumnStations.Clear();
            foreach (KeyValuePair<int, ColumnCoverStation> existing in column.CoverStations)
            {
                bool alive = false;
                foreach (EnemyState guard in column.CoverGuards)
                    if (guard.Id == existing.Key)
                    {
                        alive = true;
                        break;
                    }
                if (!alive)
                    staleColumnStations.Add(existing.Key);
            }
            foreach (int id in staleColumnStations)
                column.CoverStations.Remove(id);

            // The search span is the path-distance range covered by non-Phalanx members, which are
            // the units the guards are meant to shield.
            int soft = 0;
            float minBase = float.PositiveInfinity, maxBase = float.NegativeInfinity;
            foreach (EnemyState member in column.CoverMembers)
            {
                if (member.Kind == EnemyKind.Phalanx)
                    continue;
                soft++;
                float position = MarchPathDistance(column, member);
                minBase = Mathf.Min(minBase, position);
                maxBase = Mathf.Max(maxBase, position);
            }
            // With fewer than two non-Phalanx members there is nothing worth covering. All
            // stations are cleared, and TickColumnCover then returns false for every guard.
            if (soft < 2)
            {
                column.CoverStations.Clear();
                return;
            }
            for (int guardIndex = 0; guardIndex < column.CoverGuards.Count; guardIndex++)
            {
                EnemyState guard = column.CoverGuards[guardIndex];
                float baseline = MarchPathDistance(column, guard);
                if (!column.CoverStations.TryGetValue(guard.Id, out ColumnCoverStation current))
                    current = new ColumnCoverStation { Offset = baseline - progress, Lane = guard.Lane };
                ColumnCoverStation selected = current;
                // A committed station is stable so a live glide is not replaced
                // by a marginally better future slot.
                float selectedScore = ColumnCoverScore(
                    column, guardIndex, guard, current, progress) + 0.55f;
                // The current slot may be beyond the surviving formation at
                // the end of a column. Always evaluate the full useful span.
                float searchMin = Mathf.Max(minBase, baseline - 5.5f);
                // The search window runs from 5.5 behind to 1.25 ahead of the guard, clipped to
                // the non-Phalanx span. Baseline 20 with a span of 12..30 gives 14.5..21.25. If
                // the span ends at 10, searchMax 10 falls below searchMin 14.5 and the window
                // collapses to 10.
                float searchMax = Mathf.Min(maxBase, baseline + 1.25f);
                if (searchMax < searchMin)
                    searchMin = searchMax;
                // Steps 0 through 4 give 5 offsets, and lanes -2.65, 0 and 2.65 give 3, so 15
                // candidates are scored per guard.
                const int searchSteps = 4;
                const int searchLanes = 3;
                for (int step = 0; step <= searchSteps; step++)
                {
                    for (int laneIndex = 0; laneIndex < searchLanes; laneIndex++)
                    {
                        ColumnCoverStation candidate = new ColumnCoverStation
                        {
                            Offset = Mathf.Lerp(searchMin, searchMax, step / (float)searchSteps) - progress,
                            Lane = (laneIndex - 1) * 2.65f,
                        };
                        float score = ColumnCoverScore(
                            column, guardIndex, guard, candidate, progress);
                        // A candidate must beat the current best by more than 0.0001, so among
                        // near-equal candidates the earliest one wins. Every candidate must also
                        // clear the current station's 0.55 bonus.
                        if (score > selectedScore + 0.0001f)
                        {
                            selected = candidate;
                            selectedScore = score;
                        }
                    }
                }
                column.CoverStations[guard.Id] = selected;
                // CoverPositions is written in guard order; ColumnCoverScore reads only indices
                // below the guard being scored.
                column.CoverPositions[guardIndex] = MarchPoint(column, progress + selected.Offset, selected.Lane, out _);
            }
        }

        /// <summary>
        /// Scores a candidate station point. The score loses 0.025 per unit of distance from the
        /// guard. It is -1000 if the point is within 1.4 of an earlier guard's chosen point, or
        /// within 0.9 of any ground-level cover member at a similar height. Each non-Phalanx member
        /// within 5.5 adds about 1, or only 0.12 if an earlier guard already covers that member.
        /// </summary>
        private float ColumnCoverScore(
            MarchPlatoon column, int guardIndex, EnemyState guard,
            ColumnCoverStation station, float progress)
        {
            Vector3 candidate = MarchPoint(column, progress + station.Offset, station.Lane, out _);
            // Prefer minimal redeployment: a committed fortifier remains close
            // to its current rank even if a wider turn has more total shields.
            float score = -0.025f * FlatDistance(candidate, guard.Position);
            for (int i = 0; i < guardIndex; i++)
                if (FlatSqr(candidate, column.CoverPositions[i]) < 1.4f * 1.4f)
                    return -1000f;
            const float minimumDensity = 0.9f;
            const float preferredDensity = 5.5f;
            foreach (EnemyState other in column.CoverMembers)
            {
                // Flying and burrowed members neither block a station nor count toward its score.
                if (other == guard || !other.Alive || other.Flying || other.Burrowed)
                    continue;
                float separation = FlatSqr(candidate, other.Position);
                if (Mathf.Abs(candidate.y - other.Position.y) > 3f)
                    continue;
                if (separation < minimumDensity * minimumDensity)
                    return -1000f;
                // Other Phalanx members still count for spacing, but add nothing to the score.
                if (other.Kind == EnemyKind.Phalanx
                    || separation > preferredDensity * preferredDensity)
                    continue;
                bool temporal = false;
                for (int i = 0; i < guardIndex; i++)
                {
                    Vector3 recruited = column.CoverPositions[i];
                    if (Mathf.Abs(recruited.y - other.Position.y) <= 3f
                        && FlatSqr(recruited, other.Position)
                        <= preferredDensity * preferredDensity)
                    {
                        temporal = true;
                        break;
                    }
                }
                // An uncovered member adds 1 plus up to 0.04 for closeness. At 2.75 away that is 1
                // + 0.04 × (1 - 0.5) = 1.02; at 5.5 it is exactly 1.
                score += temporal
                    ? .12f
                    : 1f + 0.04f * (1f - Mathf.Sqrt(separation) / 5.5f);
            }
            return score;
        }
        /// <summary>
        /// Wall-clock time of the last BuildCombatNavigation call made by TryCombatOrder, recorded
        /// whether the route succeeded or not.
        /// </summary>
        public double LastCombatPathMilliseconds { get; private set; }

        /// <summary>
        /// The command circle is the larger of the unit's leash radius and a per-kind floor.
        /// ScoutBrigade and DwarfGyrocopter match before the melee and siege predicates, so their
        /// floors apply even if those predicates would also match.
        /// </summary>
        public static float CombatCommandRadius(UnitKind kind)
        {
            float floor = kind switch
            {
                UnitKind.ScoutBrigade => 42f,
                UnitKind.DwarfGyrocopter => 44,
                _ when IsMelee(kind) => 28f,
                _ when IsSiege(kind) => 14f,
                _ => 22f,
            };
            return Mathf.Max(LeashRadius(kind), floor);
        }

        /// <summary>
        /// Authored ground speeds, with a fallback when none is set.
        /// Unit animation is never consulted here.
        /// </summary>
        public static float CombatMoveSpeed(UnitKind kind)
        {
            float authored = CouncilModel.Definitions[(int)kind].MoveSpeed;
            // A non-positive authored speed falls back to 1.8 for siege kinds and 2.8 for
            // everything else.
            return authored > 0f ? authored : (IsSiege(kind) ? 1.8f : 2.8f);
        }

        /// <summary>
        /// Linear search by squad Id; returns null when no defender matches.
        /// </summary>
        public DefenderState CombatDefender(int id)
        {
            foreach (DefenderState squad in Defenders)
                if (squad.Squad.Id == id)
                    return squad;
            return null;
        }

        /// <summary>
        /// A squad holds its combat station once it has one, and its original anchor otherwise.
        /// </summary>
        private static Vector3 AutoStation(DefenderState d)
        {
            return d.HasCombatStation ? d.CombatStation : d.Anchor;
        }

        /// <summary>
        /// Once a combat station exists, the squad uses the wider command radius instead of its
        /// plain leash radius.
        /// </summary>
        private static float SoldierLeash(DefenderState d)
        {
            return d.HasCombatStation
                ? CombatCommandRadius(d.Squad.Kind)
                : LeashRadius(d.Squad.Kind);
        }

        /// <summary>
        /// Stamping -100 lets each owner's first order pass the 0.3 s throttle in TryCombatOrder
        /// right away.
        /// </summary>
        private void ResetCombatOrders()
        {
            combatNavigation.Clear();
            autoResponses.Clear();
            nextAutoResponsePlanAt = 0f;
            for (int i = 0; i < 4; i++)
                combatOrderTimes[i] = -100f;
        }

        private static bool FiniteOrderPoint(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
                && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }

        /// <summary>
        /// Validates and applies a player's combat order, reporting the outcome in reason. Checks
        /// run in sequence: battle phase, active owner, order kind and finite inputs, squad
        /// ownership and life, throttle, frozen state, target validity, command circle, then
        /// routability. A successful order keeps its navigation in combatNavigation, expires after
        /// 30 s, and clears every member's current engagement.
        /// </summary>
        public bool TryCombatOrder(
            int owner,
            int squadId,
            CombatOrderKind kind,
            Vector3 destination,
            int targetId,
            float now,
            out string reason)
        {
            reason = "";
            if (replica || !Running || council.Phase != Phase.Combat)
            {
                reason = "Combat orders are available during the battle.";
                return false;
            }
            if (owner < 0 || owner >= council.Players.Length || !council.Players[owner].IsActive)
            {
                reason = "This commander is not active.";
                return false;
            }
            // Order kinds are accepted only as values 0 through 3. NaN or infinite coordinates and
            // times are rejected before any distance math uses them.
            if ((int)kind < 0 || (int)kind > 3 || !FiniteOrderPoint(destination)
                || float.IsNaN(now) || float.IsInfinity(now))
            {
                reason = "Invalid combat order.";
                return false;
            }
            DefenderState d = CombatDefender(squadId);
            // Rejects squads that are missing, owned by another player, have a negative Slot, or
            // are dead.
            if (d == null || d.Squad.Owner != owner || d.Squad.Slot < 0 || !d.Alive)
            {
                reason = "Select one of your own living deployed squads.";
                return false;
            }
            // The throttle is per owner and uses the caller's now, not Elapsed. With a last order
            // at 10.0, an order at 10.2 is refused and one at 10.3 is accepted.
            if (now - combatOrderTimes[owner] < 0.3f)
            {
                reason = "Let the squad acknowledge its last order.";
                return false;
            }

            // Auto is handled before the frozen check, so a frozen squad can still be returned to
            // automatic combat.
            if (kind == CombatOrderKind.Auto)
            {
                combatOrderTimes[owner] = now;
                ReleaseCombatOrder(d);
                reason = "Automatic combat resumed.";
                return true;
            }
            if (d.FrozenForWave)
            {
                reason = "This squad is frozen. It can receive orders after thawing.";
                return false;
            }

            EnemyState target = null;
            if (kind == CombatOrderKind.Focus)
            {
                target = CombatEnemy(targetId);
                if (!ValidCombatFocus(d, target))
                {
                    reason = "Choose a compatible visible target inside this squad's command circle.";
                    return false;
                }
                // A focus order is aimed at the target's current position, which ValidCombatFocus
                // has already confirmed lies inside the command circle.
                destination = target.Position;
            }
            else if (kind == CombatOrderKind.Return)
            {
                destination = d.Anchor;
            }
            float radius = CombatCommandRadius(d.Squad.Kind);
            // Applies to move orders in particular; a Return destination is the anchor itself and
            // always passes.
            if (FlatSqr(destination, d.Anchor) > radius * radius)
            {
                reason = "Keep orders inside the circle around the original deployment post.";
                return false;
            }

            // Stamping before pathing means a rejected, unroutable order still starts the 0.3 s
            // cooldown.
            combatOrderTimes[owner] = now;
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            SquadNavigation navigation;
            bool routable = BuildCombatNavigation(d, kind, destination, target, out navigation);
            stopwatch.Stop();
            LastCombatPathMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            if (!routable)
            {
                reason = "The squad cannot reach that ground without crossing a cliff, river or obstacle. Choose a clear approach.";
                return false;
            }

            combatOrderTimes[owner] = now;
            d.HasCombatStation = true;
            // The station becomes the squad's current position, so after the order ends the squad
            // holds where the order was issued.
            d.CombatStation = d.Position;
            // Revision is incremented from the previous order so consumers can tell a new order
            // from the old one.
            d.CombatOrder = new CombatSquadOrder
            {
                Kind = kind,
                Destination = destination,
                TargetId = target == null ? -1 : target.Id,
                Revision = d.CombatOrder.Revision + 1,
                IssuedAt = Elapsed,
                ExpiresAt = Elapsed + 30f,
            };
            combatNavigation[d.Squad.Id] = navigation;
            foreach (MemberCombatState member in d.Members)
            {
                // Members drop contacts, target commitment and attack targets, and reset their
                // post to where they stand, so the order takes over immediately.
                ReleaseContact(d, member);
                member.TargetCommitUntil = 0f;
                member.AttackTargetId = -1;
                member.Post = member.BodyPosition;
            }
            reason = kind == CombatOrderKind.Return
                ? "Returning to the deployment post."
                : (kind == CombatOrderKind.Focus
                    ? "Attack target acknowledged. Abilities remain automatic."
                    : "Attack-move acknowledged: engage enemies along the way, then resume automatic combat.");
            return true;
        }

        /// <summary>
        /// Uses the living-enemy index first, then falls back to a scan of Enemies. The result may
        /// be dead, so callers validate it.
        /// </summary>
        private EnemyState CombatEnemy(int id)
        {
            if (livingById.TryGetValue(id, out EnemyState live))
                return live;
            foreach (EnemyState enemy in Enemies)
                if (enemy.Id == id)
                    return enemy;
            return null;
        }

        /// <summary>
        /// A focus target must exist and be alive, not burrowed or concealed, hittable by the
        /// squad's unit definition, and within the command circle around the anchor.
        /// </summary>
        private bool ValidCombatFocus(DefenderState d, EnemyState enemy)
        {
            if (enemy == null || !enemy.Alive || enemy.Burrowed || enemy.ShadowConcealed
                || !CanHit(CouncilModel.Definitions[(int)d.Squad.Kind], enemy))
                return false;
            // Melee squads cannot focus flyers; ScoutBrigade is the exception.
            if (enemy.Flying && IsMelee(d.Squad.Kind) && d.Squad.Kind != UnitKind.ScoutBrigade)
                return false;
            float radius = CombatCommandRadius(d.Squad.Kind);
            return FlatSqr(enemy.Position, d.Anchor) <= radius * radius;
        }

        /// <summary>
        /// Returns the focus target only while a Focus order is active and the target is valid and
        /// within range of the given position. Melee squads without the rifle flag also reject
        /// flyers and targets more than 1.6 units above or below.
        /// </summary>
        private EnemyState PreferredCombatTarget(
            DefenderState d, Vector3 position, float range, bool rifle = false)
        {
            if (d.CombatOrder.Kind != CombatOrderKind.Focus)
                return null;
            EnemyState enemy = CombatEnemy(d.CombatOrder.TargetId);
            if (!ValidCombatFocus(d, enemy) || FlatSqr(enemy.Position, position) > range * range)
                return null;
            if (IsMelee(d.Squad.Kind) && !rifle
                && (enemy.Flying || Mathf.Abs(enemy.Position.y - position.y) > 1.6f))
                return null;
            return enemy;
        }

        /// <summary>
        /// Builds one path per member. Without an enemy, members head for their formation offsets
        /// around the goal. With an enemy, members already in range get a one-point path at their
        /// current body position. The others aim for a fanned ring around the enemy on their own
        /// side. Every point is clamped inside the command circle. The whole order fails if any
        /// ground path cannot be found.
        /// </summary>
        private bool BuildCombatNavigation(
            DefenderState d,
            CombatOrderKind kind,
            Vector3 goal,
            EnemyState enemy,
            out SquadNavigation navigation)
        {
            navigation = new SquadNavigation
            {
                Paths = new Vector3[d.Members.Length][],
                Next = new int[d.Members.Length],
                Target = goal,
                RepathAt = Elapsed + 1.2f,
                LastProgressAt = Elapsed,
            };
            bool airborne = IsFriendlyFlying(d.Squad.Kind);
            float radius = CombatCommandRadius(d.Squad.Kind);
            // Scaling the body radius by 0.86 makes the clearance used for pathing and clamping
            // slightly smaller than the member's body radius.
            float bodyRadius = CanyonTerrain.MemberBodyRadius(d.Squad.Kind, d.Squad.Star) * 0.86f;
            for (int i = 0; i < d.Members.Length; i++)
            {
                MemberCombatState m = d.Members[i];
                // Dead or frozen members keep a null path, which TickCombatOrder treats as already
                // arrived.
                if (!m.Alive || m.FrozenForWave)
                    continue;
                // The formation offset is rotated 180 degrees around the vertical axis before
                // being added to the goal.
                Vector3 formation = goal + Quaternion.Euler(0f, 180f, 0f)
                    * MemberOffset(i, d.Members.Length, d.Squad.Kind);
                if (enemy != null)
                {
                    bool rifleTarget = d.Squad.Kind == UnitKind.ScoutBrigade && enemy.Flying;
                    float stationRange = rifleTarget ? ScoutRifleRange(d) : Range(d);
                    if (FlatSqr(m.Position, enemy.Position) <= stationRange * stationRange
                        && (!IsMelee(d.Squad.Kind) || rifleTarget
                        || Mathf.Abs(m.Position.y - enemy.Position.y) <= 1.6f))
                    {
                        navigation.Paths[i] = new[] { m.BodyPosition };
                        continue;
                    }
                    Vector3 away = m.Position - enemy.Position;
                    away.y = 0f;
                    // A member standing on the enemy has no usable away direction, so Vector3.back
                    // is used instead.
                    if (away.sqrMagnitude < 0.01f)
                        away = Vector3.back;
                    // Members fan out 13 degrees apart, centered on the middle index. With 5
                    // members, index 0 sits at -26 degrees and index 4 at +26.
                    float lane = (i - (d.Members.Length - 1) * 0.5f) * 13f;
                    // The ring distance is 72% of the effective range, but never less than 1 unit.
                    formation = enemy.Position + Quaternion.Euler(0f, lane, 0f)
                        * away.normalized * Mathf.Max(1f, stationRange * 0.72f);
                }
                Vector3 o = formation - d.Anchor;
                o.y = 0f;
                // Points are pulled back onto the circle of radius (radius - bodyRadius) around
                // the anchor. With radius 28 and bodyRadius 1, no point is placed more than 27
                // from the anchor.
                if (o.magnitude > radius - bodyRadius)
                    formation = d.Anchor + o.normalized * (radius - bodyRadius);
                // Flying squads aim 7 units above the ground and fly straight to the point; ground
                // squads aim 0.02 above it and need a ground path.
                formation.y = map.GroundHeight(formation) + (airborne ? 7f : 0.02f);
                if (airborne)
                    navigation.Paths[i] = new[] { formation };
                else if (!map.TryCombatGroundPath(m.BodyPosition, formation, d.Anchor,
                    radius, bodyRadius, out navigation.Paths[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Ends any order or station state. Members reset their posts and engagements, the station
        /// moves to the squad's current position, and the order is replaced by one that carries
        /// only an incremented Revision and TargetId -1. The squad's navigation is also discarded.
        /// It returns early when there is neither a station nor an active order.
        /// </summary>
        private void ReleaseCombatOrder(DefenderState d)
        {
            if (!d.HasCombatStation && !d.CombatOrder.Active)
                return;
            foreach (MemberCombatState m in d.Members)
            {
                m.Post = m.BodyPosition;
                ReleaseContact(d, m);
                m.TargetCommitUntil = 0f;
            }
            d.CombatStation = d.Position;
            // HasCombatStation stays true, so the squad keeps the wider command leash and holds
            // where it was released.
            d.HasCombatStation = true;
            d.CombatOrder = new CombatSquadOrder
            {
                Revision = d.CombatOrder.Revision + 1,
                TargetId = -1,
            };
            combatNavigation.Remove(d.Squad.Id);
        }

        /// <summary>
        /// Advances an active order each tick and releases it when the squad dies or freezes, the
        /// 30 s expiry passes, or its navigation is missing. A Focus order ends only when its
        /// target becomes invalid or a repath fails. Other orders end when every routed member has
        /// finished its path, or when navigation.LastProgressAt is more than 5 s old.
        /// </summary>
        private void TickCombatOrder(DefenderState d)
        {
            if (!d.CombatOrder.Active)
                return;
            if (!d.Alive || d.FrozenForWave || Elapsed >= d.CombatOrder.ExpiresAt
                || !combatNavigation.TryGetValue(d.Squad.Id, out SquadNavigation navigation))
            {
                ReleaseCombatOrder(d);
                return;
            }
            if (d.CombatOrder.Kind == CombatOrderKind.Focus)
            {
                EnemyState target = CombatEnemy(d.CombatOrder.TargetId);
                if (!ValidCombatFocus(d, target))
                {
                    ReleaseCombatOrder(d);
                    return;
                }
                // RepathAt is moved forward only when navigation is rebuilt, so once it passes,
                // this staleness check runs every tick until a rebuild happens.
                if (Elapsed >= navigation.RepathAt)
                {
                    // The route is stale if the target has moved more than 1.5 units from the
                    // point the paths were built for.
                    bool stale = FlatSqr(navigation.Target, target.Position) > 1.5f * 1.5f;
                    for (int i = 0; !stale && i < d.Members.Length; i++)
                    {
                        MemberCombatState m = d.Members[i];
                        Vector3[] path = navigation.Paths[i];
                        if (m.Alive && !m.FrozenForWave && path != null
                            && navigation.Next[i] >= path.Length)
                        {
                            // A ScoutBrigade member with rifle ammo is judged against rifle range;
                            // every other member uses the squad's normal range.
                            float range = d.Squad.Kind == UnitKind.ScoutBrigade && m.RifleAmmo > 0
                                ? ScoutRifleRange(d)
                                : Range(d);
                            // A member that has finished its path but still lacks range on the
                            // target also marks the route stale.
                            stale = FlatSqr(m.Position, target.Position) > range * range;
                        }
                    }
                    if (stale)
                    {
                        if (!BuildCombatNavigation(
                            d, CombatOrderKind.Focus, target.Position, target, out navigation))
                        {
                            ReleaseCombatOrder(d);
                            return;
                        }
                        combatNavigation[d.Squad.Id] = navigation;
                        // The order is a value that is copied, changed and stored back, which
                        // keeps its Revision while updating Destination.
                        CombatSquadOrder refreshed = d.CombatOrder;
                        refreshed.Destination = target.Position;
                        d.CombatOrder = refreshed;
                    }
                }
                return;
            }

            bool arrived = true;
            for (int i = 0; i < d.Members.Length; i++)
                if (d.Members[i].Alive && !d.Members[i].FrozenForWave
                    && navigation.Paths[i] != null && navigation.Next[i] < navigation.Paths[i].Length)
                {
                    arrived = false;
                    break;
                }
            // The 5 s window is measured from navigation.LastProgressAt, so an order that stops
            // advancing releases even before every member arrives.
            if (arrived || Elapsed - navigation.LastProgressAt > 5f)
                ReleaseCombatOrder(d);
        }
    }
}
