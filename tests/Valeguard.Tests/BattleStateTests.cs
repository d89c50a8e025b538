/*
 * Tests the battle state types that need no running simulation. The tests cover a snapshot's trip
 * through SnapshotWireCopy and JsonUtility, the FrozenArea box test and SharedExploration's reveal
 * grid with its host-to-client copy. They also cover milestone bounty offers and the
 * DeploymentDrag threshold. BuildMap gives the tests that need map positions their own freshly
 * built canyon at wave 1.
 */
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    public class BattleStateTests
    {
        /// <summary>
        /// Each call builds a new canyon GameObject, so the two tests that use it do not share a
        /// map or its wave.
        /// </summary>
        static CanyonTerrain BuildMap()
        {
            CanyonTerrain map = new GameObject("Canyon").AddComponent<CanyonTerrain>();
            map.Build(); map.SetWave(1);
            return map;
        }

        [Fact]
        public void BattleSnapshotCrossesTheWireWithDerivedStateIntact()
        {
            var squad = new SquadState(7, 1, UnitKind.ShieldInfantry, 2, 0, TargetPriority.Auto);
            // The 5 expected for MemberReach below matches member 70, which is 3 across and 4
            // along from (10,0,20), so 5 m away; member 71 is only 1 m away, and member 70 is the
            // dead one.
            var defender = new DefenderState
            {
                Squad = squad, Position = new Vector3(10f, 0f, 20f), Health = 50f, MaxHealth = 100f,
                Members = new[]
                {
                    new MemberCombatState { Id = 70, Position = new Vector3(13f, 0f, 24f), Health = 0f, MaxHealth = 40f },
                    new MemberCombatState { Id = 71, Position = new Vector3(11f, 0f, 20f), Health = 30f, MaxHealth = 40f }
                }
            };
            // BurnSource holds an object reference to the defender, and the assert below shows
            // that link does not survive the round trip. Alive and Flying are never set here; they
            // come from Health and Kind.
            var harpy = new EnemyState { Id = 3, Kind = EnemyKind.Harpy, Health = 12f, MaxHealth = 20f, Position = new Vector3(1f, 9f, 2f), BurnSource = defender };
            // No position or max health is given, so the wire copy must cope with default fields;
            // Star and ContractWave ride along.
            var troll = new EnemyState { Id = 4, Kind = EnemyKind.Troll, Star = 2, Health = 80f, ContractWave = 5, BurnMember = defender.Members[1] };
            var battle = new BattleSnapshot
            {
                WaveNumber = 5, Elapsed = 12.5f, Running = true, Enemies = new[] { harpy, troll }, Defenders = new[] { defender },
                FrozenAreas = new[] { new FrozenArea { Center = Vector3.one, HalfExtents = new Vector3(4.2f, 2f, 4.2f), SourceEnemy = 3 } },
                Exploration = new ExplorationSnapshot { Format = 1, Revision = 2, Cells = "AA==" }
            };

            // The message is passed through SnapshotWireCopy.Copy before serializing, then read
            // back whole as a SessionMessage, as the session wire does.
            string json = JsonUtility.ToJson(SnapshotWireCopy.Copy(new SessionMessage { Battle = battle }));
            BattleSnapshot replica = JsonUtility.FromJson<SessionMessage>(json).Battle;

            Assert.Equal(2, replica.Enemies.Length);
            Assert.True(replica.Enemies[0].Alive && replica.Enemies[0].Flying);
            Assert.False(replica.Enemies[1].Flying);
            Assert.Equal(5, replica.Enemies[1].ContractWave);
            Assert.Null(replica.Enemies[0].BurnSource);
            DefenderState shown = replica.Defenders[0];
            Assert.Equal(7, shown.Squad.Id);
            Assert.Equal(UnitKind.ShieldInfantry, shown.Squad.Kind);
            // Member 70 was sent with 0 health, so it reads as dead on the replica.
            Assert.False(shown.Members[0].Alive);
            // One living member keeps the squad alive and not routed.
            Assert.True(shown.Alive && !shown.Routed);
            Assert.Equal(5f, shown.MemberReach, 3);
            Assert.Equal(3, replica.FrozenAreas[0].SourceEnemy);
            Assert.Equal(2, replica.Exploration.Revision);
            // Nothing sent a contract: JsonUtility hands back an empty one, which the UI reads as no contract.
            Assert.Equal(BountyContractStatus.None, replica.Contract.Status);

            // Killing the last living member on the replica flips Routed with no other update, so
            // Routed is read from the members' health each time it is asked.
            shown.Members[1].Health = 0f;
            Assert.True(shown.Routed);
            // A default DefenderState with no members gives a reach of 0 rather than failing.
            Assert.Equal(0f, new DefenderState().MemberReach);
        }

        [Fact]
        public void FrozenAreaHoldsTheBoxAroundItsCentre()
        {
            // The box spans x 5.8 to 14.2, y 0 to 4 and z -9.2 to -0.8 around its centre.
            var ice = new FrozenArea { Center = new Vector3(10f, 2f, -5f), HalfExtents = new Vector3(4.2f, 2f, 4.2f) };
            // This point sits exactly on the x and z faces, so the faces count as inside.
            Assert.True(ice.Contains(new Vector3(14.2f, 2f, -9.2f)));
            Assert.True(ice.Contains(new Vector3(6f, 0.5f, -1f)));
            // 14.3 is 0.1 past the x face, and the next two cases pass the z face at -0.8 and the
            // top at y 4.
            Assert.False(ice.Contains(new Vector3(14.3f, 2f, -5f)));
            Assert.False(ice.Contains(new Vector3(10f, 2f, -0.7f)));
            Assert.False(ice.Contains(new Vector3(10f, 4.5f, -5f)));
        }

        [Fact]
        public void ExplorationRevealsCirclesAndClientsCopyTheHostGrid()
        {
            var host = new SharedExploration();
            // Reset(true) makes this instance the authoritative host grid.
            host.Reset(true);
            Assert.True(host.IsAuthoritative);
            Vector3 scout = new Vector3(100f, 0f, 100f);
            Assert.False(host.IsRevealed(scout));
            int before = host.Revision;
            host.RevealCircle(scout, 12f);
            // A 12 m circle covers the centre and a point 8 m out, but not one 20 m out.
            Assert.True(host.IsRevealed(scout) && host.IsRevealed(scout + new Vector3(8f, 0f, 0f)));
            Assert.False(host.IsRevealed(scout + new Vector3(20f, 0f, 0f)));
            Assert.True(host.IsCellRevealed(68, 86));
            // Revision moves when a new reveal changes cells; repeating the same circle leaves it
            // where it was.
            Assert.NotEqual(before, host.Revision);
            int revealed = host.Revision;
            host.RevealCircle(scout, 12f);
            Assert.Equal(revealed, host.Revision);
            host.RevealArmy(new Vector3(-250f, 0f, 230f));
            Assert.True(host.IsCellRevealed(0, 109) && !host.IsCellRevealed(10, 100));

            var client = new SharedExploration();
            client.Reset(false);
            // An empty default snapshot is accepted and reveals nothing.
            client.ApplyHostSnapshot(new ExplorationSnapshot());
            Assert.False(client.IsRevealed(scout));
            // The host's export goes through JsonUtility as it would on the wire.
            string json = JsonUtility.ToJson(host.ExportSnapshot());
            client.ApplyHostSnapshot(JsonUtility.FromJson<ExplorationSnapshot>(json));
            Assert.False(client.IsAuthoritative);
            Assert.Equal(host.Revision, client.Revision);
            // IsCellRevealed takes the column first, then the row; every cell of the client must
            // match the host.
            for (int row = 0; row < SharedExploration.Rows; row++)
                for (int column = 0; column < SharedExploration.Columns; column++)
                    Assert.Equal(host.IsCellRevealed(column, row), client.IsCellRevealed(column, row));
            // Re-exporting from the client gives JSON identical to the host's, so format, revision
            // and cells all carry over.
            Assert.Equal(json, JsonUtility.ToJson(client.ExportSnapshot()));

            // Reset clears every reveal made above.
            host.Reset(true);
            Assert.False(host.IsRevealed(scout));
            CanyonTerrain map = BuildMap();
            // RevealWave opens the ground around the barrier for wave 1 but leaves a distant point
            // hidden.
            host.RevealWave(map, 1);
            Assert.True(host.IsRevealed(map.BarrierPosition));
            Assert.False(host.IsRevealed(new Vector3(235f, 0f, -325f)));
        }

        [Fact]
        public void MilestoneBossesAreOfferedEveryFifthWaveUpToTwenty()
        {
            CanyonTerrain map = BuildMap();
            for (int wave = 1; wave <= 25; wave++)
            {
                // Milestones are waves 5, 10, 15 and 20; wave 25 is a multiple of 5 but lies past
                // 20 and gets no offer.
                bool milestone = wave % 5 == 0 && wave <= 20;
                Assert.Equal(milestone, BountyContracts.IsMilestone(wave));
                BountyContractState offer = BountyContracts.Offer(wave, map);
                // Offer returns null on every wave that is not a milestone.
                Assert.Equal(milestone, offer != null);
                if (!milestone) continue;
                Assert.Equal(BountyContractStatus.Offered, offer.Status);
                // While the contract is only offered, no boss enemy exists yet, so its id is
                // negative.
                Assert.True(offer.EnemyId < 0);
                Assert.Equal(map.BarrierPosition, offer.ObjectivePosition);
                Assert.True(CanyonTerrain.IsRouteActive(offer.Route, wave));
                Assert.False(string.IsNullOrEmpty(offer.Name) || string.IsNullOrEmpty(offer.SkillSummary));
                // The reward text must quote the XP number CouncilModel grants for that wave.
                Assert.Contains(CouncilModel.ContractRewardXp(wave).ToString(), BountyContracts.RewardSummary(wave));
                Assert.True(BountyContracts.BossRadius(wave) > 0f && BountyContracts.BossWindup(wave) > 0f);
                // The boss's cooldown must outlast its windup for every milestone wave.
                Assert.True(BountyContracts.BossCooldown(wave) > BountyContracts.BossWindup(wave));
            }
            Assert.Equal(EnemyKind.FrostDrake, BountyContracts.Offer(15, map).Kind);
        }

        [Fact]
        public void DraggingASquadMovesItOnlyPastTheThresholdAndOnAnAllowedDrop()
        {
            var drag = new DeploymentDrag();
            drag.Begin(12, new Vector3(100f, 100f, 0f));
            // The pointer moved sqrt(5²+3²) ≈ 5.83 px, under the 8 px threshold, so no drag counts
            // and even an allowed drop returns -1.
            drag.Move(new Vector3(105f, 103f, 0f), 8f);
            Assert.True(drag.Active && !drag.HasMoved);
            Assert.Equal(-1, drag.Release(true));
            Assert.False(drag.Active);

            drag.Begin(12, new Vector3(100f, 100f, 0f));
            // This move is sqrt(6²+6²) ≈ 8.49 px, past 8, and HasMoved stays set after the pointer
            // comes back to its start; the drop is refused, so -1.
            drag.Move(new Vector3(106f, 106f, 0f), 8f);
            drag.Move(new Vector3(100f, 100f, 0f), 8f);
            Assert.True(drag.HasMoved);
            Assert.Equal(-1, drag.Release(false));

            drag.Begin(12, new Vector3(100f, 100f, 0f));
            // A 10 px move passes the threshold and the allowed drop returns squad 12, then the
            // drag clears back to squad -1.
            drag.Move(new Vector3(100f, 90f, 0f), 8f);
            Assert.Equal(12, drag.Release(true));
            Assert.False(drag.Active || drag.HasMoved);
            Assert.Equal(-1, drag.SquadId);
        }
    }
}
