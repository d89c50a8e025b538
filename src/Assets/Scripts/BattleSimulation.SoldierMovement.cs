/*
 * Moves one soldier of a defending squad each frame: MoveSoldier picks a movement mode (recoil,
 * stun, fear, combat, auto response, flying, cleric, or ordinary melee and ranged), and for melee
 * picks a target with SoldierEngagement. It then turns that target into a goal through
 * ContactDestination and walks toward it with SteerMelee, which checks each step with
 * ClearMeleeStep. Soldiers share a per-enemy bit mask of eight contact slots in contactMasks,
 * which each one claims and frees so that melee fighters spread around an enemy instead of
 * stacking. SteerMelee must fill movementNeighbors and meleeBodyNeighbors before ClearMeleeStep
 * reads them, and UpdateFriendlyCell refreshes the friendly grid after each move.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        private void CollectFriendlies(Vector3 point, float radius, List<FriendlyBody> output)
        {
            // Scans every grid cell of side 3 that the square around the point touches, then keeps
            // living friendlies within 1.6 height and within the flat radius. Example: x = 10,
            // radius 4 covers cells floor(6/3) = 2 to floor(14/3) = 4. The output list is cleared
            // first, so callers reuse shared lists.
            output.Clear(); float limitSqr = radius * radius; int minX = Mathf.FloorToInt((point.x - radius) / 3f), maxX = Mathf.FloorToInt((point.x + radius) / 3f), minZ = Mathf.FloorToInt((point.z - radius) / 3f), maxZ = Mathf.FloorToInt((point.z + radius) / 3f);
            for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++) if (friendlyGrid.TryGetValue(Key(x, z), out var bucket))
                    foreach (FriendlyBody friend in bucket) if (friend.Member.Alive && Mathf.Abs(friend.Member.Position.y - point.y) <= 1.6f && FlatSqr(friend.Member.Position, point) <= limitSqr) output.Add(friend);
        }
        private int AvailableContactMask(DefenderState d, MemberCombatState m, int enemy)
        {
            // Returns the slot bits held by others on this enemy, not the free ones: a member
            // already in contact with this enemy has its own slot bit removed, so it can keep or
            // move off that slot. An enemy with no entry yields 0.
            contactMasks.TryGetValue(enemy, out int occupied); return m.ContactEnemyId != enemy ? occupied : occupied & ~SlotMask(d, m.ContactSlot);
        }
        private void ReleaseContact(DefenderState d, MemberCombatState m)
        {
            // The mask is only written back when the enemy already has an entry; the ids are reset
            // to -1 in any case, so calling this twice is harmless.
            if (m.ContactSlot >= 0 && contactMasks.TryGetValue(m.ContactEnemyId, out int occupied)) contactMasks[m.ContactEnemyId] = occupied & ~SlotMask(d, m.ContactSlot);
            m.ContactEnemyId = m.ContactSlot = -1;
        }
        private Vector3 ContactDestination(DefenderState d, MemberCombatState m, EnemyState enemy)
        {
            // The contact band runs from just past body contact (radius + 0.4, less 0.02) to 98.5%
            // of reach; a member already in it and level with the enemy stays put.
            float reach = Range(d), distance = FlatDistance(m.Position, enemy.Position), stop = SoldierRadius(d) + 0.4f;
            if (distance <= reach * 0.985f && distance >= stop - 0.02f && Mathf.Abs(enemy.Position.y - m.Position.y) <= 1.6f) return m.BodyPosition;
            // Slots sit on a ring at 88% of reach so that reaching one leaves the member inside
            // the band. Example: reach 2 gives a ring radius of 1.76.
            float contactDistance = reach * 0.88f, limit = LeashRadius(d.Squad.Kind), bestScore = float.MaxValue;
            int availableMask = AvailableContactMask(d, m, enemy.Id), selected = -1;
            Vector3 bestPoint = m.BodyPosition;
            CollectFriendlies(enemy.Position, contactDistance + 1.8f, contactNeighbors);
            // Eight slots spaced 45 degrees apart; slot 0 lies along +Z from the enemy.
            for (int slot = 0; slot < 8; slot++)
            {
                // A set bit here means another member holds the slot.
                if ((availableMask & SlotMask(d, slot)) != 0) continue;
                float angle = slot * Mathf.PI * 0.25f;
                Vector3 candidate = enemy.Position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * contactDistance;
                if (FlatSqr(candidate, d.Anchor) > limit * limit) continue;
                if (Mathf.Abs(map.GroundHeight(candidate) + 0.02f - m.BodyPosition.y) > 1.6f) continue;
                if (!map.CombatGroundSegment(enemy.Position, candidate, 0.25f)) continue;
                bool friendlyLockout = false;
                foreach (FriendlyBody other in contactNeighbors)
                {
                    if (other.Member == m) continue;
                    float limitDistance = SoldierRadius(d) + other.Radius;
                    // Comparing against 0.9 of the squared sum means the slot is blocked when a
                    // friend is closer than about 95% of the two radii.
                    if (FlatSqr(candidate, other.Member.Position) < limitDistance * limitDistance * .9f) { friendlyLockout = true; break; }
                }
                if (friendlyLockout) continue;
                // The member's current slot on this enemy scores -10000, so it is kept whenever it
                // is still valid; other slots favour the one nearest the member.
                float score = m.ContactEnemyId == enemy.Id && m.ContactSlot == slot ? -10000f : FlatSqr(candidate, m.Position);
                if (score < bestScore) { bestScore = score; selected = slot; bestPoint = candidate; }
            }
            // Releasing before claiming is safe because availableMask was taken without the
            // member's own slot, so the old bit is not put back below.
            ReleaseContact(d, m);
            if (selected >= 0) { m.ContactEnemyId = enemy.Id; m.ContactSlot = selected; contactMasks[enemy.Id] = availableMask | SlotMask(d, selected); }
            Vector3 toFrom = m.Position - enemy.Position; toFrom.y = 0f; float current = toFrom.magnitude;
            // The slot stays claimed even when the member is already in range and does not move.
            if (current <= reach * 0.985f && current >= stop - 0.02f) return m.BodyPosition;
            // With no free slot, the member waits on a ring 1.25 beyond reach along its current
            // side of the enemy.
            if (selected < 0) return enemy.Position + toFrom.normalized * (reach + 1.25f);
            Vector3 toTarget = bestPoint - enemy.Position; toTarget.y = 0f;
            float sideSwing = Vector3.SignedAngle(toFrom, toTarget, Vector3.up);
            // When the member is close and the chosen slot is more than 45 degrees around the
            // enemy, it steps only 40 degrees around at about its current distance, circling the
            // enemy instead of cutting across it.
            if (current < contactDistance + 1.5f && Mathf.Abs(sideSwing) > 45f) { Vector3 turnDirection = Quaternion.Euler(0f, Mathf.Sign(sideSwing) * 40f, 0f) * toFrom.normalized; bestPoint = enemy.Position + turnDirection * Mathf.Max(contactDistance, current - .12f); }
            return bestPoint;
        }
        private bool ClearMeleeStep(DefenderState d, MemberCombatState m, Vector3 point)
        {
            // Rejects, in turn, steps that leave the leash, cross non-combat ground when the squad
            // has a combat station, or climb more than 0.5 or 80% of the step length.
            if (FlatSqr(point, d.Anchor) > SoldierLeash(d) * SoldierLeash(d)) return false;
            if (d.HasCombatStation && !map.CombatGroundSegment(m.BodyPosition, point, CanyonTerrain.MemberBodyRadius(d.Squad.Kind, d.Squad.Star) * 0.86f)) return false;
            float radialStep = FlatDistance(point, m.BodyPosition);
            if (Mathf.Abs(map.GroundHeight(point) + 0.02f - m.BodyPosition.y) > Mathf.Max(0.5f, radialStep * 0.8f)) return false;
            Vector3 movement = point - m.Position; movement.y = 0f; float travelSqr = movement.sqrMagnitude;
            foreach (FriendlyBody friend in movementNeighbors)
            {
                if (friend.Member == m) continue; float minimum = (SoldierRadius(d) + friend.Radius) * 0.93f;
                float currentDistance = FlatSqr(m.Position, friend.Member.Position), candidateDistance = FlatSqr(point, friend.Member.Position);
                // A friend already overlapping only blocks moves that fail to increase the
                // distance to it; otherwise the point on the movement segment closest to the
                // friend, with its projection clamped to 0..1, must stay outside 93% of the two
                // radii.
                if (currentDistance < minimum * minimum) { if (candidateDistance <= currentDistance + 1e-05f) return false; continue; }
                Vector3 toFriend = friend.Member.Position - m.Position; toFriend.y = 0f;
                float along = travelSqr > 1e-05f ? Mathf.Clamp01(Vector3.Dot(toFriend, movement) / travelSqr) : 0f;
                if (FlatSqr(m.Position + movement * along, friend.Member.Position) < minimum * minimum) return false;
            }
            foreach (EnemyState enemy in meleeBodyNeighbors)
            {
                // Dead, flying, burrowed and other-level enemies do not block the path.
                if (!enemy.Alive || enemy.Flying || enemy.Burrowed || Mathf.Abs(enemy.Position.y - point.y) > 1.6f) continue;
                float minimum = SoldierRadius(d) + 0.4f;
                float currentDistance = FlatSqr(m.Position, enemy.Position), candidateDistance = FlatSqr(point, enemy.Position);
                if (currentDistance < minimum * minimum) { if (candidateDistance <= currentDistance + 1e-05f) return false; continue; }
                Vector3 toEnemy = enemy.Position - m.Position; toEnemy.y = 0f;
                float along = travelSqr > 1e-05f ? Mathf.Clamp01(Vector3.Dot(toEnemy, movement) / travelSqr) : 0f;
                if (FlatSqr(m.Position + movement * along, enemy.Position) < minimum * minimum) return false;
            }
            return true;
        }
        private Vector3 SteerMelee(DefenderState d, MemberCombatState m, Vector3 destination, float travel)
        {
            // These two lists feed ClearMeleeStep, so they must be filled before any candidate is
            // tested.
            CollectFriendlies(m.Position, travel + 2f, movementNeighbors);
            Collect(m.Position, travel + SoldierRadius(d) + 0.5f, meleeBodyNeighbors);
            Vector3 seek = destination - m.BodyPosition; seek.y = 0f; Vector3 repel = Vector3.zero;
            foreach (FriendlyBody friend in movementNeighbors)
            {
                if (friend.Member == m) continue; Vector3 away = m.Position - friend.Member.Position; away.y = 0f;
                float distance = away.magnitude, minimum = SoldierRadius(d) + friend.Radius;
                if (distance >= minimum) continue;
                // Exactly stacked friends get a push direction hashed from both ids, mirrored by
                // id order so the pair splits apart the same way every frame. Example: ids 3 and 5
                // give (93 + 85) & 255 = 178, an angle of 178/256 of a full turn.
                if (distance < 0.001f) { float stable = (Math.Min(m.Id, friend.Member.Id) * 31 + Math.Max(m.Id, friend.Member.Id) * 17 & 255) * Mathf.PI * 2f / 256f; away = new Vector3(Mathf.Sin(stable), 0f, Mathf.Cos(stable)) * (m.Id < friend.Member.Id ? 1f : -1f); }
                // Each overlapping friend pushes by its overlap depth, so deeper overlaps
                // dominate.
                repel += away.normalized * (minimum - distance);
            }
            if (seek.sqrMagnitude < 0.0001f && repel.sqrMagnitude < 0.0001f) return m.BodyPosition;
            // Separation outweighs seeking once overlaps are large; the repel part is capped at
            // length 2 before being doubled.
            Vector3 preferred = (seek.normalized + Vector3.ClampMagnitude(repel, 2f) * 2f).normalized;
            // The step never exceeds this frame's travel, nor what is needed to reach the
            // destination or clear the overlap.
            float maxStep = Mathf.Min(travel, Mathf.Max(seek.magnitude, repel.magnitude));
            Vector3 best = m.BodyPosition; float bestScore = float.MaxValue;
            for (int sample = 0; sample < 7; sample++)
            {
                // Tries 0, +35, -35, +70, -70, +105 and -105 degrees around the preferred
                // direction.
                float angle = sample == 0 ? 0f : (sample + 1) / 2 * 35f * (sample % 2 == 1 ? 1f : -1f);
                Vector3 candidate = m.BodyPosition + Quaternion.Euler(0f, angle, 0f) * preferred * maxStep;
                if (!ClearMeleeStep(d, m, candidate)) continue;
                // Score favours nearness to the destination, then small turns, and rewards steps
                // along the repel vector; if no sample is clear the member does not move.
                float score = FlatSqr(candidate, destination) + Mathf.Abs(angle) * 0.004f - Vector3.Dot(candidate - m.BodyPosition, repel) * 4f;
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }
        private EnemyState SoldierEngagement(DefenderState d, MemberCombatState m, EnemyState groupTarget)
        {
            // Picks a target in order: a preferred combat target inside the melee leash, then the
            // current target while it stays reachable, then the best-scored enemy among
            // movementTargets.
            float aggro = AggroRadius(d.Squad.Kind, council.Wave), reach = Range(d);
            EnemyState threat = PreferredCombatTarget(d, m.Position, SoldierLeash(d), false);
            if (threat != null && InsideMeleeLeash(d, threat)) return threat;
            if (livingById.TryGetValue(m.TargetEnemyId, out var persistent) && InsideMeleeLeash(d, persistent))
            {
                // A target under temporary melee avoidance is skipped here but may still be chosen
                // by the scan below.
                if (persistent.Id == m.AvoidMeleeEnemyId && m.AvoidMeleeUntil > Elapsed) { }
                else if (Mathf.Abs(persistent.Position.y - m.Position.y) <= 1.6f)
                {
                    float distance = FlatSqr(persistent.Position, m.Position);
                    bool reachable = distance <= reach * reach;
                    // A member holding a slot on this enemy keeps it out to 2.5 beyond reach, so a
                    // small gap does not drop the fight.
                    bool reserved = m.ContactEnemyId == persistent.Id && m.ContactSlot >= 0 && distance <= (reach + 2.5f) * (reach + 2.5f);
                    if ((reachable || reserved) && map.CombatGroundSegment(m.BodyPosition, persistent.Position, 0.25f)) return persistent;
                }
            }
            EnemyState visible = null, waitingContact = null; float visibleScore = float.MaxValue, waitingScore = float.MaxValue;
            foreach (EnemyState enemy in movementTargets)
            {
                if (!InsideMeleeLeash(d, enemy)) continue;
                bool assigned = enemy.Id == m.TargetEnemyId, held = m.EngagementHoldUntil > Elapsed && FlatSqr(enemy.Position, m.Position) <= aggro * aggro;
                // Without an assignment, group target or active hold, only enemies within aggro
                // range of the auto station are considered.
                if (!assigned && groupTarget == null && !held && FlatSqr(enemy.Position, AutoStation(d)) > aggro * aggro) continue;
                float score = FlatSqr(enemy.Position, m.Position);
                int mask = AvailableContactMask(d, m, enemy.Id), occupied = 0;
                // Counts the set bits, one per slot taken by others.
                for (int bits = mask; bits != 0; bits &= bits - 1) occupied++;
                // Each taken slot costs 2.4, the current target gets 0.7 off, and Strongest
                // priority subtracts 100 per point of max health, which usually outweighs
                // distance.
                score += occupied * 2.4f; if (assigned) score -= 0.7f; if (d.Squad.Priority == TargetPriority.Strongest) score -= enemy.MaxHealth * 100f;
                // Enemies with a mask of 255 or under avoidance that are out of reach only serve
                // as a fallback when no other enemy qualifies.
                if ((mask == 255 || enemy.Id == m.AvoidMeleeEnemyId && m.AvoidMeleeUntil > Elapsed) && FlatSqr(enemy.Position, m.Position) > reach * reach) { if (score < waitingScore) { waitingScore = score; waitingContact = enemy; } continue; }
                if (score < visibleScore) { visibleScore = score; visible = enemy; }
            }
            return visible ?? waitingContact;
        }
        private void MoveSoldier(DefenderState d, MemberCombatState m, EnemyState groupTarget, float dt)
        {
            if (MoveWurmRecoil(d, m, dt)) return;
            // Dead, frozen or stunned members drop their slot and target, so they do not hold
            // contact positions.
            if (!m.Alive || m.FrozenForWave || m.StunnedUntil > Elapsed) { ReleaseContact(d, m); m.TargetEnemyId = -1; return; }
            // Scaling comes after that check, so every later mode moves at the parasite-adjusted
            // rate.
            dt *= ParasiteMovementMultiplier(m, Elapsed);
            if (MoveFear(d, m, dt)) return;
            if (MoveCombatSoldier(d, m, dt)) return;
            if (MoveAutoResponseSoldier(d, m, dt)) return;
            UnitDef stats = CouncilModel.Definitions[(int)d.Squad.Kind];
            if (IsFriendlyFlying(d.Squad.Kind)) { MoveGyrocopter(d, m, dt); return; }
            if (d.Squad.Kind == UnitKind.BattleCleric || d.Squad.Kind == UnitKind.Dawnwarden) { MoveCleric(d, m, dt); return; }
            EnemyState engaged = stats.IsMelee ? SoldierEngagement(d, m, groupTarget) : null;
            // Scouts with rifle ammo shoot when they have no melee target or it is out of melee
            // range.
            EnemyState skirmish = d.Squad.Kind == UnitKind.ScoutBrigade && m.RifleAmmo > 0 && (engaged == null || FlatSqr(m.Position, engaged.Position) > Range(d) * Range(d))
                ? ScoutTarget(d, m, ScoutRifleRange(d)) : null;
            // A slot held on an enemy other than the one engaged now is freed.
            if (engaged == null || engaged.Id != m.ContactEnemyId) ReleaseContact(d, m);
            m.TargetEnemyId = engaged == null ? -1 : engaged.Id;
            if (engaged != null) m.EngagementHoldUntil = Elapsed + 2.2f;
            if (m.LungeUntil <= Elapsed)
            {
                // Leftover displacement fades at 2.2 units per second while not lunging.
                m.Displacement = Vector3.MoveTowards(m.Displacement, Vector3.zero, dt * 2.2f);
                // Melee members hold still while shooting, attacking, or during the 2.2 second
                // hold after losing a target.
                bool awaiting = stats.IsMelee && (skirmish != null || m.AttackUntil > Elapsed || (engaged == null && m.EngagementHoldUntil > Elapsed));
                Vector3 destination = awaiting ? m.BodyPosition : m.Post;
                if (engaged != null && !awaiting) destination = ContactDestination(d, m, engaged);
                // Non-scout members chasing an enemy farther than 1.5 times reach move 40% faster.
                float reach = Range(d), move = stats.MoveSpeed * (d.Squad.Kind != UnitKind.ScoutBrigade && engaged != null && FlatDistance(m.Position, engaged.Position) > reach * 1.5f ? 1.4f : 1f) * dt;
                Vector3 next = !stats.IsMelee ? m.Post : awaiting ? m.BodyPosition : SteerMelee(d, m, destination, move);
                if (stats.IsMelee && engaged != null && !awaiting && FlatSqr(m.Position, engaged.Position) > reach * reach)
                {
                    // Making under about 28% of a normal step (the square root of 0.08) while
                    // chasing starts a timer; after 0.45 seconds of this the enemy is avoided for
                    // 0.8 seconds and the slot freed, so the member retargets. A zero
                    // MeleeBlockedAt means no timer is running.
                    if (FlatSqr(next, m.BodyPosition) < move * move * 0.08f) { if (m.MeleeBlockedAt <= 0f) m.MeleeBlockedAt = Elapsed; if (Elapsed - m.MeleeBlockedAt > 0.45f) { m.AvoidMeleeEnemyId = engaged.Id; m.AvoidMeleeUntil = Elapsed + 0.8f; ReleaseContact(d, m); } } else m.MeleeBlockedAt = 0f;
                }
                else m.MeleeBlockedAt = 0f;
                float currentLeash = SoldierLeash(d);
                // Ranged members go straight to their post with no leash or slope check; melee
                // steps are rechecked here.
                if (!stats.IsMelee || FlatSqr(next, d.Anchor) <= currentLeash * currentLeash)
                {
                    float height = map.GroundHeight(next), stepDistance = FlatDistance(next, m.BodyPosition);
                    if (!stats.IsMelee || Mathf.Abs(height + 0.02f - m.BodyPosition.y) <= Mathf.Max(0.5f, stepDistance * 0.8f))
                    {
                        next.y = height + 0.02f; m.BodyPosition = next;
                    }
                }
            }
            m.Position = m.BodyPosition + m.Displacement;
            // Height follows the ground under the displaced position plus any vertical
            // displacement.
            m.Position.y = map.GroundHeight(m.Position) + 0.02f + m.Displacement.y;
            // Keeps the friendly grid current for the next CollectFriendlies call.
            UpdateFriendlyCell(d, m);
            // Facing goes, in order, to the skirmish target, a committed attack target, the
            // engaged enemy, and otherwise an awareness target.
            if (skirmish != null) { FaceSoldier(m, skirmish.Position, dt); return; }
            if (livingById.TryGetValue(m.AttackTargetId, out var attackTarget) && attackTarget.Alive && m.TargetCommitUntil > Elapsed) { FaceSoldier(m, attackTarget.Position, dt); return; }
            if (engaged != null) { FaceSoldier(m, engaged.Position, dt); return; }
            if (m.AttackUntil <= Elapsed && m.LungeUntil <= Elapsed)
            {
                bool found = livingById.TryGetValue(m.AwarenessTargetId, out var target) && CanHit(stats, target) && FlatSqr(target.Position, m.Post) <= 42f * 42f;
                // Awareness is rescanned about every 0.35 seconds, offset by 0, 0.03 or 0.06 from
                // the id, so members spread the cost across frames.
                if (Elapsed >= m.NextAwareness) { target = SelectTarget(d, m.Position, 42f, d.Squad.Priority); m.AwarenessTargetId = target == null ? -1 : target.Id; m.NextAwareness = Elapsed + 0.35f + m.Id % 3 * 0.03f; found = target != null; }
                if (found) FaceSoldier(m, target.Position, dt);
                else FaceSoldier(m, m.Position + Vector3.back, dt);
            }
        }
        private void MoveGyrocopter(DefenderState d, MemberCombatState m, float dt)
        {
            // A new flight goal is picked every 7 seconds or once within 3 units of the current
            // one (9 is 3 squared).
            if (Elapsed >= m.FlightUntil || FlatSqr(m.Position, m.FlightDestination) < 9f)
            {
                EnemyState target = SelectTarget(d, d.Anchor, AggroRadius(d.Squad.Kind, council.Wave), d.Squad.Priority);
                // Aims 14 units past the target so the flyer passes over it; when within 2 units
                // it uses a heading 35 degrees off its facing.
                if (target != null) { Vector3 through = target.Position - m.Position; through.y = 0f; if (through.sqrMagnitude < 4f) through = Quaternion.Euler(0f, m.Facing + 35f, 0f) * Vector3.forward; m.FlightDestination = target.Position + through.normalized * 14f; }
                else { float angle = (Elapsed * 0.45f + m.Id) * Mathf.Rad2Deg; m.FlightDestination = d.Anchor + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 10f; }
                Vector3 offset = m.FlightDestination - d.Anchor; offset.y = 0f;
                // Goals are held within 34 units of the anchor.
                m.FlightDestination = d.Anchor + Vector3.ClampMagnitude(offset, 34f);
                m.FlightUntil = Elapsed + 7f;
            }
            Vector3 travel = m.FlightDestination - m.Position; travel.y = 0f;
            float desired = Mathf.Atan2(travel.x, travel.z) * Mathf.Rad2Deg;
            // Turning is limited to 150 degrees per second and the flyer always moves along its
            // facing, so it flies in arcs.
            m.Facing = Mathf.MoveTowardsAngle(m.Facing, desired, 150f * dt);
            Vector3 next = m.BodyPosition + Quaternion.Euler(0f, m.Facing, 0f) * Vector3.forward * CouncilModel.Definitions[(int)d.Squad.Kind].MoveSpeed * dt;
            Vector3 leash = next - d.Anchor; leash.y = 0f;
            // Passing 40 units from the anchor clamps the position and sends the flyer back to the
            // anchor for 4 seconds.
            if (leash.sqrMagnitude > 40f * 40f) { next = d.Anchor + leash.normalized * 40f; m.FlightDestination = d.Anchor; m.FlightUntil = Elapsed + 4f; }
            // Flyers keep 7 units above the ground and carry no displacement.
            next.y = map.GroundHeight(next) + 7f; m.Position = m.BodyPosition = next; m.Displacement = Vector3.zero;
        }
        private void MoveCleric(DefenderState d, MemberCombatState m, float dt)
        {
            bool protectedMember = false;
            // Any other living defender that is not a BattleCleric within 14 units (196 squared)
            // counts as protection.
            foreach (DefenderState other in Defenders) if (other != d && other.Alive && other.Squad.Kind != UnitKind.BattleCleric && FlatSqr(other.Position, m.Position) < 196f) { protectedMember = true; break; }
            EnemyState nearby = SelectTarget(d, m.Position, 14f, TargetPriority.Auto);
            Vector3 safeStep = m.Post;
            // Unprotected clerics with an enemy within 14 units retreat to 10 units from the
            // anchor on the side away from that enemy.
            if (!protectedMember && nearby != null) { Vector3 away = m.Position - nearby.Position; away.y = 0f; if (away.sqrMagnitude < 0.01f) away = Vector3.forward; safeStep = d.Anchor + away.normalized * 10f; }
            if (m.AttackUntil <= Elapsed)
            {
                Vector3 next = Vector3.MoveTowards(m.BodyPosition, safeStep, 3.8f * dt);
                float height = map.GroundHeight(next) + 0.02f;
                // Moves at 3.8 per second and only when the height change is within 0.45; with a
                // combat station the step must also stay inside the leash and on combat ground.
                if (Mathf.Abs(height - m.BodyPosition.y) <= 0.45f && (!d.HasCombatStation || (FlatSqr(next, d.Anchor) <= SoldierLeash(d) * SoldierLeash(d) && map.CombatGroundSegment(m.BodyPosition, next, CanyonTerrain.MemberBodyRadius(d.Squad.Kind, d.Squad.Star) * 0.86f)))) { next.y = height; m.BodyPosition = m.Position = next; }
            }
            if (nearby != null) FaceSoldier(m, nearby.Position, dt);
        }
    }
}
