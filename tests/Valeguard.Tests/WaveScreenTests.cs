/*
 * Plays a solo host through its screen with GameDriver: readying with open slots, pausing and
 * pacing, ordering a squad and a fort's cannon during combat, and a won and a lost wave through
 * their recaps. Offer writes shop cards straight into the council, PlantAndDeploy clicks the flag
 * and then reserve cards onto candidate ground points, and Workshop uses the debug workshop to
 * start a fresh wave at a chosen level with 500 gold. During combat each order is followed by
 * Acknowledged before the next is sent, since the host takes only one order per interval.
 */
using System;
using System.Linq;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    // Readying up, the running wave and its end, played from the screen of a solo host.
    public class WaveScreenTests
    {
        // The host takes one combat order from a commander every 0.3 s of unscaled time.
        static void Acknowledged(GameDriver g) => g.Frames(24);

        /// <summary>
        /// A screen rectangle the tests treat as open map; ground and enemy clicks are only made
        /// inside it so they land on the map rather than the panels drawn around its edges.
        /// </summary>
        static bool OnMap(Vector2 p) => p.x > 20 && p.x < 1180 && p.y > 130 && p.y < 890;

        // The first five shop cards become these kinds, at one star.
        static void Offer(CouncilModel council, params UnitKind[] kinds)
        {
            CommanderState p = council.Players[0];
            // Only the first kinds.Length slots are overwritten; later cards keep whatever the
            // council rolled, and no gold changes hands.
            for (int i = 0; i < kinds.Length; i++) { p.Shop[i] = (int)kinds[i]; p.ShopStars[i] = 1; }
        }

        // Plants the war flag, then deploys each reserve card at the first of the points the host accepts.
        static void PlantAndDeploy(GameDriver g, int squads, params (float x, float y)[] points)
        {
            CommanderState p = g.Game.Council.Players[0];
            g.Click("PLANT WAR FLAG");
            // The flag point is fixed; the assertion below reports the drawn texts if it was
            // refused.
            g.Click(800, 500);
            Assert.True(p.HasRally, string.Join(" | ", g.Texts));
            // The point index is shared by all squads: a point tried for one squad, refused or
            // accepted, is never tried again, so each squad starts at the next unused point.
            int next = 0;
            for (int s = 0; s < squads; s++)
            {
                int deployed = p.DeployedCount;
                // Each pass clicks the reserve card, then the next point, until the deployed count
                // rises; running out of points fails with the squad's number and the screen's
                // texts.
                while (p.DeployedCount == deployed)
                {
                    Assert.True(next < points.Length, "no ground accepted squad " + s + ": " + string.Join(" | ", g.Texts));
                    g.Click(560, 775);
                    g.Click(points[next].x, points[next].y);
                    next++;
                }
            }
        }

        static void Workshop(GameDriver g, int wave, int level)
        {
            g.OpenWorkshop();
            g.Click("ENABLE DEBUG SESSION");
            // The wave and level counters start at 1, so the plus buttons at these fixed points
            // are pressed wave − 1 and level − 1 times; Workshop(g, 1, 9) presses only the level
            // button, eight times.
            for (int w = 1; w < wave; w++) g.Click(731, 430);
            for (int l = 1; l < level; l++) g.Click(731, 643);
            g.Click("500");
            g.Click("START FRESH TEST WAVE");
            g.Click("CLOSE");
            // Both counts are read back from the council, so a missed click on a fixed point shows
            // up here.
            Assert.Equal(wave, g.Game.Council.Wave);
            Assert.Equal(level, g.Game.Council.Players[0].Level);
        }

        [Fact]
        public void ReadyingStartsTheWaveWhichTheHeaderPausesAndPacesAndTheSquadIsOrderedFromTheMap()
        {
            using (var g = new GameDriver())
            {
                g.HostSolo();
                CouncilModel council = g.Game.Council;
                CommanderState p = council.Players[0];
                Offer(council, UnitKind.ShieldInfantry, UnitKind.Ranger);
                // Key 1 recruits the first card, the ShieldInfantry.
                g.Key(KeyCode.Alpha1);
                // Beside the second road, where the frontier view looks.
                Vector3 road = g.Game.Map.Routes[1].OrderBy(q => Vector3.Distance(q, new Vector3(-39f, 0f, 72f))).First();
                // Twelve candidates circle the road point in 60° steps, at 3 + i / 2 metres with
                // integer division: i = 0 and 1 at 3 m, up to i = 11 at 8 m; for example i = 5 is
                // 5 m at 300°.
                PlantAndDeploy(g, 1, Enumerable.Range(0, 12).Select(i => GameDriver.OnScreen(road + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * (3f + i / 2)))
                    .Select(v => (v.x, v.y)).ToArray());
                // The one squad with a slot of zero or more is the one just deployed.
                SquadState vanguard = p.Squads.Single(s => s.Slot >= 0);

                // One of three slots filled: the dialog asks, RETURN TO DEPLOYMENT backs out, Space asks again.
                g.Click("READY UP →");
                Assert.True(g.Shows("READY WITH OPEN SLOTS?"));
                // One of three slots is filled, so the dialog reports room for 2 more.
                Assert.True(g.Shows("Your commander has room for 2 more squads."));
                g.Click("RETURN TO DEPLOYMENT");
                Assert.False(g.Shows("READY WITH OPEN SLOTS?"));
                Assert.False(p.Ready);
                Assert.Equal(Phase.Council, council.Phase);
                // Space reopens the same dialog instead of readying straight away.
                g.Key(KeyCode.Space);
                Assert.True(g.Shows("READY WITH OPEN SLOTS?"));
                g.Click("READY ANYWAY");
                // The phase turns to Combat as soon as READY ANYWAY is clicked; the battle itself
                // starts running only in a later frame.
                Assert.Equal(Phase.Combat, council.Phase);
                g.Until(() => g.Game.Battle.Running && g.ShowsPart("HOSTILES ·"), "the wave");
                Assert.True(g.Shows("WAVE 1 / 25  ·  DAY  ·  CARNAGE"));

                // PAUSE and Space stop and restart the host's clock; the pace button steps the speed.
                g.Click("PAUSE");
                Assert.True(g.Game.Online.Paused);
                Assert.True(g.Shows("RESUME") && g.Shows("BATTLE PAUSED"));
                float stopped = g.Game.Battle.Elapsed;
                g.Frames(30);
                // Exact equality: across 30 paused frames the battle clock must not move at all.
                Assert.Equal(stopped, g.Game.Battle.Elapsed);
                g.Key(KeyCode.Space);
                Assert.False(g.Game.Online.Paused);
                Assert.True(g.Shows("PAUSE"));
                g.Frames(10);
                Assert.True(g.Game.Battle.Elapsed > stopped);
                Assert.Equal(BattlePace.Default, g.Game.Online.Speed);
                Assert.True(g.Shows("1×"));
                g.Click("1×");
                // Next(Default) is 3, labelled 1.5×.
                Assert.Equal(BattlePace.Next(BattlePace.Default), g.Game.Online.Speed);
                Assert.True(g.Shows("1.5×"));

                // A left-click on the squad selects it.
                DefenderState line = g.Game.Battle.CombatDefender(vanguard.Id);
                // Aims 0.8 above the squad's position so the click hits the squad and not the
                // ground beneath it.
                Vector2 at = GameDriver.OnScreen(line.Position + Vector3.up * .8f);
                g.Click(at.x, at.y);
                float radius = BattleSimulation.CombatCommandRadius(UnitKind.ShieldInfantry);
                Assert.True(g.Shows("AUTOMATIC COMBAT · " + Mathf.RoundToInt(radius) + "m COMMAND CIRCLE"), string.Join(" | ", g.Texts));

                // Right-click on open level ground inside the circle: attack-move there.
                CanyonTerrain map = g.Game.Map;
                // Tries up to 16 directions in 22.5° steps at half the command radius, stopping
                // once an order is active; the assertion after the loop fails if none was
                // accepted.
                for (int i = 0; i < 16 && !line.CombatOrder.Active; i++)
                {
                    Vector3 point = line.Anchor + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * (radius * .5f);
                    // Level means all 11 samples on the line from the anchor to the point lie
                    // within 0.3 of the anchor's height.
                    bool level = Enumerable.Range(0, 11).All(k => Mathf.Abs(map.GroundHeight(Vector3.Lerp(line.Anchor, point, k / 10f)) - line.Anchor.y) < .3f);
                    Vector2 ground = GameDriver.OnScreen(point);
                    if (level && OnMap(ground)) g.Click(ground.x, ground.y, 1);
                }
                Assert.Equal(CombatOrderKind.AttackMove, line.CombatOrder.Kind);
                Assert.True(g.ShowsPart("ATTACK-MOVE · "), string.Join(" | ", g.Texts));
                // Waits more frames than Acknowledged does, so the host has taken the attack-move
                // before H sends the next order.
                g.Frames(40);
                // H sends it back to its post, Backspace hands it to automatic combat.
                g.Key(KeyCode.H);
                Assert.True(CombatOrderKind.Return == line.CombatOrder.Kind, string.Join(" | ", g.Texts));
                // Return goes back exactly to the squad's anchor.
                Assert.Equal(line.Anchor, line.CombatOrder.Destination);
                Assert.True(g.ShowsPart("RETURNING TO POST · "));
                Acknowledged(g);
                g.Key(KeyCode.Backspace);
                Assert.False(line.CombatOrder.Active, string.Join(" | ", g.Texts));
                Assert.True(g.ShowsPart("AUTOMATIC COMBAT · "));

                // Right-click on an enemy inside the circle: attack that one; AUTO · ⌫ releases the order.
                Func<EnemyState, bool> inCircle = e => e.Alive && !e.Flying && !e.Burrowed && !e.ShadowConcealed
                    && BattleSimulation.FlatDistance(e.Position, line.Anchor) < radius - 3f && Mathf.Abs(e.Position.y - line.Anchor.y) < 1.5f
                    && OnMap(GameDriver.OnScreen(e.Position));
                g.Until(() => g.Game.Battle.Enemies.Count(inCircle) >= 1, "an enemy in the command circle", 90);
                // Pausing freezes the enemies, so the screen point read below still lies over one
                // when clicked; the 20 frames let the pause take hold.
                g.Click("PAUSE");
                g.Frames(20);
                EnemyState[] near = g.Game.Battle.Enemies.Where(inCircle).ToArray();
                // Rechecked after the pause, since the enemy seen before it may since have left
                // the circle or died.
                Assert.NotEmpty(near);
                Vector2 aim = GameDriver.OnScreen(near[0].Position + Vector3.up);
                g.Click(aim.x, aim.y, 1);
                Assert.Equal(CombatOrderKind.Focus, line.CombatOrder.Kind);
                // The one under the pointer: enemies of a packet may stand within the pick's reach of each other.
                EnemyState target = g.Game.Battle.Enemies.Single(e => e.Id == line.CombatOrder.TargetId);
                Assert.True(target.Alive && Vector2.Distance(GameDriver.OnScreen(target.Position + Vector3.up), aim) < 20f);
                Assert.True(g.ShowsPart("ATTACK TARGET · "), string.Join(" | ", g.Texts));
                Acknowledged(g);
                g.Click("AUTO · ⌫");
                Assert.False(line.CombatOrder.Active);
                Assert.True(g.ShowsPart("AUTOMATIC COMBAT · "));
            }
        }

        [Fact]
        public void AWonWaveEndsWithTheStragglersThenTheRecapOfItsNumbersAndTheCouncilShowsItsIncome()
        {
            using (var g = new GameDriver())
            {
                g.HostSolo();
                CouncilModel council = g.Game.Council;
                CommanderState p = council.Players[0];
                Workshop(g, 1, 9);
                Offer(council, UnitKind.AetherColossus, UnitKind.DwarfGyrocopter, UnitKind.DawnKnight, UnitKind.WindrunnerSentinel, UnitKind.SunTemplar);
                // Keys Alpha1 to Alpha5 are consecutive, so each of the five cards is recruited by
                // its own key, paid from the workshop's 500 gold.
                for (int i = 0; i < 5; i++) g.Key(KeyCode.Alpha1 + i);
                Offer(council, UnitKind.Ranger);
                // A sixth recruit from a fresh first card, so six squads go to the field.
                g.Key(KeyCode.Alpha1);
                // Where the four roads meet before the gate. Six squads: the army list reaches down to READY UP →.
                PlantAndDeploy(g, 6, Enumerable.Range(0, 40).Select(i => GameDriver.OnScreen(new Vector3(0f, 0f, 112f) + Quaternion.Euler(0f, i * 67f, 0f) * Vector3.forward * (2f + i * .6f)))
                    .Select(v => (v.x, v.y)).ToArray());
                g.Click("READY UP →");
                // Six deployed and 14 open matches the cap of 20 that the third test reports with
                // no army at the same level.
                Assert.True(g.Shows("Your commander has room for 14 more squads."), string.Join(" | ", g.Texts));
                g.Click("READY ANYWAY");
                while (!g.Shows("2×")) g.Click(BattlePace.Label(g.Game.Online.Speed));
                // Gold is recorded before combat so the wave's payment can be checked as the exact
                // difference.
                int bank = p.Gold;

                // The last few enemies, held by a pause: after three seconds FIND NEXT centres the view on one of them.
                BattleSimulation battle = g.Game.Battle;
                g.Until(() => ValeguardGame.ShowStragglers(battle), "the last enemies", 240);
                g.Click("PAUSE");
                g.Until(() => g.ShowsPart(" ENEMIES · FIND NEXT"), "the stragglers' button");
                // The button's count equals the battle's alive count at that moment.
                Assert.True(g.Shows("LAST " + battle.AliveCount + " ENEMIES · FIND NEXT"));
                g.Click(g.Texts.First(t => t.EndsWith(" ENEMIES · FIND NEXT")));
                // FIND NEXT is expected to go to the alive enemy with the lowest Id first.
                EnemyState first = battle.Enemies.Where(e => e.Alive).OrderBy(e => e.Id).First();
                Transform view = Camera.main.transform;
                // Follows the view's centre ray down to the enemy's height and takes that ground
                // point as where the camera looks.
                Vector3 looking = view.position + view.forward * ((first.Position.y - view.position.y) / view.forward.y);
                Assert.True(BattleSimulation.FlatDistance(looking, first.Position) < 1f, looking + " " + first.Position);
                g.Click("RESUME");

                // The recap opens by itself with the battle's numbers and this commander's earnings.
                g.Until(() => council.Phase == Phase.Council && g.ShowsPart("VALE DEFENDED"), "the recap", 240);
                BattleRecap recap = battle.LastRecap;
                Assert.True(recap.Won);
                Assert.True(g.Shows("WAVE 1 · FIRST CONTACT"));
                Assert.True(g.ShowsPart("VALE DEFENDED  ·  " + recap.Kills + " slain"));
                // The duration is shown as minutes and two-digit seconds, so 95.4 s reads 1:35,
                // and the gate's health is rounded up.
                Assert.True(g.ShowsPart("  ·  " + recap.Leaks + " leaks  ·  " + Mathf.FloorToInt(recap.Duration / 60f) + ":" + Mathf.FloorToInt(recap.Duration % 60f).ToString("00")
                    + "  ·  Gate " + Mathf.CeilToInt(recap.GateHealth) + "%"));
                CommanderWaveEarnings earned = recap.Earnings[0];
                Assert.Equal(p.LastWaveIncome, earned.Gold);
                // The gold rises by exactly this wave's payment, and it is stored as the last
                // wave's income.
                Assert.Equal(bank + earned.Gold, p.Gold);
                Assert.True(g.Shows("+" + earned.Gold) && g.Shows("+" + (earned.Xp + earned.BossXp) + " XP"));
                // Total XP adds the boss XP, while the Wave figure leaves out outpost XP.
                Assert.True(g.ShowsPart("XP  +" + (earned.Xp + earned.BossXp) + "     Wave +" + (earned.Xp - earned.OutpostXp)));
                // The recap names the squad with the most damage.
                SquadWaveStats best = recap.Squads.OrderByDescending(q => q.Damage).First();
                Assert.True(g.Shows(CouncilModel.Definitions[(int)best.Kind].Name + " · ★"));

                // Back in the council of wave 2: the gold, the XP bar and the last wave's income.
                g.Click("BACK TO THE WAR COUNCIL");
                // Frames for the council screen to settle after the recap closes.
                g.Frames(120);
                Assert.True(g.Shows("WAVE 2 / 25  ·  DAY  ·  COUNCIL"));
                // The header's gold cell sits at this fixed position.
                Assert.Equal(p.Gold.ToString(), GUI.LastFrameTexts.First(t => t.Rect.x == 901f && t.Rect.y == 17f).Text);
                Assert.True(g.Shows("REINFORCE · " + p.Xp + " / " + (p.Xp + p.XpToNextLevel) + " XP"), string.Join(" | ", g.Texts));
                // Hovering here is expected to bring up the last wave's income breakdown.
                g.Mouse(130, 985);
                Assert.True(g.ShowsPart("LAST WAVE +" + p.LastWaveIncome + " GOLD / +" + p.LastWaveXp + " XP · Base " + p.LastWaveBaseIncome));
            }
        }

        [Fact]
        public void AFullyEquippedFortTakesCannonOrdersThenTheGatesFallAndTheHostRestartsTheCouncil()
        {
            using (var g = new GameDriver())
            {
                g.HostSolo();
                CouncilModel council = g.Game.Council;
                Workshop(g, 3, 9);
                // Westwatch stands built with both upgrades, as after a held wave and two purchases.
                ForwardOutpostState fort = g.Game.Battle.Outposts.States[0];
                // Sets the fort's state directly rather than earning it through waves: fully
                // built, full health, upgrade level 2.
                fort.Built = true; fort.BuildProgress = ForwardOutposts.BuildSeconds; fort.Health = fort.MaxHealth; fort.UpgradeLevel = 2;
                g.Click("WESTWATCH");
                // No army: ready with every slot open.
                g.Click("READY UP →");
                // With no army, all 20 slots are open.
                Assert.True(g.Shows("Your commander has room for 20 more squads."));
                g.Click("READY ANYWAY");
                g.Until(() => g.Game.Battle.Running, "the wave");
                while (!g.Shows("2×")) g.Click(BattlePace.Label(g.Game.Online.Speed));

                // A click on the fort's badge selects its cannon.
                Vector3 foot = fort.Position; foot.y = g.Game.Map.GroundHeight(foot);
                // The badge's height comes from the fort and is measured from the ground under it,
                // not from its stored height.
                Vector2 badge = GameDriver.OnScreen(foot + Vector3.up * GarrisonPresentation.BadgeHeight(fort));
                Assert.True(OnMap(badge), badge.ToString());
                g.Click(badge.x, badge.y);
                Assert.True(g.Shows("WESTWATCH · AUTOMATIC FIRE"), string.Join(" | ", g.Texts));

                // Right-click an enemy in its 40 m circle: the cannon's priority target.
                BattleSimulation battle = g.Game.Battle;
                // 34 keeps a margin inside the cannon's 40 m circle, so the enemy is still in
                // reach after the pause.
                Func<EnemyState, bool> inReach = e => e.Alive && !e.Flying && !e.Burrowed && !e.ShadowConcealed
                    && BattleSimulation.FlatDistance(e.Position, fort.Position) < 34f && OnMap(GameDriver.OnScreen(e.Position));
                g.Until(() => battle.Enemies.Any(inReach), "an enemy in the cannon's reach", 120);
                g.Click("PAUSE");
                g.Frames(20);
                Vector2 aim = GameDriver.OnScreen(battle.Enemies.First(inReach).Position + Vector3.up);
                g.Click(aim.x, aim.y, 1);
                Assert.Equal(GarrisonCannonOrderKind.Focus, fort.CannonOrder);
                EnemyState target = battle.Enemies.Single(e => e.Id == fort.CannonTargetId);
                Assert.True(target.Alive && Vector2.Distance(GameDriver.OnScreen(target.Position + Vector3.up), aim) < 20f);
                Assert.True(g.Shows("WESTWATCH · PRIORITY TARGET") && g.Shows("CANNON TARGET"));

                // Right-click open ground in the circle: bombard it; Backspace hands the cannon back to automatic fire.
                Acknowledged(g);
                // The offset is 15 m from the fort's foot (√(12² + 9²)), well inside its circle.
                Vector2 ground = GameDriver.OnScreen(foot + new Vector3(12f, 0f, 9f));
                g.Click(ground.x, ground.y, 1);
                Assert.Equal(GarrisonCannonOrderKind.Ground, fort.CannonOrder);
                Assert.True(BattleSimulation.FlatDistance(fort.CannonOrderPoint, foot + new Vector3(12f, 0f, 9f)) < 1f);
                Assert.True(g.Shows("WESTWATCH · BOMBARD GROUND"));
                Acknowledged(g);
                // Backspace drops the ground order and gives the cannon back to automatic fire.
                g.Key(KeyCode.Backspace);
                Assert.Equal(GarrisonCannonOrderKind.Auto, fort.CannonOrder);
                Assert.True(g.Shows("WESTWATCH · AUTOMATIC FIRE"));
                g.Click("RESUME");

                // Undefended, the gates fall: the result and the lost wave's recap.
                g.Until(() => council.Phase == Phase.Defeat, "the gates' fall", 240);
                // A few frames so the defeat screen is drawn before its texts are checked.
                g.Frames(3);
                Assert.Equal(0f, council.FortressHealth);
                Assert.True(g.Shows("THE GATE HAS FALLEN") && g.Shows("GATES 0%"));
                Assert.True(g.ShowsPart("THE GATES FELL  ·  " + battle.LastRecap.Kills + " slain"));
                // A lost wave pays no survival money.
                Assert.True(g.Shows("The gates fell: no wave-survival payment was awarded."));
                g.Click("BACK TO THE WAR COUNCIL");

                // The host's RETURN TO THE WAR COUNCIL restarts the campaign at wave 1.
                g.Click("RETURN TO THE WAR COUNCIL");
                Assert.Equal(Phase.Council, council.Phase);
                Assert.Equal(1, council.Wave);
                // The restart refills the gates to 100 and resets the wave to 1.
                Assert.Equal(100f, council.FortressHealth);
                Assert.True(g.Shows("WAVE 1 / 25  ·  DAY  ·  COUNCIL") && g.Shows("GATES 100%") && g.Shows("READY UP →"));
                Assert.False(g.Shows("THE GATE HAS FALLEN"));
            }
        }
    }
}
