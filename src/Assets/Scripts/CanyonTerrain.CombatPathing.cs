/*
 * Answers ground questions for combat movement and builds the boss-forecast visuals on the
 * terrain. CombatGroundClear decides whether a body of a given radius can stand at a quantised
 * point. It caches each answer until the content root changes. CombatGroundSegment samples a
 * straight line against that test and a slope limit. TryCombatGroundPath runs a best-first search
 * over 1-unit cells joined by such segments, kept inside a leash circle. Bridge helpers give deck
 * and ramp heights at the river crossings. Skull markers registered per boss approach are scaled
 * and hit-tested against a camera, and BossApproachForecast supplies them the Warboss corridors
 * and any contract boss.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        // DefineMap fills exactly indices 0-9 and walks r = 4..RouteCount-1.
        public const int RouteCount = 10;
        // The bridge points of the four main roads sit between their approach points at -61 and -41.
        const float RiverCrossingZ = -51f;
        // The 2-unit height grid spans the mountain passes (|x| <= 236) and the 83 x 94 deployment
        // contour (x -164..164, z HeightMinZ..HeightMinZ + 372), which must reach the gate side (z 150).
        const float HeightMinX = -240f, HeightMinZ = -222f;
        /// <summary>
        /// At 2-unit spacing, 241 columns put the last column at x = -240 + 240 * 2 = 240, and 192
        /// rows run from z -222 to -222 + 191 * 2 = 160.
        /// </summary>
        const int HeightColumns = 241, HeightRows = 192;
        // Mesh chunk edge and the longest creature path search; a critter flank leg runs up to ~60.
        const float ChunkSize = 64f;
        // Clear ground kept between the deployment frontier and a route's spawn point.
        const float SpawnBuffer = 10f;
        // Above the grass heights' lower bound (.30) and the 2-unit steep-cell test; TryPlacement's
        // footing limit (normal.y >= .8) allows a grade of .75.
        const float CreatureMaximumGrade = 0.7f;
        // A 2.2-high headstone is centred at this height (RecipeLandmarks), so it stands on the ground.
        const float BossApproachLineWidth = 1.1f;
        // Also the z of route 4's bend between z 55 and 93 (DefineMap).
        const float CritterMinimumLongitudinalTravel = 72f, CritterMinimumOffroadTravel = 40f;
        /// <summary>
        /// The deck is flat at height 1.34 for 12.5 either side of z -51, then a 5-long ramp blends
        /// to terrain. The walkable span is therefore z -68.5 to -33.5, within 4.1 of a crossing's
        /// x.
        /// </summary>
        const float BridgeDeckHeight = 1.34f, BridgeHalfWidth = 4.1f, BridgeHalfLength = 12.5f, BridgeRampLength = 5f;

        /// <summary>
        /// Indexed by route number; CemeteryPlots, BridgebreakerPath and BossApproachForecast.Build
        /// all check for null before using it.
        /// </summary>
        public Vector3[][] Routes { get; private set; }
        public Vector3[] Slots { get; private set; }
        public bool[] SlotIsRidge { get; private set; }
        public ForwardOutpostState[] GunshipForecastForts { get; set; }
        float[] slotDistances;
        Vector3[] river;
        float[][] distanceToGate;
        float longestRoute;
        int[] branchPrefixLengths;
        float[,] terraceHeights;
        Vector3[][] garrisonSpurs, garrisonPaths;
        Rect[] garrisonSpurBounds;
        int[] garrisonChokeIndices;
        bool creatureObstaclesReady;
        List<CemeteryPlot> cemeteryPlots;
        /// <summary>
        /// Fixed seed, so every new instance draws the same sequence.
        /// </summary>
        System.Random random = new System.Random(815);
        static Texture2D surfaceVariation;
        GameObject contentRoot, planningRoot, bossApproachRoot, barrierRoot, brokenRoot, blackwakeRoot;
        /// <summary>
        /// Answers of CombatGroundClear keyed by quantised x, z and radius; emptied whenever
        /// contentRoot is no longer the object recorded in combatClearanceBuild.
        /// </summary>
        readonly Dictionary<long, bool> combatClearance = new Dictionary<long, bool>();
        GameObject combatClearanceBuild;

        /// <summary>
        /// Returns -1 if the point is more than halfLengthZ from z -51 or no crossing x is within
        /// halfWidthX; otherwise the first matching crossing in riverCrossingX order wins.
        /// </summary>
        public static int RiverCrossingIndex(Vector3 p, float halfWidthX, float halfLengthZ)
        {
            if (Mathf.Abs(p.z - RiverCrossingZ) > halfLengthZ) return -1;
            for (int i = 0; i < riverCrossingX.Length; i++)
                if (Mathf.Abs(p.x - riverCrossingX[i]) <= halfWidthX) return i;
            return -1;
        }
        public static float RiverCrossingX(int index) { return riverCrossingX[index]; }

        /// <summary>
        /// Non-finite points are rejected before the box test of |x| &lt;= 160 and z from -220 to
        /// 150.
        /// </summary>
        public static bool WithinCombatGroundBounds(Vector3 p)
        {
            return Finite(p) && Mathf.Abs(p.x) <= 160f && p.z >= -220f && p.z <= 150f;
        }

        static bool NearMountainPass(Vector3 p, float radius)
        {
            // Being near either of the two mountain lines is enough.
            return PassDistance(p, mountainLines[0]) < radius || PassDistance(p, mountainLines[1]) < radius;
        }

        // Outside the valley walls the passes are cut through high ground; their floor stays level.
        // 9 is the rise that BuildMountainPass sinks its cliffs by.
        static float MountainPassRidgeHeight(Vector3 p)
        {
            // outside rises smoothly from 0 at |x| 156 to 1 at |x| 170, so inside the valley the
            // ridge adds nothing.
            float outside = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(156f, 170f, Mathf.Abs(p.x)));
            if (outside <= 0f) return 0f;
            float pass = Mathf.Min(PassDistance(p, mountainLines[0]), PassDistance(p, mountainLines[1]));
            float floor = MountainPassFloorWidth(p);
            // The rise is 0 up to one unit inside the pass floor width and reaches the full 9 *
            // outside at 9 units beyond it; e.g. at |x| >= 170 and far from both passes the ridge
            // is 9.
            return 9f * outside * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(floor - 1f, floor + 9f, pass));
        }

        bool TryBridgeWalkHeight(Vector3 p, out float height)
        {
            height = 0f;
            // Points outside the deck-plus-ramp footprint return false with height 0, so callers
            // keep their own height.
            if (RiverCrossingIndex(p, BridgeHalfWidth, BridgeHalfLength + BridgeRampLength) < 0) return false;
            // along is the distance past the deck end; e.g. z -61 gives 10 - 12.5 = -2.5, on the
            // deck at 1.34. z -66 gives 2.5, halfway down the ramp, so the height is midway
            // between 1.34 and the terrain.
            float along = Mathf.Abs(p.z - RiverCrossingZ) - BridgeHalfLength;
            height = along <= 0f ? BridgeDeckHeight : Mathf.Lerp(BridgeDeckHeight, TerrainHeight(p), along / BridgeRampLength);
            return true;
        }

        void UpdateBridgeRouteHeights()
        {
            // Overwrites y in place on route points inside a bridge footprint and leaves the
            // others unchanged; Routes must already be set.
            foreach (Vector3[] route in Routes)
                for (int i = 0; i < route.Length; i++)
                    if (TryBridgeWalkHeight(route[i], out float height)) route[i].y = height;
        }

        void BuildBridgeRamps(Group g, float x)
        {
            // Runs once for the south end (-1) and once for the north end (+1) of the deck.
            for (int end = -1; end <= 1; end += 2)
            {
                float deckZ = RiverCrossingZ + end * BridgeHalfLength, footZ = deckZ + end * BridgeRampLength;
                float footY = TerrainHeight(new Vector3(x, 0f, footZ));
                Vector3 deckL = new Vector3(x - BridgeHalfWidth, BridgeDeckHeight, deckZ), deckR = new Vector3(x + BridgeHalfWidth, BridgeDeckHeight, deckZ);
                Vector3 footL = new Vector3(x - BridgeHalfWidth, footY, footZ), footR = new Vector3(x + BridgeHalfWidth, footY, footZ);
                Batch ramp = g["woodLight"];
                // The vertex order is mirrored for the other end, since that ramp runs the
                // opposite way along z.
                if (end > 0) ramp.Quad(deckL, footL, footR, deckR); else ramp.Quad(footL, deckL, deckR, footR);
                foreach (Vector3 top in new[] { deckL, deckR })
                {
                    Vector3 foot = top.x < x ? footL : footR, low = new Vector3(top.x, footY, deckZ);
                    // Each side triangle is added in both windings so it shows from either side.
                    ramp.Tri(top, foot, low); ramp.Tri(top, low, foot);
                }
            }
        }

        // The Blackwake waves open the ashland fissures around the boulders.
        void RefreshBlackwakeGround(int wave)
        {
            if (contentRoot == null) return;
            // Builds the fissures once, and again only when the root is missing or no longer sits
            // under the current contentRoot.
            if (blackwakeRoot == null || blackwakeRoot.transform.parent != contentRoot.transform)
            {
                blackwakeRoot = new GameObject("Blackwake ashland fissures");
                blackwakeRoot.transform.SetParent(contentRoot.transform, false);
                var g = new Group();
                foreach (Vector3 boulder in ashlandBoulders)
                    for (int i = 0; i < 3; i++)
                    {
                        // Three cracks per boulder, 2.1 radians apart and rotated by the boulder's
                        // x. Each runs from 2.5 to 8 units out, with its midpoint pushed 0.8
                        // sideways.
                        float angle = i * 2.1f + boulder.x;
                        Vector3 d = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)), bend = new Vector3(-d.z, 0f, d.x) * 0.8f;
                        Vector3 a = boulder + d * 2.5f, b = boulder + d * 5f + bend, c = boulder + d * 8f;
                        a.y = GroundHeight(a); b.y = GroundHeight(b); c.y = GroundHeight(c);
                        Ribbon(g["blightCrack"], new[] { a, b, c }, 0.22f, 0.04f);
                    }
                Emit(g, blackwakeRoot.transform, "Blackwake fissures", false, false);
            }
            // Visibility is re-evaluated on each call, so a change of wave only toggles the
            // existing mesh.
            blackwakeRoot.SetActive(BattleSimulation.BlackwakeWave(wave));
        }

        // Every plot's skeleton rises from its grave slab, steps into the aisle and joins route 4.
        public IReadOnlyList<CemeteryPlot> CemeteryPlots
        {
            get
            {
                // Built once and cached. Before Routes exist, it returns an empty array without
                // caching, so a later call after the map is defined still builds the plots.
                if (cemeteryPlots != null || Routes == null) return (IReadOnlyList<CemeteryPlot>)cemeteryPlots ?? Array.Empty<CemeteryPlot>();
                cemeteryPlots = new List<CemeteryPlot>();
                Vector3[] road = Routes[4];
                foreach (Vector3 grave in cemeteryGraves)
                {
                    // origin is 1 unit toward +z from the grave and aisle is 5 units; both are
                    // dropped to ground height.
                    Vector3 origin = grave + Vector3.forward, aisle = grave + Vector3.forward * 5f;
                    origin.y = GroundHeight(origin); aisle.y = GroundHeight(aisle);
                    // join is the route 4 point nearest the aisle. JoinSegment is the next index,
                    // clamped to the last point: e.g. join 7 on a 20-point road gives 8, and join
                    // 19 gives 19.
                    int join = NearestIndex(road, aisle);
                    Vector3[] walkout = SampleCreaturePath(new[] { origin, aisle, road[join] });
                    float length = 0f;
                    // WalkoutLength sums horizontal distances along the sampled path, ignoring
                    // height.
                    for (int i = 1; i < walkout.Length; i++) length += FlatDistance(walkout[i - 1], walkout[i]);
                    cemeteryPlots.Add(new CemeteryPlot { Headstone = grave, Origin = origin, Join = road[join], Walkout = walkout,
                        JoinSegment = Mathf.Min(join + 1, road.Length - 1), WalkoutLength = length });
                }
                return cemeteryPlots;
            }
        }

        void BuildCemeteryGraveForecast(Group g)
        {
            foreach (CemeteryPlot plot in CemeteryPlots)
            {
                Ring(g["goldGlow"], plot.Origin + Vector3.up * 0.22f, 1.3f, 1.05f, 24);
                Ribbon(g["routeDim"], plot.Walkout, 0.3f, 0.18f);
            }
        }

        public Vector3[] BridgebreakerPath()
        {
            // The wave 5 offer supplies the route and enemy kind; with no offer or no routes the
            // path is empty.
            BountyContractState offer = BountyContracts.Offer(5, this);
            if (offer == null || Routes == null) return Array.Empty<Vector3>();
            Vector3[] route = IngressPath(offer.Route, 5, offer.Kind);
            var path = new List<Vector3>();
            foreach (Vector3 point in route)
            {
                // Stops at the first point within 12 of the barrier and drops the rest, even if
                // the route later swings away. The path then ends on the barrier at ground height.
                if (FlatDistance(point, BarrierPosition) < 12f) break;
                path.Add(point);
            }
            Vector3 seal = BarrierPosition; seal.y = GroundHeight(seal);
            path.Add(seal);
            return path.ToArray();
        }

        void RegisterBossApproach(BossApproach approach)
        {
            // Picks the route whose current-wave starting point is flat-nearest the spawn; ties
            // keep the lower route index.
            int route = 0;
            for (int r = 1; r < Routes.Length; r++)
                if (FlatDistance(Routes[r][StartSegment(r, currentWave)], approach.Spawn) < FlatDistance(Routes[route][StartSegment(route, currentWave)], approach.Spawn)) route = r;
            string details;
            // Optional is set only on the contract-boss entry from BossApproachForecast.Build, so
            // this branch reads the current wave's offer for its name.
            if (approach.Optional)
            {
                BountyContractState offer = BountyContracts.Offer(currentWave, this);
                details = "MILESTONE BOSS · " + (offer != null ? offer.Name.ToUpperInvariant() : "CONTRACT") + "\nSpawns at " + RouteName(route)
                    + ". Follow the thick red route to the Stone Seal.";
            }
            else details = "BOSS APPROACH · " + RouteName(route) + "\nA boss marches this red route toward the gates.";
            GameObject icon = new GameObject("Boss skull entrance " + route);
            icon.transform.SetParent(bossApproachRoot.transform, false);
            icon.transform.position = approach.Spawn + Vector3.up * 6f;
            TextMesh mesh = icon.AddComponent<TextMesh>();
            // Falls back to the built-in font when the Fonts/Body resource is absent.
            mesh.font = Resources.Load<Font>("Fonts/Body") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            mesh.fontSize = 64; mesh.characterSize = 1f; mesh.anchor = TextAnchor.LowerCenter; mesh.alignment = TextAlignment.Center;
            mesh.text = "☠"; mesh.color = new Color(1f, 0.35f, 0.35f);
            // A TextMesh draws through its font's material, so the renderer needs that material
            // assigned.
            icon.GetComponent<MeshRenderer>().sharedMaterial = mesh.font.material;
            // Details is the text BossApproachTooltip returns for this marker.
            bossSpawnMarkers.Add(new BossSpawnMarker { Icon = icon.transform, Spawn = approach.Spawn, Details = details });
        }

        void UpdateBossSpawnSkulls(Camera camera)
        {
            if (bossApproachRoot == null || !bossApproachRoot.activeInHierarchy) return;
            // With at least 600 pixels used, the icon stops growing in world size once the screen
            // is shorter than that.
            float pixels = Mathf.Max(600, camera.pixelHeight);
            foreach (BossSpawnMarker marker in bossSpawnMarkers)
            {
                if (marker.Icon == null) continue;
                Vector3 view = camera.WorldToViewportPoint(marker.Icon.position);
                marker.Icon.rotation = camera.transform.rotation;
                // worldPerPixel is the world height one pixel covers at the icon's depth. E.g.
                // orthographic size 50 on 1000 pixels gives 0.1, so the scale is 30 * 0.1 / 1.8 ≈
                // 1.67, clamped to .25-18.
                float worldPerPixel = camera.orthographic ? 2f * camera.orthographicSize / pixels
                    : 2f * Mathf.Max(1f, view.z) * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f) / pixels;
                marker.Icon.localScale = Vector3.one * Mathf.Clamp(30f * worldPerPixel / 1.8f, .25f, 18f);
            }
        }

        // guiPoint is in screen pixels, y up, as WorldToScreenPoint returns.
        public string BossApproachTooltip(Camera view, Vector2 guiPoint)
        {
            // Returns null with no camera, no root, or hidden markers.
            if (view == null || bossApproachRoot == null || !bossApproachRoot.activeInHierarchy) return null;
            foreach (BossSpawnMarker marker in bossSpawnMarkers)
            {
                if (marker.Icon == null) continue;
                Vector3 screen = view.WorldToScreenPoint(marker.Icon.position);
                // A hit needs the icon in front of the camera and the pointer within 24 pixels of
                // its anchor; the first marker in registration order wins.
                if (screen.z > 0f && (new Vector2(screen.x, screen.y) - guiPoint).sqrMagnitude < 24f * 24f) return marker.Details;
            }
            return null;
        }

        public void SetBossApproachesVisible(bool visible)
        {
            // Stored even before the root exists.
            bossApproachesVisible = visible;
            if (bossApproachRoot != null) bossApproachRoot.SetActive(visible);
        }

        // Soldier-scale ground: inside the valley or a mountain pass, out of the river unless on a deck,
        // clear of the garrison pads and of every obstacle taller than a step by the body's radius.
        // The base road (2.45 either side of a main route) stays open up to the gate: marching columns fall back to it.
        public bool CombatGroundClear(Vector3 point, float radius)
        {
            // Garrison footprints are checked ahead of the cache and are never cached.
            if (!Finite(point) || GarrisonFootprintBlocked(point, radius)) return false;
            if (combatClearanceBuild != contentRoot) { combatClearance.Clear(); combatClearanceBuild = contentRoot; }
            // Position snaps to quarter units and radius to 0.05. E.g. (10.13, -3.4) with radius
            // 0.62 gives 41, -14 and 12, then becomes point (10.25, -3.5) with radius 0.6.
            int qx = Mathf.RoundToInt(point.x * 4), qz = Mathf.RoundToInt(point.z * 4), qr = Mathf.RoundToInt(radius * 20);
            // Keys stay distinct while qx and qz lie in -4000..3999 and qr in 0..999, i.e. |x|,
            // |z| under 1000 and radius under 50.
            long key = ((qx + 4000L) * 8000L + qz + 4000L) * 1000L + qr;
            if (combatClearance.TryGetValue(key, out bool cached)) return cached;
            // Later tests use the snapped values, so every query in one cache bucket gets the same
            // answer.
            point.x = qx * .25f; point.z = qz * .25f; radius = qr * .05f;
            bool road = MainRoadDistance(point) < 2.45f;
            // The point must be in the valley box, a mountain pass or on the base road. It must
            // also be on a bridge or at least 6.2 plus the radius from the river.
            bool clear = (WithinCombatGroundBounds(point) || MountainPassGround(point) || road)
                && (IsBridge(point, radius) || RiverDistance(point) >= 6.2f + radius);
            if (clear)
            {
                // Obstacles are indexed into 2-unit cells, and the scan covers cells within radius
                // - 0.5 of the point. An obstacle blocks only if its top is over 0.5 above this
                // ground and it overlaps the body.
                IndexCreatureObstacles();
                float ground = GroundHeight(point), reach = Mathf.Max(0f, radius - .5f);
                int minX = Mathf.RoundToInt((point.x - reach) / 2), maxX = Mathf.RoundToInt((point.x + reach) / 2);
                int minZ = Mathf.RoundToInt((point.z - reach) / 2), maxZ = Mathf.RoundToInt((point.z + reach) / 2);
                for (int x = minX; x <= maxX && clear; x++)
                    for (int z = minZ; z <= maxZ && clear; z++)
                        if (creatureObstacles.TryGetValue(CreatureCell(x, z), out List<PlacementObstacle> local))
                            foreach (PlacementObstacle obstacle in local)
                                if (obstacle.Top > ground + .5f && FlatDistance(point, obstacle.Position) < obstacle.Radius + radius) { clear = false; break; }
                // Road points pass the obstacle test regardless, but still had to pass the bounds
                // and river test.
                clear = clear || road;
            }
            combatClearance[key] = clear;
            return clear;
        }

        public bool CombatGroundSegment(Vector3 from, Vector3 to, float clearance)
        {
            // Samples at most 0.5 apart; e.g. 3.2 units gives 7 steps.
            int steps = Mathf.Max(1, Mathf.CeilToInt(FlatDistance(from, to) / .5f));
            Vector3 previous = from; previous.y = GroundHeight(previous);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 point = Vector3.Lerp(from, to, (float)i / steps); point.y = GroundHeight(point);
                // The start point is never tested for clearance, only its height. The first
                // blocked sample or a climb above 0.7 per unit plus .015 fails; e.g. samples 0.46
                // apart may differ by at most 0.337.
                if (!CombatGroundClear(point, clearance) || Mathf.Abs(point.y - previous.y) > CreatureMaximumGrade * Mathf.Max(.01f, FlatDistance(point, previous)) + .015f) return false;
                previous = point;
            }
            return true;
        }

        // Waypoints after `from` to `goal` on a 1 m grid, never leaving the leash circle around anchor.
        public bool TryCombatGroundPath(Vector3 from, Vector3 goal, Vector3 anchor, float leashRadius, float bodyRadius, out Vector3[] path)
        {
            path = null; goal.y = GroundHeight(goal);
            // A goal outside the leash or blocked fails at once; a clear straight segment returns
            // the goal alone.
            if (FlatDistance(goal, anchor) > leashRadius || !CombatGroundClear(goal, bodyRadius)) return false;
            if (CombatGroundSegment(from, goal, bodyRadius)) { path = new[] { goal }; return true; }
            // The search starts from any cell point around `from` that it can step to, and ends at any that can step to the goal.
            var nodes = new Dictionary<int, CreatureNode>(); var open = new List<CreatureNode>();
            // Seeds are the up to nine rounded cells around `from` that a straight segment can
            // reach, each with its flat distance as cost.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    int key = CombatCell(from + new Vector3(dx, 0f, dz)); Vector3 cell = CombatCellPoint(key);
                    if (nodes.ContainsKey(key) || !CombatGroundSegment(from, cell, bodyRadius)) continue;
                    float cost = FlatDistance(from, cell);
                    var root = new CreatureNode { Key = key, Parent = -1, Cost = cost, Estimate = cost + FlatDistance(cell, goal) };
                    nodes.Add(key, root); open.Add(root);
                }
            int searched = 0;
            // Capped at 4000 expansions; running out of budget or open cells returns false with
            // path null.
            while (open.Count > 0 && searched++ < 4000)
            {
                // Linear scan for the lowest estimate (cost plus straight-line distance to goal).
                // Improved nodes are edited in place, so a key sits in open at most once.
                int bestIndex = 0; for (int i = 1; i < open.Count; i++) if (open[i].Estimate < open[bestIndex].Estimate) bestIndex = i;
                CreatureNode current = open[bestIndex]; open.RemoveAt(bestIndex); if (current.Closed) continue; current.Closed = true;
                Vector3 point = CombatCellPoint(current.Key);
                // Finishes on the first popped cell within 1.5 of the goal that reaches it
                // directly.
                if (FlatDistance(point, goal) < 1.5f && CombatGroundSegment(point, goal, bodyRadius))
                {
                    var points = new List<Vector3> { goal };
                    // Walks parent keys back to a seed, whose Parent is -1, then adds `from` and
                    // reverses into start-to-goal order.
                    for (CreatureNode node = current; ; node = nodes[node.Parent]) { points.Add(CombatCellPoint(node.Key)); if (node.Parent == -1) break; }
                    points.Add(from); points.Reverse();
                    var result = new List<Vector3>();
                    // Shortcuts the chain: from each kept point it tries up to six points ahead,
                    // farthest first, and jumps to the first reachable by a straight segment. The
                    // result omits `from` and ends at the goal.
                    for (int index = 0; index < points.Count - 1;)
                    {
                        int chosen = index + 1;
                        for (int farther = Mathf.Min(index + 6, points.Count - 1); farther > index + 1; farther--)
                            if (CombatGroundSegment(points[index], points[farther], bodyRadius)) { chosen = farther; break; }
                        result.Add(points[chosen]); index = chosen;
                    }
                    path = result.ToArray(); return true;
                }
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        Vector3 next = point + new Vector3(dx, 0f, dz);
                        // Every neighbour must stay inside the leash and be reachable by a
                        // straight segment.
                        if (FlatDistance(next, anchor) > leashRadius || !CombatGroundSegment(point, next, bodyRadius)) continue;
                        int nextKey = CombatCell(next);
                        // Diagonal steps cost √2, straight ones 1.
                        float cost = current.Cost + (dx != 0 && dz != 0 ? 1.41421356f : 1f);
                        if (nodes.TryGetValue(nextKey, out CreatureNode existing))
                        {
                            // A cheaper route to an open cell rewrites its cost, parent and
                            // estimate; closed cells are never reopened.
                            if (!existing.Closed && cost < existing.Cost) { existing.Cost = cost; existing.Parent = current.Key; existing.Estimate = cost + FlatDistance(next, goal); }
                        }
                        else
                        {
                            existing = new CreatureNode { Key = nextKey, Parent = current.Key, Cost = cost, Estimate = cost + FlatDistance(next, goal) };
                            nodes.Add(nextKey, existing); open.Add(existing);
                        }
                    }
            }
            return false;
        }
        /// <summary>
        /// Packs rounded x and z into one int, and CombatCellPoint decodes it correctly while x
        /// &gt;= -2000 and z lies in -2000..1999.
        /// </summary>
        static int CombatCell(Vector3 p) { return (Mathf.RoundToInt(p.x) + 2000) * 4000 + Mathf.RoundToInt(p.z) + 2000; }
        Vector3 CombatCellPoint(int key)
        {
            // Decodes to whole-unit x and z, then takes the ground height there.
            var p = new Vector3(key / 4000 - 2000, 0f, key % 4000 - 2000);
            p.y = GroundHeight(p);
            return p;
        }
    }

    // Boss-only corridors for the planning map: each Warboss column and the milestone contract boss.
    public static class BossApproachForecast
    {
        /// <summary>
        /// Lazily yields one approach per route that carries a non-garrison Warboss, skipping
        /// repeats on a route. It then yields the contract boss if the wave has one; wave 5 uses
        /// BridgebreakerPath, which ends at the Stone Seal.
        /// </summary>
        public static IEnumerable<BossApproach> Build(CanyonTerrain map, int wave, int players)
        {
            if (map.Routes == null) yield break;
            EnemySpawn[] composition = BattleSimulation.RankedComposition(wave, players);
            int[] routes = BattleSimulation.RouteAssignments(wave, players, composition);
            int[] garrison = BattleSimulation.GarrisonAssignments(wave, players, composition);
            var drawn = new HashSet<int>();
            for (int i = 0; i < composition.Length; i++)
                if (composition[i].Kind == EnemyKind.Warboss && garrison[i] < 0 && drawn.Add(routes[i]))
                    yield return new BossApproach { Spawn = map.SpawnPosition(routes[i], wave, EnemyKind.Warboss),
                        Path = map.IngressPath(routes[i], wave, EnemyKind.Warboss) };
            // The contract boss comes last and is marked Optional, which RegisterBossApproach uses
            // to word its tooltip.
            BountyContractState offer = BountyContracts.Offer(wave, map);
            if (offer == null) yield break;
            Vector3 spawn = map.SpawnPosition(offer.Route, wave, offer.Kind);
            yield return new BossApproach { Spawn = spawn, Optional = true,
                Path = wave == 5 ? map.BridgebreakerPath() : map.IngressPath(offer.Route, wave, offer.Kind) };
        }
    }
}
