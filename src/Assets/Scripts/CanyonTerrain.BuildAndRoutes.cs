/*
 * Builds a fixed, seeded valley: the enemy routes and their distances to the gate, the defensive
 * post slots, and the scenery and colliders along them. It also answers the route and wave
 * questions the battle code asks, such as where a wave spawns, which routes are open and how far
 * from the gate squads may stand. Build must run DefineMap first, because most scenery placement
 * checks distance to Routes, Slots and the river. Routes 0–3 are the main approaches and all end
 * at the gate point (0, 155). Routes 4–9 are branches, each spliced onto one of them by JoinRoute.
 * FrontierLength ties spawning (StartSegment) and placement (IsPositionUnlocked) to the same
 * growing radius around the gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        /// <summary>
        /// Tears down any previous build and regenerates everything; the order matters because
        /// later steps read Routes, Slots, terraces and caves that earlier steps define.
        /// </summary>
        public void Build()
        {
            ResetCreatureRoutes();
            RemoveObject(contentRoot);
            planningRoot = bossApproachRoot = barrierRoot = brokenRoot = null;
            bossSpawnMarkers.Clear();
            labels.Clear();
            labelSlots.Clear();
            surfaces.Clear();
            obstacles.Clear();
            recordingObstacles = true;
            // A fresh fixed seed on every build means the same draws in the same order give the
            // same layout; adding, removing or reordering any draw shifts everything placed after
            // it.
            random = new System.Random(815);
            BarrierBroken = false;

            contentRoot = new GameObject("Valeguard persistent valley");
            contentRoot.transform.SetParent(transform, false);
            CreatePalette();
            DefineMap();
            DefineGarrisonRoutes();
            DefineTerraces();
            UpdateBridgeRouteHeights();
            DefineCaves();
            CompleteGarrisonRoutes();

            var scenery = new Group();
            var apron = new Group();
            // The apron's top face sits at y = -1.25 + 1.2 = -0.05, just under the ground quads at
            // y 0.005, and its collider matches the visual box exactly.
            Vector3 apronCenter = new Vector3(0, -1.25f, -20f);
            Vector3 apronSize = new Vector3(1200f, 2.4f, 1200f);
            Box(apron, "ground", apronCenter, apronSize, 0f);
            Emit(apron, contentRoot.transform, "Valley apron");
            GameObject apronObject = new GameObject("Valley apron collision");
            apronObject.transform.SetParent(contentRoot.transform, false);
            BoxCollider apronCollider = apronObject.AddComponent<BoxCollider>();
            apronCollider.center = apronCenter;
            apronCollider.size = apronSize;
            surfaces.Add(apronCollider);
            // Grid of 55 m tiles covering x -220..220 (8 columns) and z -330..220 (10 rows).
            for (float x = -220f; x < 220f; x += 55f)
                for (float z = -330f; z < 220f; z += 55f)
                {
                    scenery["ground"].Quad(new Vector3(x, 0.005f, z), new Vector3(x, 0.005f, z + 55f),
                        new Vector3(x + 55f, 0.005f, z + 55f), new Vector3(x + 55f, 0.005f, z), 0f);
                }
            // Patches of the three materials sit at y 0.012, 0.019 and 0.026 by i % 3, so
            // overlapping patches of different materials never share a height; the flag must be
            // reset afterwards or later geometry inherits it.
            scenery.DecorativePatchDepth = true;
            for (int i = 0; i < 200; i++)
            {
                Vector3 center = new Vector3(Range(-167f, 167f), 0.012f + (i % 3) * 0.007f, Range(-215f, 168f));
                Rock(scenery, i % 3 == 0 ? "meadow" : (i % 3 == 1 ? "moss" : "groundLight") , center, Range(6f, 20f), 0.018f, 9);
            }
            scenery.DecorativePatchDepth = false;

            var worn = new Group();
            var trailSupports = new Group();
            for (int route = 0; route < Routes.Length; route++)
            {
                Vector3[] p = Routes[route];
                // Branch routes 6 and up hold their own controls followed by the shared tail of a
                // main route, so only the prefix of branchPrefixLengths[route] points is drawn as
                // trail; the tail already has a road.
                if (route >= 6)
                {
                    Vector3[] prefix = new Vector3[branchPrefixLengths[route]];
                    Array.Copy(p, prefix, prefix.Length);
                    Ribbon(trailSupports["trailSupport"], prefix, 2.5f, 0.075f);
                    WornTrail(worn, prefix, route);
                    continue;
                }
                scenery.DecorativePatchDepth = true;
                Ribbon(scenery["roadEdge"], p, 5.9f, 0.04f);
                Ribbon(scenery["road"], p, 4.6f, 0.065f);
                scenery.DecorativePatchDepth = false;
                // A loose stone every third point, keeping clear of the first two and last two
                // points of the route.
                for (int i = 2; i < p.Length - 2; i += 3)
                    Box(scenery, "roadStone", p[i] + new Vector3(Range(-1.65f, 1.65f), 0.1f, Range(-.4f, .4f)),
                        new Vector3(Range(.3f, .9f), .06f, Range(.18f, .6f)), Range(-30f, 30f));
            }
            BuildRiver(scenery);

            // Two staggered rows of cliffs on each side wall at z -220..188, with the outer,
            // taller row on even steps only.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 18; i++)
                {
                    float z = -220f + i * 24f;
                    Cliff(scenery, new Vector3(side * Range(163f, 180f), 0f, z), Range(14f, 24f), Range(22f, 46f), true);
                    if (i % 2 == 0) Cliff(scenery, new Vector3(side * Range(185f, 210f), 0f, z + 10f), Range(20f, 30f), Range(38f, 68f), true);
                }
            }
            for (int i = 0; i < 12; i++)
            {
                float x = -165f + i * 30f;
                Cliff(scenery, new Vector3(x, 0f, 177f + Range(-3f, 10f)), Range(16f, 25f), Range(25f, 55f), true);
                Cliff(scenery, new Vector3(x, 0f, 205f), Range(23f, 33f), Range(42f, 75f), true);
            }
            for (int i = 0; i < 70; i++)
            {
                Vector3 p = new Vector3(Range(-145f, 145f), 0f, Range(-193f, 143f));
                // The height cap grows with clearance: 20 m from a route and 30 m from a slot
                // gives safe = min(13, 25) = 13, so height = min(8.45, random 7..17).
                float safe = Mathf.Min(DistanceToRoutes(p) - 7f, DistanceToSlots(p) - 5f);
                if (safe < 4f || RiverDistance(p) < 15f) continue;
                float height = Mathf.Min(safe * 0.65f, Range(7f, 17f));
                Cliff(scenery, p, height, Range(8f, 24f), true);
                // When HideCliff is true the rock is built into a throwaway Group that is never
                // emitted, so it is not shown but the call still runs in its usual place in the
                // draw order.
                Rock(HideCliff(p, height) ? new Group() : scenery, "moss", p + Vector3.up * 3f, height * 0.92f, 1.2f, 8);
            }

            BuildPosts(scenery);

            // The stronghold is built in local units and then scaled by 1.5 and pushed north to z
            // 114.5 when emitted.
            var stronghold = new Group { Scale = 1.5f, Offset = new Vector3(0, 0, 114.5f) };
            Stronghold(stronghold);
            Emit(stronghold, contentRoot.transform, "Valeguard city gates and curtain walls", true, true);
            for (int cluster = 0; cluster < 46; cluster++)
            {
                Vector3 center = new Vector3(Range(-152f, 152f), 0f, Range(-200f, 141f));
                for (int t = 0; t < 24; t++)
                {
                    float angle = Range(0f, Mathf.PI * 2f), distance = Range(1f, 17f);
                    Vector3 p = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    if (DistanceToRoutes(p) < 5.1f || DistanceToSlots(p) < 4f || RiverDistance(p) < 8f) continue;
                    p.y = GroundHeight(p);
                    // && binds tighter than ||, so the first test is the northern strip (z > 143
                    // and |x| < 74), and the second is high ground inside the terrace core.
                    bool skipScenery = p.z > 143f && Mathf.Abs(p.x) < 74f || TerrainHeight(p) > 1.4f && TerraceCore(p) ||
                        OpeningHillClearing(p) || MiddleWoodlandClearing(p) || MiddleWoodlandOverlook(p) || NearCave(p, 12f) ||
                        NearRecipeSite(p, 3f) || NearVolcanoFootprint(p, 3.5f) || NearGarrisonClearance(p, 2f);
                    Group target = skipScenery ? new Group() : scenery;
                    // Skipped trees are still generated into a discarded Group so the draw
                    // sequence is unchanged, and any obstacles they recorded are trimmed back to
                    // this count.
                    int before = obstacles.Count;
                    if ((cluster + t) % 3 == 0) Broadleaf(target, p, Range(3.8f, 7.8f), (cluster + t) % 7 == 0);
                    else Pine(target, p, Range(4f, 9f));
                    if (t % 3 == 0) Rock(target, "moss", p + new Vector3(1f, 0.05f, .5f), Range(.7f, 1.7f), Range(.3f, .8f), 6);
                    if (skipScenery) obstacles.RemoveRange(before, obstacles.Count - before);
                }
            }
            BuildMiddleWoodlands(scenery);
            for (int i = 0; i < 1150; i++)
            {
                Vector3 p = new Vector3(Range(-160f, 160f), 0f, Range(-208f, 156f));
                if (DistanceToRoutes(p) < 3.3f || DistanceToSlots(p) < 2.7f || RiverDistance(p) < 6f) continue;
                p.y = GroundHeight(p);
                // Every seventh sample becomes a small stone instead of grass; hidden stones
                // follow the same build-then-trim pattern as the trees.
                if (i % 7 == 0)
                {
                    bool hidden = OpeningHillClearing(p) || MiddleWoodlandClearing(p) || MiddleWoodlandOverlook(p) || NearVolcanoFootprint(p, 1.3f) || NearGarrisonClearance(p, 1.3f);
                    int before = obstacles.Count;
                    Rock(hidden ? new Group() : scenery, "stoneLight", p, Range(.35f, 1.1f), Range(.35f, .9f), 6);
                    if (hidden) obstacles.RemoveRange(before, obstacles.Count - before);
                    continue;
                }
                Group target = NearVolcanoFootprint(p, 1.2f) ? new Group() : scenery;
                // Reeds within 12 m of the river, flowers on every ninth sample, grass otherwise;
                // a sample such as i = 63 is taken by the stone branch above first.
                string material = RiverDistance(p) < 12f ? "reeds" : (i % 9 == 0 ? "flowers" : "grass");
                for (int k = 0; k < 3; k++) Cone(target, material, p + new Vector3(k * .28f, .03f, (k % 2) * .22f), Range(.18f, .36f), Range(.30f, CreatureMaximumGrade), 4);
                // Five blossoms around the tuft at 0.65 m, stepping 2.4 rad apart and alternating
                // height 0.35 / 0.55; k = 0 and 3 are roses. They only appear where Corruption is
                // below 0.7.
                if (i % 9 == 0 && Corruption(p) < .7f)
                    for (int k = 0; k < 5; k++)
                    {
                        Vector3 flower = p + new Vector3(Mathf.Cos(k * 2.4f) * .65f, .35f + (k % 2) * .2f,
                            Mathf.Sin(k * 2.4f) * .65f);
                        Rock(target, k % 3 == 0 ? "flowerRose" : "flowers", flower, .17f, .12f, 5);
                    }
            }
            Ruin(scenery, new Vector3(-103f, 0f, 73f));
            Ruin(scenery, new Vector3(109f, 0f, -127f));
            Ruin(scenery, new Vector3(-8f, 0f, -126f));
            Landmarks(scenery);
            RecipeLandmarks(scenery);
            for (int i = 0; i < 150; i++)
            {
                // Blight cracks only fill the southern band z -218..-92, each as a short
                // three-point bent ribbon.
                Vector3 p = new Vector3(Range(-154f, 154f), 0.028f, Range(-218f, -92f));
                if (RiverDistance(p) < 9f || DistanceToRoutes(p) < 3.5f) continue;
                Vector3 a = new Vector3(Range(-2.5f, 2.5f), 0f, Range(1f, 4f));
                Ribbon(scenery["blightCrack"], new[] { p - a, p, p + a + Vector3.right }, 0.1f, 0.02f);
            }
            BuildCaves(scenery);
            BuildAshlandScatter(scenery);
            var garrisonTrails = new Group();
            BuildGarrisonScenery(scenery, garrisonTrails);

            Emit(scenery, contentRoot.transform, "Valley chunk", true, true);
            Emit(worn, contentRoot.transform, "Worn cave trails", true);
            Emit(trailSupports, contentRoot.transform, "Cave trail support", true, true);
            Emit(garrisonTrails, contentRoot.transform, "Garrison canyon trails", true);
            BuildVolcano();
            // The floor collider spans x -175..175 and z -290..185 with its top at y 0; it and the
            // apron collider are registered in surfaces.
            BoxCollider valleyFloor = contentRoot.AddComponent<BoxCollider>();
            valleyFloor.center = new Vector3(0f, -0.25f, -52.5f);
            valleyFloor.size = new Vector3(350f, 0.5f, 475f);
            surfaces.Add(valleyFloor);
            // Pushes the transforms of the newly created colliders to the physics scene, so
            // queries made by BuildBarrier and SetWave see them this frame.
            Physics.SyncTransforms();

            BuildBarrier();
            SetWave(1);
        }

        void DefineMap()
        {
            // The four main approaches cross the river at x -120, -40, 40 and 120, and every one
            // ends at the gate point (0, 155).
            Routes = new[]
            {
                Smooth(new[] { P(-159,-263), P(-149,-225), P(-140,-190), P(-119,-142), P(-132,-98), P(-120,-75), P(-120,-67), P(-120,-61), P(-120, RiverCrossingZ), P(-120,-41), P(-120,-34), P(-122,-18), P(-132,10), P(-118,35), P(-102,49), P(-73,66), P(-48,93), P(-28,108), P(-12,112), P(-3.5f,118), P(-10,137), P(0,155) }),
                Smooth(new[] { P(-46,-280), P(-48,-247), P(-48,-210), P(-65,-164), P(-42,-116), P(-40,-80), P(-40,-67), P(-40,-61), P(-40, RiverCrossingZ), P(-40,-41), P(-40,-34), P(-43,-23), P(-59,-11), P(-60,1), P(-45,14), P(-24,27), P(-22,38), P(-30,47), P(-40,57), P(-39,72), P(-28,85), P(-16,99), P(-3.5f,118), P(-10,137), P(0,155) }),
                Smooth(new[] { P(42,-281), P(41,-246), P(42,-211), P(65,-165), P(40,-114), P(40,-80), P(40,-67), P(40,-61), P(40, RiverCrossingZ), P(40,-41), P(40,-34), P(42,-22), P(26,-8), P(25,4), P(39,16), P(56,24), P(56,32), P(43,43), P(23,54), P(22,67), P(32,79), P(24,95), P(3.5f,118), P(10,137), P(0,155) }),
                Smooth(new[] { P(159,-263), P(149,-224), P(141,-190), P(120,-141), P(132,-98), P(120,-75), P(120,-67), P(120,-61), P(120, RiverCrossingZ), P(120,-41), P(120,-34), P(122,-18), P(132,10), P(118,35), P(102,49), P(72,67), P(47,94), P(28,108), P(12,112), P(3.5f,118), P(10,137), P(0,155) })
            };
            distanceToGate = new float[Routes.Length][];
            longestRoute = 0f;
            for (int r = 0; r < Routes.Length; r++)
            {
                distanceToGate[r] = new float[Routes[r].Length];
                // Accumulates backwards from the last point, which stays 0, so each entry is the
                // remaining path length to the gate and entry 0 is the full route length.
                for (int i = Routes[r].Length - 2; i >= 0; i--)
                    distanceToGate[r][i] = distanceToGate[r][i + 1] + Vector3.Distance(Routes[r][i], Routes[r][i + 1]);
                longestRoute = Mathf.Max(longestRoute, distanceToGate[r][0]);
            }
            // The river's crossing control points sit at the same RiverCrossingZ and x as the
            // route crossings, giving each route a straight section over the water.
            river = Smooth(new[] { P(-185f,-62f), P(-154f,-49f), P(-132f,RiverCrossingZ),P(-120f,RiverCrossingZ),P(-108f,RiverCrossingZ), P(-82f,-62f), P(-52f,RiverCrossingZ), P(-40f,RiverCrossingZ), P(-28f,RiverCrossingZ), P(0f,-35f), P(28f,RiverCrossingZ), P(40f,RiverCrossingZ), P(52f,RiverCrossingZ), P(82f,-62f), P(108f,RiverCrossingZ), P(120f,RiverCrossingZ), P(132f,RiverCrossingZ), P(154f,-49f), P(185f,-58f) });
            for (int i = 0; i < river.Length; i++) river[i].y = 0f;

            // Posts are placed now, while Routes still holds only the four main approaches, so
            // their candidates, clearances and unlock distances ignore the branch routes added
            // below.
            DefinePosts();

            var all = new Vector3[RouteCount][];
            Array.Copy(Routes, all, 4);

            // The crypt branch joins route 0 at its point nearest (-48, 93) and follows route 0
            // from there to the gate.
            all[4] = JoinRoute(Smooth(new[]
            {
                P(-102,-8), P(-106,25), P(-110,55), P(-85,CritterMinimumLongitudinalTravel), P(-48,93)
            }), Routes[0], P(-48,93));

            var fifthControls = new List<Vector3>(Smooth(new[]
            {
                P(129,-150), P(132,-116), P(132,-92), P(120,-75), P(120,-67)
            }));
            // Route 5 borrows route 3's points between the indices nearest (120,-67) and
            // (120,-34), then continues on its own eastern tail.
            int fifthMergeEast = NearestIndex(Routes[3], P(120,-67));
            int fifthMergeSouth = NearestIndex(Routes[3], P(120,-34));
            for (int i = fifthMergeEast + 1; i <= fifthMergeSouth; i++) fifthControls.Add(Routes[3][i]);
            Vector3[] fifthTail = Smooth(new[] { P(120,-34), P(130,-12), P(134,16), P(134,51), P(122,78), P(90,98), P(28,108) });
            // Starting at 1 skips the tail's first point, which is the (120,-34) point already
            // added from route 3.
            for (int i = 1; i < fifthTail.Length; i++) fifthControls.Add(fifthTail[i]);
            all[5] = JoinRoute(fifthControls.ToArray(), Routes[3], P(28,108));

            branchPrefixLengths = new int[RouteCount];
            Vector3[][] passControls = new[]
            {
                Smooth(MountainPassControls(0)),
                Smooth(MountainPassControls(1)),
                Smooth(new[] { P(-156,-166), P(-139,-157), P(-124,-145), P(-119,-142) }),
                Smooth(new[] { P(156,-176), P(145,-163), P(132,-150), P(120,-141) })
            };
            // Branches 6 and 8 join route 0 and branches 7 and 9 join route 3; each joins at the
            // route point nearest its own last control.
            int[] adjacentRoute = { 0, 3, 0, 3 };
            for (int branch = 0; branch < passControls.Length; branch++)
            {
                int route = 6 + branch;
                Vector3[] controls = passControls[branch];
                // Records how many points belong to the branch itself (the last one snapped onto
                // the host route); Build draws only this prefix, and entries 0–5 stay 0.
                branchPrefixLengths[route] = controls.Length;
                all[route] = JoinRoute(controls, all[adjacentRoute[branch]], controls[^1]);
            }
            Routes = all;

            // The first four distance arrays are reused as computed above, and longestRoute may
            // grow to a longer branch.
            var distances = new float[RouteCount][];
            Array.Copy(distanceToGate, distances, 4);
            for (int r = 4; r < RouteCount; r++)
            {
                distances[r] = new float[Routes[r].Length];
                for (int i = Routes[r].Length - 2; i >= 0; i--)
                    distances[r][i] = distances[r][i + 1] + Vector3.Distance(Routes[r][i], Routes[r][i + 1]);
                longestRoute = Mathf.Max(longestRoute, distances[r][0]);
            }
            distanceToGate = distances;
        }

        /// <summary>
        /// Returns the first index with the smallest full 3D squared distance; an empty route gives
        /// 0.
        /// </summary>
        static int NearestIndex(Vector3[] route, Vector3 point)
        {
            int index = 0;
            float best = float.MaxValue;
            for (int i = 0; i < route.Length; i++)
            {
                float d = (route[i] - point).sqrMagnitude;
                if (d < best) { best = d; index = i; }
            }
            return index;
        }

        /// <summary>
        /// Keeps every branch point but replaces the last with the route's nearest point to merge,
        /// then appends the route from there on. Example: a 5-point branch joining a 40-point route
        /// at index 30 gives 5 + 9 = 14 points. The branch must not be empty.
        /// </summary>
        static Vector3[] JoinRoute(Vector3[] branch, Vector3[] route, Vector3 merge)
        {
            List<Vector3> joined = new List<Vector3>(branch);
            int start = NearestIndex(route, merge);
            joined[^1] = route[start];
            for (int i = start + 1; i < route.Length; i++) joined.Add(route[i]);
            return joined.ToArray();
        }

        /// <summary>
        /// Main routes 0–3 are always active; branches open at fixed waves (6 at 4, 4 at 5, 7 at 7,
        /// 5 at 8, 8 and 9 at 10), so at wave 7 routes 0–4, 6 and 7 are open. Any other index from
        /// 4 up is never active.
        /// </summary>
        public static bool IsRouteActive(int route, int wave)
        {
            if (route < 0) return false;
            if (route >= 4)
                return route == 4 && wave >= 5 || route == 5 && wave >= 8 || route == 6 && wave >= 4 ||
                    route == 7 && wave >= 7 || (route == 8 || route == 9) && wave >= 10;
            return true;
        }

        public static string RouteName(int route)
        {
            switch (route)
            {
                case 4: return "Graveyard Crypt";
                case 5: return "Orc Warcamp";
                case 6: return "Westwatch Mountain Pass";
                case 7: return "Eastwatch Mountain Pass";
                case 8: return "Ashfang Den";
                case 9: return "Blightscar Grotto";
                // Any other index, negative ones included, is named by its 1-based number: route 2
                // gives "Mountain approach 3".
                default: return "Mountain approach " + (route + 1);
            }
        }

        /// <summary>
        /// Counts the enemies of one wave per route by type. It uses the same ranked composition as
        /// the route and garrison assignments, so the indices line up. Enemies given a garrison are
        /// left out.
        /// </summary>
        public IngressForecast[] ForecastIngress(int wave, int players)
        {
            var ranked = BattleSimulation.RankedComposition(wave, players);
            var routes = BattleSimulation.RouteAssignments(wave, players, ranked);
            var garrison = BattleSimulation.GarrisonAssignments(wave, players, ranked);
            var forecast = new IngressForecast[Routes.Length];
            for (int i = 0; i < forecast.Length; i++) forecast[i].Route = i;
            for (int i = 0; i < ranked.Length; i++)
            {
                if (garrison[i] >= 0) continue;
                int route = routes[i];
                // Only these three kinds are counted as fliers; every other kind, including
                // OrcWarAirship, adds to Ground.
                if (ranked[i].Kind == EnemyKind.Harpy) forecast[route].Harpies++;
                else if (ranked[i].Kind == EnemyKind.FrostDrake) forecast[route].Drakes++;
                else if (ranked[i].Kind == EnemyKind.OrcAirship) forecast[route].Airships++;
                else forecast[route].Ground++;
            }
            return forecast;
        }

        public Vector3 SpawnPosition(int route, int wave, EnemyKind kind)
        {
            // Every kind starts above the first point of the route's active segment; only the
            // height changes: drakes fly at 10, harpies at their cruise height and war airships at
            // their altitude over that point.
            Vector3 position = Routes[route][StartSegment(route, wave)];
            if (kind == EnemyKind.OrcWarAirship) position.y = BattleSimulation.WarAirshipAltitude(this, position);
            if (kind == EnemyKind.Harpy || kind == EnemyKind.FrostDrake) position.y = kind == EnemyKind.FrostDrake ? 10f : HarpyCruiseHeight(route, wave);
            return position;
        }

        public Vector3[] IngressPath(int route, int wave, EnemyKind kind)
        {
            // Harpies return here, so of the fliers only FrostDrake reaches the next block, which
            // gives it a straight two-point line to the gate at spawn height.
            if (kind == EnemyKind.Harpy) return HarpyCorridorPath(route, wave, 0f);
            if (kind == EnemyKind.Harpy || kind == EnemyKind.FrostDrake)
            {
                Vector3 start = SpawnPosition(route, wave, kind);
                Vector3 objective = Routes[route][Routes[route].Length - 1];
                objective.y = start.y;
                return new[] { start, objective };
            }
            // Ground units and war airships follow the route from the start segment to the gate.
            int first = StartSegment(route, wave);
            var path = new Vector3[Routes[route].Length - first];
            Array.Copy(Routes[route], first, path, 0, path.Length);
            if (kind == EnemyKind.OrcWarAirship)
            {
                for (int i = 0; i < path.Length; i++) path[i].y = BattleSimulation.WarAirshipAltitude(this, path[i]);
                return path;
            }
            // Once the barrier is broken, the first point within 12 m of it (not counting the last
            // two) cuts the path. The unit then heads straight from that point to the gate: with
            // 20 points and i = 5 the result is points 0–5 plus the final point.
            if (BarrierBroken)
                for (int i = 0; i < path.Length - 2; i++)
                    if (FlatDistance(path[i], BarrierPosition) < 12f)
                    {
                        var shortenedPath = new Vector3[i + 2];
                        Array.Copy(path, shortenedPath, i + 1);
                        shortenedPath[i + 1] = path[path.Length - 1];
                        return shortenedPath;
                    }
            return path;
        }

        void DefinePosts()
        {
            var candidates = new List<PostCandidate>();
            // Samples each route every 4.5 m, skipping 22 m on either side of the river crossing
            // and the first 9 m and last 6 m of the route.
            for (int route = 0; route < Routes.Length; route++)
                for (float distance = 9f; distance < distanceToGate[route][0] - 6f; distance += 4.5f)
                {
                    Vector3 tangent;
                    Vector3 point = PointAtDistance(route, distance, out tangent);
                    if (Mathf.Abs(point.z - RiverCrossingZ) < 22f) continue;
                    // Horizontal perpendicular to the route. Each sample tries both sides at two
                    // offsets: 3.8 m for ground posts and 7.8 m for ridge posts.
                    Vector3 normal = Vector3.Cross(Vector3.up, tangent).normalized;
                    for (int side = -1; side <= 1; side += 2)
                        for (int level = 0; level < 2; level++)
                        {
                            bool ridge = level == 1;
                            Vector3 candidate = point + normal * side * (ridge ? 7.8f : 3.8f);
                            float unlockDistance = DistanceToRoutes(candidate);
                            // The candidate's distance to the nearest route, which may be another
                            // route near a junction, must fall in 3–4.4 m for ground or 5.2–9.8 m
                            // for ridge.
                            if (unlockDistance < (ridge ? 5.2f : 3f) || unlockDistance > (ridge ? 9.8f : 4.4f) ||
                                RiverDistance(candidate) < 10f || Mathf.Abs(candidate.x) > 155f ||
                                candidate.z > 150f || candidate.z < -210f) continue;
                            // Ridge posts are raised to 2.8, plus 0.35 on odd-numbered routes.
                            candidate.y = ridge ? 2.8f + route % 2 * .35f : .14f;
                            candidates.Add(new PostCandidate { Position = candidate, Distance = distance, Ridge = ridge });
                        }
                }
            var chosen = new List<PostCandidate>();
            // Four bands by sampled route distance: [0,60), [60,120), [120,230) and everything
            // beyond. The per-band targets add up to 96 ground and 48 ridge posts, 144 in total.
            float[] seasonStart = { 0f, 60f, 120f, 230f, 10000f };
            int[] targets = { 20, 20, 24, 32 };
            int[] ridgeTargets = { 8, 10, 14, 16 };
            for (int season = 0; season < 4; season++)
                for (int pass = 0; pass < 2; pass++)
                {
                    bool ridge = pass == 1;
                    int needed = ridge ? ridgeTargets[season] : targets[season];
                    var bucket = new List<PostCandidate>();
                    foreach (PostCandidate c in candidates)
                        if (c.Ridge == ridge && c.Distance >= seasonStart[season] && c.Distance < seasonStart[season + 1]) bucket.Add(c);
                    int added = 0;
                    for (int offset = 0; offset < bucket.Count && added < needed; offset++)
                    {
                        // Striding by 97 through the bucket, with a different start per band and
                        // pass, spreads picks along the band instead of taking neighbours; a
                        // linear pass then fills any shortfall.
                        int index = (offset * 97 + season * 13 + pass * 7) % bucket.Count;
                        PostCandidate candidate = bucket[index];
                        if (!PostClear(candidate, chosen)) continue;
                        chosen.Add(candidate); added++;
                    }
                    for (int i = 0; i < bucket.Count && added < needed; i++)
                    {
                        if (!PostClear(bucket[i], chosen)) continue;
                        chosen.Add(bucket[i]); added++;
                    }
                }
            // Tops up each kind to its overall total from any distance, in case some bands ran
            // short of clear candidates.
            foreach (bool ridge in new[] { false, true })
            {
                int target = ridge ? 48 : 96;
                int found = 0;
                foreach (PostCandidate chosenPost in chosen)
                    if (chosenPost.Ridge == ridge) found++;
                foreach (PostCandidate candidate in candidates)
                {
                    if (found >= target) break;
                    if (candidate.Ridge != ridge || !PostClear(candidate, chosen)) continue;
                    chosen.Add(candidate); found++;
                }
            }
            // Sorted by route distance so slot indices follow that order; slotDistances holds each
            // slot's unlock distance.
            chosen.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            Slots = new Vector3[chosen.Count];
            SlotIsRidge = new bool[chosen.Count];
            slotDistances = new float[chosen.Count];
            for (int i = 0; i < chosen.Count; i++)
            {
                Slots[i] = chosen[i].Position; SlotIsRidge[i] = chosen[i].Ridge;
                slotDistances[i] = ClosestUnlockDistance(Slots[i]);
            }
            if (chosen.Count != 144) Debug.LogError("Valley post generation expected 144 but found " + chosen.Count);
        }

        /// <summary>
        /// Minimum flat spacing from every chosen post: 5.8 m between two ridges, 4.6 m between a
        /// ridge and a ground post, 3.7 m between ground posts.
        /// </summary>
        static bool PostClear(PostCandidate candidate, List<PostCandidate> chosen)
        {
            foreach (PostCandidate other in chosen)
            {
                float required = candidate.Ridge && other.Ridge ? 5.8f : (candidate.Ridge || other.Ridge ? 4.6f : 3.7f);
                if (FlatDistance(candidate.Position, other.Position) < required) return false;
            }
            return true;
        }

        /// <summary>
        /// The smallest distance-to-gate among route points within 10.5 m (flat) of the position,
        /// or float.MaxValue if none are that close.
        /// </summary>
        float ClosestUnlockDistance(Vector3 position)
        {
            float result = float.MaxValue;
            for (int r = 0; r < Routes.Length; r++)
                for (int i = 0; i < Routes[r].Length; i++)
                    if (FlatDistance(position, Routes[r][i]) < 10.5f)
                        result = Mathf.Min(result, distanceToGate[r][i]);
            return result;
        }

        /// <summary>
        /// Clamped to waves 1–10 and rising in three linear pieces: 120 at wave 1, 160 at wave 4,
        /// 180 at wave 5, 220 at wave 7, and longestRoute + 1 at wave 10.
        /// </summary>
        public float FrontierLength(int wave)
        {
            wave = Mathf.Clamp(wave, 1, 10);
            if (wave <= 4) return Mathf.Lerp(120f, 160f, (wave - 1) / 3f);
            if (wave <= 7) return Mathf.Lerp(160f, 220f, (wave - 4) / 3f);
            return Mathf.Lerp(220f, longestRoute + 1f, (wave - 7) / 3f);
        }

        /// <summary>
        /// Gives the index of the first route point a wave spawns on. A bad route gives 0. A branch
        /// gives 0 when open and its last index when closed.
        /// </summary>
        public int StartSegment(int route, int wave)
        {
            if (Routes == null || route < 0 || route >= Routes.Length) return 0;
            if (route >= 4) return IsRouteActive(route, wave) ? 0 : Routes[route].Length - 1;
            // Spawns sit SpawnBuffer beyond the radius IsPositionUnlocked uses (frontier + 20), so
            // enemies start outside the ground squads may occupy.
            float required = FrontierLength(wave) + 20f + SpawnBuffer;
            int first = 0;
            // If the route is no longer than required, the whole route is used; otherwise this
            // takes the earliest point whose remaining path length is within required.
            if (required < distanceToGate[route][0])
            {
                first = Routes[route].Length - 2;
                for (int i = 0; i < distanceToGate[route].Length - 1; i++)
                    if (distanceToGate[route][i] <= required) { first = i; break; }
            }
            // Then steps back toward the route start while the point is still within required in
            // straight-line distance of the gate, because a winding route can have a short path
            // length and still end near the gate.
            Vector3 gate = Routes[0][Routes[0].Length - 1];
            while (first > 0 && FlatDistance(Routes[route][first], gate) < required) first--;
            return first;
        }

        /// <summary>
        /// Averages the spawn points of the active routes and moves 32% of the way toward (0, 0,
        /// 155). Example: an average of (0, 0, -50) gives z = -50 + 0.32 × 205 = 15.6.
        /// </summary>
        public Vector3 CouncilFocus(int wave)
        {
            if (Routes == null) return new Vector3(0f, 0f, 130f);
            Vector3 frontier = Vector3.zero;
            int active = 0;
            for (int i = 0; i < Routes.Length; i++)
                if (IsRouteActive(i, wave))
                {
                    frontier += Routes[i][StartSegment(i, wave)];
                    active++;
                }
            frontier /= Mathf.Max(1, active);
            Vector3 result = Vector3.Lerp(frontier, new Vector3(0f, 0f, 155f), 0.32f);
            result.y = 0f;
            return result;
        }

        public bool IsSlotUnlocked(int slot, int wave)
        {
            return Slots != null && slot >= 0 && slot < Slots.Length && IsPositionUnlocked(Slots[slot], wave);
        }

        /// <summary>
        /// Free-placed squads use their stored coordinates; otherwise the slot position, with
        /// Vector3.zero for a null squad or an out-of-range slot.
        /// </summary>
        public Vector3 GetSquadPosition(SquadState squad)
        {
            if (squad == null) return Vector3.zero;
            if (squad.FreePlaced) return new Vector3(squad.X, squad.Y, squad.Z);
            if (Slots == null || squad.Slot < 0 || squad.Slot >= Slots.Length) return Vector3.zero;
            return Slots[squad.Slot];
        }

        public bool IsHighGround(Vector3 p)
        {
            // High if either the point itself or the ground under it is above 1.5.
            return p.y > 1.5f || GroundHeight(p) > 1.5f;
        }

        /// <summary>
        /// Unlocked means inside the combat bounds and either within frontier + 20 (flat) of the
        /// gate or on garrison ground opened for this wave.
        /// </summary>
        public bool IsPositionUnlocked(Vector3 p, int wave)
        {
            if (Routes == null || !WithinCombatGroundBounds(p)) return false;
            Vector3 gate = Routes[0][Routes[0].Length - 1];
            return FlatDistance(p, gate) <= FrontierLength(wave) + 20f || GarrisonGroundUnlocked(p, wave);
        }
    }
}
