/*
 * Steers melee orcs into fighting positions around defenders, runs the war airship's movement and
 * fire, and reshapes spawn lists for ranged and blight waves. An orc claims one of eight contact
 * slots around its target member, records the claim in orcContacts and the orcContactGrid buckets,
 * and steps toward it by trying turned headings until it can plant and fight. The airship keeps a
 * fort it is hunting, circles it, and cycles through idle, windup and firing phases; its deck guns
 * fire on their own timer every tick. Launched shells are queued in warAirshipShells and resolved
 * by TickWarAirshipShells once their arrival time passes. The static helpers work packet by packet
 * on spawn lists, converting donors to shamans, swapping in catapults and ordering screens,
 * shooters and skitterers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Returns true only when the orc is planted within melee range of its target member;
        /// otherwise writes the position to move toward into next and returns false. A stored
        /// contact is dropped and a new slot is sought when it no longer fits this orc, this
        /// target, a free station or open ground.
        /// </summary>
        private bool OrcContactReady(
            EnemyState orc, DefenderTarget target, float dt, out Vector3 next)
        {
            // Runs before any read of orcContacts so the lookups below see prepared tables.
            PrepareOrcContacts();
            // This is the result for the planted case; the false path overwrites it with the step
            // from OrcContactStep.
            next = orc.Position;
            OrcContact contact;
            // A stored contact is reused only for the same orc object and the same target member,
            // so a retargeted orc, or a different orc under the same id, releases it.
            if (orcContacts.TryGetValue(orc.Id, out contact)
                && (!ReferenceEquals(contact.Owner, orc)
                    || !ReferenceEquals(contact.Target, target.Member)))
            {
                ReleaseOrcContact(orc);
                contact = null;
            }
            // A matching contact is still released once its station is claimed by another orc or
            // the ground segment from the target to the station fails at 0.35.
            if (contact != null && (!OrcStationUnclaimed(orc, contact.Position)
                || !map.CombatGroundSegment(
                    target.Member.Position, contact.Position, 0.35f)))
            {
                ReleaseOrcContact(orc);
                contact = null;
            }
            if (contact == null)
            {
                // Picks the nearest of the eight slots by flat squared distance that is unclaimed,
                // body-clear and connected to the target by ground. The cheap distance test comes
                // first, so the costlier checks run only on candidates that would improve the
                // best.
                int bestSlot = -1;
                float bestSqr = float.MaxValue;
                Vector3 bestPoint = orc.Position;
                for (int slot = 0; slot < 8; slot++)
                {
                    Vector3 point = OrcContactPoint(target.Member, slot);
                    float distance = FlatSqr(orc.Position, point);
                    if (distance >= bestSqr) continue;
                    if (!OrcStationUnclaimed(orc, point)) continue;
                    float clearance;
                    if (!OrcBodyClear(orc, point, false, out clearance)) continue;
                    if (!map.CombatGroundSegment(
                        target.Member.Position, point, 0.35f)) continue;
                    bestSqr = distance;
                    bestSlot = slot;
                    bestPoint = point;
                }
                // When no slot passes, contact stays null and the orc uses the fallback aim point
                // below.
                if (bestSlot >= 0)
                {
                    contact = new OrcContact
                    {
                        Owner = orc,
                        Target = target.Member,
                        Slot = bestSlot,
                        Position = bestPoint
                    };
                    // The contact is indexed by orc id and inserted into the spatial grid, so
                    // OrcStationUnclaimed checks by other orcs can see it.
                    orcContacts[orc.Id] = contact;
                    InsertOrcContact(contact);
                }
            }
            // Planting needs a contact, the target within OrcMeleeRange, a height gap of at most
            // 1.6, the orc's own spot unclaimed and clear, and open ground to the target. The orc
            // then fights from where it stands rather than from its slot.
            if (contact != null && target.Distance <= OrcMeleeRange
                && Mathf.Abs(target.Member.Position.y - orc.Position.y)
                    <= 1.6f
                && OrcStationUnclaimed(orc, orc.Position)
                && OrcBodyClear(orc, orc.Position, false, out _)
                && map.CombatGroundSegment(
                    orc.Position, target.Member.Position, 0.35f))
            {
                // The contact leaves the bucket for its current Cell before Position changes and
                // is reinserted afterwards, so the grid does not keep it under a stale cell.
                List<OrcContact> oldBucket;
                if (orcContactGrid.TryGetValue(contact.Cell, out oldBucket))
                    oldBucket.Remove(contact);
                contact.Position = orc.Position;
                contact.Planted = true;
                // Planting resets the stall timer used further down.
                contact.BlockedSince = -1f;
                InsertOrcContact(contact);
                return true;
            }

            Vector3 destination;
            if (contact != null)
            {
                destination = contact.Position;
            }
            else
            {
                // A slotless orc aims 3.1 units from the target on its own side, rotated by a
                // per-id angle. For non-negative ids, Id % 5 - 2 ranges from -2 to 2, giving -26,
                // -13, 0, 13 or 26 degrees, which spreads orcs around the target.
                Vector3 away = orc.Position - target.Member.Position;
                away.y = 0f;
                // When the orc stands on the target's spot, an id-derived direction replaces the
                // near-zero vector so normalizing stays defined.
                if (away.sqrMagnitude < 0.001f)
                {
                    away = Quaternion.Euler(
                        0f, orc.Id * 137.5f, 0f) * Vector3.forward;
                }
                float angle = (orc.Id % 5 - 2) * 13f;
                Vector3 aim = target.Member.Position
                    + Quaternion.Euler(0f, angle, 0f) * (away.normalized * 3.1f);
                aim.y = map.GroundHeight(aim);
                // A slotless orc farther than 3.4 from the target holds its position instead of
                // walking to the aim point.
                destination = target.Distance > 3.4f ? orc.Position : aim;
            }
            next = OrcContactStep(orc, destination, dt);
            if (contact != null)
            {
                // Any movement clears BlockedSince, and the first motionless tick stamps Elapsed.
                // After more than 1.2 seconds without moving, the contact is released so a
                // different slot can be chosen on a later call.
                if (FlatSqr(next, orc.Position) > 0.00001f)
                    contact.BlockedSince = -1f;
                else if (contact.BlockedSince < 0f)
                    contact.BlockedSince = Elapsed;
                else if (Elapsed - contact.BlockedSince > 1.2f)
                    ReleaseOrcContact(orc);
            }
            return false;
        }

        /// <summary>
        /// Moves at most EffectiveSpeed × dt along the flat heading to destination. It tries each
        /// angle in orcContactTurns, mirrored for odd ids, and keeps the lowest-scoring candidate
        /// that stays within travel, within 12 of OrcTrail[0], body-clear and ground-connected.
        /// Returns the current position when no candidate qualifies.
        /// </summary>
        private Vector3 OrcContactStep(
            EnemyState orc, Vector3 destination, float dt)
        {
            float travel = EffectiveSpeed(orc) * Mathf.Max(0f, dt);
            // Zero speed or a non-positive dt yields no step.
            if (travel <= 0f) return orc.Position;

            Vector3 heading = destination - orc.Position;
            heading.y = 0.0f;
            // held marks an orc that is already overlapping. It forbids standing still at the
            // destination and disables the first-alternative shortcut, so every turn is scored.
            bool held = !OrcBodyClear(orc, orc.Position, false, out _);
            if (heading.sqrMagnitude < 0.0001f)
            {
                // An unobstructed orc at its destination stays put; an overlapping one instead
                // pushes out along an id-derived direction.
                if (!held) return orc.Position;
                heading = Quaternion.Euler(
                    0f, orc.Id * 137.5f, 0f) * Vector3.forward;
            }

            Vector3 best = orc.Position;
            float bestScore = float.MaxValue;
            for (int alternative = 0;
                 alternative < orcContactTurns.Length; alternative++)
            {
                float turn = orcContactTurns[alternative];
                if ((orc.Id & 1) != 0) turn = -turn;
                Vector3 direction =
                    Quaternion.Euler(0f, turn, 0f) * heading.normalized;
                // The probe is the smaller of travel and the remaining flat distance, but at least
                // 0.10 unless travel itself is shorter.
                float probe = Mathf.Min(
                    travel, Mathf.Max(.10f, heading.magnitude));
                Vector3 candidate = orc.Position;
                // Snapping to ground height can make the real step longer than travel on slopes,
                // so up to five times the probe shrinks by the smaller of 0.8 and
                // travel/travelled. Example: travel 1, probe 1 lands 1.25 away, so the factor is
                // min(0.8, 0.8) and the probe becomes 0.8.
                for (int adjustment = 0; adjustment < 5; adjustment++)
                {
                    candidate = orc.Position + direction * probe;
                    candidate.y = map.GroundHeight(candidate);
                    float travelled =
                        (candidate - orc.Position).magnitude;
                    if (travelled <= travel + 0.00001f) break;
                    probe *= Mathf.Min(
                        0.8f, travel / Mathf.Max(0.0001f, travelled));
                }
                // A candidate still too long after five shrinks is dropped for this direction.
                if ((candidate - orc.Position).sqrMagnitude
                    > travel * travel + 0.000001f)
                    continue;
                // Bounds how far the orc may wander from the first point of its trail: 12 units
                // flat.
                if (orc.OrcTrail != null && orc.OrcTrail.Count > 0
                    && FlatSqr(candidate, orc.OrcTrail[0]) > 12f * 12f)
                    continue;
                float clearance;
                if (!OrcBodyClear(orc, candidate, true, out clearance)
                    || !map.CombatGroundSegment(
                        orc.Position, candidate, 0.35f))
                    continue;
                // A free orc takes the first alternative as soon as it passes, without scoring the
                // others.
                if (alternative == 0 && !held) return candidate;
                // The score is squared distance to destination, plus 0.002 per degree of turn,
                // plus 12 per unit of clearance. Lower is better, so a smaller clearance output is
                // preferred.
                float score = FlatSqr(candidate, destination)
                    + Mathf.Abs(turn) * 0.002f + clearance * 12f;
                if (score >= bestScore) continue;
                bestScore = score;
                best = candidate;
            }
            return best;
        }
        /// <summary>
        /// Counts both salvo shells and deck-gun shells still in flight.
        /// </summary>
        public int PendingWarAirshipShells { get { return warAirshipShells.Count; } }
        /// <summary>
        /// HuskPayloads is set by fort selection and incremented after each salvo; zero means a bow
        /// bombard, anything else a broadside.
        /// </summary>
        public static bool WarAirshipBombard(EnemyState ship)
        {
            return ship.HuskPayloads == 0;
        }

        /// <summary>
        /// Flight height is 12 above ground with a floor of 18. Example: ground 3 gives 18, ground
        /// 10 gives 22.
        /// </summary>
        public static float WarAirshipAltitude(CanyonTerrain terrain, Vector3 point)
        {
            return Mathf.Max(18f, terrain.GroundHeight(point) + 12f);
        }

        /// <summary>
        /// Builds the path as spawn, then every built, targetable and unlocked forecast fort in
        /// greedy nearest-next order, then the barrier. Fort and barrier points are lifted to
        /// flight altitude; the spawn keeps its own height.
        /// </summary>
        public static Vector3[] WarAirshipApproach(
            CanyonTerrain map, int wave, Vector3 spawn)
        {
            var waypoints = new List<Vector3>();
            waypoints.Add(spawn);
            var forts = new List<ForwardOutpostState>();
            if (map.GunshipForecastForts != null)
            {
                foreach (var fort in map.GunshipForecastForts)
                {
                    if (fort.Built && fort.Targetable && fort.UnlockWave <= wave)
                        forts.Add(fort);
                }
            }
            Vector3 cursor = spawn;
            // Each pass picks the fort nearest the last waypoint, keeping the earlier one on ties,
            // and removes it, so the loop runs once per fort.
            while (forts.Count > 0)
            {
                int best = 0;
                for (int choice = 1; choice < forts.Count; choice++)
                {
                    if (FlatSqr(forts[choice].Position, cursor)
                        < FlatSqr(forts[best].Position, cursor)) best = choice;
                }
                cursor = forts[best].Position;
                cursor.y = WarAirshipAltitude(map, cursor);
                waypoints.Add(cursor);
                forts.RemoveAt(best);
            }
            Vector3 barrier = map.BarrierPosition;
            barrier.y = WarAirshipAltitude(map, barrier);
            waypoints.Add(barrier);
            return waypoints.ToArray();
        }
        /// <summary>
        /// A bombard uses one mark at TelegraphPosition. A broadside spreads marks along
        /// CreatureTo: index 0, 1 and 2 give offsets of -7, 0 and +7. Each mark sits 0.12 above the
        /// ground.
        /// </summary>
        public static Vector3 WarAirshipMark(
            EnemyState ship, int index, CanyonTerrain terrain)
        {
            Vector3 mark = ship.TelegraphPosition;
            if (!WarAirshipBombard(ship))
                mark += ship.CreatureTo * (index - 1) * 7f;
            mark.y = terrain.GroundHeight(mark) + .12f;
            return mark;
        }
        /// <summary>
        /// A local offset is rotated by Facing and scaled by 1.35 × EnemyVisualScale × max(1,
        /// ContractScale). A bombard fires from the bow. A broadside fires from the Lane side, with
        /// index 0, 1 and 2 at forward offsets 2, 0 and -2.
        /// </summary>
        public static Vector3 WarAirshipMuzzle(EnemyState ship, int index)
        {
            const float visual = 1.35f;
            float scale = visual * EnemyVisualScale(ship.Star)
                * Mathf.Max(1f, ship.ContractScale);
            Vector3 local = WarAirshipBombard(ship)
                ? new Vector3(0f, 1.15f, 4.84f)
                : new Vector3(ship.Lane * 3.51f, .85f, 2 - index * 2);
            return ship.Position + Quaternion.Euler(0f, ship.Facing, 0f)
                * local * scale;
        }
        /// <summary>
        /// Lerps between the endpoints and adds a lift of 24·t·(1−t), which peaks at 6 when
        /// progress is 0.5. The clamp keeps out-of-range progress on the arc.
        /// </summary>
        public static Vector3 WarAirshipShellPosition(
            Vector3 from, Vector3 to, float progress)
        {
            float amount = Mathf.Clamp01(progress);
            return Vector3.Lerp(from, to, amount)
                + Vector3.up * (4f * amount * (1f - amount) * 6f);
        }

        /// <summary>
        /// The ship starts idle with a 3 s cooldown and zero completed salvos, at flight altitude.
        /// Lane is +1 for even ids and -1 for odd ones.
        /// </summary>
        private void InitializeWarAirship(EnemyState ship)
        {
            ship.HuskBrood = ship.HuskPayloads = 0;
            ship.CreaturePhase = 0;
            ship.Cooldown = 3f;
            ship.Position.y = WarAirshipAltitude(map, ship.Position);
            ship.Lane = ship.Id % 2 == 0 ? 1 : -1;
        }
        /// <summary>
        /// Does nothing when the ship is idle. Cooldown is raised to at least 3 s, so a cancelled
        /// salvo cannot restart at once.
        /// </summary>
        private void CancelWarAirshipSalvo(EnemyState ship)
        {
            if (ship.CreaturePhase == 0) return;
            ship.CreaturePhase = 0;
            ship.HuskBrood = 0;
            ship.ChannelUntil = ship.CreaturePhaseUntil = 0f;
            ship.Cooldown = Mathf.Max(ship.Cooldown, 3f);
        }

        /// <summary>
        /// Each tick refreshes the fort, services the deck guns and orbits a held fort, then runs
        /// the salvo phases. Phase 1 waits out the windup, phase 2 fires one shell every 0.35 s
        /// until HuskBrood reaches zero, and phase 0 starts a salvo when cooldown is over and
        /// WarAirshipTarget agrees. A ship without a fort patrols or flies to the barrier.
        /// </summary>
        private void TickWarAirship(EnemyState ship, float dt)
        {
            SelectWarAirshipFort(ship);
            TickWarAirshipDeckGuns(ship);
            if (ship.GarrisonSiteId >= 0) MoveWarAirshipAroundFort(ship, dt);
            if (ship.CreaturePhase == 1)
            {
                // A zero ChannelUntil during windup means the windup was cleared, so the salvo is
                // abandoned.
                if (ship.ChannelUntil <= 0f)
                {
                    CancelWarAirshipSalvo(ship);
                    return;
                }
                if (Elapsed < ship.ChannelUntil) return;
                ship.ChannelUntil = 0f;
                ship.CreaturePhase = 2;
                ship.AbilityClock = Elapsed;
                // A bombard fires one shell; a broadside fires three.
                ship.HuskBrood = WarAirshipBombard(ship) ? 1 : 3;
            }
            if (ship.CreaturePhase == 2)
            {
                if (Elapsed < ship.AbilityClock) return;
                bool bombard = WarAirshipBombard(ship);
                // For a broadside, the index counts 0, 1, 2 as HuskBrood drops 3, 2, 1.
                int index = bombard ? 0 : 3 - ship.HuskBrood;
                Vector3 from = WarAirshipMuzzle(ship, index);
                Vector3 to = WarAirshipMark(ship, index, map);
                // Flight time is 1/16 s per flat unit, clamped to 1.2–2.2 s; for example, 24 units
                // gives 1.5 s. The same value sets the shell's arrival time, so damage lands when
                // the effect does.
                float arc = Mathf.Clamp(FlatDistance(from, to) / 16.0f,
                    1.2f, 2.2f);
                float impactRadius = bombard ? 5.5f : 3.3f;
                int before = Effects.Count;
                // Salvo shells are capped at 12 in flight. A shell is tracked only if AddEffect
                // actually added an effect, keeping visuals and damage paired.
                if (warAirshipShells.Count < 12)
                {
                    AddEffect(from, to, Amber, arc, impactRadius, 0, false,
                        -1, default(Vector3), 1,
                        CouncilModel.Definitions.Length + (int)ship.Kind, bombard);
                    if (Effects.Count > before)
                    {
                        // A bombard deals 30 to soldiers and 210 to forts; a broadside deals 14
                        // and 85. Both are multiplied by StarScale.
                        warAirshipShells.Add(new WarAirshipShell
                        {
                            Source = ship,
                            To = to,
                            At = Elapsed + arc,
                            Radius = impactRadius,
                            Damage = (bombard ? 30 : 14) * CouncilModel.StarScale(ship.Star),
                            FortDamage = (bombard ? 210 : 85)
                                * CouncilModel.StarScale(ship.Star)
                        });
                        ObserveIncomingAreaFire(ship, to, impactRadius);
                    }
                }
                // The cadence advances even when the cap skipped a shell, so a salvo always uses
                // up its count.
                ship.AttackUntil = Elapsed + 0.35f;
                ship.AbilityClock = Elapsed + 0.35f;
                ship.HuskBrood--;
                if (ship.HuskBrood <= 0)
                {
                    ship.CreaturePhase = 0;
                    ship.CreaturePhaseUntil = 0f;
                    // Incrementing HuskPayloads makes every later salvo a broadside, with an 8 s
                    // cooldown between salvos.
                    ship.HuskPayloads++;
                    ship.Cooldown = 8f;
                }
                return;
            }

            Vector3 aim;
            // Starting a salvo stores the aim, a ground-plane perpendicular in CreatureTo for
            // spreading marks, and AttackFacing. A broadside faces 90 degrees off the aim on its
            // Lane side.
            if (ship.Cooldown <= 0f && WarAirshipTarget(ship, out aim))
            {
                ship.TelegraphPosition = aim;
                Vector3 direction = aim - ship.Position; direction.y = 0f;
                if (direction.sqrMagnitude < .01f) direction = Vector3.forward;
                direction.Normalize();
                ship.CreatureTo = new Vector3(direction.z, 0f, -direction.x);
                float aimAngle = Mathf.Atan2(direction.x, direction.z)
                    * Mathf.Rad2Deg;
                ship.AttackFacing = aimAngle - (WarAirshipBombard(ship)
                    ? 0f : ship.Lane * 90f);
                ship.CreaturePhase = 1;
                ship.ChannelUntil = ship.CreaturePhaseUntil = Elapsed + WarAirshipWindup;
                EventMessage = "THE IRON TEMPEST — "
                    + (WarAirshipBombard(ship)
                        ? "BOW BOMBARD" : "BROADSIDE VOLLEY")
                    + ". Leave the marked circles; focus anti-air on the gunship.";
                return;
            }
            // A ship holding a fort stays on its orbit instead of heading for the barrier.
            if (ship.GarrisonSiteId >= 0) return;
            // When TickFlyingPatrol returns true, it has handled this tick's movement.
            if (TickFlyingPatrol(ship, dt)) return;
            Vector3 barrier = map.BarrierPosition;
            barrier.y = WarAirshipAltitude(map, barrier);
            Vector3 toBarrier = barrier - ship.Position; toBarrier.y = 0f;
            if (toBarrier.sqrMagnitude > .01f)
                ship.Facing = Mathf.MoveTowardsAngle(ship.Facing,
                    Mathf.Atan2(toBarrier.x, toBarrier.z) * Mathf.Rad2Deg,
                    22f * dt);
            // The ship may climb above flight altitude but is never left below it.
            ship.Position = Vector3.MoveTowards(
                ship.Position, barrier, EffectiveSpeed(ship) * dt);
            ship.Position.y = Mathf.Max(
                ship.Position.y, WarAirshipAltitude(map, ship.Position));
            // Arriving within 0.35 flat units of the barrier counts as a leak.
            if (ship.GarrisonSiteId < 0
                && FlatDistance(ship.Position, barrier) < .35f) Leak(ship);
        }
        /// <summary>
        /// Gives the deck gun position for side -1 or +1, scaled the same way as WarAirshipMuzzle.
        /// </summary>
        public static Vector3 WarAirshipDeckMuzzle(EnemyState ship, int side)
        {
            return ship.Position + Quaternion.Euler(0, ship.Facing, 0)
                * new Vector3(side * 3.4f, 2.9f, 2.5f) * (
                1.35f * EnemyVisualScale(ship.Star)
                * Mathf.Max(1f, ship.ContractScale));
        }
        /// <summary>
        /// Every 5 s, each side fires at the nearest living ground soldier within 24. The side
        /// times the dot product of the offset with the right axis must be at least 0.30 of the
        /// distance, a cone about 72.5 degrees wide around that side's axis.
        /// </summary>
        private void TickWarAirshipDeckGuns(EnemyState ship)
        {
            if (Elapsed < ship.NextDeckShot) return;
            ship.NextDeckShot = Elapsed + 5.0f;
            // This is the ship's right axis: Vector3.right rotated by Facing.
            Vector3 forward = Quaternion.Euler(0f, ship.Facing, 0f) * Vector3.right;
            for (int side = -1; side <= 1; side += 2)
            {
                MemberCombatState target = null; float best = 24f * 24f;
                foreach (var squad in Defenders)
                {
                    if (!squad.Alive || IsFriendlyFlying(squad.Squad.Kind)) continue;
                    foreach (var soldier in squad.Members)
                    {
                        Vector3 offset = soldier.Position - ship.Position;
                        offset.y = 0; float sqr = offset.sqrMagnitude;
                        if (!soldier.Alive || sqr >= best) continue;
                        if (Vector3.Dot(offset, forward) * side <
                            Mathf.Sqrt(sqr) * .30f) continue;
                        best = sqr; target = soldier;
                    }
                }
                // Deck shots share the shell list under a higher cap of 20 and carry no fort
                // damage.
                if (target == null || warAirshipShells.Count >= 20) continue;
                Vector3 to = target.Position;
                to.y = map.GroundHeight(to) + .10f;
                Vector3 from = WarAirshipDeckMuzzle(ship, side);
                int before = Effects.Count;
                AddEffect(from, to, Amber, 1.8f, 2.6f, 0, false, -1,
                    default(Vector3), 1,
                    CouncilModel.Definitions.Length + (int)ship.Kind,
                    false, 1f, 8);
                // A shell is queued only when AddEffect added an effect, as with the salvo shells.
                if (Effects.Count != before)
                {
                    warAirshipShells.Add(new WarAirshipShell
                    {
                        Source = ship,
                        To = to,
                        At = Elapsed + 1.8f,
                        Radius = 2.6f,
                        Damage = 12f * CouncilModel.StarScale(ship.Star),
                        FortDamage = 0f
                    });
                    ObserveIncomingAreaFire(ship, to, 2.6f);
                }
            }
        }
        /// <summary>
        /// Circles CreatureFrom. For a broadside, radiusWeight w is 1 at WarAirshipOrbitRadius and
        /// fades to 0 at 12 units away. Speed splits into sqrt(1−w²) radial and w tangential, so
        /// the combined speed matches EffectiveSpeed. A bombard has w = 0 and only closes radially
        /// toward 28.
        /// </summary>
        private void MoveWarAirshipAroundFort(EnemyState ship, float dt)
        {
            Vector3 offset = ship.Position - ship.CreatureFrom; offset.y = 0;
            float distance = offset.magnitude;
            float speed = EffectiveSpeed(ship);
            // At the exact centre, Vector3.back stands in as the outward direction.
            Vector3 forward = distance > .001f ? offset / distance : Vector3.back;
            bool bombard = WarAirshipBombard(ship);
            float radiusWeight = bombard ? 0f : Mathf.SmoothStep(
                0f, 1f, 1f - Mathf.Abs(distance - WarAirshipOrbitRadius) / 12f);
            float tangent = speed * Mathf.Sqrt(Mathf.Max(
                0f, 1f - radiusWeight * radiusWeight));
            float targetRadius = Mathf.MoveTowards(distance,
                bombard ? 28f : WarAirshipOrbitRadius,
                tangent * dt);
            float angle = ship.Lane * speed * radiusWeight * dt
                / Mathf.Max(.5f, (distance + targetRadius) * .5f);
            Vector3 next = ship.CreatureFrom + Quaternion.Euler(
                0f, angle * Mathf.Rad2Deg, 0f) * forward * targetRadius;
            float altitude = WarAirshipAltitude(map, next);
            // Altitude rises to flight height immediately but descends at most 4 units per second.
            next.y = Mathf.Max(altitude, Mathf.MoveTowards(
                ship.Position.y, altitude, 4 * dt));
            Vector3 facing = next - ship.Position; facing.y = 0;
            // A bombard turns toward the fort, since -forward points inward; a broadside turns
            // toward its travel. Both turn at 22 degrees per second.
            Vector3 gaze = bombard ? -forward : facing;
            if (gaze.sqrMagnitude > .000001f)
                ship.Facing = Mathf.MoveTowardsAngle(ship.Facing,
                    Mathf.Atan2(gaze.x, gaze.z) * Mathf.Rad2Deg,
                    22f * dt);
            ship.Position = next;
        }

        /// <summary>
        /// Keeps a held fort while it is built and targetable, refreshing CreatureFrom. Otherwise
        /// it cancels any salvo, drops the fort and, at most every 0.5 s, picks the nearest built,
        /// targetable and unlocked fort.
        /// </summary>
        private void SelectWarAirshipFort(EnemyState ship)
        {
            if (ship.GarrisonSiteId >= 0
                && ship.GarrisonSiteId < Outposts.States.Length)
            {
                var held = Outposts.States[ship.GarrisonSiteId];
                if (held.Built && held.Targetable)
                {
                    ship.CreatureFrom = held.Position; return;
                }
                CancelWarAirshipSalvo(ship);
                ship.GarrisonSiteId = -1;
            }
            if (Elapsed < ship.CreatureSearchAt) return;
            ship.CreatureSearchAt = Elapsed + .5f;
            float best = float.MaxValue;
            foreach (var fort in Outposts.States)
            {
                if (!fort.Built || !fort.Targetable || fort.UnlockWave > WaveNumber)
                    continue;
                float sqr = FlatSqr(fort.Position, ship.Position);
                if (sqr >= best) continue;
                best = sqr; ship.GarrisonSiteId = fort.Id;
                ship.CreatureFrom = fort.Position;
            }
            // Runs once per acquisition, since the next tick takes the held branch. A fort farther
            // than 30 sets HuskPayloads to 0, a bombard with cooldown cleared to fire at once; a
            // closer fort starts the ship on broadsides.
            if (ship.GarrisonSiteId >= 0)
            {
                ship.HuskPayloads = FlatDistance(ship.Position, ship.CreatureFrom)
                    > 30f ? 0 : 1;
                ship.Lane = ship.Id % 2 == 0 ? 1 : -1;
                if (WarAirshipBombard(ship)) ship.Cooldown = 0f;
                EventMessage = "THE IRON TEMPEST is hunting "
                    + Outposts.States[ship.GarrisonSiteId].Name.ToUpperInvariant()
                    + ". Bring anti-air troops to defend the fort.";
            }
        }
        /// <summary>
        /// Only the held fort is a target. The firing axis, the bow or ±90 degrees by Lane, must be
        /// within 12 degrees of the bearing, and the fort within WarAirshipRange for a bombard or
        /// 25 for a broadside. Within 0.1 units the bearing check is skipped.
        /// </summary>
        private bool WarAirshipTarget(EnemyState ship, out Vector3 aim)
        {
            aim = default(Vector3);
            if (ship.GarrisonSiteId >= 0)
            {
                aim = ship.CreatureFrom;
                Vector3 direction = aim - ship.Position; direction.y = 0;
                if (direction.sqrMagnitude > .01f)
                {
                    float bearing = Mathf.Atan2(
                        direction.x, direction.z) * Mathf.Rad2Deg;
                    if (Mathf.Abs(Mathf.DeltaAngle(
                            ship.Facing + (WarAirshipBombard(ship) ? 0f : ship.Lane * 90f),
                            bearing)) > 12f)
                        return false;
                }
                return FlatDistance(ship.Position, aim)
                    <= (WarAirshipBombard(ship) ? WarAirshipRange : 25f);
            }
            return false;
        }

        /// <summary>
        /// For each shell past its At time, hits living, unfrozen ground soldiers within Radius and
        /// 3 units of height with damage, a 1.2 push and a 0.45 s stun. It also damages targetable,
        /// unlocked forts within Radius, adds an impact effect and removes the shell.
        /// </summary>
        private void TickWarAirshipShells()
        {
            // On a replica or outside running combat, pending shells are discarded rather than
            // resolved.
            if (replica || !Running || council.Phase != Phase.Combat) {
                warAirshipShells.Clear(); return;
            }
            // Iterates backwards so RemoveAt does not shift the shells still to be visited.
            for (int index = warAirshipShells.Count - 1; index >= 0; index--)
            {
                var shell = warAirshipShells[index];
                if (Elapsed < shell.At) continue;
                foreach (var squad in Defenders)
                {
                    if (!squad.Alive || IsFriendlyFlying(squad.Squad.Kind)) continue;
                    foreach (var soldier in squad.Members)
                    {
                        if (!soldier.Alive || soldier.FrozenForWave
                            || FlatSqr(soldier.Position, shell.To)
                                > shell.Radius * shell.Radius
                            || Mathf.Abs(soldier.Position.y - shell.To.y)
                                > 3f) continue;
                        DamageSoldier(squad, soldier, shell.Damage, false);
                        Vector3 shock = soldier.Position - shell.To;
                        shock.y = 0; if (shock.sqrMagnitude < .01f) shock = Vector3.forward;
                        soldier.Displacement += shock.normalized * 1.2f;
                        soldier.StunnedUntil = Mathf.Max(
                            soldier.StunnedUntil, Elapsed + .45f);
                    }
                }
                foreach (var fort in Outposts.States)
                {
                    if (fort.Targetable && fort.UnlockWave <= WaveNumber
                        && FlatSqr(fort.Position, shell.To)
                            < shell.Radius * shell.Radius)
                        Outposts.Damage(fort.Id, shell.FortDamage,
                            Elapsed, WaveNumber);
                }
                AddEffect(shell.To, shell.To, Amber, 1.1f,
                    shell.Radius, 1, true, -1, default(Vector3), 1,
                    CouncilModel.Definitions.Length + (int)shell.Source.Kind);
                OnImpact?.Invoke(2); warAirshipShells.RemoveAt(index);
            }
        }
        /// <summary>
        /// Lists the waves that get ranged escorts; it gates the retune, the screen arrangement and
        /// the hint.
        /// </summary>
        public static bool HasRangedArmy(int wave)
        {
            switch (wave) { case 13: case 15: case 18:
                case 20: case 22: case 24: case 25: return true; }
            return false;
        }
        /// <summary>
        /// Catapult count per wave; 0 for any wave not listed.
        /// </summary>
        public static int OrcCatapultCount(int wave)
        {
            switch (wave)
            {
                case 10: return 2; case 13: return 3;
                case 15: return 4; case 16: return 4;
                case 18: return 8; case 20: case 22:
                case 24: return 5; case 25: return 6;
            }
            return 0;
        }
        private static bool RangedArmyShooter(EnemyKind kind)
        {
            return kind == EnemyKind.OrcShaman
                || kind == EnemyKind.BlightHurler;
        }
        private static bool RangedArmyScreen(EnemyKind kind)
        {
            return kind == EnemyKind.Orc || kind == EnemyKind.Phalanx
                || kind == EnemyKind.Charger || kind == EnemyKind.Troll;
        }
        /// <summary>
        /// Walking from the end of the list, replaces Orc, Skitterer, Skeleton, Charger or Phalanx
        /// spawns with OrcCatapult spawns until the wave's count is used. Fewer catapults appear if
        /// eligible spawns run out.
        /// </summary>
        private static void AddOrcCatapults(
            List<EnemySpawn> army, int wave)
        {
            int remaining = OrcCatapultCount(wave);
            for (int i = army.Count - 1; i >= 0 && remaining > 0; i--)
            {
                if (army[i].Kind != EnemyKind.Orc
                    && army[i].Kind != EnemyKind.Skitterer
                    && army[i].Kind != EnemyKind.Skeleton
                    && army[i].Kind != EnemyKind.Charger
                    && army[i].Kind != EnemyKind.Phalanx) continue;
                army[i] = new EnemySpawn(EnemyKind.OrcCatapult, 1);
                remaining--;
            }
        }
        /// <summary>
        /// Raises the shooter share toward RangedArmyShare of the total by moving counts from donor
        /// kinds into OrcShaman. Donors are drained in rangedArmyDonors order, and each donor entry
        /// keeps at least one.
        /// </summary>
        private static void RetuneRangedArmy(
            List<Entry> entries, int wave)
        {
            if (!HasRangedArmy(wave)) return;
            int total = 0, shooters = 0, shamanIndex = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                total += entries[i].Count;
                if (RangedArmyShooter(entries[i].Kind))
                    shooters += entries[i].Count;
                if (entries[i].Kind == EnemyKind.OrcShaman)
                    shamanIndex = i;
            }
            // Example: total 50 with a share of 0.3 gives a target of 15; with 4 shooters already
            // present, 11 are moved. BlightHurler counts toward shooters but never receives the
            // moved count.
            int conversion = Mathf.Max(0,
                Mathf.RoundToInt(total * RangedArmyShare) - shooters);
            int moved = 0;
            foreach (var kind in rangedArmyDonors)
            {
                for (int i = 0; i < entries.Count && moved < conversion; i++)
                {
                    if (entries[i].Kind != kind) continue;
                    int amount = Mathf.Min(conversion - moved,
                        Mathf.Max(0, entries[i].Count - 1));
                    entries[i] = E(kind, entries[i].Count - amount);
                    moved += amount;
                }
            }
            // Moved counts join the last OrcShaman entry found, or a new entry is appended.
            if (moved == 0) return;
            if (shamanIndex >= 0)
                entries[shamanIndex] = E(EnemyKind.OrcShaman,
                    entries[shamanIndex].Count + moved);
            else entries.Add(E(EnemyKind.OrcShaman, moved));
        }
        /// <summary>
        /// For each packet, moves up to 12 screen-kind spawns to the front with MarchRoute 0–3
        /// assigned round-robin. The remaining shooters (OrcShaman, OrcCatapult) are then spread
        /// evenly among the other members. Example: 8 remaining with 2 shooters gives scheduled
        /// counts 0,0,0,1,1,1,1,2, so shooters take positions 3 and 7 after the screen.
        /// </summary>
        private static void ArrangeRangedArmyScreens(
            List<EnemySpawn> army, int wave, int players)
        {
            if (!HasRangedArmy(wave)) return;
            foreach (var packet in BuildPacketPlan(wave, players))
            {
                // GetRange copies the slice, so edits stay out of army until they are written back
                // from packet.FirstSpawn.
                var packetArmy = army.GetRange(
                    packet.FirstSpawn, packet.Count);
                var screen = new List<EnemySpawn>(12);
                // i advances only on skipped entries, because RemoveAt shifts the next element
                // into slot i.
                for (int i = 0; i < packetArmy.Count && screen.Count < 12;)
                {
                    if (!RangedArmyScreen(packetArmy[i].Kind)) { i++; continue; }
                    var melee = packetArmy[i];
                    packetArmy.RemoveAt(i);
                    melee.MarchRoute = screen.Count % 4;
                    screen.Add(melee);
                }
                var shooters = new Queue<EnemySpawn>();
                var meleeReserves = new Queue<EnemySpawn>();
                foreach (var member in packetArmy)
                {
                    if (member.Kind == EnemyKind.OrcShaman
                        || member.Kind == EnemyKind.OrcCatapult)
                    {
                        shooters.Enqueue(member);
                    }
                    else meleeReserves.Enqueue(member);
                }
                // The screen plus the remainder exactly fill the packet's range, since every
                // member went to one of the two.
                int write = packet.FirstSpawn;
                foreach (var melee in screen) army[write++] = melee;
                int remainingShooters = shooters.Count;
                int remainingSupport = packetArmy.Count;
                int shootersUsed = 0;
                for (int i = 0; i < remainingSupport; i++)
                {
                    int shootersScheduled = (i + 1) * remainingShooters
                        / Mathf.Max(1, remainingSupport);
                    // A shooter goes next when one remains and either melee is exhausted or the
                    // even schedule is ahead. Because the shooter and melee totals equal
                    // remainingSupport, neither queue is dequeued empty.
                    if (shooters.Count > 0
                        && (meleeReserves.Count == 0
                            || shootersUsed < shootersScheduled))
                    {
                        army[write++] = shooters.Dequeue();
                        shootersUsed++;
                    }
                    else
                    {
                        army[write++] = meleeReserves.Dequeue();
                    }
                }
            }
        }
        /// <summary>
        /// Returns an empty string for waves without ranged escorts; the catapult sentence is added
        /// only when the wave has catapults.
        /// </summary>
        public static string RangedArmyHint(int wave)
        {
            if (!HasRangedArmy(wave)) return "";
            return " | RANGED ESCORTS: shadow-bolt shamans advance behind "
                + "melee screens across all four main approaches. Engage the "
                + "casters; cover exposed ranged troops and aircraft."
                + (OrcCatapultCount(wave) > 0
                    ? " | ORC CATAPULTS: " + OrcCatapultCount(wave)
                        + " shared siege engines lob heavy stones from behind "
                        + "the army. Defend the forts and close into melee."
                    : "");
        }
        /// <summary>
        /// Picks the soldier in the lowest defense class, nearest within a class. Class 0 is a
        /// melee ground soldier within 3 flat units and 1.6 height, class 1 is aircraft, class 2 is
        /// other ranged and class 3 is more distant melee. Squads are prefiltered by
        /// ShamanBoltRange plus MemberReach, soldiers by 10.5. With no candidate, the result has a
        /// null Member.
        /// </summary>
        private DefenderTarget FindShamanTarget(Vector3 position)
        {
            var best = default(DefenderTarget);
            int bestDefense = int.MaxValue;
            float bestSqr = float.MaxValue;
            foreach (var squad in Defenders)
            {
                if (!squad.Alive
                    || FlatSqr(squad.Position, position) >
                        (ShamanBoltRange + squad.MemberReach)
                        * (ShamanBoltRange + squad.MemberReach)) continue;
                bool aircraft = IsFriendlyFlying(squad.Squad.Kind);
                bool ranged = !IsMelee(squad.Squad.Kind);
                foreach (var soldier in squad.Members)
                {
                    if (!soldier.Alive) continue;
                    float distanceSqr = FlatSqr(soldier.Position, position);
                    if (distanceSqr > 10.5f * 10.5f) continue;
                    int defense = !aircraft && !ranged && distanceSqr < 9f
                        && Mathf.Abs(soldier.Position.y - position.y)
                            <= 1.6f
                        ? 0 : aircraft ? 1 : ranged ? 2 : 3;
                    if (defense > bestDefense
                        || (defense == bestDefense && distanceSqr >= bestSqr))
                        continue;
                    bestDefense = defense; bestSqr = distanceSqr;
                    best = new DefenderTarget {
                        Squad = squad,
                        Member = soldier,
                        Distance = Mathf.Sqrt(distanceSqr)
                    };
                }
            }
            return best;
        }
        /// <summary>
        /// Returns true while an attack is playing, or while on cooldown with a defender in
        /// BlightThrowRange. Otherwise it throws at the densest formation in range, with a 4 s
        /// cooldown and 19 × StarScale damage, and returns whether a target existed.
        /// </summary>
        private bool TickBlightBattery(EnemyState enemy)
        {
            if (enemy.AttackUntil > Elapsed) return true;
            if (enemy.Cooldown > 0f)
                return FindDefender(enemy.Position,
                    BlightThrowRange, true, false).Member != null;
            var target = DensestFormation(
                enemy.Position, BlightThrowRange, false);
            if (target.Member == null) return false;
            enemy.Cooldown = 4.0f;
            MarkEnemyAttack(enemy, target.Member.Position, .8f);
            QueueEnemyProjectile(enemy, target, 19f * CouncilModel.StarScale(enemy.Star),
                4.2f, -1f);
            return true;
        }
        /// <summary>
        /// Runs only for wave 9, reordering each packet so skitterers lead and are then interleaved
        /// with melee.
        /// </summary>
        private static void ArrangeBlightAssaults(
            List<EnemySpawn> army, int wave, int players)
        {
            if (wave != 9) return;
            foreach (var packet in BuildPacketPlan(wave, players))
            {
                var skitterers = new Queue<EnemySpawn>();
                var melee = new Queue<EnemySpawn>();
                for (int i = packet.FirstSpawn;
                     i < packet.FirstSpawn + packet.Count; i++)
                {
                    if (army[i].Kind == EnemyKind.Skitterer) skitterers.Enqueue(army[i]);
                    else melee.Enqueue(army[i]);
                }
                // The leading block is a fifth of the packet, at least 4 and no more than the
                // skitterers available.
                int reserve = Mathf.Min(skitterers.Count,
                    Mathf.Max(4, packet.Count / 5));
                for (int i = 0; i < packet.Count; i++)
                {
                    // After the leading block, the pattern is skitterer, skitterer, melee while
                    // both remain. Example: packet 20 with 10 skitterers puts skitterers at 0–5,
                    // 7, 8 and 10, 11, and melee fills the rest.
                    bool scout = skitterers.Count > 0
                        && (i < reserve || melee.Count == 0
                            || (i - reserve) % 3 != 2);
                    army[packet.FirstSpawn + i] = scout
                        ? skitterers.Dequeue() : melee.Dequeue();
                }
            }
        }
    }
}
