/*
 * Sizes unit formations, decides whether a formation may be deployed at a point on the canyon
 * ground, and builds the planning overlay that shows enemy approaches, the deployment frontier and
 * labels. Placement starts from a camera ray through TrySurface, which accepts only hits on
 * colliders in the surfaces set. TryPlacement then checks every member's footing against bounds,
 * unlock state, the garrison pad, slope, cliff edges, the river, the barrier and the recorded
 * obstacles. DefineTerraces fills the terraceHeights grid that TerrainHeight interpolates and
 * BuildPosts meshes; TerrainHeight returns 0 until that grid exists. SetWave and SetForecastParty
 * rebuild the overlay once contentRoot exists, and BreakBarrier swaps the intact barrier for its
 * rubble.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    /// <summary>Valley cliffs, old road, central river and stone barrier.</summary>
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        /// <summary>
        /// Radius of a circle around the formation centre that encloses every member's body: the
        /// farthest member offset plus one body radius. For example, a farthest offset of 2.0 and a
        /// body radius of 0.5 give 2.5. FormationsOverlap uses this as a quick rejection bound.
        /// </summary>
        public static float FootprintRadius(UnitKind kind, int star = 1)
        {
            // A star outside 1–3 is treated as the nearest end, so 0 behaves as 1 and 5 behaves as
            // 3.
            star = Mathf.Clamp(star, 1, 3);
            int count = CouncilModel.MemberCount(kind, star);
            float body = MemberBodyRadius(kind, star);
            float spread = 0f;
            for (int i = 0; i < count; i++)
                spread = Mathf.Max(spread, BattleSimulation.MemberOffset(i, count, kind).magnitude);
            return spread + body;
        }

        /// <summary>
        /// Checks run in order, so the named kinds keep their fixed sizes even when they have a
        /// single member. Other solo units get 1.1 (AetherColossus) or 0.94, and members of
        /// multi-member formations get 0.43. Every value is multiplied by FriendlyScale for the
        /// clamped star.
        /// </summary>
        public static float MemberBodyRadius(UnitKind kind, int star = 1)
        {
            float scale = BattlePresentation.FriendlyScale(Mathf.Clamp(star, 1, 3));
            if (kind == UnitKind.IronrootAncient) return 1.5f * scale;
            if (kind == UnitKind.DawnKnight || kind == UnitKind.ScoutBrigade) return 0.86f * scale;
            if (CouncilModel.MemberCount(kind, star) == 1)
                return (kind == UnitKind.AetherColossus ? 1.1f : 0.94f) * scale;
            return 0.43f * scale;
        }

        public static bool FormationsOverlap(UnitKind firstKind, int firstStar, Vector3 first,
                                             UnitKind secondKind, int secondStar, Vector3 second)
        {
            // Centres more than 2.5 apart vertically are treated as being on different levels,
            // such as an overlook above the valley floor, and never overlap.
            if (Mathf.Abs(first.y - second.y) > 2.5f) return false;
            // If the centres are at least the sum of both footprint radii apart, no pair of
            // members can touch, so the per-member test below is skipped.
            if (FlatDistance(first, second) >= FootprintRadius(firstKind, firstStar)
                                               + FootprintRadius(secondKind, secondStar))
                return false;
            int firstCount = CouncilModel.MemberCount(firstKind, firstStar);
            int secondCount = CouncilModel.MemberCount(secondKind, secondStar);
            // Two members collide when they are closer than the sum of their body radii plus a
            // 0.12 gap. For two 0.43×scale members this is 0.86×scale + 0.12.
            float clearance = MemberBodyRadius(firstKind, firstStar)
                              + MemberBodyRadius(secondKind, secondStar) + 0.12f;
            // Offsets are turned 180° about Y, the same way TryPlacement turns them, so both
            // methods test the same member positions.
            Quaternion reverse = Quaternion.Euler(0f, 180f, 0f);
            // Every member of the first formation is tested against every member of the second, so
            // the cost is firstCount × secondCount distance checks.
            for (int a = 0; a < firstCount; a++)
                for (int b = 0; b < secondCount; b++)
                    if (FlatDistance(
                            first + reverse * BattleSimulation.MemberOffset(a, firstCount, firstKind),
                            second + reverse * BattleSimulation.MemberOffset(b, secondCount, secondKind)) < clearance)
                        return true;
            return false;
        }

        public bool TryPickGround(Ray ray, out Vector3 point)
        {
            // Only colliders registered in surfaces count as ground, up to 1500 units along the
            // ray. On a miss the point is Vector3.zero and the result is false.
            RaycastHit hit; bool found = TrySurface(ray, 1500f, out hit);
            point = found ? hit.point : Vector3.zero;
            return found;
        }

        public bool TryPickPlacement(Ray ray, UnitKind kind, out Vector3 snapped, out string reason, int star = 1)
        {
            snapped = Vector3.zero;
            RaycastHit hit;
            // A ray that hits no registered surface fails before any placement rule runs, and
            // snapped is left at zero.
            if (!TrySurface(ray, 1500f, out hit)) {
                reason = "Point at open valley ground or a level overlook.";
                return false;
            }
            return TryPlacement(hit.point, kind, out snapped, out reason, star);
        }

        /// <summary>
        /// The cheap map-level checks on the desired point run first. A vertical probe then snaps
        /// the point onto a real surface, and after that each member is tested individually. The
        /// first failing rule returns false with a player-facing reason; on success snapped holds
        /// the probed surface point.
        /// </summary>
        public bool TryPlacement(Vector3 desired, UnitKind kind, out Vector3 snapped, out string reason, int star = 1)
        {
            snapped = desired; reason = "";
            if (!WithinCombatGroundBounds(desired)) {
                reason = "Choose ground inside the valley, ahead of the stronghold.";
                return false;
            }
            if (!IsPositionUnlocked(desired, currentWave)) {
                reason = "This region opens as the campaign advances.";
                return false;
            }
            RaycastHit groundHit;
            // The probe starts at y = 115 and reaches 160 units down, so it finds surfaces between
            // y = 115 and y = −45.
            if (!TrySurface(new Ray(new Vector3(desired.x, 115f, desired.z), Vector3.down), 160f, out groundHit)) {
                reason = "There is no solid ground here.";
                return false;
            }
            snapped = groundHit.point;
            // A surface hit more than 0.15 away from GroundHeight means the ray struck scenery
            // standing on the terrain, such as a cliff top, instead of the walkable ground.
            if (Mathf.Abs(groundHit.point.y - GroundHeight(groundHit.point)) > 0.15f) {
                reason = "Choose open hillside terrain, not the top of cliff scenery.";
                return false;
            }
            // A normal.y below 0.8 means a slope steeper than about 36.9° (acos 0.8).
            if (groundHit.normal.y < 0.8f) {
                reason = "Choose a gentler slope for the soldiers' footing.";
                return false;
            }
            int count = CouncilModel.MemberCount(kind, star);
            float radius = MemberBodyRadius(kind, star);
            // The margin is the probe distance for the edge checks below, and it also widens the
            // river test. A solo unit with radius 0.94 gets 0.94 × 0.82 ≈ 0.77; a multi-member
            // unit with radius 0.43 gets about 0.27.
            float margin = radius * (count == 1 ? 0.82f : 0.62f);
            // Formation vectors point from the defender toward the oncoming enemy.
            Quaternion reverse = Quaternion.Euler(0f, 180f, 0f);
            for (int index = 0; index < count; index++) {
                Vector3 member = snapped + reverse * BattleSimulation.MemberOffset(index, count, kind);
                // The formation centre can be unlocked while an outlying member is not, so every
                // member position is checked again.
                if (!IsPositionUnlocked(member, currentWave)) {
                    reason = "Keep every soldier inside the deployment boundary.";
                    return false;
                }
                if (GarrisonFootprintBlocked(member, radius)) {
                    reason = "Leave the garrison building pad clear; deploy beside its approach.";
                    return false;
                }
                RaycastHit footing;
                // Each member gets its own downward probe from the same height. A miss or a slope
                // steeper than the 0.8 normal limit rejects the whole formation.
                if (!TrySurface(new Ray(new Vector3(member.x, 115f, member.z), Vector3.down),
                        160f, out footing) || footing.normal.y < 0.8f) {
                    reason = "A soldier needs solid, gently sloping ground.";
                    return false;
                }
                if (Mathf.Abs(footing.point.y - GroundHeight(member)) > 0.15f) {
                    reason = "A soldier overlaps raised cliff scenery; shift onto the hillside.";
                    return false;
                }
                // A side-only collision above/below the sampled surface indicates
                // the formation straddles a cliff edge or another obstacle.
                float sampled = snapped.y - (groundHit.normal.x * (member.x - snapped.x)
                    + groundHit.normal.z * (member.z - snapped.z))
                    / Mathf.Max(0.1f, groundHit.normal.y);
                // The sampled value is the height of the plane through the centre hit, with its
                // normal, at the member's x and z. The 0.1 floor keeps the division finite.
                // Example: normal (0.6, 0.8, 0) and a member 2 units along +x give snapped.y −
                // 1.5, and the member's real footing must be within 1.05 of that.
                if (Mathf.Abs(footing.point.y - sampled) > 1.05f) {
                    reason = "The formation straddles a sharp cliff; shift it onto the slope.";
                    return false;
                }
                // IsBridge reduces both limits it passes to RiverCrossingIndex by margin, so a
                // member counts as on a bridge only when it is well inside the deck. Anywhere else
                // it must stay at least 6.2 + margin from the river.
                if (!IsBridge(footing.point, margin) && RiverDistance(footing.point) < 6.2f + margin) {
                    reason = "Keep soldiers out of the river; use a bridge deck.";
                    return false;
                }
                // The barrier blocks placement only while it is intact. Once BreakBarrier sets
                // BarrierBroken, this check is skipped.
                if (!BarrierBroken && FlatDistance(footing.point, BarrierPosition) < 2f + radius) {
                    reason = "A soldier overlaps the stone barricade.";
                    return false;
                }
                for (int o = 0; o < obstacles.Count; o++)
                    if (FlatDistance(footing.point, obstacles[o].Position) < obstacles[o].Radius + radius) {
                        // Inside an obstacle's radius, a tree always blocks. A rock blocks only
                        // when the footing is more than 0.12 below its top, so standing on top of
                        // a rock is allowed.
                        if (obstacles[o].Tree || footing.point.y < obstacles[o].Top - 0.12f) {
                            reason = obstacles[o].Tree
                                ? "A soldier overlaps a tree or ruin."
                                : "A soldier overlaps the side of a rock.";
                            return false;
                        }
                    }
                // A visible sloped edge beside the centre is a cliff/river drop-off
                // even when the centre happens to stand on a flat platform.
                for (int cardinal = 0; cardinal < 4; cardinal++) {
                    // The four probes lie margin units from the footing, toward +Z, +X, −Z and −X.
                    // Each probe needs a surface with normal.y of at least 0.78 and a height
                    // within margin × 0.8 + 0.18 of the footing. With a margin of 0.77 that
                    // tolerance is about 0.80.
                    Vector3 side = footing.point + Quaternion.Euler(0f, cardinal * 90f, 0f)
                        * Vector3.forward * margin;
                    RaycastHit sideHit;
                    if (!TrySurface(new Ray(new Vector3(side.x, 115f, side.z), Vector3.down),
                            160f, out sideHit) || sideHit.normal.y < 0.78f
                         || Mathf.Abs(sideHit.point.y - footing.point.y) > margin * 0.8f + 0.18f) {
                        reason = "Move slightly inward so every soldier has supported footing.";
                        return false;
                    }
                }
            }
            // The returned x and z come from the centre probe hit, not from the requested point.
            snapped.y += 0.02f; return true;
        }

        private bool TrySurface(Ray ray, float distance, out RaycastHit closest)
        {
            // best starts just past the ray length, so the method returns true only when some
            // registered surface was hit within range.
            closest = default(RaycastHit); float best = distance + 1f;
            // Results go into the shared pickHits buffer, so hits beyond its capacity are dropped
            // and the buffer is overwritten by the next call. closest is a struct copy taken
            // before that happens. All layers are tested and trigger colliders are ignored.
            int hitCount = Physics.RaycastNonAlloc(ray, pickHits, distance, ~0,
                QueryTriggerInteraction.Ignore);
            for (int h = 0; h < hitCount; h++)
                if (pickHits[h].distance < best && surfaces.Contains(pickHits[h].collider)) {
                    closest = pickHits[h]; best = closest.distance;
                }
            return best <= distance;
        }

        private static bool Finite(Vector3 p) { return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
            && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z); }

        private static bool IsBridge(Vector3 p, float margin = 0f)
        {
            // A non-negative index means a crossing was found. With the default margin of 0 the
            // limits passed in are 3.7 and 11.3.
            return RiverCrossingIndex(p, 3.7f - margin, 11.3f - margin) >= 0;
        }

        private static bool IsSolidMaterial(string material)
        {
            // Only the names listed here count as solid. Any other string, including null, falls
            // to the default case and returns false.
            switch (material) {
                case "ground": case "meadow": case "groundLight": case "moss": case "road": case "wood":
                case "roadEdge": case "roadStone": case "stoneDark": case "woodLight": case "stone":
                case "stoneLight": case "trailSupport":
                case "cityPlaster": case "cityTrim": case "cityDoor": case "cityStone":
                case "cityStoneShade": case "cityDoorLight":
                    return true;
                default:
                    return false;
            }
        }

        public void SetWave(int wave)
        {
            // Waves are limited to 1–25. The early return needs planningRoot to exist, so the
            // first call always builds the overlay even when the wave number is unchanged.
            int clamped = Mathf.Clamp(wave, 1, 25);
            if (clamped == currentWave && planningRoot != null) return;
            currentWave = clamped;
            RefreshBlackwakeGround(currentWave);
            // BuildPlanning attaches its roots under contentRoot, so it runs only once contentRoot
            // exists. The ground refresh above runs either way.
            if (contentRoot != null) BuildPlanning();
        }

        /// <summary>Refreshes configured approach counts for a different co-op party.</summary>
        public void SetForecastParty(int players)
        {
            // Parties are limited to 1–4 players. An unchanged count does nothing, and a changed
            // count rebuilds the forecast only when contentRoot exists.
            players = Mathf.Clamp(players, 1, 4);
            if (players == forecastPlayers) return;
            forecastPlayers = players;
            if (contentRoot != null) BuildPlanning();
        }

        /// <summary>
        /// distanceToGate holds, for each route vertex, its remaining distance to the gate, so the
        /// values fall along the path. The loop finds the first segment whose far end is no farther
        /// than remaining and interpolates inside it. Example: distances [30, 20, 10, 0] and
        /// remaining 15 select segment 1–2 with f = 0.5, its midpoint. A remaining value below
        /// every distance returns the last point with a forward direction.
        /// </summary>
        private Vector3 PointAtDistance(int route, float remaining, out Vector3 direction)
        {
            Vector3[] path = Routes[route];
            for (int i = 0; i < path.Length - 1; i++) {
                if (distanceToGate[route][i + 1] <= remaining) {
                    float f = Mathf.InverseLerp(distanceToGate[route][i], distanceToGate[route][i + 1],
                        remaining);
                    direction = (path[i + 1] - path[i]).normalized;
                    return Vector3.Lerp(path[i], path[i + 1], f);
                }
            }
            direction = Vector3.forward;
            return path[path.Length - 1];
        }

        private void DefineTerraces()
        {
            // Ridge terrace centres are added first and in slot order. The loop at the end relies
            // on that order when it moves each ridge slot onto its terrace.
            terraceCenters.Clear();
            int ridgeIndex = 0;
            for (int i = 0; i < Slots.Length; i++) {
                if (SlotIsRidge[i]) {
                    Vector3 trail = Slots[i]; Vector3 nearest = Vector3.zero; float best = float.MaxValue;
                    // Only routes 0–3 are searched, using squared x/z distance to their vertices.
                    for (int route = 0; route < 4; route++)
                        foreach (Vector3 point in Routes[route]) {
                            float dx = trail.x - point.x, dz = trail.z - point.z, d = dx * dx + dz * dz;
                            if (d < best) { best = d; nearest = point; }
                        }
                    // The terrace moves 5.5 units directly away from the nearest route vertex and
                    // keeps the slot's y, which TerraceEnvelope reads as the terrace height. If
                    // the slot sits exactly on a vertex, the zero vector normalizes to zero and
                    // the terrace stays on the slot.
                    Vector3 outward = new Vector3(trail.x - nearest.x, 0f, trail.z - nearest.z).normalized;
                    terraceCenters.Add(trail + outward * 5.5f);
                }
            }
            // Roadside and forward shelves give the small meadows/forest their
            // own readable elevation.
            Vector3[] extra = {
                new Vector3(-143f, 3.0f, 24f), new Vector3(-139f, 3.0f, 47f),
                new Vector3(-114f, 3.1f, 76f), new Vector3(142f, 3.1f, 17f),
                new Vector3(141f, 3.1f, 44f), new Vector3(130f, 3.0f, 76f)
            };
            foreach (Vector3 center in extra) terraceCenters.Add(center);
            for (int i = 0; i < 6; i++) terraceCenters.Add(GarrisonRidge(i));

            // The grid has 2-unit spacing starting at HeightMinX and HeightMinZ; TerrainHeight and
            // BuildPosts use the same spacing.
            terraceHeights = new float[HeightColumns, HeightRows];
            for (int x = 0; x < HeightColumns; x++)
                for (int z = 0; z < HeightRows; z++) {
                    Vector3 p = new Vector3(HeightMinX + x * 2f, 0f, HeightMinZ + z * 2f);
                    float h = Mathf.Max(TerraceEnvelope(p), MountainPassRidgeHeight(p));
                    if (h > 0.005f) {
                        // Raised ground is faded to zero near roads (full height from 7 units out,
                        // none within 4.4), near the river (10 to 16) and toward high z (full at
                        // 136 or below, none at 148 or above). Example: 5.7 from a route gives
                        // InverseLerp 0.5, SmoothStep 0.5, so the height is halved.
                        float roadShape = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4.4f, 7.0f, DistanceToRoutes(p)));
                        float riverShape = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(10f, 16f, RiverDistance(p)));
                        float skullShape = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(148f, 136f, p.z));
                        h *= roadShape * riverShape * skullShape;
                    }
                    // Both stronghold cliff faces must start at the perimeter wall.
                    float interior = Mathf.Max(Mathf.Abs(p.x + 103f) - 26f, Mathf.Abs(p.z - 2f) - 29f);
                    h *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 12f, interior));
                    // GarrisonTerrainHeight gets the last say on each stored height.
                    terraceHeights[x, z] = GarrisonTerrainHeight(p, h);
                }
            ridgeIndex = 0;
            for (int i = 0; i < Slots.Length; i++) {
                // Ridge slots move onto their terrace centres, other slots keep their x and z, and
                // every slot takes the height of the finished grid.
                Vector3 p = SlotIsRidge[i] ? terraceCenters[ridgeIndex++] : Slots[i];
                p.y = TerrainHeight(p); Slots[i] = p;
            }
        }

        private float TerraceEnvelope(Vector3 p)
        {
            // The river battlefield ridge gives the starting height, and each terrace can only
            // raise it.
            float h = RiverBattlefieldRidgeHeight(p);
            foreach (Vector3 c in terraceCenters) {
                float dx = p.x - c.x, dz = p.z - c.z;
                // The box test is a cheap bound: 22 exceeds the 21.5 falloff radius, so skipped
                // centres would contribute nothing anyway.
                if (Mathf.Abs(dx) > 22f || Mathf.Abs(dz) > 22f) continue;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // Each terrace is a plateau at height c.y out to 8.5 units, easing to zero at
                // 21.5. Overlapping terraces combine by taking the maximum.
                float ring = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8.5f, 21.5f, dist));
                h = Mathf.Max(h, c.y * ring);
            }
            return MiddleWoodlandLandform(p, h);
        }

        private bool TerraceCore(Vector3 p)
        {
            foreach (Vector3 c in terraceCenters) {
                float dx = p.x - c.x, dz = p.z - c.z;
                // 72.25 is 8.5², so the core is exactly the flat top of a terrace plateau in
                // TerraceEnvelope.
                if (dx * dx + dz * dz < 72.25f) return true;
            }
            return false;
        }

        private bool OpeningHillClearing(Vector3 p)
        {
            // Three circles of radius 18 (324 = 18²) count, but only where the terrain is raised
            // above 0.12.
            float south = (p.x + 16.259f) * (p.x + 16.259f) + (p.z - 117.675f) * (p.z - 117.675f);
            float north = (p.x - 18.358f) * (p.x - 18.358f) + (p.z - 120.19f) * (p.z - 120.19f);
            float west = p.x * p.x + (p.z - 98f) * (p.z - 98f);
            return (south < 324f || north < 324f || west < 324f)
                && TerrainHeight(p) > 0.12f;
        }

        private float TerrainHeight(Vector3 p)
        {
            // Before DefineTerraces has run, and anywhere outside the grid, the height is 0.
            if (terraceHeights == null) return 0f;
            float timeX = (p.x - HeightMinX) / 2f;
            float timeZ = (p.z - HeightMinZ) / 2f;
            int cellX = Mathf.FloorToInt(timeX), cellZ = Mathf.FloorToInt(timeZ);
            // The last row and column are excluded as cell origins so that the +1 neighbours below
            // stay inside the array.
            if (cellX < 0 || cellZ < 0 || cellX >= HeightColumns - 1 || cellZ >= HeightRows - 1) return 0f;
            // u and v are the fractional position in the 2-unit cell. The u ≤ v test picks the
            // triangle (00, 01, 11) or (00, 10, 11). Example: u = 0.25, v = 0.75 gives h00 + (h01
            // − h00)·0.75 + (h11 − h01)·0.25.
            float u = timeX - cellX, v = timeZ - cellZ;
            float h00 = terraceHeights[cellX, cellZ], h01 = terraceHeights[cellX, cellZ + 1];
            float h11 = terraceHeights[cellX + 1, cellZ + 1], h10 = terraceHeights[cellX + 1, cellZ];
            // Split through the same diagonal as Quad so slopes equal the mesh.
            return u <= v
                ? h00 + (h01 - h00) * v + (h11 - h01) * u
                : h00 + (h10 - h00) * u + (h11 - h10) * v;
        }

        private void BuildPosts(Group terrain)
        {
            // Emit the cell corners that generated TerrainHeight. A separate
            // full-size terrain plane would render a second, slightly offset
            // ground sheet and look like a platform overlapping the river.
            for (int x = 0; x < HeightColumns - 1; x++) {
                for (int z = 0; z < HeightRows - 1; z++) {
                    float a = terraceHeights[x, z], b = terraceHeights[x, z + 1];
                    float c = terraceHeights[x + 1, z + 1], d = terraceHeights[x + 1, z];
                    // Cells whose four corners are all below 0.008 get no quad.
                    if (Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d)) < 0.008f) continue;
                    float low = Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d));
                    float x0 = HeightMinX + x * 2f, z0 = HeightMinZ + z * 2f;
                    // A cell is drawn in stone when its corner heights differ by more than
                    // CreatureMaximumGrade across the 2-unit cell, and in moss otherwise.
                    bool steep = Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d)) - low > CreatureMaximumGrade;
                    terrain[steep ? "stone" : "moss"].Quad(
                        new Vector3(x0, a, z0), new Vector3(x0, b, z0 + 2f),
                        new Vector3(x0 + 2f, c, z0 + 2f), new Vector3(x0 + 2f, d, z0), 0f);
                }
            }

            // Ridge slots stand on exposed stone, apart from logistics trails.
            bool wasRecording = recordingObstacles; recordingObstacles = false;
            // These rocks are not recorded as obstacles, so they do not block placement on ridge
            // slots. The finally block restores the previous recording flag even if Rock throws.
            try {
                for (int slot = 0; slot < Slots.Length; slot++)
                    if (SlotIsRidge[slot])
                        Rock(new Group(), "stone", new Vector3(Slots[slot].x, 0f, Slots[slot].z), 3f, 2.6f, 7);
            } finally { recordingObstacles = wasRecording; }
        }

        private void BuildPlanning()
        {
            // Both old roots are removed and the label lists emptied before rebuilding, so
            // repeated calls do not pile up markers or text. contentRoot must already exist, since
            // the new roots are attached to it.
            RemoveObject(planningRoot);
            RemoveObject(bossApproachRoot);
            labels.Clear(); labelSlots.Clear(); bossSpawnMarkers.Clear(); planningRoot = new GameObject("Active approaches and free deployment frontier");
            planningRoot.transform.SetParent(contentRoot.transform, false);
            bossApproachRoot = new GameObject("Boss routes and skull entrances");
            bossApproachRoot.transform.SetParent(contentRoot.transform, false);
            Group g = new Group();
            DeploymentContour(g);
            IEnumerable<IngressForecast> forecasts = ForecastIngress(currentWave, forecastPlayers);
            foreach (IngressForecast ingress in forecasts) {
                int route = ingress.Route;
                // Routes that expect no enemies this wave get no marker, label or path.
                if (ingress.Total == 0) continue;
                Vector3 routeMouth = Routes[route][StartSegment(route, currentWave)];
                Ring(g["goldGlow"], routeMouth + Vector3.up * 0.21f, 3f, 2.65f, 36);
                SpawnLabel(route, routeMouth + Vector3.up * 4.6f, ingress);
                // The cemetery is a second marching column at its rear gate as
                // well as the last section of route 4, so teach both spawn beats.
                if (route == 4 && ingress.Ground > 0) BuildCemeteryGraveForecast(g);
                if (ingress.Ground > 0) {
                    Vector3[] routePath = IngressPath(route, currentWave, EnemyKind.Orc);
                    Ribbon(g["routeDim"], routePath, 0.5f, 0.15f);
                    // Cyan inset and chevrons show the current live direction.
                    Ribbon(g["cyan"], routePath, 0.16f, 0.165f);
                    // Chevrons go on every fifth path point, starting at index 2 and stopping
                    // before the last point, so both neighbours used for the tangent exist. Paths
                    // with fewer than four points get none.
                    for (int seam = 2; seam < routePath.Length - 1; seam += 5) {
                        Vector3 tangent = (routePath[seam + 1] - routePath[seam - 1]).normalized;
                        FlowArrow(g["cyan"], routePath[seam] + Vector3.up * 0.2f, tangent, 0.8f);
                    }
                }
                if (ingress.Harpies > 0) AirApproach(g, route, EnemyKind.Harpy);
                if (ingress.Drakes > 0) AirApproach(g, route, EnemyKind.FrostDrake);
                if (ingress.Airships > 0) {
                    Vector3 origin = SpawnPosition(route, currentWave, EnemyKind.OrcAirship);
                    Ring(g["airRoute"], origin + Vector3.up * 0.4f, 4f, 3.5f, 32);
                    PlanningText("Airship ingress " + route, origin + Vector3.up * 8f,
                        "ORC AIRSHIP\n" + ingress.Airships + " raider transport", new Color(1f, 0.65f, 0.3f));
                }
            }
            BuildWolfFlankApproaches(g);
            BuildGarrisonApproaches(g);
            // Overlay meshes are emitted once every route has been drawn into the shared group,
            // and boss corridors go to a separate root.
            Emit(g, planningRoot.transform, "Frontier chunk", false, true);
            Group b = new Group();
            // Boss-only corridors and every currently possible muzzle are labelled here.
            BuildBossApproaches(b);
            // Kept apart so Bosses-only can hide them without disabling the rest.
            Emit(b, bossApproachRoot.transform, "Boss approach", false, false);
            // The stored flags are applied to the new roots, so a rebuild keeps the current
            // planning and boss-approach visibility.
            planningRoot.SetActive(planning); bossApproachRoot.SetActive(bossApproachesVisible);
        }

        private static void FlowArrow(Batch batch, Vector3 point, Vector3 direction, float size)
        {
            // side is horizontal and perpendicular to direction. The triangle's tip is size ahead
            // of point, and its base lies 0.38 × size behind it, 1.2 × size wide.
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            batch.Tri(point + direction * size, point + side * (size * 0.6f) - direction * (size * 0.38f),
                point - side * (size * 0.6f) - direction * (size * 0.38f), 0f);
        }

        private void BuildBossApproaches(Group g)
        {
            IEnumerable<BossApproach> forecasts = BossApproachForecast.Build(this, currentWave, forecastPlayers);
            foreach (BossApproach approach in forecasts) {
                // Optional approaches are drawn with the contract material, and they also get a
                // ring and label at the barrier below.
                string material = approach.Optional ? "contractRoute" : "bossRoute";
                Vector3 ring = approach.Spawn + Vector3.up * 0.4f;
                Ring(g[material], ring, 4.1f, 3.65f, 48);
                RegisterBossApproach(approach);
                Ribbon(g[material], approach.Path, BossApproachLineWidth, 0.4f);
                // next carries across segments, so arrows stay 16 units apart along the whole
                // path, with the first at 8. Example: segments of 10 and 20 put arrows at 8 on the
                // first and at 14 into the second (24 overall).
                float walked = 0f, next = 8f;
                for (int point = 1; point < approach.Path.Length; point++) {
                    Vector3 a = approach.Path[point - 1], b = approach.Path[point];
                    Vector3 direction = (b - a).normalized;
                    float length = Vector3.Distance(a, b);
                    for (; next <= walked + length; next += 16f)
                        if (next >= walked)
                            FlowArrow(g[material], a + direction * (next - walked) + Vector3.up * 0.43f, direction, 1.8f);
                    walked += length;
                }
                if (approach.Optional) {
                    Vector3 barrier = BarrierPosition + Vector3.up * 0.4f;
                    Ring(g[material], barrier, 5.4f, 4.95f, 48);
                    PlanningText("Contract objective - Stone Seal", barrier + Vector3.up * 5.4f,
                        "STONE SEAL", new Color(1f, 0.40f, 0.42f), bossApproachRoot.transform);
                }
            }
        }

        private void AirApproach(Group g, int route, EnemyKind kind)
        {
            // Harpies use their own builder. Other air kinds draw a straight corridor from path[0]
            // to path[1] only.
            if (kind == EnemyKind.Harpy) { BuildHarpyApproach(g, route); return; }
            Vector3[] path = IngressPath(route, currentWave, kind);
            Vector3 direction = (path[1] - path[0]).normalized;
            float total = Vector3.Distance(path[0], path[1]);
            // Short dashed cruise arrows reveal the entire air corridor;
            // drakes keep the stronger heavy-air outline.
            string material = kind == EnemyKind.FrostDrake ? "airBossRoute" : "airRoute";
            // A dash of 5.5 units is drawn every 11 units, with an arrow at its end, while more
            // than 1 unit remains. Example: a 30-unit corridor gets dashes starting at 0, 11 and
            // 22, the last ending at 27.5.
            for (float p = 0f; p < total - 1f; p += 11f) {
                Vector3 start = path[0] + direction * p;
                Vector3 end = path[0] + direction * Mathf.Min(p + 5.5f, total);
                Ribbon(g[material], new[] { start, end }, 0.28f, 0.12f);
                FlowArrow(g[material], end + Vector3.up * 0.12f, direction, 1.1f);
            }
            Ring(g[material], path[0] + Vector3.up * 0.12f, 2.25f, 1.85f, 24);
        }

        private void SpawnLabel(int route, Vector3 point, IngressForecast ingress)
        {
            // Captions read like "12 ground  |  3 air". The separator appears only when both parts
            // are present, so an air-only route shows just "3 air".
            string caption = ingress.Ground > 0 ? ingress.Ground + " ground" : "";
            int air = ingress.Harpies + ingress.Drakes + ingress.Airships;
            if (air > 0) caption += (caption.Length > 0 ? "  |  " : "") + air + " air";
            PlanningText("Ingress forecast - " + RouteName(route), point, RouteName(route) + "\n" + caption,
                new Color(1f, 0.95f, 0.8f));
        }

        private void PlanningText(string name, Vector3 point, string caption, Color color, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            // Without an explicit parent the label goes under planningRoot, so it hides with the
            // planning overlay. Boss labels pass bossApproachRoot to follow that root instead.
            go.transform.SetParent(parent != null ? parent : planningRoot.transform, false);
            go.transform.position = point;
            TextMesh mesh = go.AddComponent<TextMesh>();
            // The built-in runtime font is used when no font is found at Fonts/Body.
            mesh.font = Resources.Load<Font>("Fonts/Body") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            mesh.fontSize = 48; mesh.characterSize = 1f; mesh.fontStyle = FontStyle.Bold;
            mesh.richText = false; mesh.anchor = TextAnchor.LowerCenter; mesh.alignment = TextAlignment.Center;
            mesh.color = color; mesh.text = caption;
            go.GetComponent<MeshRenderer>().sharedMaterial = mesh.font.material;
            GameObject shadow = new GameObject("Text contrast shadow");
            shadow.transform.SetParent(go.transform, false);
            // The shadow copy sits slightly right, below and behind the main text in local space,
            // giving dark contrast behind the caption.
            shadow.transform.localPosition = new Vector3(0.055f, -0.055f, 0.015f);
            TextMesh secondary = shadow.AddComponent<TextMesh>();
            secondary.font = mesh.font; secondary.fontSize = mesh.fontSize; secondary.fontStyle = mesh.fontStyle;
            secondary.characterSize = mesh.characterSize; secondary.anchor = mesh.anchor;
            secondary.alignment = mesh.alignment; secondary.richText = false; secondary.text = mesh.text;
            secondary.color = new Color(0.025f, 0.04f, 0.045f, 0.95f);
            shadow.GetComponent<MeshRenderer>().sharedMaterial = mesh.font.material;
            // Every label is tracked in labels, which BuildPlanning clears before a rebuild.
            labels.Add(go.transform);
        }

        private void DeploymentContour(Group g)
        {
            // The unlock state is sampled on a 4-unit grid, 83 columns from x = −164 to 164 and 94
            // rows from HeightMinZ.
            const int columns = 83, rows = 94;
            bool[,] unlocked = new bool[columns, rows];
            for (int x = 0; x < columns; x++)
                for (int z = 0; z < rows; z++)
                    unlocked[x, z] = IsPositionUnlocked(
                        new Vector3(-164f + x * 4f, 0f, HeightMinZ + z * 4f), currentWave);

            int contours = 0;
            Vector3[] crossings = new Vector3[4];
            // Marching squares: every cell edge whose two corners differ in unlock state gets one
            // crossing, and the crossings are joined in pairs. A saddle cell with four crossings
            // yields segments 0–1 and 2–3.
            for (int x = 0; x < columns - 1; x++)
                for (int z = 0; z < rows - 1; z++) {
                    Vector3 p00 = new Vector3(-164f + x * 4f, 0f, HeightMinZ + z * 4f);
                    Vector3 p10 = p00 + Vector3.right * 4f;
                    Vector3 p11 = p10 + Vector3.forward * 4f;
                    Vector3 p01 = p00 + Vector3.forward * 4f;
                    bool a = unlocked[x, z], b = unlocked[x + 1, z],
                         c = unlocked[x + 1, z + 1], d = unlocked[x, z + 1];
                    int count = 0;
                    if (a != b) crossings[count++] = ContourCrossing(p00, p10, a);
                    if (b != c) crossings[count++] = ContourCrossing(p10, p11, b);
                    if (c != d) crossings[count++] = ContourCrossing(p11, p01, c);
                    if (d != a) crossings[count++] = ContourCrossing(p01, p00, d);
                    for (int pair = 0; pair + 1 < count; pair += 2) {
                        Vector3 start = crossings[pair], end = crossings[pair + 1];
                        Ribbon(g["deployBoundaryShade"], new[] { start, end },
                            0.7f, 0.05f);
                        Ribbon(g["deployBoundary"], new[] { start, end }, 0.25f, 0.08f);
                        // Every seventh boundary segment gets a post at its midpoint, counted
                        // across the whole grid.
                        if (contours++ % 7 == 0)
                            Cylinder(g, "deployBoundary", (start + end) * 0.5f, 0.12f, 1.15f, 6);
                    }
                }
        }

        private Vector3 ContourCrossing(Vector3 a, Vector3 b, bool aInside)
        {
            // Four bisection steps shrink the 4-unit edge to 0.25, so the returned midpoint lies
            // within 0.125 of the last sampled change in unlock state.
            for (int step = 0; step < 4; step++) {
                Vector3 mid = (a + b) * 0.5f;
                if (IsPositionUnlocked(mid, currentWave) == aInside) a = mid; else b = mid;
            }
            Vector3 point = (a + b) * 0.5f;
            // GroundHeight + 0.2 is the fallback height. A registered surface found below the
            // point replaces it, so the ribbon sits on whatever collider is actually there.
            point.y = GroundHeight(point) + 0.2f;
            RaycastHit hit;
            if (TrySurface(new Ray(new Vector3(point.x, 115f, point.z), Vector3.down), 160f, out hit))
                point.y = hit.point.y + 0.2f;
            return point;
        }

        private void BuildBarrier()
        {
            // Recording is off so the barrier rocks are not stored as obstacles; TryPlacement
            // handles the barrier through BarrierPosition instead. Recording is switched on at the
            // end, not restored to an earlier value.
            recordingObstacles = false;
            barrierRoot = new GameObject("Breakable central rock barrier");
            barrierRoot.transform.SetParent(contentRoot.transform, false);
            Group g = new Group();
            Rock(g, "stone", BarrierPosition + new Vector3(-0.7f, 0f, -0.15f), 1.25f, 2.15f, 6);
            Rock(g, "stoneLight", BarrierPosition + new Vector3(0.6f, 0f, 0.1f), 1.1f, 2.8f, 5);
            Rock(g, "stone", BarrierPosition + new Vector3(0.1f, 1.3f, 0.15f), 1.3f, 1.2f, 6);
            Box(g, "gold", BarrierPosition + new Vector3(0.45f, 1.4f, -0.92f), new Vector3(0.13f, 1.45f, 0.055f), -8f);
            Emit(g, barrierRoot.transform, "Fractured monolith", true, true);

            brokenRoot = new GameObject("Broken barrier rubble");
            brokenRoot.transform.SetParent(contentRoot.transform, false);
            Group r = new Group();
            // Fragments are confined to the broken barrier clearing.
            for (int i = 0; i < 14; i++) {
                float angle = Range(0f, Mathf.PI * 2f);
                // The x and z offsets use separate Range values, so the 14 fragments fall in a
                // spread between 0.7 and 2.1 units from the barrier on each axis.
                Vector3 p = BarrierPosition + new Vector3(Mathf.Cos(angle) * Range(0.7f, 2.1f), 0f,
                    Mathf.Sin(angle) * Range(0.7f, 2.1f));
                Rock(r, i % 2 == 0 ? "stoneLight" : "stone", p, Range(0.15f, 0.5f), Range(0.12f, 0.5f), 5);
            }
            Emit(r, brokenRoot.transform, "Shattered stone", true, true);

            // The rubble stays hidden until BreakBarrier shows it.
            brokenRoot.SetActive(false);
            recordingObstacles = true;
        }

        public void SetPlanning(bool value)
        {
            // The flag is stored as well as applied, so BuildPlanning gives a rebuilt overlay the
            // same visibility.
            planning = value;
            if (planningRoot != null) planningRoot.SetActive(value);
        }

        public void BreakBarrier()
        {
            // Repeated calls do nothing after the first. Once broken, the barrier no longer blocks
            // placement in TryPlacement.
            if (BarrierBroken) return;
            BarrierBroken = true;
            if (barrierRoot != null) barrierRoot.SetActive(false);
            if (brokenRoot != null) brokenRoot.SetActive(true);
        }

        /// <summary>Walkable height at a ground point, preferring a bridge deck.</summary>
        public float GroundHeight(Vector3 p)
        {
            float walkdeckHeight;
            // On a bridge the deck height is returned instead of the terrain below it, which is
            // why TryPlacement accepts surface hits on bridge decks as ground.
            if (TryBridgeWalkHeight(p, out walkdeckHeight)) return walkdeckHeight;
            return TerrainHeight(p);
        }
    }
}
