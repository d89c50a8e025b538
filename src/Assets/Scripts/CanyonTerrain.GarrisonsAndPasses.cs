/*
 * Builds the garrison side routes, the two mountain passes, the volcano landmark and the planning
 * overlays for harpy, critter and garrison attackers on the canyon map. DefineGarrisonRoutes
 * smooths six sets of control points into spurs and caches each spur's bounds and choke index; it
 * needs Routes and garrisonSites already set. CompleteGarrisonRoutes then drapes the spurs onto
 * the ground and joins them to their main route. Until that second call, GarrisonApproach returns
 * an empty array. The spur caches feed terrain flattening, clearance and unlock tests, scenery
 * placement and the approach overlays, while CorruptedMaterial swaps ground materials for blighted
 * variants by depth along z.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        /// <summary>
        /// Draws three dashed lanes at lateral offsets -5.5, 0 and 5.5 along the harpy corridor.
        /// The center lane is twice as wide (0.19 against 0.09) and is the only one with arrows. A
        /// bar then spans the corridor, and a ring marks the harpy spawn point.
        /// </summary>
        void BuildHarpyApproach(Group group, int route)
        {
            foreach (float lateralCenter in new[] { -5.5f, 0f, 5.5f })
            {
                var path = HarpyCorridorPath(route, currentWave, lateralCenter);
                // A segment is skipped when its end index is 3, 6, 9 and so on, so each dash is
                // two segments long. Center-lane arrows sit on the first segment of each dash, at
                // indices 1, 4 and 7.
                for (int index = 1; index < path.Length; index++)
                    if (index % 3 != 0)
                    {
                        Ribbon(group["airRoute"], new[] { path[index - 1], path[index] },
                            lateralCenter == 0f ? 0.19f : 0.09f, 0.12f);
                        if (lateralCenter == 0f && index % 3 == 1)
                            FlowArrow(group["airRoute"], path[index] + Vector3.up * 0.12f,
                                (path[index] - path[index - 1]).normalized, 0.7f);
                    }
            }

            // Both calls differ only in the last argument, using the same ±5.5 offsets as the
            // outer lanes. The bar joining them is drawn at the center-lane width.
            Vector3 entry = AirCorridorPoint(route, currentWave, 0f, -5.5f);
            Vector3 exit = AirCorridorPoint(route, currentWave, 0f, 5.5f);
            Ribbon(group["airRoute"], new[] { entry, exit }, 0.19f, 0.12f);
            Ring(group["airRoute"], SpawnPosition(route, currentWave, EnemyKind.Harpy)
                + Vector3.up * 0.12f, 6f, 5.75f, 36);
        }

        // Only packs assigned to a critter flank draw a path down the valley.
        void BuildWolfFlankApproaches(Group group)
        {
            // Waves without critter flanks return here, before any of the simulation queries run.
            if (!BattleSimulation.HasCritterFlanks(currentWave)) return;
            var composition = BattleSimulation.RankedComposition(currentWave, forecastPlayers);
            var assignments = BattleSimulation.RouteAssignments(currentWave, forecastPlayers, composition);
            bool[] critterFlanks = BattleSimulation.CritterFlankIndices(currentWave, forecastPlayers, composition, assignments);
            // Pack counts are kept per main route. Values from assignments are used directly as
            // indices, so they must lie in 0–3.
            var wolfPacks = new int[4];
            var skitterPacks = new int[4];
            // Each flagged member counts as a wolf if its kind is Wolf; every other kind is
            // tallied as a skitterer.
            for (int index = 0; index < critterFlanks.Length; index++)
                if (critterFlanks[index])
                {
                    if (composition[index].Kind == EnemyKind.Wolf)
                        wolfPacks[assignments[index]]++;
                    else skitterPacks[assignments[index]]++;
                }
            for (int route = 0; route < 4; route++)
            {
                if (wolfPacks[route] + skitterPacks[route] == 0) continue;
                var path = CritterFlankPath(route, currentWave);
                // A path needs at least two points to form a segment.
                if (path.Length < 2) continue;
                int firstIntoRange = CritterFlankHuntStart(route, currentWave);
                for (int index = 1; index < path.Length; index++)
                {
                    // Dashes use the same two-on, one-off pattern as the harpy lanes. Arrows fall
                    // on indices 9, 18 and so on, which are also gap ends because those are
                    // multiples of three.
                    if (index % 3 != 0)
                        Ribbon(group["goldGlow"], new[] { path[index - 1], path[index] },
                            0.23f, 0.25f);
                    if (index % 9 == 0)
                        FlowArrow(group["goldGlow"], path[index] + Vector3.up * 0.26f,
                            (path[index] - path[index - 1]).normalized, 0.95f);
                }
                // The hunt start is clamped to the last path index. For example, a 20-point path
                // with a hunt start of 25 puts the marker at index 19.
                Vector3 packMouth = path[Mathf.Min(path.Length - 1, firstIntoRange)];
                Ring(group["goldGlow"], packMouth + Vector3.up * 0.26f, 3.2f, 2.9f);
                PlanningText("Critter valley pack " + route, packMouth + Vector3.up * 6.5f,
                    "CRITTER PACKS · DOWN THE VALLEY\n" + wolfPacks[route] + " wolves · "
                        + skitterPacks[route] + " skitterers", new Color(1f, 0.81f, 0.38f));
            }
        }

        /// <summary>
        /// Builds the six garrison site positions from GarrisonLayout. The count of six matches the
        /// id range checked by every accessor below.
        /// </summary>
        static Vector3[] GarrisonCoordinates()
        {
            var points = new Vector3[6];
            for (int index = 0; index < points.Length; index++)
                points[index] = P(GarrisonLayout.X(index), GarrisonLayout.Z(index));
            return points;
        }
        public static int GarrisonUnlockWave(int id)
        {
            return GarrisonLayout.UnlockWave(id);
        }
        /// <summary>
        /// Ids outside 0–5 return the zero vector rather than throwing. The site is a struct copy,
        /// so setting its height to the ground leaves garrisonSites unchanged.
        /// </summary>
        public Vector3 GarrisonPosition(int id)
        {
            if (id < 0 || id >= 6) return Vector3.zero;
            var clearing = garrisonSites[id];
            clearing.y = GroundHeight(clearing);
            return clearing;
        }
        /// <summary>
        /// Returns empty for a bad id, for a wave before the garrison unlocks, or before
        /// CompleteGarrisonRoutes has run. Otherwise it returns the stored array itself, so a
        /// caller that edits it changes the shared path.
        /// </summary>
        public Vector3[] GarrisonApproach(int id, int wave)
        {
            if (id < 0 || id >= 6 || wave < GarrisonUnlockWave(id) || garrisonPaths == null)
                return Array.Empty<Vector3>();
            return garrisonPaths[id];
        }
        /// <summary>
        /// Even ids join route 0 and odd ids join route 3. The id is not range-checked here.
        /// </summary>
        public int GarrisonJoinRoute(int id)
        {
            return id % 2 == 0 ? 0 : 3;
        }
        public int GarrisonJoinSegment(int id)
        {
            // A fallback of 0 is also a valid segment index, so callers cannot tell a bad id from
            // a real join at the start of the route.
            if (id < 0 || id >= 6 || garrisonSpurs == null || Routes == null) return 0;
            Vector3[] spur = garrisonSpurs[id];
            return NearestIndex(Routes[GarrisonJoinRoute(id)], spur[spur.Length - 1]);
        }
        /// <summary>
        /// Square footprint test on x and z only. With clearance 4, a point 7 units east and 2
        /// north of a site is blocked (7 &lt; 7.35), but one 7.4 units east is not.
        /// </summary>
        public bool GarrisonFootprintBlocked(Vector3 point, float clearance = 0f)
        {
            foreach (var siteCenter in garrisonSites)
                if (Mathf.Abs(point.x - siteCenter.x) < 3.35f + clearance
                    && Mathf.Abs(point.z - siteCenter.z) < 3.35f + clearance) return true;
            return false;
        }
        static Vector3 GarrisonInward(int id)
        {
            // Even ids face +x and odd ids face -x. Ridge placement, choke lookup and terrain
            // scenery all depend on this.
            return id % 2 == 0 ? Vector3.right : Vector3.left;
        }
        static Vector3 GarrisonRidge(int id)
        {
            switch (id)
            {
                // Ids 0 and 1 have hand-placed ridge offsets. Every other id sits 23 units inward,
                // 13 units toward +z and 3.1 units up from its site.
                case 0: return garrisonSites[id] + new Vector3(-19f, 4.2f, 5f);
                case 1: return garrisonSites[id] + new Vector3(25f, 3.1f, 16f);
                default: return garrisonSites[id] + GarrisonInward(id) * 23f + new Vector3(0f, 3.1f, 13f);
            }
        }
        static Vector3 CaveForecourt(float x, float z)
        {
            // Moves 8.5 units from the cave point toward the map center and slightly toward +z.
            // For x = -156, the direction (1, 0, 0.35) normalizes to about (0.944, 0, 0.330),
            // giving an offset of roughly (8.0, 0, 2.8).
            return P(x, z) + new Vector3(-Mathf.Sign(x), 0f, 0.35f).normalized * 8.5f;
        }
        void DefineGarrisonRoutes()
        {
            // Lists 0 and 1 are the shared mountain pass control arrays. Lists 2 and 3 start at
            // cave forecourts, and lists 4 and 5 start at the points where BuildGarrisonMine later
            // places mine entrances. Lists 2–5 are mirrored in x in pairs and all end at x = ±120,
            // z = -75.
            Vector3[][] caveControls =
            {
                MountainPassControls(0),
                MountainPassControls(1),
                new[] { CaveForecourt(-156f, -166f), P(-146f, -148f), P(-141f, -133f), P(-142f, -113f),
                        P(-132f, -98f), P(-120f, -75f) },
                new[] { CaveForecourt(156f, -176f), P(149f, -153f), P(148f, -133f), P(142f, -113f),
                        P(132f, -98f), P(120f, -75f) },
                new[] { P(-94f, -248.5f), P(-96f, -233f), P(-110f, -207f), P(-140f, -181f),
                    P(-163f, -149f), P(-151f, -129f), P(-139f, -110f), P(-133f, -94f), P(-120f, -75f) },
                new[] { P(94f, -249.5f), P(96f, -234f), P(110f, -207f), P(140f, -181f),
                    P(163f, -149f), P(151f, -129f), P(139f, -110f), P(133f, -94f), P(120f, -75f) }
            };
            garrisonSpurs = new Vector3[6][];
            // Clearing garrisonPaths makes GarrisonApproach return empty until
            // CompleteGarrisonRoutes rebuilds it from the new spurs.
            garrisonPaths = null;
            garrisonSpurBounds = new Rect[6];
            garrisonChokeIndices = new int[6];
            for (int index = 0; index < 6; index++)
            {
                // Ids 2 and 3 are extended along their main route by RiverwatchSpur, which reads
                // Routes, so Routes must exist before this call.
                var spur = index == 2 || index == 3
                    ? RiverwatchSpur(index, caveControls[index])
                    : Smooth(caveControls[index]);
                garrisonSpurs[index] = spur;
                // The rectangle stores world x and z, so the Rect's y axis means world z.
                // GarrisonSpurDistance uses it to skip far points cheaply.
                Vector3 min = spur[0], max = spur[0];
                foreach (var waypoint in spur)
                {
                    min = Vector3.Min(min, waypoint);
                    max = Vector3.Max(max, waypoint);
                }
                garrisonSpurBounds[index] = Rect.MinMaxRect(min.x, min.z, max.x, max.z);
                // The choke is the spur waypoint nearest a point 7 units inward from the site.
                // Scenery pillars and the after-fort distance test are both measured from it.
                garrisonChokeIndices[index] = NearestIndex(spur,
                    garrisonSites[index] + GarrisonInward(index) * 7f);
            }
        }
        /// <summary>
        /// Follows the smoothed cave path, snaps its end onto the join route and copies route
        /// waypoints up to the one nearest (±120, -34). It then bends out through x = ±130–132 and
        /// rejoins the route near (±118, 35). Side is -1 for id 2 on route 0 and +1 for id 3 on
        /// route 3.
        /// </summary>
        Vector3[] RiverwatchSpur(int id, Vector3[] caveControls)
        {
            float side = id == 2 ? -1 : 1;
            int route = GarrisonJoinRoute(id);
            var points = new List<Vector3>(Smooth(caveControls));
            int start = NearestIndex(Routes[route], points[points.Count - 1]);
            int entrance = NearestIndex(Routes[route], P(side * 120, -34f));
            // Replacing the last cave point with the route waypoint closes the gap, and the loop
            // begins at start + 1 so that waypoint is not added twice. If entrance is not past
            // start, the loop adds nothing.
            points[points.Count - 1] = Routes[route][start];
            for (int index = start + 1; index <= entrance; index++) points.Add(Routes[route][index]);
            Vector3[] crownRoute = Smooth(new[] {
                Routes[route][entrance],
                P(side * 130, -27f),
                P(side * 132, -17f),
                P(side * 132, 2f),
                P(side * 130, 18f),
                P(side * 118, 35f)
            });
            // The crown curve's controls begin at the entrance waypoint already appended, so its
            // first point is skipped.
            for (int index = 1; index < crownRoute.Length; index++) points.Add(crownRoute[index]);
            // Snapping the final point to a real route waypoint makes the spur end exactly on the
            // route.
            points[points.Count - 1] = Routes[route][NearestIndex(Routes[route], P(side * 118, 35f))];
            return points.ToArray();
        }
        /// <summary>
        /// Writes ground height plus 0.06 into the spur arrays in place, so later readers of
        /// garrisonSpurs see draped heights too. This must run after DefineGarrisonRoutes.
        /// </summary>
        void CompleteGarrisonRoutes()
        {
            garrisonPaths = new Vector3[6][];
            for (int id = 0; id < 6; id++)
            {
                var spur = garrisonSpurs[id];
                for (int index = 0; index < spur.Length; index++)
                {
                    Vector3 point = spur[index];
                    point.y = GroundHeight(point) + 0.06f;
                    spur[index] = point;
                }
                garrisonPaths[id] = JoinRoute(spur, Routes[GarrisonJoinRoute(id)], spur[spur.Length - 1]);
            }
        }
        /// <summary>
        /// Horizontal distance from the point to the spur polyline, ignoring y. It returns
        /// float.MaxValue before spurs exist or when the point lies more than 42 units outside the
        /// spur's bounds. That margin is larger than every threshold callers compare against. For
        /// example, point (3, 4) against segment (0, 0)–(10, 0) gives scale 0.3 and distance 4.
        /// </summary>
        float GarrisonSpurDistance(Vector3 point, int id, bool afterFort = false)
        {
            if (garrisonSpurs == null) return float.MaxValue;
            var bounds = garrisonSpurBounds[id];
            if (point.x < bounds.xMin - 42f || point.x > bounds.xMax + 42f
                || point.z < bounds.yMin - 42f || point.z > bounds.yMax + 42f)
                return float.MaxValue;
            var waypoints = garrisonSpurs[id];
            float best = float.MaxValue;
            // With afterFort, only segments past the choke are measured. If the choke is the last
            // waypoint, no segment is measured and the result is the square root of
            // float.MaxValue.
            for (int index = afterFort ? garrisonChokeIndices[id] + 1 : 1; index < waypoints.Length; index++)
            {
                var first = new Vector2(waypoints[index - 1].x, waypoints[index - 1].z);
                var span = new Vector2(waypoints[index].x, waypoints[index].z) - first;
                var target = new Vector2(point.x, point.z);
                // A zero-length segment uses scale 0, which measures to its start point.
                float scale = span.sqrMagnitude < 0.0001f
                    ? 0f : Mathf.Clamp01(Vector2.Dot(target - first, span) / span.sqrMagnitude);
                best = Mathf.Min(best, (target - first - span * scale).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// Checks every garrison, even locked ones: within 24 of the site, 14 of the ridge or 7 of
        /// the spur. All three radii widen by extra.
        /// </summary>
        bool NearGarrisonClearance(Vector3 point, float extra = 0f)
        {
            for (int id = 0; id < 6; id++)
                if (FlatDistance(point, garrisonSites[id]) < 24f + extra
                    || FlatDistance(point, GarrisonRidge(id)) < 14f + extra
                    || GarrisonSpurDistance(point, id) < 7f + extra) return true;
            return false;
        }
        /// <summary>
        /// Counts only garrisons already unlocked at this wave, with wider radii of 30, 17 and 12.
        /// Spur distance is measured only beyond the fort's choke.
        /// </summary>
        bool GarrisonGroundUnlocked(Vector3 point, int wave)
        {
            for (int id = 0; id < 6; id++)
                if (wave >= GarrisonUnlockWave(id)
                    && (FlatDistance(point, garrisonSites[id]) <= 30f
                        || FlatDistance(point, GarrisonRidge(id)) <= 17f
                        || GarrisonSpurDistance(point, id, true) <= 12f)) return true;
            return false;
        }
        /// <summary>
        /// Scales height toward zero near each site and spur. It is flat within 11.5 of a site and
        /// 4.6 of a spur, and fully kept beyond 19 and 10. At 15.25 from a site, InverseLerp gives
        /// 0.5 and SmoothStep keeps half the height. Factors from different garrisons multiply
        /// together.
        /// </summary>
        float GarrisonTerrainHeight(Vector3 point, float height)
        {
            for (int id = 0; id < 6; id++)
            {
                float clearingRise = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(11.5f, 19f,
                    FlatDistance(point, garrisonSites[id])));
                float spurRise = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4.6f, 10f,
                    GarrisonSpurDistance(point, id)));
                height *= Mathf.Min(clearingRise, spurRise);
            }
            return height;
        }
        void BuildGarrisonScenery(Group terrain, Group trails)
        {
            for (int id = 0; id < 6; id++)
            {
                var spur = garrisonSpurs[id];
                // Trail indices continue after the main routes, so garrison id 0 uses RouteCount.
                WornTrail(trails, spur, RouteCount + id);
                var clearing = GarrisonPosition(id);
                var choke = spur[garrisonChokeIndices[id]];
                // The inward direction comes from the choke's neighbors, clamped at both spur
                // ends, and is then flattened to the ground plane and renormalized.
                var inward = (spur[Mathf.Min(spur.Length - 1, garrisonChokeIndices[id] + 1)]
                    - spur[Mathf.Max(0, garrisonChokeIndices[id] - 1)]).normalized;
                inward.y = 0f;
                inward.Normalize();
                var side = Vector3.Cross(Vector3.up, inward);
                // Four candidate pillars: one per side at two depths. They sit 10 or 14.3 units
                // behind the choke and 9.3 or 10.6 units to each side. A spot is dropped when it
                // is near the road, river, a site footprint or this spur.
                for (int outward = -1; outward <= 1; outward += 2)
                    for (int depth = 0; depth < 2; depth++)
                    {
                        var p = choke - inward * (10f + depth * 4.3f)
                            + side * (outward * (9.3f + depth * 1.3f));
                        p.y = GroundHeight(p);
                        if (MainRoadDistance(p) < 8f || RiverDistance(p) < 11f
                            || GarrisonFootprintBlocked(p, 4f) || GarrisonSpurDistance(p, id) < 6f) continue;
                        Rock(terrain, depth == 0 ? "stone" : "stoneDark", p,
                            depth == 0 ? 2.8f : 3.1f, depth == 0 ? 3.9f : 5.4f, 7);
                        Rock(terrain, "moss", p + Vector3.up * (depth == 0 ? 3.8f : 5.3f),
                            depth == 0 ? 2f : 2.2f, 0.3f, 6);
                    }
                // Four corner posts mark the stronghold's clearing.
                for (int outward = -1; outward <= 1; outward += 2)
                    for (int lateral = -1; lateral <= 1; lateral += 2)
                        Box(trails, "roadStone", clearing + new Vector3(
                            outward * 3.4f, 0.075f, lateral * 3.4f), new Vector3(0.65f, 0.12f, 0.65f), 0f);
                // Only garrisons 4 and 5 get a mine, placed at the start of their spur.
                if (id >= 4) BuildGarrisonMine(terrain, id);
            }
        }
        void BuildGarrisonMine(Group terrain, int id)
        {
            // The entrance sits 8.5 units toward -z from the spur's first point. Each prop is then
            // offset from it.
            var entrance = garrisonSpurs[id][0] - Vector3.forward * 8.5f;
            entrance.y = GroundHeight(entrance);
            Rock(terrain, "stoneDark", entrance - Vector3.forward * 7f, 7.2f, 10.5f, 8);
            foreach (int outward in new[] { -1, 1 })
            {
                Rock(terrain, "stone", entrance + new Vector3(outward * 5.3f, 0f, -1f), 2.8f, 6.4f, 7);
                Box(terrain, "wood", entrance + new Vector3(outward * 3.3f, 2.4f, 0f), new Vector3(0.7f, 4.8f, 1.1f), 0f);
                Box(terrain, "oldBone", entrance + new Vector3(outward * 4.2f, 1.8f, 1.4f), new Vector3(0.25f, 1.5f, 0.25f), outward * 18);
            }
            // A lintel spans the two posts, with a dark panel set 2.4 units behind them and two
            // rails running out toward +z.
            Box(terrain, "woodLight", entrance + Vector3.up * 4.9f, new Vector3(7.3f, 0.9f, 1.2f), 0f);
            Box(terrain, "caveBlight", entrance + new Vector3(0f, 2.25f, -2.4f), new Vector3(6f, 4.5f, 0.2f), 0f);
            for (int outward = -1; outward <= 1; outward += 2)
                Box(terrain, "wood", entrance + new Vector3(outward * 1.4f, 0.1f, 2.2f), new Vector3(0.18f, 0.18f, 8.6f), 0f);
            // Keep other placements clear of the mine entrance.
            obstacles.Add(new PlacementObstacle
            {
                Position = entrance - Vector3.forward * 3f, Radius = 7f, Top = entrance.y + 10f,
                Tree = true
            });
        }

        /// <summary>
        /// Counts attackers per garrison from the simulation's assignments and ignores values
        /// outside 0–5. For each garrison that has attackers and an unlocked approach, it draws a
        /// wide dim ribbon under a thin cyan one, with arrows, an entry ring and a label.
        /// </summary>
        void BuildGarrisonApproaches(Group group)
        {
            var composition = BattleSimulation.RankedComposition(currentWave, forecastPlayers);
            int[] assignments = BattleSimulation.GarrisonAssignments(currentWave, forecastPlayers, composition);
            var counts = new int[6];
            foreach (int source in assignments) if (source >= 0 && source < 6) counts[source]++;
            for (int id = 0; id < 6; id++)
            {
                if (counts[id] == 0) continue;
                var path = GarrisonApproach(id, currentWave);
                if (path.Length < 2) continue;
                Ribbon(group["routeDim"], path, 0.8f, 0.19f);
                Ribbon(group["cyan"], path, 0.2f, 0.215f);
                // Arrows start at index 2 and repeat every fifth point. The loop bound keeps index
                // + 1 inside the path, and each arrow's direction comes from its two neighbors.
                for (int index = 2; index < path.Length - 1; index += 5)
                    FlowArrow(group["cyan"], path[index] + Vector3.up * 0.25f,
                        (path[index + 1] - path[index - 1]).normalized, 0.86f);
                Ring(group["goldGlow"], path[0] + Vector3.up * 0.25f, 3.5f, 3.13f);
                PlanningText("Garrison ingress " + id, path[0] + Vector3.up * 5.5f,
                    garrisonNames[id].ToUpperInvariant() + " APPROACH\n" + counts[id] + " attackers · "
                        + (id < 2 ? "Mountain pass" : "Side canyon"), new Color(0.97f, 0.78f, 0.37f));
            }
        }
        public bool BarrierBroken { get; private set; }
        public IReadOnlyList<CaveSpawnAnchor> CaveSpawnAnchors { get { return caveSpawnAnchors; } }
        /// <summary>
        /// Only the listed materials have blight variants. Corruption times 5 is floored and
        /// clamped to a band from 0 to 4. At z = -50, corruption is 145 / 290 = 0.5, giving band 2
        /// and the name "_blight2". Band 0 keeps the original name.
        /// </summary>
        static string CorruptedMaterial(string material, Vector3 p)
        {
            switch (material)
            {
                case "ground": case "meadow": case "leaves": case "autumn": case "groundLight":
                case "leavesLight": case "leavesYoung": case "moss": case "pine": case "wood":
                case "foam": case "road": case "grass": case "reeds": case "water": case "stone":
                case "pineLight": case "woodLight": case "riverBank": case "riverDeep":
                case "roadStone": case "stoneDark": case "trailDust": case "flowers":
                case "flowerRose": case "waterLight": case "stoneLight": case "trailEarth":
                case "trailVerge": case "roadEdge": case "trailJunction": case "trailJunctionSoft":
                int band = Mathf.Clamp(Mathf.FloorToInt(Corruption(p) * 5f), 0, 4);
                return band == 0 ? material : material + "_blight" + band;
                default: return material;
            }
        }

        static float Corruption(Vector3 p)
        {
            // Corruption is 0 at z ≥ 95, reaches 1 at z ≤ -195, and is linear in between.
            return Mathf.Clamp01((95f - p.z) / 290f);
        }
        static Vector2 SurfaceUV(Vector3 p)
        {
            // World-space UVs that repeat every 42 units. Height is mixed into both axes (0.12
            // into u and 0.35 into v), so points stacked vertically still get distinct UVs.
            return new Vector2(p.x + p.y * 0.12f, p.z + p.y * 0.35f) / 42f;
        }

        /// <summary>
        /// Both passes share one 13-point template on the +x side, mirrored to -x for watch 0. Each
        /// then appends its own hand-placed tail, which runs toward the center and ends near z =
        /// 93–94.
        /// </summary>
        static Vector3[][] CreateMountainPasses()
        {
            var passes = new Vector3[2][];
            for (int watch = 0; watch < 2; watch++)
            {
                float side = watch == 0 ? -1f : 1f;
                var points = new List<Vector3>();
                foreach (var value in new[]
                {
                    P(154, -204), P(176, -200), P(192, -183), P(204, -156), P(211, -130),
                    P(213, -103), P(210, -78), P(211, -51), P(214, -23), P(207, 7),
                    P(194, 28), P(180, 43), P(164, 39)
                })
                    points.Add(new Vector3(side * value.x, value.y, value.z));
                points.AddRange(watch == 0 ? new[]
                {
                    P(-149, 45), P(-145, 56), P(-135, 66), P(-117, 75), P(-104, 73), P(-94, 63),
                    P(-81, 60), P(-77, 68), P(-75, 78), P(-64, 90), P(-48, 93)
                }
                : new[]
                {
                    P(148, 47), P(145, 59), P(132, 73), P(114, 80), P(103, 73), P(95, 53),
                    P(85, 55), P(84, 64), P(80, 80), P(68, 90), P(47, 94)
                });
                passes[watch] = points.ToArray();
            }
            return passes;
        }
        static Vector3[] MountainPassControls(int watch)
        {
            // Returns the stored array rather than a copy, so it is the same instance placed in
            // caveControls.
            return mountainControls[watch];
        }
        /// <summary>
        /// Horizontal distance to the polyline. The Max guard keeps a zero-length segment from
        /// dividing by zero. A path with fewer than two points returns the square root of
        /// float.MaxValue.
        /// </summary>
        static float PassDistance(Vector3 p, Vector3[] points)
        {
            float best = float.MaxValue;
            p.y = 0f;
            for (int index = 1; index < points.Length; index++)
            {
                var a = points[index - 1]; var span = points[index] - a;
                a.y = span.y = 0f;
                var q = a + span * Mathf.Clamp01(Vector3.Dot(p - a, span) / Mathf.Max(1e-4f, span.sqrMagnitude));
                best = Mathf.Min(best, (q - p).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// The floor width ranges from 8 to 16. When the ripple is 0.5, the width is 8 + 8 × 0.25 =
        /// 10.
        /// </summary>
        static float MountainPassFloorWidth(Vector3 point)
        {
            // A flat walkable floor is extracted between crowding cliffs. The
            // slow phase offset keeps the two valleys from mirroring repeatedly.
            float offset = point.x < 0f ? 0.8f : 3.4f;
            float ripple = 0.5f + 0.5f * Mathf.Sin(point.z * 0.047f + offset);
            return 8f + 8f * ripple * ripple;
        }
        static bool MountainPassGround(Vector3 point)
        {
            // Shrinking the width by 0.5 keeps the walkable test just inside the floor edge.
            return Mathf.Abs(point.x) <= 236f && NearMountainPass(point,
                MountainPassFloorWidth(point) - 0.5f);
        }
        /// <summary>
        /// Seeds the shared random generator per watch so each pass gets the same cliffs on every
        /// build. The finally block restores the previous generator even if building throws.
        /// </summary>
        void BuildMountainPass(Group g, int watch)
        {
            var oldRandom = random;
            random = new System.Random(91841 + watch);
            try
            {
            var pass = mountainLines[watch];
            int anchor = 0;
            // For each target depth, the pass point with the nearest z is picked from indices 1 to
            // Length - 2. Both of its neighbors therefore exist for the tangent.
            foreach (var lateralDepth in new[] { -171f, -133f, -92f, -48f, -5f, 29f })
            {
                int nearest = 1;
                for (int index = 2; index < pass.Length - 1; index++)
                    if (Mathf.Abs(pass[index].z - lateralDepth) < Mathf.Abs(pass[nearest].z - lateralDepth)) nearest = index;
                var tangent = (pass[nearest + 1] - pass[nearest - 1]).normalized;
                var side = new Vector3(-tangent.z, 0f, tangent.x);
                for (int outward = -1; outward <= 1; outward += 2)
                {
                    float floorWidth = MountainPassFloorWidth(pass[nearest]);
                    float setback = floorWidth + Range(13f, 19f);
                    var center = pass[nearest] + side * (outward * setback);
                    float halfSpan = Range(10f, 15f);
                    float height = Range(19f, 38f);
                    // Half-span is capped so the cliff stays clear of the pass. For example, a
                    // center 22 units from the pass limits halfSpan to (22 - 9) / 1.3 = 10.
                    float allowedHeight = (PassDistance(center, pass) - 9f) / 1.3f;
                    halfSpan = Mathf.Min(halfSpan, allowedHeight);
                    // Cliffs are skipped outside x ±254, beyond z 53, inside garrison clearance
                    // widened by the span plus 2, or over the volcano.
                    if (Mathf.Abs(center.x) > 254f || center.z > 53f
                        || NearGarrisonClearance(center, halfSpan + 2f) || NearVolcanoFootprint(center, halfSpan)) continue;
                    center.y = Mathf.Max(0f, GroundHeight(center) - 9f);
                    Cliff(g, center, halfSpan, height, false);
                    // Blocks slightly in front of each shoulder make the shorter
                    // bulk read as a complete wall rather than a floating ledge.
                    var shelf = center + tangent * (anchor % 2 == 0 ? 6f : -6f);
                    shelf.y = Mathf.Max(0f, GroundHeight(shelf) - 5f);
                    Rock(g, "stoneDark", shelf, halfSpan * 0.88f, height * 0.42f, 8);
                    anchor++;
                }
                }
            // Props are placed every seventh pass point, starting at 7 and stopping 7 points
            // before the end, on both sides. Rocks go at multiples of 21, pines north of z = -100,
            // and dead trees to the south.
            for (int index = 7; index < pass.Length - 7; index += 7)
            {
                var tangent = (pass[index + 1] - pass[index - 1]);
                tangent.y = 0f;
                tangent.Normalize();
                var side = new Vector3(-tangent.z, 0f, tangent.x);
                for (int outward = -1; outward <= 1; outward += 2)
                {
                    var point = pass[index] + side * (outward * Range(13f, 20f));
                    point.y = GroundHeight(point);
                    // Props are skipped on ground lower than 4, beyond x ±238, within 8 of a
                    // route, or near a garrison.
                    if (point.y < 4f || Mathf.Abs(point.x) > 238f || DistanceToRoutes(point) < 8f
                        || NearGarrisonClearance(point, 1f)) continue;
                    if (index % 3 == 0) Rock(g, "stone", point, 1.1f, 1.4f, 6);
                    else if (point.z > -100f) Pine(g, point, Range(4.5f, 6f));
                    else DeadTree(g, point, Range(3.5f, 5f));
                }
            }
            }
            finally { random = oldRandom; }
        }
        /// <summary>
        /// Uses the same radii as the obstacles registered by BuildVolcano: 36 for the cone, 10.7
        /// for each lake and 3.6 for each flow bank, each widened by margin.
        /// </summary>
        bool NearVolcanoFootprint(Vector3 point, float margin = 0f)
        {
            if (FlatDistance(point, VolcanoCenter) < 36f + margin) return true;
            foreach (var lake in VolcanoLandmark.Lakes)
                if (FlatDistance(point, VolcanoCenter + lake) < 10.7f + margin)
                    return true;
            foreach (var bank in VolcanoLandmark.FlowBanks)
                if (FlatDistance(point, VolcanoCenter + bank) < 3.6f + margin) return true;
            return false;
        }

        /// <summary>
        /// Places the volcano landmark under contentRoot at VolcanoCenter, adds its collision to
        /// surfaces and blocks placement over the cone, lakes and banks.
        /// </summary>
        void BuildVolcano()
        {
            var volcano = new GameObject("Blackcrown volcano and molten lakes");
            volcano.transform.SetParent(contentRoot.transform, false);
            volcano.transform.localPosition = VolcanoCenter;
            var landmark = volcano.AddComponent<VolcanoLandmark>();
            landmark.Initialize();
            surfaces.Add(landmark.Collision);
            // The cone's top is 49 above the volcano center, while the lake and bank obstacles use
            // an absolute top of 2 that does not depend on VolcanoCenter.
            obstacles.Add(new PlacementObstacle { Position = VolcanoCenter, Radius = 36f, Top = VolcanoCenter.y + 49f, Tree = true });
            foreach (var lake in VolcanoLandmark.Lakes)
                obstacles.Add(new PlacementObstacle
                {
                    Position = VolcanoCenter + lake, Radius = 10.7f,
                    Top = 2f, Tree = true
                });
            foreach (var bank in VolcanoLandmark.FlowBanks)
                obstacles.Add(new PlacementObstacle
                {
                    Position = VolcanoCenter + bank, Radius = 3.6f, Top = 2f, Tree = true
                });
        }
    }
}
