/*
 * Two systems share this partial class. Ranger arrows are queued with a predicted impact point and
 * an arc trimmed where it would hit the ground; they wait in rangerArrows until Elapsed reaches
 * their arrival time, and TickRangerArrows then resolves each against whatever enemy stands in the
 * impact volume. Road shoulders are rebuilt lazily when the wave number changes: each of up to
 * four routes is resampled into five parallel lanes, with lanes pulled toward the centre where the
 * ground blocks them. March and free-walk ticks both drive MoveRoadShoulder, which keeps per-enemy
 * progress in shoulderWalkers and reports whether it moved the enemy this tick. Concealed shadow
 * assassins are revealed when a grounded defender member comes close.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Number of ShoulderLine ground checks since the last rebuild; PrepareRoadShoulders resets
        /// it to zero.
        /// </summary>
        public int ShoulderTerrainProbes { get; private set; }
        /// <summary>
        /// Number of ground checks MoveRoadShoulder makes when it tries to join, return to or fall
        /// back onto a lane.
        /// </summary>
        public int ShoulderJoinProbes { get; private set; }
        /// <summary>
        /// Counts every route a build was attempted for, including routes whose build returned
        /// null.
        /// </summary>
        public int ShoulderRoadCount { get; private set; }

        /// <summary>
        /// Capacity gate for a whole batch: no arrows on a replica, the count must be positive,
        /// pending arrows plus the count must fit under MaxPendingRangerArrows, and live effects
        /// plus the count must stay at most 450.
        /// </summary>
        private bool CanQueueRangerArrows(int count)
        {
            return !replica && count > 0 && rangerArrows.Count + count <= MaxPendingRangerArrows &&
                   Effects.Count + count <= 450;
        }

        /// <summary>Point along a parabolic arrow arc between two positions.</summary>
        public static Vector3 RangerArrowPoint(Vector3 from, Vector3 to, float height, float progress)
        {
            // Progress outside 0..1 is clamped, so the point never leaves the segment between the
            // two ends.
            float t = Mathf.Clamp01(progress);
            // The bump 4·h·t·(1−t) is zero at both ends and exactly h at t = 0.5; with height 2
            // and t = 0.25 it adds 1.5 above the straight line.
            return Vector3.Lerp(from, to, t) + Vector3.up * (4f * height * t * (1f - t));
        }

        /// <summary>Launches an arrow at the target's predicted position, cut short where the arc meets the ground.</summary>
        private bool QueueRangerArrow(DefenderState source, MemberCombatState member, EnemyState target,
            float damage, bool flaming = false)
        {
            // Fails without queuing when the batch gate refuses one arrow, the target is null, or
            // CanHit rejects the target for Definitions[1].
            if (!CanQueueRangerArrows(1) || target == null || !CanHit(CouncilModel.Definitions[1], target))
                return false;
            // Arrows leave from 1.15 above the member's feet.
            Vector3 from = member.Position + Vector3.up * 1.15f;
            // Flight time is the distance to a point 0.6 above the target divided by
            // RangerArrowSpeed, held between 0.25 and 1.1 seconds; a distance of half the speed
            // gives 0.5 s, and point-blank shots still take 0.25 s.
            float flight = Mathf.Clamp(
                Vector3.Distance(from, target.Position + Vector3.up * 0.6f) / RangerArrowSpeed, 0.25f, 1.1f);
            // Velocity is capped at 12 so a fast mover cannot throw the aim point far away.
            Vector3 lead = Vector3.ClampMagnitude(target.MovementVelocity, 12f);
            // Lead covers 65% of the flight time: a target moving 4 per second with a 1 s flight
            // is aimed 2.6 ahead.
            Vector3 impact = target.Position + lead * (flight * 0.65f);
            // The aim point is kept inside a fixed rectangle, x in ±160 and z in −265..155.
            impact.x = Mathf.Clamp(impact.x, -160f, 160f);
            impact.z = Mathf.Clamp(impact.z, -265f, 155f);
            // Flying targets keep their own height plus vertical lead; ground targets are aimed
            // 0.06 above the terrain at the led point.
            impact.y = target.Flying
                ? target.Position.y + 0.6f + lead.y * flight * 0.65f
                : map.GroundHeight(impact) + 0.06f;
            // Arc height is 11% of the flat distance, held to 0.7..3.5: 20 away gives 2.2, and 40
            // away would give 4.4 but is capped at 3.5.
            float height = Mathf.Clamp(FlatDistance(from, impact) * 0.11f, 0.7f, 3.5f);
            // Largest progress already sampled above ground; it is the lower bound when a ground
            // crossing is found.
            float clear = 0f;
            // The arc is sampled at 24 evenly spaced points; the first sample within 0.035 of the
            // ground starts a search for where it touches down.
            for (int step = 1; step <= 24; step++)
            {
                float t = step / 24f;
                Vector3 point = RangerArrowPoint(from, impact, height, t);
                if (point.y < map.GroundHeight(point) + 0.035f)
                {
                    // Bisection between the last clear sample and the failing one; nine halvings
                    // narrow the crossing to 1/24/512 of the arc.
                    float lo = clear;
                    float hi = t;
                    for (int i = 0; i < 9; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 probe = RangerArrowPoint(from, impact, height, mid);
                        if (probe.y < map.GroundHeight(probe) + 0.035f) hi = mid; else lo = mid;
                    }
                    // The impact moves to the first known touching point, so the arrow lands on
                    // the slope instead of passing through it.
                    impact = RangerArrowPoint(from, impact, height, hi);
                    // Flight time shrinks in proportion to the arc fraction actually flown.
                    flight *= hi;
                    // Scaling height by hi² makes the new, shorter arc trace exactly the front
                    // part of the old one: the old bump splits into a straight rise absorbed by
                    // the new end point plus 4·h·hi²·s·(1−s).
                    height *= hi * hi;
                    break;
                }
                // Only samples found above ground advance the clear bound.
                clear = t;
            }
            // Keeps a floor on flight time so an arc cut almost at launch still lands on a later
            // tick.
            flight = Mathf.Max(0.015f, flight);
            // Burn divides by 1.6 because volleys pass 1.6 times the base damage: a base of 10
            // gives arrow damage 16 and burn 10 × RangerBurnFraction. Air records whether the
            // target flew at launch, and impact checks only that layer.
            rangerArrows.Add(new RangerArrow
            {
                Source = source,
                Member = member,
                Target = target.Id,
                From = from,
                Impact = impact,
                ArrivesAt = Elapsed + flight,
                Damage = damage,
                Burn = flaming ? damage / 1.6f * RangerBurnFraction : 0f,
                Air = target.Flying,
                Flaming = flaming
            });
            // The visual runs for the same flight time, with the trimmed arc height carried in the
            // x component of the vector argument.
            AddEffect(from, impact, Amber, flight, 0.12f, 0, false, -1, new Vector3(height, 0f, 0f), 1, 1,
                flaming, 1f, RangerFlightSequence, source.Squad.Star, null);
            return true;
        }

        /// <summary>Fires flaming arrows at up to four reachable enemies, the first target leading.</summary>
        private bool QueueRangerVolley(DefenderState source, MemberCombatState member, EnemyState first, float damage)
        {
            // Fills the shared attackTargets list with candidates within the source's range of the
            // member; the loops below reuse it.
            Collect(member.Position, Range(source), attackTargets);
            // Counts hittable candidates, stopping at four, so the capacity check can reserve room
            // for the whole volley.
            int hittable = 0;
            foreach (EnemyState enemy in attackTargets)
            {
                if (CanHit(CouncilModel.Definitions[1], enemy) && ++hittable >= 4)
                    break;
            }
            // If nothing in range is hittable the count is zero and the gate refuses, so no arrow
            // is fired even when a first target is given.
            if (!CanQueueRangerArrows(hittable))
                return false;
            int queued = 0;
            // The first target gets the opening arrow; every volley arrow is flaming and carries
            // 1.6 times the damage.
            if (first != null && QueueRangerArrow(source, member, first, damage * 1.6f, true))
                queued++;
            foreach (EnemyState enemy in attackTargets)
            {
                // At most four arrows in total, the first target's included.
                if (queued >= 4)
                    break;
                // The first target is skipped here so it is not shot twice.
                if (enemy != first && QueueRangerArrow(source, member, enemy, damage * 1.6f, true))
                    queued++;
            }
            // Success means at least one arrow was queued, even if some individual queues failed.
            return queued > 0;
        }

        /// <summary>
        /// Horizontal hit radius by kind: small creatures 0.43, wolves 0.56, harpies 0.72,
        /// phalanxes 0.83, frost drakes 2.3, hunter prey 1.45, anything else 0.65.
        /// </summary>
        public static float RangerTargetRadius(EnemyState enemy)
        {
            float radius;
            if (enemy.Kind == EnemyKind.Skitterer || enemy.Kind == EnemyKind.Parasite) radius = 0.43f;
            else if (enemy.Kind == EnemyKind.Wolf) radius = 0.56f;
            else if (enemy.Kind == EnemyKind.Harpy) radius = 0.72f;
            else if (enemy.Kind == EnemyKind.Phalanx) radius = 0.83f;
            else if (enemy.Kind == EnemyKind.FrostDrake) radius = 2.3f;
            else if (HunterPrey(enemy)) radius = 1.45f;
            else radius = 0.65f;
            // Scaled by the star-based visual scale, and by ContractScale only when it is above 1;
            // a contract scale of 0.5 leaves the radius unchanged.
            return radius * EnemyVisualScale(enemy.Star) * Mathf.Max(1f, enemy.ContractScale);
        }

        private bool RangerImpactContains(RangerArrow arrow, EnemyState enemy)
        {
            // Only living, surfaced enemies in the same layer, air or ground, that the arrow was
            // aimed at can be struck.
            if (enemy == null || !enemy.Alive || enemy.Burrowed || enemy.Flying != arrow.Air)
                return false;
            float radius = RangerTargetRadius(enemy);
            // Flying enemies get a vertical tolerance of 0.7·radius but at least 0.75, so a 0.72
            // harpy at scale 1 gets 0.75; ground enemies get 1.25.
            float vertical = enemy.Flying ? Mathf.Max(0.75f, radius * 0.7f) : 1.25f;
            // A flying enemy's body centre is taken as 0.6 above its position.
            float centerY = enemy.Position.y + (enemy.Flying ? 0.6f : 0f);
            // Hit needs both a flat distance within the radius and a height difference within the
            // tolerance.
            return FlatSqr(enemy.Position, arrow.Impact) <= radius * radius &&
                   Mathf.Abs(centerY - arrow.Impact.y) <= vertical;
        }

        /// <summary>The aimed enemy if still at the impact point, else the nearest enemy there.</summary>
        private EnemyState RangerImpactTarget(RangerArrow arrow)
        {
            EnemyState aimed;
            // The aimed enemy wins outright while it is still in livingById and inside the impact
            // volume.
            if (livingById.TryGetValue(arrow.Target, out aimed) && RangerImpactContains(arrow, aimed))
                return aimed;
            EnemyState best = null;
            float bestSqr = float.MaxValue;
            int checkedCount = 0;
            // Impact coordinates map onto 5-unit grid cells; FloorToInt sends x = −3.2 to cell −1,
            // not 0.
            int cellX = Mathf.FloorToInt(arrow.Impact.x / 5f);
            int cellZ = Mathf.FloorToInt(arrow.Impact.z / 5f);
            // Rings 0, 1 and 2 cover a 5×5 block of cells centred on the impact cell.
            for (int ring = 0; ring <= 2; ring++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    for (int dz = -ring; dz <= ring; dz++)
                    {
                        // Inside a ring only its border cells are visited, so no cell is scanned
                        // twice.
                        if (ring != 0 && Mathf.Abs(dx) != ring && Mathf.Abs(dz) != ring)
                            continue;
                        List<EnemyState> cell;
                        if (!grid.TryGetValue(Key(cellX + dx, cellZ + dz), out cell))
                            continue;
                        foreach (EnemyState enemy in cell)
                        {
                            // Search cost is bounded: after 64 enemies have been examined, the
                            // best found so far is returned.
                            if (++checkedCount > 64)
                                return best;
                            if (!RangerImpactContains(arrow, enemy))
                                continue;
                            float sqr = FlatSqr(enemy.Position, arrow.Impact);
                            // Equal distances go to the lower Id, so the result does not depend on
                            // the order cells and lists are scanned in.
                            if (sqr < bestSqr || Mathf.Approximately(sqr, bestSqr) && (best == null || enemy.Id < best.Id))
                            {
                                best = enemy;
                                bestSqr = sqr;
                            }
                        }
                    }
                }
            }
            return best;
        }

        private void TickRangerArrows()
        {
            if (replica)
                return;
            // Walks backwards because resolved arrows are removed by swapping in the last entry.
            for (int i = rangerArrows.Count - 1; i >= 0; i--)
            {
                RangerArrow arrow = rangerArrows[i];
                if (Elapsed < arrow.ArrivesAt)
                    continue;
                // Swap-remove avoids shifting the list; the entry moved into slot i came from a
                // higher index already visited this tick, so none is skipped or resolved twice.
                rangerArrows[i] = rangerArrows[rangerArrows.Count - 1];
                rangerArrows.RemoveAt(rangerArrows.Count - 1);
                // The arrow is resolved against whoever is at the impact point now, which may not
                // be its original target or may be nobody.
                EnemyState target = RangerImpactTarget(arrow);
                bool hit = false;
                // abilityEffects and abilitySourceKind are shared fields, so they are overridden
                // only around this hit and restored in finally even if Hit throws.
                bool previousAbilityEffects = abilityEffects;
                int previousSourceKind = abilitySourceKind;
                abilityEffects = arrow.Flaming;
                abilitySourceKind = 1;
                try
                {
                    if (target != null)
                    {
                        hit = Hit(target, arrow.Damage, arrow.Source, arrow.Member, false, true, true, -1f,
                            (Vector3?)arrow.From);
                        // Burn is applied only when the hit landed and the target survived it.
                        if (hit && arrow.Flaming && target.Alive)
                            ApplyBurn(target, arrow.Burn, arrow.Source, arrow.Member);
                    }
                }
                finally
                {
                    abilityEffects = previousAbilityEffects;
                    abilitySourceKind = previousSourceKind;
                }
                // The arrow's visual is still played when there was no target; a hit lingers 0.28
                // s with the hit sequence and a miss 0.8 s with the miss sequence.
                AddEffect(arrow.From, arrow.Impact, Amber, hit ? 0.28f : 0.8f, 0.12f, 1, false, -1,
                    default(Vector3), 1, 1, arrow.Flaming, 1f, hit ? RangerHitSequence : RangerMissSequence, arrow.Source.Squad.Star, null);
            }
        }

        public static float MarchColumnsAtWave(int wave)
        {
            // From wave 10 onward the column spacing is fixed at 3, and earlier waves use
            // MarchColumnSpacing.
            return wave < 10 ? MarchColumnSpacing : 3f;
        }

        public static float MarchRowsAtWave(int wave)
        {
            // From wave 10 onward the row spacing is fixed at 3.5, and earlier waves use
            // MarchRowSpacing.
            return wave < 10 ? MarchRowSpacing : 3.5f;
        }

        private bool ShoulderEligible(EnemyState e)
        {
            // Shoulders apply from wave 5, only on routes 0..3 (the only routes with built roads),
            // and not to garrisoned or contract-wave enemies; only the listed kinds, plus the
            // default kind, qualify.
            return WaveNumber >= 5 && e.Route >= 0 && e.Route < 4 && e.GarrisonSiteId < 0 && e.ContractWave == 0 &&
                   (e.Kind == default(EnemyKind) || e.Kind == EnemyKind.Phalanx || e.Kind == EnemyKind.Troll ||
                    e.Kind == EnemyKind.OrcBrute || e.Kind == EnemyKind.OrcShaman || e.Kind == EnemyKind.Warboss ||
                    e.Kind == EnemyKind.Skeleton || e.Kind == EnemyKind.SkeletonArcher ||
                    e.Kind == EnemyKind.SkeletonGiant || e.Kind == EnemyKind.DeathKnight ||
                    e.Kind == EnemyKind.Wolf || e.Kind == EnemyKind.Skitterer ||
                    e.Kind == EnemyKind.HuskCarrier || e.Kind == EnemyKind.BlightHurler);
        }

        private void PrepareRoadShoulders()
        {
            // Walkers hold sample indices into the old roads, so they are dropped whenever the
            // roads are rebuilt.
            shoulderWalkers.Clear();
            // Recording the wave lets ShoulderFor detect the next wave change and rebuild.
            shoulderWave = WaveNumber;
            ShoulderTerrainProbes = ShoulderJoinProbes = ShoulderRoadCount = 0;
            for (int i = 0; i < 4; i++)
                shoulderRoads[i] = null;
            // Before wave 5, or without routes, every road slot stays null and all shoulder
            // movement is refused.
            if (WaveNumber < 5 || map == null || map.Routes == null)
                return;
            // Only the first four routes get shoulders; a route too short to build leaves its slot
            // null.
            for (int i = 0; i < Mathf.Min(4, map.Routes.Length); i++)
            {
                shoulderRoads[i] = BuildRoadShoulders(map.Routes[i]);
                ShoulderRoadCount++;
            }
        }

        private bool ShoulderLine(Vector3 a, Vector3 b)
        {
            // Every segment check made while building lanes counts as a terrain probe.
            ShoulderTerrainProbes++;
            return map.CombatGroundSegment(a, b, 0.75f);
        }

        /// <summary>On a river crossing, shoulder points must stay on the bridge deck.</summary>
        private static bool ShoulderBridgeFooting(Vector3 center, Vector3 point)
        {
            // A negative index means the centre is not on a river crossing, and then any offset is
            // accepted.
            int crossing = CanyonTerrain.RiverCrossingIndex(center, 10f, 20f);
            if (crossing < 0)
                return true;
            // On a crossing, the point must stay within 3.25 of the crossing's x.
            return Mathf.Abs(point.x - CanyonTerrain.RiverCrossingX(crossing)) <= 3.25f;
        }

        /// <summary>Resamples a route and builds five parallel lanes, pulled in where the ground does not allow them.</summary>
        private ShoulderRoad BuildRoadShoulders(Vector3[] path)
        {
            // A route needs at least two points to have any direction.
            if (path == null || path.Length < 2)
                return null;
            // Cumulative flat distance along the original route; index 0 stays 0.
            float[] pathDistance = new float[path.Length];
            for (int i = 1; i < path.Length; i++)
                pathDistance[i] = pathDistance[i - 1] + FlatDistance(path[i - 1], path[i]);
            float total = pathDistance[pathDistance.Length - 1];
            // Samples fall about every 2 units: a 37-unit route gives ceil(18.5) + 1 = 20 samples.
            // The clamp keeps at least two samples and at most MaxShoulderSamples, which spreads
            // them wider on long routes.
            int samples = Mathf.Clamp(Mathf.CeilToInt(total / 2f) + 1, 2, MaxShoulderSamples);
            ShoulderRoad road = new ShoulderRoad
            {
                Center = new Vector3[samples],
                Distance = new float[samples],
                Segment = new int[samples],
                OriginalDistance = pathDistance,
                Lanes = new Vector3[5][],
                Edges = new bool[5][]
            };
            Vector3[] side = new Vector3[samples];
            // Index of the end point of the current route segment; it starts at 1 and only moves
            // forward because sample distances increase.
            int segment = 1;
            for (int i = 0; i < samples; i++)
            {
                // Evenly spaced distances, with the last sample landing exactly on the route's
                // total length.
                float distance = total * i / (samples - 1);
                // Advances to the segment containing this distance; the last segment absorbs any
                // leftover.
                while (segment < path.Length - 1 && pathDistance[segment] < distance)
                    segment++;
                // A zero-length segment gives t = 0, so the sample sits on its start point.
                float t = Mathf.InverseLerp(pathDistance[segment - 1], pathDistance[segment], distance);
                Vector3 center = Vector3.Lerp(path[segment - 1], path[segment], t);
                center.y = map.GroundHeight(center);
                road.Center[i] = center;
                road.Distance[i] = distance;
                road.Segment[i] = segment;
            }
            for (int i = 0; i < samples; i++)
            {
                // Direction comes from the neighbouring samples on each side, one-sided at the
                // ends; if those centres coincide it stays zero and every lane at that sample
                // collapses onto the centre.
                Vector3 along = road.Center[Mathf.Min(samples - 1, i + 1)] - road.Center[Mathf.Max(0, i - 1)];
                along.y = 0f;
                along.Normalize();
                // Rotating the horizontal direction by 90° gives the sideways axis the lanes are
                // offset along.
                side[i] = new Vector3(-along.z, 0f, along.x);
            }
            // Lane 2 is the centre line, and lanes 0..4 run from one side of the road to the
            // other.
            for (int lane = 0; lane < 5; lane++)
            {
                Vector3[] points = new Vector3[samples];
                float[] offsets = new float[samples];
                for (int i = 0; i < samples; i++)
                {
                    // Offsets are multiples of half the local shoulder width: with width 4, lanes
                    // 0..4 sit at −4, −2, 0, 2, 4.
                    float desired = (lane - 2) * map.BattlefieldShoulderWidth(road.Center[i]) * 0.5f;
                    // Each retry moves a third of the way in, so a desired offset of 4 tries 4,
                    // 2.67, 1.33 and then 0.
                    float shrink = Mathf.Abs(desired) / 3f;
                    float offset = desired;
                    while (true)
                    {
                        Vector3 point = road.Center[i] + side[i] * offset;
                        point.y = map.GroundHeight(point);
                        // Offset 0 is always accepted, which ends the loop; any other offset needs
                        // bridge footing and clear ground from the centre.
                        if (offset == 0f ||
                            ShoulderBridgeFooting(road.Center[i], point) && ShoulderLine(road.Center[i], point))
                        {
                            points[i] = point;
                            offsets[i] = offset;
                            break;
                        }
                        offset = Mathf.MoveTowards(offset, 0f, shrink);
                    }
                }
                // Up to four smoothing passes run on every lane but the centre, pulling in
                // neighbours that cannot be walked between.
                for (int pass = 0; pass < 4 && lane != 2; pass++)
                {
                    bool changed = false;
                    for (int i = 1; i < samples; i++)
                    {
                        // Two samples both on the centre need no checking.
                        if (offsets[i - 1] == 0f && offsets[i] == 0f)
                            continue;
                        if (ShoulderLine(points[i - 1], points[i]))
                            continue;
                        // Both ends of a blocked pair step inward by |lane−2|·width/6, the same
                        // one-third step as above: width/3 for outer lanes and width/6 for inner
                        // ones.
                        for (int j = i - 1; j <= i; j++)
                        {
                            if (offsets[j] == 0f)
                                continue;
                            changed = true;
                            float shrink = Mathf.Abs(lane - 2) * map.BattlefieldShoulderWidth(road.Center[j]) / 6f;
                            offsets[j] = Mathf.MoveTowards(offsets[j], 0f, shrink);
                            points[j] = road.Center[j] + side[j] * offsets[j];
                            points[j].y = map.GroundHeight(points[j]);
                        }
                    }
                    // Stops early once a pass leaves every pair connectable.
                    if (!changed)
                        break;
                }
                // edges[i] tells whether the stretch from sample i−1 to i is walkable; edges[0]
                // stays false and is never read, because sample indices start at 1.
                bool[] edges = new bool[samples];
                for (int i = 1; i < samples; i++)
                    edges[i] = ShoulderLine(points[i - 1], points[i]);
                road.Lanes[lane] = points;
                road.Edges[lane] = edges;
            }
            return road;
        }

        private ShoulderRoad ShoulderFor(int route)
        {
            // Rebuilds on first use in a new wave, so callers never see last wave's roads.
            if (shoulderWave != WaveNumber)
                PrepareRoadShoulders();
            if (route < 0 || route >= 4)
                return null;
            return shoulderRoads[route];
        }

        /// <summary>First sample index (at least 1) whose distance reaches the given distance.</summary>
        private static int ShoulderIndex(ShoulderRoad road, float distance)
        {
            // Lower-bound binary search over indices 1..len−1: with distances 0, 2, 4, 6, a
            // distance of 3 gives 2, a distance of 0 gives 1, and anything past 6 gives 3.
            int lo = 1;
            int hi = road.Distance.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (road.Distance[mid] < distance) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>Distance along the original route reached by the enemy.</summary>
        private float ShoulderProgress(ShoulderRoad road, EnemyState enemy)
        {
            // The enemy's route segment is clamped into range, and its position is projected onto
            // that segment with t clamped to 0..1.
            int segment = Mathf.Clamp(enemy.Segment, 1, road.OriginalDistance.Length - 1);
            Vector3[] path = map.Routes[enemy.Route];
            Vector3 along = path[segment] - path[segment - 1];
            Vector3 offset = enemy.Position - path[segment - 1];
            along.y = offset.y = 0f;
            float t = along.sqrMagnitude > 0.0001f
                ? Mathf.Clamp01(Vector3.Dot(offset, along) / along.sqrMagnitude)
                : 0f;
            // A point halfway along a segment running from cumulative 10 to 20 maps to progress
            // 15.
            return Mathf.Lerp(road.OriginalDistance[segment - 1], road.OriginalDistance[segment], t);
        }

        private static int MarchShoulderLane(float lane)
        {
            // March formations use only the inner lanes: below −0.5 lane 1, above 0.5 lane 3,
            // otherwise the centre.
            if (lane < -0.5f) return 1;
            if (lane > 0.5f) return 3;
            return 2;
        }

        private bool TryShoulderMarchPoint(MarchPlatoon column, float distance, float lane,
            out Vector3 point, out int segment)
        {
            point = default(Vector3);
            segment = 0;
            if (WaveNumber < 5)
                return false;
            ShoulderRoad road = ShoulderFor(column.Route);
            if (road == null)
                return false;
            // Column.Start is a point index on the original route, so the march point lies that
            // point's distance plus the given offset along the road.
            float along = road.OriginalDistance[Mathf.Clamp(column.Start, 0, road.OriginalDistance.Length - 1)] + distance;
            if (along < 0f)
                return false;
            int index = ShoulderIndex(road, along);
            int shoulderLane = MarchShoulderLane(lane);
            // Fails where that lane's stretch was marked unwalkable, so the caller can place the
            // point another way.
            if (!road.Edges[shoulderLane][index])
                return false;
            float t = Mathf.InverseLerp(road.Distance[index - 1], road.Distance[index], along);
            point = Vector3.Lerp(road.Lanes[shoulderLane][index - 1], road.Lanes[shoulderLane][index], t);
            point.y = map.GroundHeight(point);
            // Reports the original route segment of the sample ahead of the point.
            segment = road.Segment[index];
            return true;
        }

        private bool TickShoulderMarch(EnemyState enemy, MarchPlatoon column, float progress, float lane, float dt,
            List<EnemyState> neighbors = null)
        {
            if (!ShoulderEligible(enemy))
                return false;
            ShoulderRoad road = ShoulderFor(enemy.Route);
            if (road == null)
                return false;
            // The cap keeps the enemy from walking past its slot at column start plus progress;
            // march speed is also capped at 1.65.
            float cap = road.OriginalDistance[Mathf.Clamp(column.Start, 0, road.OriginalDistance.Length - 1)] + progress;
            return MoveRoadShoulder(enemy, dt, Mathf.Min(1.65f, EffectiveSpeed(enemy)), MarchShoulderLane(lane), cap,
                neighbors, null);
        }

        private bool TickRoadShoulder(EnemyState enemy, float dt, float factor, MemberCombatState obstruction)
        {
            if (!ShoulderEligible(enemy))
                return false;
            // The lane is chosen from the Id: |Id| mod 3 times 2, so Id 7 gets lane 2 and Id 5
            // gets lane 4. Only lanes 0, 2 and 4 are used here, with no progress cap.
            int lane = Mathf.Abs(enemy.Id) % 3 * 2;
            return MoveRoadShoulder(enemy, dt, EffectiveSpeed(enemy) * factor, lane, float.PositiveInfinity, null,
                obstruction);
        }

        /// <summary>
        /// Walks an enemy along a shoulder lane, joining it first from wherever the enemy stands
        /// and falling back to the centre lane where the shoulder is blocked.
        /// </summary>
        private bool MoveRoadShoulder(EnemyState enemy, float dt, float speed, int lane, float cap,
            List<EnemyState> neighbors, MemberCombatState obstruction = null)
        {
            // False means nothing was moved, which happens off the combat ground, without a road,
            // after the route is finished, near a broken barrier, or at the walker limit.
            if (!CanyonTerrain.WithinCombatGroundBounds(enemy.Position))
                return false;
            ShoulderRoad road = ShoulderFor(enemy.Route);
            // A segment at or past the original route length marks a finished route; the code
            // below sets it that way.
            if (road == null || enemy.Segment >= road.OriginalDistance.Length)
                return false;
            // 144 is 12 squared, so shoulders are left within 12 of a broken barrier.
            if (map.BarrierBroken && FlatSqr(enemy.Position, map.BarrierPosition) < 144f)
                return false;
            ShoulderWalker walker;
            // Walkers are created on first use, capped at 6000; an infinite Expected forces a
            // resync on the first tick.
            if (!shoulderWalkers.TryGetValue(enemy, out walker))
            {
                if (shoulderWalkers.Count >= 6000)
                    return false;
                walker = new ShoulderWalker
                {
                    Route = enemy.Route,
                    Lane = lane,
                    DesiredLane = lane,
                    Expected = new Vector3(float.PositiveInfinity, 0f, 0f)
                };
                shoulderWalkers.Add(enemy, walker);
            }
            // More than 0.05 (0.0025 squared) away from where this code left it means something
            // else moved the enemy.
            bool displaced = (enemy.Position - walker.Expected).sqrMagnitude > 0.0025f;
            // A change of route or requested lane, or a displacement, forces the walker to find a
            // way back onto the road.
            if (walker.Route != enemy.Route || walker.DesiredLane != lane || displaced)
            {
                float progress = ShoulderProgress(road, enemy);
                int index = ShoulderIndex(road, progress);
                float t = Mathf.InverseLerp(road.Distance[index - 1], road.Distance[index], progress);
                Vector3 center = Vector3.Lerp(road.Center[index - 1], road.Center[index], t);
                // Join points may be up to the local shoulder width plus 6 away.
                float reach = map.BattlefieldShoulderWidth(center) + 6f;
                float reachSqr = reach * reach;
                bool onRoad = FlatDistance(enemy.Position, center) < 1.4f;
                // While a failed resync cools down, the result is the opposite of whether the
                // enemy is within 1.4 of the centre line.
                if (Elapsed < walker.RetryAt)
                    return !onRoad;
                walker.Route = enemy.Route;
                walker.Lane = walker.DesiredLane = lane;
                walker.Next = index;
                walker.Joining = walker.Returning = false;
                bool joined = false;
                // Tries the lane at the enemy's own progress first, then the starts of the next
                // two stretches.
                for (int ahead = 0; ahead < 3 && index + ahead < road.Distance.Length; ahead++)
                {
                    int next = index + ahead;
                    if (!road.Edges[lane][next])
                        continue;
                    float along = ahead == 0
                        ? Mathf.InverseLerp(road.Distance[next - 1], road.Distance[next], progress)
                        : 0f;
                    Vector3 join = Vector3.Lerp(road.Lanes[lane][next - 1], road.Lanes[lane][next], along);
                    join.y = map.GroundHeight(join);
                    if (FlatSqr(enemy.Position, join) > reachSqr)
                        continue;
                    ShoulderJoinProbes++;
                    if (map.CombatGroundSegment(enemy.Position, join, 0.75f))
                    {
                        walker.Join = join;
                        walker.Joining = true;
                        walker.Next = next;
                        joined = true;
                        break;
                    }
                }
                // If no lane point can be reached, the enemy falls back to the centre line, and
                // later moves onto its requested lane from there.
                if (!joined && road.Edges[2][index] && FlatSqr(enemy.Position, center) <= reachSqr)
                {
                    ShoulderJoinProbes++;
                    center.y = map.GroundHeight(center);
                    if (map.CombatGroundSegment(enemy.Position, center, 0.75f))
                    {
                        walker.Lane = 2;
                        walker.Join = center;
                        walker.Joining = true;
                        walker.Next = index;
                        joined = true;
                    }
                }
                if (!joined)
                {
                    // A failed join retries after 0.75 s; the infinite Expected makes the next
                    // attempt resync.
                    walker.Expected = new Vector3(float.PositiveInfinity, 0f, 0f);
                    walker.RetryAt = Elapsed + 0.75f;
                    return !onRoad;
                }
            }
            // Distance available this tick; a hop ends whenever a goal is reached, with at most
            // four per tick.
            float budget = Mathf.Max(0f, speed * dt);
            for (int hop = 0; hop < 4 && budget > 0f; hop++)
            {
                int next = walker.Next;
                // Stops once the enemy's progress passes the cap by more than 0.05.
                if (ShoulderProgress(road, enemy) > cap + 0.05f)
                    break;
                // Running past the last sample marks the route as finished.
                if (next >= road.Distance.Length)
                {
                    enemy.Segment = road.OriginalDistance.Length;
                    break;
                }
                // An enemy on the centre as a fallback moves to its requested lane once it stands
                // on a centre sample and that lane's stretch is walkable.
                if (!walker.Joining && walker.Lane == 2 && lane != 2 && road.Edges[lane][next] &&
                    FlatDistance(enemy.Position, road.Center[next - 1]) < 0.08f)
                {
                    walker.Join = road.Lanes[lane][next - 1];
                    walker.Joining = true;
                    walker.Lane = lane;
                }
                // A blocked stretch on the centre line gives up with a cooldown and returns false;
                // on a side lane the enemy heads back to the centre sample behind it.
                if (!walker.Joining && !road.Edges[walker.Lane][next])
                {
                    if (walker.Lane == 2)
                    {
                        walker.Expected = new Vector3(float.PositiveInfinity, 0f, 0f);
                        walker.RetryAt = Elapsed + 0.75f;
                        return false;
                    }
                    Vector3 back = road.Center[Mathf.Max(0, next - 1)];
                    ShoulderJoinProbes++;
                    // If even the way back to the centre is blocked, the enemy holds its place for
                    // 0.75 s, and the true result means the tick is still treated as handled.
                    if (!map.CombatGroundSegment(enemy.Position, back, 0.75f))
                    {
                        walker.Expected = new Vector3(float.PositiveInfinity, 0f, 0f);
                        walker.RetryAt = Elapsed + 0.75f;
                        return true;
                    }
                    walker.Join = back;
                    // Returning makes arriving at this point switch the walker onto lane 2.
                    walker.Joining = walker.Returning = true;
                }
                Vector3 goal = walker.Joining ? walker.Join : road.Lanes[walker.Lane][next];
                // When the cap falls inside this stretch, the goal is cut to the cap point; if the
                // cap lies before the stretch, the enemy stops.
                if (!walker.Joining && road.Distance[next] > cap)
                {
                    if (cap <= road.Distance[next - 1])
                        break;
                    goal = Vector3.Lerp(road.Lanes[walker.Lane][next - 1], goal,
                        Mathf.InverseLerp(road.Distance[next - 1], road.Distance[next], cap));
                }
                Vector3 step = Vector3.MoveTowards(enemy.Position, goal, budget);
                step.y = map.GroundHeight(step);
                // Snapping to the ground after MoveTowards can make the step longer than the
                // budget on slopes, so it is refitted.
                if (Vector3.Distance(enemy.Position, step) > budget + 0.0001f)
                {
                    Vector3 target = step;
                    Vector3 settled = enemy.Position;
                    settled.y = map.GroundHeight(settled);
                    // If dropping straight onto the ground already costs more than the budget, the
                    // enemy only moves part of the way toward the ground.
                    if (Vector3.Distance(enemy.Position, settled) > budget)
                    {
                        settled = Vector3.MoveTowards(enemy.Position, settled, budget);
                    }
                    else
                    {
                        // Otherwise eight halvings find the furthest fraction toward the step
                        // whose ground-snapped point fits the budget; the snapped current position
                        // is kept when none does.
                        float lo = 0f;
                        float hi = 1f;
                        for (int i = 0; i < 8; i++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            Vector3 probe = Vector3.Lerp(enemy.Position, target, mid);
                            probe.y = map.GroundHeight(probe);
                            if (Vector3.Distance(enemy.Position, probe) <= budget)
                            {
                                lo = mid;
                                settled = probe;
                            }
                            else
                            {
                                hi = mid;
                            }
                        }
                    }
                    step = settled;
                }
                bool blocked = false;
                if (neighbors != null)
                {
                    foreach (EnemyState other in neighbors)
                    {
                        // Moving within 0.8 (0.64 squared) of a living neighbour at a similar
                        // height is blocked only if it brings the two closer, so enemies can still
                        // separate.
                        if (other != enemy && other.Alive && Mathf.Abs(other.Position.y - step.y) <= 3f &&
                            FlatSqr(step, other.Position) < 0.64f &&
                            FlatSqr(step, other.Position) < FlatSqr(enemy.Position, other.Position))
                        {
                            blocked = true;
                            break;
                        }
                    }
                }
                // A defender member blocks within 0.6 (0.36 squared), with the same rule that
                // moving away is allowed.
                if (obstruction != null && FlatSqr(step, obstruction.Position) < 0.36f &&
                    FlatSqr(step, obstruction.Position) < FlatSqr(enemy.Position, obstruction.Position))
                    blocked = true;
                // A blocked enemy stays where it is for this tick, and the tick still counts as
                // handled.
                if (blocked)
                    break;
                Face(enemy, goal);
                // The budget is charged with the actual 3D distance moved, slope included.
                budget -= Vector3.Distance(enemy.Position, step);
                enemy.Position = step;
                // Not yet at the goal means the budget is spent.
                if (Vector3.Distance(enemy.Position, goal) > 0.05f)
                    break;
                // Reaching a join point puts the walker on its lane; reaching a return point also
                // drops it onto the centre.
                if (walker.Joining)
                {
                    walker.Joining = false;
                    if (walker.Returning)
                    {
                        walker.Returning = false;
                        walker.Lane = 2;
                    }
                }
                else
                {
                    // A goal cut at the cap does not advance the sample index.
                    if (road.Distance[next] > cap)
                        break;
                    walker.Next++;
                    // Segment follows the original route segment of the next sample, or becomes
                    // the finished marker after the last one.
                    enemy.Segment = walker.Next >= road.Distance.Length
                        ? road.OriginalDistance.Length
                        : road.Segment[walker.Next];
                }
            }
            // Remembering the final position lets the next tick detect whether something else
            // moved the enemy.
            walker.Expected = enemy.Position;
            return true;
        }

        private void RevealShadowAssassin(EnemyState enemy)
        {
            // Only a concealed shadow assassin is affected, so calling this again does nothing.
            if (enemy.Kind != EnemyKind.ShadowAssassin || !enemy.ShadowConcealed)
                return;
            enemy.ShadowConcealed = false;
            enemy.ShadowAmbushReady = false;
            AddEffect(enemy.Position, enemy.Position, new Color(0.48f, 0.3f, 0.66f), 0.45f, 0.8f, 1, false, -1,
                default(Vector3), 1, CouncilModel.Definitions.Length + 17, false, 1f, 0, 1, null);
        }

        /// <summary>A concealed assassin is revealed once a living ground defender member comes close.</summary>
        private void DetectShadowAssassin(EnemyState enemy)
        {
            // Checks run only for concealed assassins and not before NextShadowSearch.
            if (!enemy.ShadowConcealed || Elapsed < enemy.NextShadowSearch)
                return;
            foreach (DefenderState defender in Defenders)
            {
                // Dead squads and flying squads cannot uncover an assassin.
                if (!defender.Alive || IsFriendlyFlying(defender.Squad.Kind))
                    continue;
                // A cheap squad-level check on the squad centre, widened by MemberReach, rules out
                // distant squads before members are checked one by one.
                float reach = ShadowDetectionRadius + defender.MemberReach;
                if (FlatSqr(defender.Position, enemy.Position) > reach * reach)
                    continue;
                foreach (MemberCombatState member in defender.Members)
                {
                    // The member must be alive, not frozen for the wave, within 1.6 in height and
                    // within ShadowDetectionRadius on the ground plane.
                    if (member.Alive && !member.FrozenForWave &&
                        Mathf.Abs(member.Position.y - enemy.Position.y) < 1.6f &&
                        FlatSqr(member.Position, enemy.Position) <= ShadowDetectionRadius * ShadowDetectionRadius)
                    {
                        // The first qualifying member reveals the assassin, and the search ends
                        // there.
                        RevealShadowAssassin(enemy);
                        return;
                    }
                }
            }
        }
    }
}
