/*
 * Runs BattleSimulation against one shared canyon and a CouncilModel, as the host does. The
 * helpers build a council at a chosen wave and gold, buy squads and deploy them on legal ground,
 * and toggle ready into combat. They then step the battle in fixed 0.05 s ticks. The map is
 * shared, so Council sets its wave to the council's, and later waves set it again before combat.
 * The tests cover a whole wave 1 with a mid-wave client snapshot and the payout, an undefended
 * wave 25 ending in defeat, and squad and cannon orders across two waves on one simulation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    // The canyon takes seconds to build, so the battle tests share one and set its wave as the host does.
    public sealed class CanyonFixture
    {
        public readonly CanyonTerrain Map;
        /// <summary>
        /// Built once and handed to every test in BattleTests, so a test that changes the map's
        /// wave leaves it changed for the next.
        /// </summary>
        public CanyonFixture() { Map = new GameObject("Canyon of the Last Light").AddComponent<CanyonTerrain>(); Map.Build(); }
    }

    public class BattleTests : IClassFixture<CanyonFixture>
    {
        readonly CanyonTerrain map;
        public BattleTests(CanyonFixture canyon) { map = canyon.Map; }

        /// <summary>
        /// Player 0 is made active as host. Waves above 1 are reached through DebugFreshSetup, and
        /// gold is set only after that so it is exactly the amount asked for.
        /// </summary>
        CouncilModel Council(int wave = 1, int gold = 100)
        {
            var council = new CouncilModel(7319, 1);
            council.Reset(11, 1);
            council.SetPlayerActive(0, true, "Host");
            if (wave > 1) Assert.True(council.DebugFreshSetup(wave, gold, 9), council.LastMessage);
            council.Players[0].Gold = gold;
            // Keeps the shared map's wave in step with the council, as the host does.
            map.SetWave(council.Wave);
            return council;
        }

        /// <summary>
        /// Places the rally flag on first use, rigs shop slot 0 with the wanted kind and star, and
        /// buys it. It then looks for a legal spot around the given point.
        /// </summary>
        SquadState Deploy(CouncilModel council, UnitKind kind, Vector3 near, int star = 1)
        {
            CommanderState host = council.Players[0];
            if (!host.HasRally) Assert.True(council.PlaceFlag(0, near.x, near.z), council.LastMessage);
            host.Shop[0] = (int)kind; host.ShopStars[0] = star;
            Assert.True(council.Buy(0, 0), council.LastMessage);
            // Taken as the bought squad because the purchase ends up last in the host's list.
            SquadState squad = host.Squads.Last();
            for (int ring = 0; ring < 64; ring++)
            {
                // Ring r lies r × 0.8 m from the point, turned r × 47°. Ring 0 is the point
                // itself; ring 10 is 8 m out at 470°, that is 110°. Up to 64 rings are tried.
                Vector3 want = near + Quaternion.Euler(0f, ring * 47f, 0f) * Vector3.forward * (ring * .8f);
                // The host's placement checks: open ground, unlocked, and room beside every other formation.
                if (!map.TryPlacement(want, kind, out Vector3 at, out _, star) || !map.IsPositionUnlocked(at, council.Wave)) continue;
                // Overlap is checked against every squad already deployed, at its current map
                // position.
                if (council.DeployedSquads().Any(o => CanyonTerrain.FormationsOverlap(kind, star, at, o.Kind, o.Star, map.GetSquadPosition(o)))) continue;
                Assert.True(council.DeployAt(0, squad.Id, at.x, at.y, at.z), council.LastMessage);
                return squad;
            }
            // Fails the test when none of the 64 candidates passes.
            throw new Exception("no ground for " + kind + " near " + near);
        }

        // The host keeps one simulation for the whole campaign and begins it when the council enters combat.
        BattleSimulation Start(CouncilModel council, BattleSimulation battle = null)
        {
            // With one active player, that player's ready moves the council straight into Combat.
            Assert.True(council.ToggleReady(0), council.LastMessage);
            Assert.Equal(Phase.Combat, council.Phase);
            // Passing an existing battle reuses it across waves; otherwise a new simulation is
            // made.
            battle = battle ?? new BattleSimulation(council, map);
            battle.Begin();
            return battle;
        }

        /// <summary>
        /// Steps 0.05 s ticks until the battle stops, seconds × 20 ticks are done, or until returns
        /// true. For 3 s that is at most 60 ticks. The predicate is checked before each tick, so
        /// one already true runs no ticks. Returns the number of ticks taken.
        /// </summary>
        static int Run(BattleSimulation battle, float seconds, Func<bool> until = null)
        {
            int steps = 0;
            while (battle.Running && steps < seconds * 20f && (until == null || !until())) { battle.Tick(.05f); steps++; }
            return steps;
        }

        /// <summary>
        /// The last point of a route is where it meets the gate.
        /// </summary>
        Vector3 Gate(int route = 0) => map.Routes[route][map.Routes[route].Length - 1];

        [Fact]
        public void HostWaveSpawnsOnTheRoutesFightsAndPaysIntoTheNextCouncil()
        {
            var council = Council();
            CommanderState host = council.Players[0];
            // 16 m in front of the gate, on the side the routes come from.
            Vector3 post = Gate() + new Vector3(0f, 0f, -16f);
            SquadState infantry = Deploy(council, UnitKind.ShieldInfantry, post, 2);
            Deploy(council, UnitKind.Ranger, post + new Vector3(-6f, 0f, 6f), 2);
            Deploy(council, UnitKind.Pikeman, post + new Vector3(8f, 0f, 2f), 2);
            // Gold after the three purchases, before any income from the wave.
            int gold = host.Gold;
            var battle = Start(council);

            Assert.True(battle.Running);
            Assert.Equal(1, battle.WaveNumber);
            Assert.Equal(BattleSimulation.RankedComposition(1, 1).Length, battle.Total);
            DefenderState line = battle.CombatDefender(infantry.Id);
            Assert.Equal(3, battle.Defenders.Count);
            Assert.Equal(CouncilModel.MemberCount(UnitKind.ShieldInfantry, 2), line.Members.Length);
            Assert.All(line.Members, m => Assert.Equal(CouncilModel.HealthPerMember(UnitKind.ShieldInfantry, 2), m.MaxHealth, 3));
            // Each member gets a post of its own, and every post lies within the squad's footprint
            // around its anchor.
            Assert.Equal(line.Members.Length, line.Members.Select(m => m.Post).Distinct().Count());
            Assert.All(line.Members, m => Assert.True(BattleSimulation.FlatDistance(m.Post, line.Anchor)
                <= CanyonTerrain.FootprintRadius(UnitKind.ShieldInfantry, 2)));

            // Every enemy enters at the spawn of one of the wave's active routes.
            int[] routes = BattleSimulation.ActiveRoutes(1, 1);
            // Each enemy is checked once, on the tick it first appears. Enemies with a garrison
            // site start there instead of at a route spawn. The predicate always returns false, so
            // this runs the full 60 s unless the battle ends first.
            var seen = new HashSet<int>();
            Run(battle, 60f, () =>
            {
                foreach (EnemyState e in battle.Enemies)
                    if (seen.Add(e.Id))
                    {
                        Assert.Contains(e.Route, routes);
                        if (e.GarrisonSiteId < 0) Assert.True(BattleSimulation.FlatDistance(e.Position, map.SpawnPosition(e.Route, 1, e.Kind)) < 1f);
                    }
                return false;
            });
            Assert.True(seen.Count > 20);
            // Enemies arrived by more than one route.
            Assert.True(seen.Select(id => battle.Enemies.First(e => e.Id == id).Route).Distinct().Count() > 1);

            // Mid-wave, a client applying the host's snapshot (through the wire's JSON) sees the same battle.
            Run(battle, 60f, () => battle.Killed > 5);
            BattleSnapshot wire = JsonUtility.FromJson<BattleSnapshot>(JsonUtility.ToJson(battle.ExportSnapshot()));
            // The client's council is a fresh wave 1 one, which leaves the shared map at wave 1 as
            // before.
            var client = new BattleSimulation(Council(), map);
            client.ApplySnapshot(wire);
            Assert.True(client.Running);
            Assert.Equal(battle.Elapsed, client.Elapsed);
            // The client holds only the live enemies, in the host's order and at the host's
            // positions.
            Assert.Equal(battle.Enemies.Where(e => e.Alive).Select(e => e.Id), client.Enemies.Select(e => e.Id));
            Assert.Equal(battle.Enemies.Where(e => e.Alive).Select(e => e.Position), client.Enemies.Select(e => e.Position));
            Assert.Equal(battle.Defenders.Select(d => d.Squad.Id), client.Defenders.Select(d => d.Squad.Id));
            Assert.Equal(battle.Defenders.SelectMany(d => d.Members).Select(m => m.Health),
                client.Defenders.SelectMany(d => d.Members).Select(m => m.Health));
            // A tick on the client alone does not move its Elapsed away from the host's.
            client.Tick(.05f);
            Assert.Equal(battle.Elapsed, client.Elapsed);

            // Runs the rest of the wave to its end.
            Run(battle, 900f);
            Assert.False(battle.Running);
            // Every spawned enemy ends up killed, leaked or self-destructed, with none lost from
            // the count.
            Assert.True(battle.Killed > 0 && battle.Killed + battle.Leaked + battle.SelfDestructed == battle.Spawned);
            // Each leak costs 1.5 of the fortress's 100 health; 2 leaks would leave 97.
            Assert.Equal(100f - battle.Leaked * 1.5f, council.FortressHealth, 3);
            BattleRecap recap = battle.LastRecap;
            Assert.True(recap.Won);
            Assert.Equal(1, recap.Wave);
            Assert.Equal(battle.Killed, recap.Kills);
            Assert.Equal(battle.Killed, recap.Squads.Sum(q => q.Kills));
            Assert.Equal(Phase.Council, council.Phase);
            Assert.Equal(2, council.Wave);
            // Income is at least the base for wave 1, added to the gold held before combat, and
            // the recap reports the same figure.
            Assert.True(host.LastWaveIncome >= CouncilModel.BaseIncome(1));
            Assert.Equal(gold + host.LastWaveIncome, host.Gold);
            Assert.Equal(host.LastWaveIncome, recap.Earnings[0].Gold);
            float elapsed = battle.Elapsed;
            // Once the battle has ended, a tick no longer advances time.
            battle.Tick(.05f);
            Assert.Equal(elapsed, battle.Elapsed);
        }

        [Fact]
        public void LeaksWearTheGatesDownAndALostFinalWaveIsDefeat()
        {
            // Wave 25 with no gold and no squads, so nothing defends the gate.
            var council = Council(25, 0);
            var battle = Start(council);
            Run(battle, 600f, () => battle.Leaked > 0);
            Assert.True(council.FortressHealth < 100f);
            // The Blackwake's marching parasites find no prey here and wither after their lifetime.
            Run(battle, 600f, () => battle.Enemies.Any(e => e.Alive && e.Kind == EnemyKind.Parasite));
            EnemyState parasite = battle.Enemies.First(e => e.Alive && e.Kind == EnemyKind.Parasite);
            // Half a second beyond the lifetime, so the parasite has time to wither.
            Run(battle, BattleSimulation.ParasiteLifetime + .5f);
            Assert.False(parasite.Alive);
            Run(battle, 900f);
            Assert.False(battle.Running);
            // With the fortress at zero the council enters Defeat, and the battle stops with
            // enemies still alive.
            Assert.Equal(0f, council.FortressHealth);
            Assert.Equal(Phase.Defeat, council.Phase);
            Assert.False(battle.LastRecap.Won);
            Assert.Equal(25, battle.LastRecap.Wave);
            Assert.True(battle.Enemies.Any(e => e.Alive));
        }

        [Fact]
        public void CombatOrdersAndACannonOrderRedirectTheSquadAndTheFort()
        {
            // Wave 3: two squads hold the first garrison until it is built while the rest guard the gate.
            var council = Council(3, 300);
            Vector3 site = map.GarrisonPosition(0);
            // Two squads at the first garrison site; the five below guard the gate.
            Deploy(council, UnitKind.ShieldInfantry, site + new Vector3(4f, 0f, 4f));
            Deploy(council, UnitKind.Paladin, site + new Vector3(-4f, 0f, 4f));
            Vector3 gate = Gate() + new Vector3(0f, 0f, -14f);
            foreach (UnitKind kind in new[] { UnitKind.Pikeman, UnitKind.Oathblade, UnitKind.FrostMage, UnitKind.Arbalest, UnitKind.WindrunnerSentinel })
                Deploy(council, kind, gate, 2);
            var battle = Start(council);
            ForwardOutpostState fort = battle.Outposts.States[0];
            // Each order call gets a time one second later than the one before.
            float now = 0f;
            string reason;

            // Focus: once raiders reach the fort, its infantry fights the chosen one, the farthest in the command circle.
            SquadState shields = council.Players[0].Squads.First(s => s.Kind == UnitKind.ShieldInfantry);
            DefenderState guard = battle.CombatDefender(shields.Id);
            // 2 m inside the command radius and within 1.5 m of height, ground enemies only, so
            // the chosen target is still in the circle when the order lands.
            float circle = BattleSimulation.CombatCommandRadius(UnitKind.ShieldInfantry) - 2f;
            Func<EnemyState, bool> focusable = e => e.Alive && !e.Flying && BattleSimulation.FlatDistance(e.Position, guard.Anchor) < circle
                && Mathf.Abs(e.Position.y - guard.Anchor.y) < 1.5f;
            Run(battle, 400f, () => fort.Built && battle.Enemies.Count(focusable) >= 3);
            // The farthest focusable enemy from the squad's current position is chosen.
            EnemyState target = battle.Enemies.Where(focusable).OrderBy(e => BattleSimulation.FlatDistance(e.Position, guard.Position)).Last();
            Assert.True(battle.TryCombatOrder(0, shields.Id, CombatOrderKind.Focus, Vector3.zero, target.Id, now += 1f, out reason), reason);
            Assert.Equal(target.Id, guard.CombatOrder.TargetId);
            bool struck = false;
            // Stops when a member attacks the target or the target dies; a death before any member
            // engages fails the test.
            Run(battle, 15f, () => (struck = guard.Members.Any(m => m.AttackTargetId == target.Id)) || !target.Alive);
            Assert.True(struck);
            // An Auto order clears the focus.
            Assert.True(battle.TryCombatOrder(0, shields.Id, CombatOrderKind.Auto, Vector3.zero, -1, now += 1f, out reason), reason);
            Assert.False(guard.CombatOrder.Active);

            Run(battle, 900f);
            Assert.Equal(Phase.Council, council.Phase);
            Assert.True(fort.Built);
            // Both upgrades, options 0 and 1, are bought on garrison 0 once it is built and the
            // council is back.
            Assert.True(council.UpgradeGarrison(0, battle.Outposts, 0, 0), council.LastMessage);
            Assert.True(council.UpgradeGarrison(0, battle.Outposts, 0, 1), council.LastMessage);
            // Wave 4 with the other shooters recalled, so the crossbows' choice decides what dies first.
            foreach (UnitKind kind in new[] { UnitKind.Pikeman, UnitKind.FrostMage, UnitKind.WindrunnerSentinel })
                Assert.True(council.BenchSquad(0, council.Players[0].Squads.First(s => s.Kind == kind).Id), council.LastMessage);
            map.SetWave(council.Wave);
            SquadState blades = council.Players[0].Squads.First(s => s.Kind == UnitKind.Oathblade);
            // The same simulation is begun again for the next wave.
            battle = Start(council, battle);
            DefenderState d = battle.CombatDefender(blades.Id);

            // The fort holds its fire with no enemy in reach; a ground order makes it shell that point.
            Run(battle, 2f);
            // After 2 s with nothing in reach, the cannon has not fired.
            Assert.True(fort.CannonAttackUntil <= 0f);
            // 12 m along x and 9 m along z from the fort.
            Vector3 ground = fort.Position + new Vector3(12f, 0f, 9f);
            Assert.True(battle.TryCannonOrder(0, 0, GarrisonCannonOrderKind.Ground, ground, -1, now += 1f, out reason), reason);
            Run(battle, 8f, () => fort.CannonAttackUntil > 0f);
            // Facing is Atan2(x, z) in degrees: Atan2(12, 9) ≈ 53.13°, measured from +z towards
            // +x, to one decimal place.
            Assert.Equal(Mathf.Atan2(12f, 9f) * Mathf.Rad2Deg, fort.CannonFacing, 1);
            // A type 0 effect lands within 1 cm of the ordered ground point.
            Assert.Contains(battle.Effects, e => e.Type == 0 && BattleSimulation.FlatDistance(e.To, ground) < .01f);
            // A ground point 60 m away is refused.
            Assert.False(battle.TryCannonOrder(0, 0, GarrisonCannonOrderKind.Ground, fort.Position + Vector3.right * 60f, -1, now += 1f, out reason));
            Assert.True(battle.TryCannonOrder(0, 0, GarrisonCannonOrderKind.Auto, Vector3.zero, -1, now += 1f, out reason), reason);
            Assert.Equal(GarrisonCannonOrderKind.Auto, fort.CannonOrder);

            // Attack-move walks the squad to the ground; return brings it home; auto releases the order.
            float radius = BattleSimulation.CombatCommandRadius(UnitKind.Oathblade);
            // An attack-move 5 m past the command radius is refused, and so is this squad's Return
            // when ordered as player 1.
            Assert.False(battle.TryCombatOrder(0, blades.Id, CombatOrderKind.AttackMove, d.Anchor + Vector3.forward * (radius + 5f), -1, now += 1f, out reason));
            Assert.False(battle.TryCombatOrder(1, blades.Id, CombatOrderKind.Return, d.Anchor, -1, now += 1f, out reason));
            Vector3 destination = Vector3.zero;
            // Tries eight directions 45° apart at 0.6 of the radius until one is accepted; i = 2
            // aims 90° from +z. Some directions may be refused for their ground.
            for (int i = 1; i <= 8 && !d.CombatOrder.Active; i++)
            {
                destination = d.Anchor + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * (radius * .6f);
                battle.TryCombatOrder(0, blades.Id, CombatOrderKind.AttackMove, destination, -1, now += 1f, out reason);
            }
            Assert.Equal(CombatOrderKind.AttackMove, d.CombatOrder.Kind);
            float before = BattleSimulation.FlatDistance(d.Position, destination);
            Run(battle, 3f);
            // Over 3 s the squad closes at least 2 m on its destination.
            Assert.True(BattleSimulation.FlatDistance(d.Position, destination) < before - 2f);
            Assert.True(battle.TryCombatOrder(0, blades.Id, CombatOrderKind.Return, Vector3.zero, -1, now += 1f, out reason), reason);
            // Return heads to the anchor whatever point is passed with it.
            Assert.Equal(d.Anchor, d.CombatOrder.Destination);
            // The order ends on arrival, with the squad within 2 m of its anchor.
            Run(battle, 20f, () => !d.CombatOrder.Active);
            Assert.False(d.CombatOrder.Active);
            Assert.True(BattleSimulation.FlatDistance(d.Position, d.Anchor) < 2f);

        }
    }
}
