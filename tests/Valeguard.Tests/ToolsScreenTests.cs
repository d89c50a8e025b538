using System.Linq;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    // The council's shop and the commander's tools, played from the screen of a solo host.
    public class ToolsScreenTests
    {
        /// <summary>
        /// Texts of the last drawn frame matching exactly after trimming, top to bottom and then
        /// left to right.
        /// </summary>
        static GUI.DrawnText[] Drawn(string text) =>
            GUI.LastFrameTexts.Where(t => t.Text.Trim() == text).OrderBy(t => t.Rect.y).ThenBy(t => t.Rect.x).ToArray();

        // The five shop card titles, left to right.
        static string[] CardNames() =>
            GUI.LastFrameTexts.Where(t => t.Rect.y == 860f && t.Rect.width == 190f).OrderBy(t => t.Rect.x).Select(t => t.Text).ToArray();

        /// <summary>
        /// The header's gold counter is drawn at this fixed spot; First throws if it was not drawn.
        /// </summary>
        static string HeaderGold() => GUI.LastFrameTexts.First(t => t.Rect.x == 901f && t.Rect.y == 17f).Text;

        // Where the camera's view centre meets the ground.
        static Vector3 Looking(float height)
        {
            Transform view = Camera.main.transform;
            // Intersects the view ray with the plane y = height: a camera at y 50 looking down
            // with forward.y -0.5 meets y 0 after (0 - 50) / -0.5 = 100 units.
            return view.position + view.forward * ((height - view.position.y) / view.forward.y);
        }

        static void Workshop(GameDriver g)
        {
            g.OpenWorkshop();
            // On failure the message lists every text on screen.
            Assert.True(g.Shows("PLAYTEST WORKSHOP"), string.Join(" | ", g.Texts));
        }

        // Hovers candidate points until the placement preview accepts one, then clicks it.
        static void ClickAccepted(GameDriver g, string accepted, params (float x, float y)[] points)
        {
            foreach (var (x, y) in points)
            {
                // Hovering first lets the preview update its text before deciding to click.
                g.Mouse(x, y);
                if (g.ShowsPart(accepted)) { g.Click(x, y); return; }
            }
            Assert.Fail("no point accepted (" + accepted + "): " + string.Join(" | ", g.Texts));
        }

        // Screen points near a centre, nearest first, on the map above the council's bottom bar.
        static (float x, float y)[] Around(float x, float y) =>
            Enumerable.Range(-6, 13).SelectMany(i => Enumerable.Range(-4, 7).Select(j => (x: x + i * 25f, y: y + j * 15f)))
                .Where(q => q.y < 715f).OrderBy(q => (q.x - x) * (q.x - x) + (q.y - y) * (q.y - y)).ToArray();

        [Fact]
        public void ShopCardsKeysRerollLockTrainingDetailsAndCameraWorkFromTheCouncilScreen()
        {
            using (var g = new GameDriver())
            {
                g.HostSolo();
                CouncilModel council = g.Game.Council;
                CommanderState p = council.Players[0];
                // A known offer: three Rangers and two Oathblades.
                p.Gold = 20;
                // The offer is written straight into the council's slots, so the test does not
                // depend on a random roll.
                int[] offer = { (int)UnitKind.Ranger, (int)UnitKind.Ranger, (int)UnitKind.Ranger, (int)UnitKind.Oathblade, (int)UnitKind.Oathblade };
                for (int i = 0; i < 5; i++) { p.Shop[i] = offer[i]; p.ShopStars[i] = 1; }
                // Two frames so the redrawn cards show the written offer.
                g.Frames(2);
                Assert.Equal(new[] { "RANGER", "RANGER", "RANGER", "OATHBLADE", "OATHBLADE" }, CardNames());

                // Key 1 recruits the first card; the second card's RECRUIT button the next copy.
                int price = council.ShopPrice(0, 0);
                g.Key(KeyCode.Alpha1);
                Assert.Equal(20 - price, p.Gold);
                Assert.Equal(p.Gold.ToString(), HeaderGold());
                // -1 marks a slot that has been bought.
                Assert.Equal(-1, p.Shop[0]);
                Assert.True(g.Shows("RECRUITED") && g.Shows("0 staging · 1 / 8 bench"));
                Assert.False(g.Shows("FUSE ★★"));
                // The first card is gone, so the leftmost RECRUIT belongs to the second card.
                Rect second = Drawn("RECRUIT").OrderBy(t => t.Rect.x).First().Rect;
                g.Click(second.center.x, second.center.y);
                Assert.Equal(-1, p.Shop[1]);
                Assert.True(g.Shows("0 staging · 2 / 8 bench"));

                // The third copy's card offers the fusion, and buying it leaves one Ranger of two stars.
                Assert.Single(Drawn("FUSE ★★"));
                g.Click("FUSE ★★");
                // Three copies at the same price: 20 - 3 × price.
                Assert.Equal(20 - 3 * price, p.Gold);
                SquadState ranger = Assert.Single(p.Squads, s => s.Kind == UnitKind.Ranger);
                Assert.Equal(2, ranger.Star);
                Assert.True(g.ShowsPart("three copies fused into ★★") && g.Shows("0 staging · 1 / 8 bench") && g.Shows("★★"));

                // R rerolls for two gold: a whole new offer, drawn as the council holds it.
                g.Key(KeyCode.R);
                Assert.Equal(20 - 3 * price - 2, p.Gold);
                // A reroll refills every slot, including the bought ones.
                Assert.DoesNotContain(-1, p.Shop);
                Assert.False(g.Shows("RECRUITED"));
                Assert.Equal(p.Shop.Select(k => CouncilModel.Definitions[k].Name.ToUpperInvariant()), CardNames());

                // The lock stays on through a paid reroll.
                g.Click("LOCK SHOP");
                Assert.True(p.ShopLocked && g.Shows("LOCKED"));
                g.Click("REROLL");
                // Two gold per reroll, even with the lock on: 2 + 2 = 4 spent on rerolls.
                Assert.Equal(20 - 3 * price - 4, p.Gold);
                Assert.True(p.ShopLocked && g.Shows("LOCKED") && !g.Shows("LOCK SHOP"));
                Assert.Equal(p.Shop.Select(k => CouncilModel.Definitions[k].Name.ToUpperInvariant()), CardNames());

                // Training: level 2 and a larger cap, on the header counter and the XP bar.
                int cap = p.DeploymentCap, gold = p.Gold;
                g.Click("BUY +4 XP");
                Assert.Equal(gold - 4, p.Gold);
                Assert.Equal(2, p.Level);
                Assert.True(p.DeploymentCap > cap);
                Assert.True(g.Shows("0 / " + p.DeploymentCap) && g.ShowsPart("Training complete: level 2 · " + p.DeploymentCap + " squad cap."));
                // The XP bar catches up over frames, so this is awaited rather than asserted.
                g.Until(() => g.ShowsPart("LEVEL 2 ·"), "the XP bar at level 2");

                // Right-click a card for its unit's details; × and Esc close them.
                string first = CouncilModel.Definitions[p.Shop[0]].Name;
                // Button 1 is a right-click, over the first card.
                g.Click(400, 900, 1);
                Assert.True(g.ShowsPart("SHOP OFFER") && g.Shows(first), string.Join(" | ", g.Texts));
                g.Click("×");
                Assert.False(g.ShowsPart("SHOP OFFER"));
                g.Click(400, 900, 1);
                Assert.True(g.ShowsPart("SHOP OFFER"));
                g.Key(KeyCode.Escape);
                Assert.False(g.ShowsPart("SHOP OFFER"));

                // Home looks at the frontier; the wheel over the map zooms in; D and W move the camera right and up the map; Home comes back.
                g.Key(KeyCode.Home);
                // Taken after Home, so the end of the test can compare against the home zoom.
                float size = Camera.main.orthographicSize;
                g.Scroll(800, 450, 2);
                Assert.True(Camera.main.orthographicSize < size * .9f);
                Vector3 frontier = g.Game.Map.CouncilFocus(council.Wave);
                // Measured at the frontier's height so the comparison is on its plane.
                Vector3 home = Looking(frontier.y);
                Assert.True(Vector3.Distance(home, frontier) < 1f, home + " is not the frontier " + frontier);
                for (int i = 0; i < 3; i++) g.Key(KeyCode.D);
                Vector3 right = Looking(frontier.y);
                // The dot with the camera's right must exceed one unit, so a small drift does not
                // pass.
                Assert.True(Vector3.Dot(right - home, Camera.main.transform.right) > 1f, home + " -> " + right);
                for (int i = 0; i < 3; i++) g.Key(KeyCode.W);
                Vector3 up = Looking(frontier.y);
                // The camera's up flattened onto the ground is the "up the map" direction.
                Assert.True(Vector3.Dot(up - right, Vector3.ProjectOnPlane(Camera.main.transform.up, Vector3.up)) > 1f, right + " -> " + up);
                g.Key(KeyCode.Home);
                // Home must restore both the view point and the zoom exactly.
                Assert.True(Vector3.Distance(Looking(frontier.y), home) < .01f && Camera.main.orthographicSize == size);
            }
        }

        [Fact]
        public void WorkshopSetsUpAWaveAndTheToolsFindShowAndHideThroughItWithTheShopKeptLocked()
        {
            using (var g = new GameDriver())
            {
                g.HostSolo();
                CouncilModel council = g.Game.Council;
                CommanderState p = council.Players[0];

                // The workshop: five clicks on the crest, debug on, a fresh wave 2 with 500 gold at level 3.
                Workshop(g);
                g.Click("ENABLE DEBUG SESSION");
                g.Until(() => g.Game.Online.DebugSession && g.ShowsPart("DEBUG SESSION ACTIVE"), "the debug session");
                // The first + on screen is the wave's and the second the level's, as Drawn orders
                // them top to bottom.
                Rect wavePlus = Drawn("+")[0].Rect, levelPlus = Drawn("+")[1].Rect;
                g.Click(wavePlus.center.x, wavePlus.center.y);
                g.Click("500");
                g.Click(levelPlus.center.x, levelPlus.center.y);
                // Two clicks take the level from 1 to 3.
                g.Click(levelPlus.center.x, levelPlus.center.y);
                Assert.True(g.Shows("2 / 25 · " + WaveCatalog.Name(2)) && g.Shows("LEVEL 3 / 9"));
                g.Click("START FRESH TEST WAVE");
                Assert.True(council.Wave == 2 && p.Gold == 500 && p.Level == 3 && p.Squads.Count == 0);
                Assert.True(g.ShowsPart("WAVE 2 / 25") && HeaderGold() == "500");

                // Two ★★★ Vanguards and two ★★★ Rangers to the bench; CLOSE and Esc close the workshop.
                g.Click("★★★");
                g.Click("ADD VANGUARD");
                g.Click("ADD VANGUARD");
                g.Click("Ranger · TIER 1");
                g.Click("ADD RANGER");
                g.Click("ADD RANGER");
                // The Vanguard card adds the ShieldInfantry kind.
                Assert.Equal(new[] { UnitKind.ShieldInfantry, UnitKind.ShieldInfantry, UnitKind.Ranger, UnitKind.Ranger }, p.Squads.Select(s => s.Kind));
                Assert.All(p.Squads, s => Assert.True(s.Star == 3 && s.Slot == SquadState.Bench));
                Assert.True(g.Shows("Bench 4 / 8 · Free recruit at chosen rank"));
                // The wheel brings the last kinds of the list into view.
                Assert.False(g.Shows("Dawnwarden · TIER 5"));
                // A negative wheel amount scrolls the list down to its last kinds.
                g.Scroll(1028, 558, -60);
                g.Click("Dawnwarden · TIER 5");
                Assert.True(g.Shows("ADD DAWNWARDEN"));
                g.Click("CLOSE");
                Assert.False(g.Shows("PLAYTEST WORKSHOP"));
                Assert.True(g.Shows("0 staging · 4 / 8 bench"));
                Workshop(g);
                g.Key(KeyCode.Escape);
                Assert.False(g.Shows("PLAYTEST WORKSHOP"));

                // Before readying, F4 keeps the HUD and says why.
                g.Key(KeyCode.F4);
                Assert.True(g.ShowsPart("Ready up first to hide the HUD") && g.Shows("VIEW"));

                // Flag and posts on the approach to the gate; the shop locked for the wave.
                g.Click("PLANT WAR FLAG");
                ClickAccepted(g, "CLICK TO PLANT", (860, 600), (880, 560), (840, 600), (900, 580));
                Assert.True(p.HasRally);
                // One round per squad; the array fixes the count before deploying changes
                // anything.
                foreach (var _ in p.Squads.ToArray())
                {
                    // The reserve card in the bottom bar; each pick is followed by a placement
                    // click.
                    g.Click(560, 775);
                    ClickAccepted(g, "click to deploy", Around(880, 660));
                }
                Assert.Equal(4, p.DeployedCount);
                g.Click("LOCK SHOP");
                // A copy, so the later comparison is against the offer as it was, not the same
                // array.
                int[] locked = (int[])p.Shop.Clone();
                string[] lockedNames = CardNames();

                g.Click("READY UP →");
                // The dialog appears only when slots are left open.
                if (g.Shows("READY ANYWAY")) g.Click("READY ANYWAY");
                g.Until(() => council.Phase == Phase.Combat && g.Game.Battle.Running, "the wave");
                g.Click("1×");
                // Two clicks step 1× to 1.5× and then to the maximum, drawn as 2×.
                g.Click("1.5×");
                Assert.True(g.Game.Online.Speed == BattlePace.Maximum && g.Shows("2×"));

                // F3 shows the performance overlay; F4 hides the HUD in combat and brings it back.
                g.Key(KeyCode.F3);
                Assert.True(g.ShowsPart("FPS") && g.ShowsPart("INSTANCE DRAWS"));
                g.Key(KeyCode.F3);
                Assert.False(g.ShowsPart("INSTANCE DRAWS"));
                g.Key(KeyCode.F4);
                Assert.True(g.Shows("SHOW HUD · F4") && !g.Shows("VIEW") && !g.Shows("PAUSE"));
                g.Key(KeyCode.F4);
                Assert.True(g.Shows("VIEW") && !g.Shows("SHOW HUD · F4"));

                // F2 finds the first field squad, then the next, and the camera turns to it.
                g.Key(KeyCode.F2);
                Assert.True(g.ShowsPart("Vanguard · Your 3★ squad · F2 finds the next squad"));
                // The second press finds the other Vanguard; the third reaches the first Ranger.
                g.Key(KeyCode.F2);
                Assert.True(g.ShowsPart("Vanguard · Your 3★ squad · F2 finds the next squad"));
                g.Key(KeyCode.F2);
                Assert.True(g.ShowsPart("Ranger · Your 3★ squad · F2 finds the next squad"));
                // Squads[2] is the first Ranger in the order they were added.
                DefenderState found = g.Game.Battle.Defenders.First(d => d.Squad.Id == p.Squads[2].Id);
                Assert.True(BattleSimulation.FlatDistance(Looking(found.Position.y), found.Position) < 8f);

                // VIEW → MY DEPLOYED ARMY lists the four squads; clicking a row selects it and closes the drawer.
                g.Click("VIEW");
                g.Click("MY DEPLOYED ARMY");
                Assert.True(g.Shows("YOUR DEPLOYED ARMY"));
                Assert.Equal(2, Drawn("Vanguard").Length);
                Assert.Equal(2, Drawn("Ranger").Length);
                g.Click(Drawn("Vanguard")[0].Rect.center.x, Drawn("Vanguard")[0].Rect.center.y);
                Assert.False(g.Shows("YOUR DEPLOYED ARMY"));
                Assert.True(g.ShowsPart("Vanguard · Your 3★ squad") && g.Shows("Vanguard  ★★★"));

                // The wave is won; its recap opens by itself, and the locked offer is still there.
                g.Until(() => council.Phase != Phase.Combat, "the end of the wave", 300);
                // Winning wave 2 moves the council to wave 3.
                Assert.Equal(3, council.Wave);
                g.Until(() => g.ShowsPart("VALE DEFENDED"), "the recap");
                Assert.True(g.Shows("WAVE 2 · " + WaveCatalog.Name(2).ToUpperInvariant()));
                g.Click("BACK TO THE WAR COUNCIL");
                Assert.False(g.ShowsPart("VALE DEFENDED"));
                Assert.True(p.ShopLocked && g.Shows("LOCKED"));
                // The offer survives the wave only because it is locked.
                Assert.Equal(locked, p.Shop);
                Assert.Equal(lockedNames, CardNames());

                // VIEW → LAST WAVE RECAP reopens it; one of your rows finds that squad.
                g.Click("VIEW");
                g.Click("LAST WAVE RECAP");
                Assert.True(g.ShowsPart("VALE DEFENDED") && g.Shows("Ranger · ★★★"));
                g.Click("Ranger · ★★★");
                Assert.False(g.ShowsPart("VALE DEFENDED"));
                Assert.True(g.ShowsPart("Ranger · Your 3★ squad"));
            }
        }
    }
}
