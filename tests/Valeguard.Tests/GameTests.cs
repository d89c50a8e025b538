/*
 * Boots the game headless to check that the lobby's title and entry controls are among the drawn
 * texts, and renders a council directly through BattlePresentation to count instances and draw
 * calls.
 */
using System;
using System.IO;
using System.Linq;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    public class GameTests
    {
        [Fact]
        public void GameStartsInTheLobby()
        {
            // Player prefs go to a fresh temporary folder so values saved by earlier runs can't
            // change the lobby.
            Environment.SetEnvironmentVariable("UNITY_PREFS_DIR", Directory.CreateTempSubdirectory("valeguard-prefs").FullName);
            try
            {
                // Boot creates the game through the factory, and three 1/60-second frames let it
                // draw the lobby before its texts are read.
                PlayerLoop.Boot(typeof(ValeguardGame).Assembly, () => new GameObject("Valeguard").AddComponent<ValeguardGame>());
                for (int i = 0; i < 3; i++) PlayerLoop.Frame(1f / 60);
                var texts = GUI.LastFrameTexts.Select(t => t.Text).ToList();
                foreach (string expected in new[] { "VALEGUARD", "GATHER THE FOUR BANNERS", "COMMANDER NAME", "JOIN CODE", "HOST WAR COUNCIL", "JOIN WAR COUNCIL" })
                    Assert.Contains(expected, texts);
            }
            finally { PlayerLoop.Shutdown(); }
        }

        [Fact]
        public void RenderDrawsDeployedSquadsAndThePlacementGhost()
        {
            try
            {
                var council = new CouncilModel(7319, 1);
                council.SetPlayerActive(0, true, "Host");
                var map = new GameObject("Canyon").AddComponent<CanyonTerrain>();
                var battle = new BattleSimulation(council, map);
                var presentation = new BattlePresentation();
                presentation.Render(council, map, battle, null, Vector3.zero, false);
                // An empty council draws nothing.
                Assert.Equal(0, presentation.LastInstances);

                var ranger = new SquadState(1, 0, UnitKind.Ranger, 1, 0, TargetPriority.Auto) { FreePlaced = true, X = 0, Z = 20 };
                var vanguard = new SquadState(2, 0, UnitKind.ShieldInfantry, 2, 1, TargetPriority.Auto) { FreePlaced = true, X = 10, Z = 20 };
                council.Players[0].Squads.Add(ranger);
                council.Players[0].Squads.Add(vanguard);
                // Soldiers are the member counts of both squads, each at its own star.
                int soldiers = CouncilModel.MemberCount(ranger.Kind, 1) + CouncilModel.MemberCount(vanguard.Kind, 2);
                presentation.Render(council, map, battle, null, Vector3.zero, false);
                int instances = presentation.LastInstances, calls = presentation.LastDrawCalls;
                // Each rank of each model is one instanced call; banners and rank marks are particle instances.
                Assert.True(instances > soldiers && calls >= 2, instances + " instances in " + calls + " calls");

                // A staged squad passed as the placement ghost, with the flag true, adds exactly
                // its members as instances in one more draw call.
                var placing = new SquadState(3, 0, UnitKind.Pikeman, 1, SquadState.Staging, TargetPriority.Auto);
                presentation.Render(council, map, battle, placing, new Vector3(-10, 0, 20), true);
                Assert.Equal(instances + CouncilModel.MemberCount(UnitKind.Pikeman, 1), presentation.LastInstances);
                Assert.Equal(calls + 1, presentation.LastDrawCalls);
            }
            finally { PlayerLoop.Shutdown(); }
        }
    }
}
