using System.Collections.Generic;
using System.Linq;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    // The war council's army jobs as a solo host plays them: the map, the staging strip and the ORDERS tab.
    public class ArmyScreenTests
    {
        static string Status => TextAt(280, 731);
        static string TextAt(float x, float y) => GUI.LastFrameTexts.LastOrDefault(t => t.Rect.x == x && t.Rect.y == y).Text;

        // The unit names on the cards of the ARMY STAGING strip, left to right.
        static List<GUI.DrawnText> Cards() => GUI.LastFrameTexts.Where(t => t.Rect.y == 760 && t.Rect.center.x >= 441).OrderBy(t => t.Rect.x).ToList();
        static void ClickCard(GameDriver g, int index) { Vector2 c = Cards()[index].Rect.center; g.Click(c.x, c.y); }
        static string Name(SquadState squad) => CouncilModel.Definitions[(int)squad.Kind].Name;

        [Fact]
        public void SquadsDeployMoveUndeploySwapReserveRetargetAndSellFromTheScreen()
        {
            using (var g = new GameDriver())
            {
                g.HostSolo();
                CommanderState me = g.Game.Council.Players[0];
                // Three recruits of kinds that cannot fuse, then the war flag on the map.
                var kinds = new List<int>();
                for (int card = 0; card < 5 && kinds.Count < 3; card++)
                    if (kinds.Count(k => k == me.Shop[card]) < 2) { kinds.Add(me.Shop[card]); g.Key(KeyCode.Alpha1 + card); }
                Assert.True(g.Shows("0 staging · 3 / 8 bench"), string.Join(" | ", g.Texts));
                g.Click("PLANT WAR FLAG");
                g.Click(800, 500);
                Assert.True(me.HasRally);

                // A reserve squad: ground the campaign has not opened is refused with its reason, open ground takes it.
                SquadState a = me.Squads.First(s => s.Slot == SquadState.Bench);
                Assert.Equal(Name(a), Cards()[0].Text);
                ClickCard(g, 0);
                g.Mouse(1400, 200);
                string reason = TextAt(1120, 708);
                Assert.Equal("This region opens as the campaign advances.", reason);
                g.Click(1400, 200);
                Assert.Equal(reason, Status);
                Assert.Equal(0, me.DeployedCount);
                g.Click(820, 540);
                Assert.Equal(Name(a) + " deployed.", Status);
                Assert.True(a.Slot >= 0 && a.FreePlaced);
                Assert.True(g.Shows("1 / 3") && g.Shows("ARMY 1") && g.Shows("0 staging · 2 / 8 bench"));

                // Dragged, it takes the post under the pointer.
                Vector2 from = GameDriver.OnScreen(g.Game.Map.GetSquadPosition(a)), to = from + new Vector2(-80f, 40f);
                g.Drag(from.x, from.y, to.x, to.y);
                Assert.Equal(Name(a) + " moved to its new post.", Status);
                Assert.True(Vector2.Distance(GameDriver.OnScreen(g.Game.Map.GetSquadPosition(a)), to) < 25f);

                // Right-clicked, it returns to staging; from staging a click on open ground deploys it again.
                g.Click(to.x, to.y, 1);
                Assert.Equal(Name(a) + " returned to army staging.", Status);
                Assert.Equal(SquadState.Staging, a.Slot);
                Assert.True(g.Shows("0 / 3") && g.Shows("1 staging · 2 / 8 bench"));
                Assert.Equal(Name(a), Cards()[0].Text);
                ClickCard(g, 0);
                g.Click(820, 540);
                Assert.Equal(Name(a) + " deployed.", Status);
                Assert.True(a.Slot >= 0 && me.DeployedCount == 1);
                g.Click(GameDriver.OnScreen(g.Game.Map.GetSquadPosition(a)).x, GameDriver.OnScreen(g.Game.Map.GetSquadPosition(a)).y, 1);
                Assert.Equal(SquadState.Staging, a.Slot);

                // A bench squad picked, then the staging squad: they exchange places.
                SquadState b = me.Squads.First(s => s.Slot == SquadState.Bench);
                Assert.Equal(Name(b), Cards()[1].Text);
                ClickCard(g, 1);
                ClickCard(g, 0);
                Assert.Equal(Name(b) + " and " + Name(a) + " exchanged places.", Status);
                Assert.True(b.Slot == SquadState.Staging && a.Slot == SquadState.Bench);
                Assert.Equal(new[] { Name(b), Name(a) }, Cards().Take(2).Select(t => t.Text));

                // The ORDERS tab of the selected staging squad: target priority cycles, RESERVES benches it, SELL refunds.
                ClickCard(g, 0);
                g.Click("ORDERS");
                g.Click("TARGET: AUTO");
                Assert.Equal(TargetPriority.AirFirst, b.Priority);
                g.Click("TARGET: AIRFIRST");
                Assert.Equal(TargetPriority.Strongest, b.Priority);
                g.Click("TARGET: STRONGEST");
                Assert.Equal(TargetPriority.Auto, b.Priority);
                Assert.True(g.Shows("TARGET: AUTO"));
                Assert.Equal(Name(b) + " targets Auto.", Status);
                g.Click("RESERVES");
                Assert.Equal(Name(b) + " moved to the reserve bench.", Status);
                Assert.True(b.Slot == SquadState.Bench && g.Shows("0 staging · 3 / 8 bench"));
                int gold = me.Gold, refund = CouncilModel.SellValue(b.Kind, b.Star);
                g.Click("SELL");
                Assert.Equal("Sold " + Name(b) + " for " + refund + " gold.", Status);
                Assert.DoesNotContain(b, me.Squads);
                Assert.Equal(gold + refund, me.Gold);
                Assert.Equal(me.Gold.ToString(), TextAt(62, 232));
                Assert.True(g.Shows("0 staging · 2 / 8 bench"));
            }
        }

        // Picks the first visible reserve card and clicks the map at a point, or beside it, until the squad deploys.
        static void DeployNear(GameDriver g, Vector2 at)
        {
            CommanderState me = g.Game.Council.Players[0];
            int before = me.DeployedCount;
            for (int i = 0; i < 12 && me.DeployedCount == before; i++)
            {
                ClickCard(g, 0);
                g.Click(at.x + Mathf.Cos(i * 2.4f) * i * 12f, at.y + Mathf.Sin(i * 2.4f) * i * 12f);
                if (me.DeployedCount == before) g.Click(50, 700, 1);
            }
            Assert.True(me.DeployedCount > before, "no ground near " + at + ": " + Status);
        }

        [Fact]
        public void WorkshopWavesShowTheNewForwardBasesThenAWonBossWaveGivesARecruitAndAFortToUpgrade()
        {
            using (var g = new GameDriver())
            {
                g.HostSolo();
                CommanderState me = g.Game.Council.Players[0];
                g.OpenWorkshop();
                g.Click("ENABLE DEBUG SESSION");
                for (int i = 0; i < 2; i++) g.Click(731, 430);
                g.Click("START FRESH TEST WAVE");
                g.Until(() => g.Game.Council.Wave == 3, "the wave 3 setup");
                g.Click("CLOSE");

                // Wave 3 unlocks Westwatch and Eastwatch: the notice lists them, locates one, and is dismissed with ×.
                ForwardOutpostState west = g.Game.Battle.Outposts.States[0];
                Assert.Equal(new[] { "Westwatch", "Eastwatch" }, g.Game.Battle.Outposts.States.Where(s => s.UnlockWave == 3).Select(s => s.Name));
                Assert.True(g.Shows("NEW FORWARD BASES · 2 UNLOCKED") && g.Shows("WESTWATCH") && g.Shows("EASTWATCH"));
                // The commander's camera looks at its focus from above the screen's centre line: the focus shows at (800, 447).
                var focus = new Vector2(800, 447);
                Assert.True(Vector2.Distance(GameDriver.OnScreen(west.Position), focus) > 200f);
                g.Click("WESTWATCH");
                Assert.True(Vector2.Distance(GameDriver.OnScreen(west.Position), focus) < 2f);
                g.Click(1547, 138);
                Assert.False(g.ShowsPart("NEW FORWARD BASES"));
                Assert.False(me.HasRally);

                // Wave 5, the first milestone boss, with gold, level 9 and eight ★★★ squads.
                g.OpenWorkshop();
                for (int i = 0; i < 2; i++) g.Click(731, 430);
                g.Click("500");
                for (int i = 0; i < 8; i++) g.Click(731, 643);
                g.Click("START FRESH TEST WAVE");
                g.Until(() => g.Game.Council.Wave == 5, "the wave 5 setup");
                west = g.Game.Battle.Outposts.States[0];
                g.Click("★★★");
                foreach (string row in new[] { "Paladin · TIER 3", "Frost Mage · TIER 2", "Bombard Cannon · TIER 2" })
                    for (int i = 0; i < (row.StartsWith("Bombard") ? 2 : 3); i++) { g.Click(row); g.Click("ADD " + row.Split(" · ")[0].ToUpperInvariant()); }
                Assert.Equal(8, me.BenchCount);
                g.Click("CLOSE");

                // Two squads beside Westwatch build it in battle; six hold the boss road before the Stone Seal.
                g.Key(KeyCode.Home);
                g.Click("PLANT WAR FLAG");
                g.Click(820, 560);
                Assert.True(me.HasRally);
                Vector2 fort = GameDriver.OnScreen(west.Position);
                DeployNear(g, fort + new Vector2(-90f, 0f));
                DeployNear(g, fort + new Vector2(90f, 0f));
                g.Click("SHOW BOSS OBJECTIVE");
                foreach (Vector2 at in new[] { new Vector2(1000, 460), new Vector2(860, 600), new Vector2(700, 420), new Vector2(620, 470), new Vector2(640, 380), new Vector2(1050, 400) })
                    DeployNear(g, at);
                g.Click("READY UP →");
                if (g.Shows("READY ANYWAY")) g.Click("READY ANYWAY");
                g.Until(() => g.Shows("1×"), "the battle");
                g.Click("1×");
                g.Click("1.5×");
                g.Until(() => g.Game.Council.Phase != Phase.Combat, "the end of wave 5", 300);
                Assert.Equal(Phase.Council, g.Game.Council.Phase);
                Assert.Equal(6, g.Game.Council.Wave);
                Assert.True(g.Game.Council.ContractSucceeded && west.Built);

                // The recap names the boss recruit; CLAIM BOSS RECRUIT puts that squad on the bench.
                int recruit = Assert.Single(me.PendingContractRewards);
                string recruitName = CouncilModel.Definitions[recruit].Name;
                g.Until(() => g.Shows("BACK TO THE WAR COUNCIL"), "the recap");
                Assert.True(g.Shows("BOSS REWARD  ·  " + recruitName + " recruit earned. Claim it from your reward queue."), string.Join(" | ", g.Texts));
                g.Click("BACK TO THE WAR COUNCIL");
                int bench = me.BenchCount;
                g.Click("CLAIM BOSS RECRUIT");
                Assert.Empty(me.PendingContractRewards);
                Assert.Equal(bench + 1, me.BenchCount);
                Assert.Contains(me.Squads, s => (int)s.Kind == recruit && s.Slot == SquadState.Bench);
                Assert.Equal("Claimed boss recruit " + recruitName + ". It waits on the reserve bench.", Status);
                Assert.False(g.Shows("CLAIM BOSS RECRUIT"));

                // The built fort's UPGRADE opens its panel; the gold button buys the Archer keep.
                g.Key(KeyCode.Home);
                g.Click("UPGRADE");
                Assert.True(g.Shows("WESTWATCH · UPGRADES") && g.Shows("WATCHTOWER · 700 / 700 HP"), string.Join(" | ", g.Texts));
                int gold = me.Gold;
                g.Click("ARCHER KEEP");
                Assert.Equal(1, west.UpgradeLevel);
                Assert.Equal(gold - ForwardOutposts.UpgradeCost(0), me.Gold);
                Assert.Equal("Westwatch upgraded to Archer keep. All commanders benefit.", Status);
                Assert.True(g.ShowsPart("ARCHER KEEP ·") && g.Shows("CANNON BASTION"));
            }
        }
    }
}
