/*
 * xUnit checks on one fully built canyon map, shared by every test through a class fixture. They
 * cover route continuity and bridge crossings, the decayed ground colour, deployment acceptance
 * and rejection reasons, wave-gated routes and regions, and obstacle-avoiding combat paths. Tests
 * change the shared map's wave with SetWave, so each test that depends on a wave sets it first.
 */
using System.Linq;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    // The map as ValeguardGame.Start builds it; the full build takes ~15 s here, so one map serves the class.
    public sealed class CanyonMapFixture
    {
        public readonly CanyonTerrain Map;
        public CanyonMapFixture()
        {
            Map = new GameObject("Canyon of the Last Light").AddComponent<CanyonTerrain>();
            // This is the build order the game uses: build first, then wave 1 in planning mode.
            Map.Build(); Map.SetWave(1); Map.SetPlanning(true);
        }
    }

    public class CanyonTerrainTests : IClassFixture<CanyonMapFixture>
    {
        readonly CanyonTerrain map;
        public CanyonTerrainTests(CanyonMapFixture fixture) { map = fixture.Map; }

        static Vector3 Gate => new Vector3(0f, 0f, 155f);
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        /// <summary>
        /// Height is replaced with the bounds centre, so only the XZ footprint is tested.
        /// </summary>
        bool OnMap(Vector3 p) => map.WorldBounds.Contains(new Vector3(p.x, map.WorldBounds.center.y, p.z));

        [Fact]
        public void EveryRouteRunsUnbrokenFromItsSpawnOverTheBridgesToTheGate()
        {
            Assert.Equal(CanyonTerrain.RouteCount, map.Routes.Length);
            Assert.Equal(144, map.Slots.Length);
            for (int route = 0; route < map.Routes.Length; route++)
            {
                Vector3[] path = map.Routes[route];
                Assert.True(Flat(path[path.Length - 1], Gate) < 0.01f, "route " + route + " ends at the gate");
                Assert.True(Flat(path[0], Gate) > 150f, "route " + route + " starts far out");
                // Adjacent points must be under 4 m apart in plan, so no route has a gap.
                for (int i = 1; i < path.Length; i++) Assert.True(Flat(path[i - 1], path[i]) < 4f, "route " + route + " step " + i);
                Assert.True(OnMap(map.SpawnPosition(route, 10, EnemyKind.Orc)));
                Assert.Equal(path[0], map.SpawnPosition(route, 10, EnemyKind.Orc));
            }
            // The four roads cross the river on their bridge decks, not through the water.
            for (int route = 0; route < 4; route++)
            {
                // The crossing is taken as the route point nearest z = -51.
                Vector3 crossing = map.Routes[route].OrderBy(p => Mathf.Abs(p.z + 51f)).First();
                Assert.Equal(CanyonTerrain.RiverCrossingX(route), crossing.x, 1);
                Assert.Equal(route, CanyonTerrain.RiverCrossingIndex(crossing, 1f, 1f));
                // The deck is higher than the 1.2 river surface P uses, and ground height there
                // matches the route.
                Assert.True(crossing.y > 1.2f && Mathf.Abs(map.GroundHeight(crossing) - crossing.y) < 0.01f);
                Assert.True(map.CombatGroundSegment(crossing + Vector3.back * 14f, crossing + Vector3.forward * 14f, 0.35f));
                // Nine metres to the side of the deck, the same north-south line runs through
                // water and is blocked.
                Assert.False(map.CombatGroundSegment(crossing + new Vector3(-9f, 0f, -14f), crossing + new Vector3(-9f, 0f, 14f), 0.35f));
                // Marching columns fall back to the base road, so it stays open past the scenery and up to the gate.
                Assert.All(map.Routes[route], p => Assert.True(map.CombatGroundClear(p, 0.75f), "road " + route + " at " + p));
            }
            foreach (int wave in new[] { 1, 5, 10, 25 })
            {
                Vector3 focus = map.CouncilFocus(wave);
                Assert.True(OnMap(focus) && CanyonTerrain.WithinCombatGroundBounds(focus), "focus " + wave + " " + focus);
            }
            // Ground toward the blighted south wears its decay tier's colour, not the pristine one.
            var materials = map.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).ToList();
            // Both the pristine ground material and its fourth decay tier must be in use, with
            // different colours.
            Assert.NotEqual(materials.First(m => m.name == "Canyon ground").color, materials.First(m => m.name == "Canyon ground_blight4").color);
        }

        [Fact]
        public void DeploymentIsAcceptedOnOpenCombatGroundAndRejectedOffTheMapOrInTheRiver()
        {
            map.SetWave(1);
            int accepted = 0;
            // Tries unlocked slots in order until twenty placements succeed.
            for (int slot = 0; slot < map.Slots.Length && accepted < 20; slot++)
                if (map.IsSlotUnlocked(slot, 1) && map.TryPlacement(map.Slots[slot], UnitKind.Ranger, out Vector3 snapped, out _))
                {
                    accepted++;
                    Assert.True(CanyonTerrain.WithinCombatGroundBounds(snapped) && map.CombatGroundClear(snapped, 0.3f));
                }
            Assert.Equal(20, accepted);

            // z = -300 lies south of the bounds' -290 edge.
            Assert.False(map.TryPlacement(new Vector3(0f, 0f, -300f), UnitKind.Ranger, out _, out string reason));
            Assert.Equal("Choose ground inside the valley, ahead of the stronghold.", reason);
            Assert.False(map.TryPlacement(new Vector3(200f, 0f, 0f), UnitKind.Ranger, out _, out _));
            Assert.False(map.TryPlacement(new Vector3(0f, 0f, 165f), UnitKind.Ranger, out _, out _));
            map.SetWave(10);
            // Picks a river centreline point near x = -82, once wave 10 is set.
            Vector3 water = map.RiverPath.First(p => Mathf.Abs(p.x + 82f) < 2f);
            Assert.False(map.TryPlacement(water, UnitKind.Ranger, out _, out reason));
            Assert.Equal("Keep soldiers out of the river; use a bridge deck.", reason);
            Assert.False(map.CombatGroundClear(water, 0.3f));
            // The point (-40, -51) lies on a bridge deck, and snapping lifts it above the water
            // surface.
            Assert.True(map.TryPlacement(new Vector3(-40f, 0f, -51f), UnitKind.Ranger, out Vector3 deck, out reason), reason);
            Assert.True(deck.y > 1.2f);
        }

        [Fact]
        public void WaveChangesOpenTheRoutesAndGroundTheWaveUses()
        {
            for (int route = 4; route < CanyonTerrain.RouteCount; route++)
            {
                // Finds the first wave in 1–25 that opens the route.
                int opens = Enumerable.Range(1, 25).First(w => CanyonTerrain.IsRouteActive(route, w));
                // Before its opening wave, a route's start segment is its last segment, and from
                // that wave on it is the first.
                Assert.Equal(map.Routes[route].Length - 1, map.StartSegment(route, opens - 1));
                Assert.Equal(0, map.StartSegment(route, opens));
            }
            for (int route = 0; route < 4; route++)
                Assert.True(map.StartSegment(route, 10) < map.StartSegment(route, 4) && map.StartSegment(route, 4) < map.StartSegment(route, 1));
            Vector3 ashland = new Vector3(-60f, 0f, -150f);
            map.SetWave(1);
            Assert.False(map.TryPlacement(ashland, UnitKind.Ranger, out _, out string reason));
            Assert.Equal("This region opens as the campaign advances.", reason);
            map.SetWave(10);
            Assert.True(map.IsPositionUnlocked(ashland, 10));
            map.TryPlacement(ashland, UnitKind.Ranger, out _, out reason);
            Assert.NotEqual("This region opens as the campaign advances.", reason);
        }

        [Fact]
        public void CombatPathsGoAroundObstaclesAndStayOnTheirLeash()
        {
            // Graves are obstacles a soldier must walk around.
            Vector3 grave = map.CemeteryPlots[0].Headstone;
            Vector3 west = grave + new Vector3(-4f, 0f, 0f), east = grave + new Vector3(4f, 0f, 0f);
            Assert.False(map.CombatGroundClear(grave, 0.3f));
            Assert.False(map.CombatGroundSegment(west, east, 0.3f));
            // The path must stay within 20 m of the grave and end at east's x.
            Assert.True(map.TryCombatGroundPath(west, east, grave, 20f, 0.3f, out Vector3[] path));
            Assert.Equal(east.x, path[path.Length - 1].x, 2);
            Vector3 from = west;
            foreach (Vector3 step in path)
            {
                Assert.True(map.CombatGroundSegment(from, step, 0.3f));
                Assert.True(Flat(step, grave) <= 20f);
                from = step;
            }
            // A 3 m leash around west cannot reach east, 8 m away.
            Assert.False(map.TryCombatGroundPath(west, east, west, 3f, 0.3f, out _));
            // A soldier standing behind the grave, where the 1 m grid point nearest it lies on the grave, still has a way out and back.
            Vector3 beside = Enumerable.Range(0, 3600).Select(k => grave + new Vector3(k % 60 * .1f - 3f, 0f, k / 60 * .1f - 3f))
                .First(p => map.CombatGroundClear(p, 0.3f) && !map.CombatGroundSegment(p, west, 0.3f)
                    && !map.CombatGroundClear(new Vector3(Mathf.Round(p.x), 0f, Mathf.Round(p.z)), 0.3f));
            Assert.True(map.TryCombatGroundPath(beside, west, grave, 20f, 0.3f, out _));
            Assert.True(map.TryCombatGroundPath(west, beside, grave, 20f, 0.3f, out _));
        }
    }
}
