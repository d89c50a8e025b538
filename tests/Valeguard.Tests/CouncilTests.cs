/*
 * Checks CouncilModel's rules by calling it directly, with no game booted: recruiting and fusing,
 * the shop and its odds, bought experience, deployment and bench moves, readiness, wave pay, the
 * last and milestone waves, debug setups, snapshots and restarts. The helpers seat a council with
 * a known bank on every seat, force a chosen card into a shop and buy it, so no test depends on
 * what the random shop draws. Tests follow the model's order of calls: orders in the council
 * phase, ToggleReady until combat starts, then CompleteWave to settle and reopen the council,
 * checking LastMessage where a refusal gives a reason.
 */
using System.Linq;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    public class CouncilTests
    {
        // A council as OnlineCoordinator.Host seats it: Reset(seed, 1), then the host's name, then joiners.
        static CouncilModel Council(int players = 1, int gold = 50)
        {
            var council = new CouncilModel(7319, 1);
            council.Reset(11, 1);
            // Seat 0 is the host, and joiners fill seats 1 upward as "Friend 1", "Friend 2" and so
            // on, so players: 3 gives three active seats with seat 2 named "Friend 2".
            council.SetPlayerActive(0, true, "Host");
            for (int i = 1; i < players; i++) council.SetPlayerActive(i, true, "Friend " + i);
            // Every seat in Players gets the same bank after seating, replacing whatever the reset
            // gave, so tests can count gold exactly.
            foreach (CommanderState p in council.Players) p.Gold = gold;
            return council;
        }

        /// <summary>
        /// Writes a kind and its star straight into one shop card, so the next Buy of that card is
        /// known; a 2★ card of a 1-cost kind then costs 4.
        /// </summary>
        static void Offer(CouncilModel council, int owner, int card, UnitKind kind, int star = 1)
        {
            council.Players[owner].Shop[card] = (int)kind;
            council.Players[owner].ShopStars[card] = star;
        }

        /// <summary>
        /// Always buys through card 0 and returns the last squad in the owner's list; the assertion
        /// prints LastMessage so a refused buy says why.
        /// </summary>
        static SquadState Recruit(CouncilModel council, int owner, UnitKind kind, int star = 1)
        {
            Offer(council, owner, 0, kind, star);
            Assert.True(council.Buy(owner, 0), council.LastMessage);
            return council.Players[owner].Squads.Last();
        }

        [Fact]
        public void HostRecruitsDeploysReadiesAndAWonWaveReopensTheCouncilWithPostsKept()
        {
            var council = Council();
            CommanderState host = council.Players[0];
            Assert.Equal(1, council.ActivePlayerCount);
            Assert.Equal("Host", host.Name);
            Offer(council, 0, 2, UnitKind.Ranger);
            Assert.True(council.Buy(0, 2));
            // A bought card is emptied to -1, so the same card can't be bought twice.
            Assert.Equal(-1, host.Shop[2]);
            SquadState ranger = host.Squads.Single();
            // Slot -1 is the bench: a new recruit is not on the field until DeployAt places it.
            Assert.Equal(-1, ranger.Slot);
            // The war flag must stand before any deployment; DeployAt takes x, y and z, and here
            // the squad stands 4 units past the flag along z.
            Assert.True(council.PlaceFlag(0, 0f, 100f));
            Assert.True(council.DeployAt(0, ranger.Id, 3f, 1f, 104f));
            Assert.Equal(new[] { ranger }, council.DeployedSquads());
            Assert.True(council.ToggleReady(0));
            // With a single active commander, one ready is everyone ready, so combat starts at
            // once.
            Assert.Equal(Phase.Combat, council.Phase);
            Assert.False(council.Sell(0, ranger.Id));
            Assert.Equal("Orders are locked during battle.", council.LastMessage);

            council.CompleteWave(true);
            Assert.Equal(Phase.Council, council.Phase);
            Assert.Equal(2, council.Wave);
            // Posts are numbered from 0, and the squad keeps its post and its free position
            // through the wave, so it needs no redeploying.
            Assert.Equal(0, ranger.Slot);
            Assert.True(ranger.FreePlaced && ranger.X == 3f && ranger.Z == 104f && host.HasRally && host.RallyZ == 100f);
            // Income is only bounded below here: base pay for wave 1 plus whatever else the
            // settlement adds.
            Assert.True(host.LastWaveIncome >= CouncilModel.BaseIncome(1));
            Assert.False(host.Ready);
        }

        [Fact]
        public void ThreeCopiesFuseIntoTheNextStarAtTheDeployedPostAndCascade()
        {
            var council = Council(gold: 200);
            CommanderState p = council.Players[0];
            council.PlaceFlag(0, 0f, 100f);
            // The first copy is deployed so the fusion can be seen to land on the fielded squad
            // rather than on the bench.
            SquadState fielded = Recruit(council, 0, UnitKind.ShieldInfantry);
            Assert.True(council.DeployAt(0, fielded.Id, 0f, 0f, 105f));
            Recruit(council, 0, UnitKind.ShieldInfantry);
            Offer(council, 0, 1, UnitKind.ShieldInfantry);
            // PurchaseFusionStar predicts the star a buy would end at: 2 here, since two owned 1★
            // plus the card make three, and 0 for a kind that would not fuse.
            Assert.Equal(2, council.PurchaseFusionStar(0, UnitKind.ShieldInfantry, 1));
            Assert.Equal(0, council.PurchaseFusionStar(0, UnitKind.Ranger, 1));
            int gold = p.Gold;
            // The 1★ card costs 1 gold, and the three copies collapse into the deployed object
            // itself, now 2★ at its post.
            Assert.True(council.Buy(0, 1));
            Assert.Equal(gold - 1, p.Gold);
            SquadState veteran = p.Squads.Single();
            Assert.Same(fielded, veteran);
            Assert.Equal(2, veteran.Star);
            Assert.True(veteran.Slot >= 0);
            Assert.Contains("same post", council.LastMessage);

            // Two more 2★ veterans (bought as veteran cards at 3×cost+1) cascade into a 3★.
            Offer(council, 0, 3, UnitKind.ShieldInfantry, 2);
            Assert.Equal(4, council.ShopPrice(0, 3));
            // After this buy there are two 2★ squads, the fielded one and the new one, and two
            // alone do not fuse.
            Assert.True(council.Buy(0, 3));
            Recruit(council, 0, UnitKind.ShieldInfantry);
            Recruit(council, 0, UnitKind.ShieldInfantry);
            Offer(council, 0, 4, UnitKind.ShieldInfantry);
            // This is the cascade: the two recruited 1★ plus this card make a 2★, which meets the
            // two existing 2★ and becomes one 3★.
            Assert.Equal(3, council.PurchaseFusionStar(0, UnitKind.ShieldInfantry, 1));
            Assert.True(council.Buy(0, 4));
            Assert.Equal(3, p.Squads.Single().Star);
            // Even after two fusions the survivor is still the first deployed object.
            Assert.Same(fielded, p.Squads.Single());

            // Empty cards, short gold and a full bench without a fusion are refused; a fusing buy still fits.
            Assert.False(council.Buy(0, 4));
            p.Squads.Clear();
            foreach (UnitKind kind in new[] { UnitKind.Ranger, UnitKind.Pikeman, UnitKind.Oathblade, UnitKind.Sapper })
            { Recruit(council, 0, kind); Recruit(council, 0, kind); }
            Assert.Equal(8, p.BenchCount);
            Offer(council, 0, 1, UnitKind.ShieldInfantry);
            // A ninth squad of a new kind has no room, and the refused buy adds nothing.
            Assert.False(council.Buy(0, 1));
            Assert.Equal(8, p.Squads.Count);
            Offer(council, 0, 1, UnitKind.Ranger);
            // A third Ranger is accepted on the same full bench because it fuses with the two
            // benched Rangers instead of taking a place.
            Assert.True(council.Buy(0, 1));
            Offer(council, 0, 2, UnitKind.Oathblade, 2);
            p.Gold = 3;
            // Any 2★ card costs at least 3 × 1 + 1 = 4, so 3 gold is short and the bank is
            // untouched.
            Assert.False(council.Buy(0, 2));
            Assert.Equal(3, p.Gold);
        }

        [Fact]
        public void RerollPaysTwoGoldAndALockedShopKeepsItsOfferThroughTheWave()
        {
            var council = Council(gold: 3);
            CommanderState p = council.Players[0];
            int[] before = (int[])p.Shop.Clone();
            // A reroll costs 2 gold, leaving 1 of the 3, and draws a fresh set of valid kind
            // indexes.
            Assert.True(council.Reroll(0));
            Assert.Equal(1, p.Gold);
            Assert.All(p.Shop, kind => Assert.InRange(kind, 0, CouncilModel.Definitions.Length - 1));
            Assert.NotEqual(before, p.Shop);
            // With 1 gold left the next reroll is refused and charges nothing.
            Assert.False(council.Reroll(0));
            Assert.Equal(1, p.Gold);

            // Level 1 odds offer only 1-cost squads.
            Assert.All(p.Shop, kind => Assert.Equal(1, CouncilModel.Definitions[kind].Cost));
            // Shop odds are percentages per cost tier summing to 100, and levels beyond 9 read the
            // same row as level 9.
            Assert.Equal(100, CouncilModel.GetShopOdds(9).Sum());
            Assert.Equal(CouncilModel.GetShopOdds(9), CouncilModel.GetShopOdds(12));

            Assert.True(council.ToggleLock(0));
            int[] locked = (int[])p.Shop.Clone();
            // With one commander this ready starts combat, so CompleteWave can settle the wave;
            // the lock keeps the offer through it, and after unlocking the next settlement draws
            // anew.
            council.ToggleReady(0);
            council.CompleteWave(true);
            Assert.Equal(locked, p.Shop);
            Assert.True(council.ToggleLock(0));
            council.ToggleReady(0);
            council.CompleteWave(true);
            Assert.NotEqual(locked, p.Shop);
        }

        [Fact]
        public void BoughtXpLevelsUpRaisesTheCapAndStopsWhenFullyReinforced()
        {
            var council = Council(gold: 1000);
            CommanderState p = council.Players[0];
            int cap = p.DeploymentCap;
            // One purchase costs 4 gold and gives 4 experience, enough to pass level 1, and the
            // remainder 4 − XpRequirement(1) carries into level 2.
            Assert.True(council.BuyXp(0));
            Assert.Equal(996, p.Gold);
            Assert.Equal(2, p.Level);
            Assert.Equal(4 - CouncilModel.XpRequirement(1), p.Xp);
            Assert.True(p.DeploymentCap > cap);
            int lastCap = p.DeploymentCap;
            // Each level raises or keeps the deployment cap; buying continues until XpToNextLevel
            // reaches 0, which marks the top level.
            while (p.XpToNextLevel > 0)
            {
                Assert.True(council.BuyXp(0));
                Assert.True(p.DeploymentCap >= lastCap);
                lastCap = p.DeploymentCap;
            }
            // The top is level 9 with a cap of 32 and 12 Reinforcements; further purchases are
            // refused and cost nothing.
            Assert.Equal(9, p.Level);
            Assert.Equal(12, p.Reinforcements);
            Assert.Equal(32, p.DeploymentCap);
            int gold = p.Gold;
            Assert.False(council.BuyXp(0));
            Assert.Equal(gold, p.Gold);

            // Back at level 1 with only 3 gold, the 4-gold purchase is refused.
            p.Gold = 3; p.Level = 1; p.Reinforcements = 0;
            Assert.False(council.BuyXp(0));
        }

        [Fact]
        public void DeployingNeedsAFlagValidGroundAndRoomUnderTheCap()
        {
            var council = Council(gold: 100);
            CommanderState p = council.Players[0];
            // One squad more than the cap is bought, cycling through kinds 1, 4, 7, 10 and 13 by
            // the cast i % 5 × 3 + 1.
            var squads = Enumerable.Range(0, p.DeploymentCap + 1).Select(i => Recruit(council, 0, (UnitKind)(i % 5 * 3 + 1))).ToList();
            Assert.False(council.DeployAt(0, squads[0].Id, 0f, 0f, 100f));
            Assert.Contains("war flag", council.LastMessage);
            Assert.True(council.PlaceFlag(0, 0f, 100f));
            // Once the flag stands, a point 900 units out, a NaN coordinate and an order from a
            // seat that doesn't own the squad are each still refused.
            Assert.False(council.DeployAt(0, squads[0].Id, 900f, 0f, 100f));
            Assert.False(council.DeployAt(0, squads[0].Id, float.NaN, 0f, 100f));
            Assert.False(council.DeployAt(1, squads[0].Id, 0f, 0f, 100f));
            // Squads are spaced 4 units apart along x at the flag's z until every slot up to the
            // cap is filled, so the one left over finds no free slot.
            for (int i = 0; i < p.DeploymentCap; i++) Assert.True(council.DeployAt(0, squads[i].Id, i * 4f, 0f, 100f));
            Assert.False(council.DeployAt(0, squads[p.DeploymentCap].Id, 50f, 0f, 100f));
            Assert.Contains("deployment slots", council.LastMessage);
            // Moving a squad already on the field needs no free slot and keeps its post number.
            Assert.True(council.DeployAt(0, squads[0].Id, -20f, 0f, 90f));
            Assert.Equal(-20f, squads[0].X);
            // While squads are on the field the flag can't be moved, and the message points to
            // recalling them.
            Assert.False(council.PlaceFlag(0, 10f, 90f));
            Assert.Contains("Recall", council.LastMessage);
        }

        [Fact]
        public void SellRefundsAndStagingBenchAndSwapMoveSquadsBetweenPosts()
        {
            var council = Council(gold: 100);
            CommanderState p = council.Players[0];
            council.PlaceFlag(0, 0f, 100f);
            SquadState fielded = Recruit(council, 0, UnitKind.Arbalest);
            SquadState reserve = Recruit(council, 0, UnitKind.FrostMage);
            council.DeployAt(0, fielded.Id, 5f, 0f, 102f);

            // BenchSquad applies only to fielded squads, so a squad already on the bench is
            // refused.
            Assert.False(council.BenchSquad(0, reserve.Id));
            Assert.True(council.BenchSquad(0, fielded.Id));
            // Slot -2 is staging: the squad leaves the field, loses its free placement and counts
            // toward StagingCount instead of the bench.
            Assert.Equal(-2, fielded.Slot);
            Assert.False(fielded.FreePlaced);
            Assert.Equal(1, p.StagingCount);
            // Swapping a bench squad with a staged one exchanges their places: the bench squad
            // goes to staging and the staged one to the bench.
            Assert.True(council.SwapReserve(0, reserve.Id, fielded.Id));
            Assert.Equal(-2, reserve.Slot);
            Assert.Equal(-1, fielded.Slot);
            // ReserveSquad sends a staged squad back to the bench, so both now count there.
            Assert.True(council.ReserveSquad(0, reserve.Id));
            Assert.Equal(2, p.BenchCount);

            // A bench squad takes a field squad's post; the field squad goes to the bench.
            council.DeployAt(0, fielded.Id, 7f, 0f, 103f);
            // The bench squad inherits the post, the free placement and the x of 7 that the other
            // squad held.
            Assert.True(council.SwapReserve(0, reserve.Id, fielded.Id));
            Assert.True(reserve.Slot >= 0 && reserve.FreePlaced && reserve.X == 7f);
            Assert.Equal(-1, fielded.Slot);
            Assert.False(council.SwapReserve(0, reserve.Id, 9999));

            Assert.True(council.SetTargetPriority(0, reserve.Id, TargetPriority.Strongest));
            Assert.Equal(TargetPriority.Strongest, reserve.Priority);
            // A priority outside the enum's defined values is refused.
            Assert.False(council.SetTargetPriority(0, reserve.Id, (TargetPriority)7));

            // Gold is zeroed so the refund reads exactly: a 2★ sells for three times its card
            // cost, matching the three copies it took.
            p.Gold = 0;
            reserve.Star = 2;
            Assert.True(council.Sell(0, reserve.Id));
            Assert.Equal(CouncilModel.Definitions[(int)UnitKind.FrostMage].Cost * 3, p.Gold);
            // A sold squad is gone, so a second sale of the same id fails.
            Assert.Null(council.FindSquad(0, reserve.Id));
            Assert.False(council.Sell(0, reserve.Id));
            council.SetPlayerActive(1, true, "Friend");
            // Lookups and sales are scoped to the owner: seat 1 can neither find nor sell seat 0's
            // squad.
            Assert.Null(council.FindSquad(1, fielded.Id));
            Assert.False(council.Sell(1, fielded.Id));
        }

        [Fact]
        public void CombatStartsOnlyWhenEveryActiveCommanderIsReady()
        {
            var council = Council(players: 3);
            Assert.True(council.ToggleReady(0));
            // Two of three ready is not enough; combat waits for every active seat.
            Assert.True(council.ToggleReady(2));
            Assert.Equal(Phase.Council, council.Phase);
            // ToggleReady flips the flag, so this call withdraws readiness and the next restores
            // it.
            Assert.True(council.ToggleReady(2));
            Assert.False(council.Players[2].Ready);
            Assert.True(council.ToggleReady(2));
            // Seat 3 is not seated, so its toggle is refused.
            Assert.False(council.ToggleReady(3));
            Assert.Equal(Phase.Council, council.Phase);
            // The last commander leaving lets the ready party start.
            council.SetPlayerActive(1, false);
            Assert.Equal(Phase.Combat, council.Phase);
            // Starting combat clears every Ready flag, and a ready toggle during combat is
            // refused.
            Assert.All(council.Players, p => Assert.False(p.Ready));
            Assert.False(council.ToggleReady(0));
        }

        [Fact]
        public void WaveSettlementPaysInterestOnCombatStartGoldAndCarriesBountyFractions()
        {
            var council = Council(players: 2, gold: 37);
            council.ToggleReady(0); council.ToggleReady(1);
            council.Players[0].Gold = 0; // spending after combat starts does not reduce interest
            // WaveStartBank holds the 37 gold seen when combat began.
            Assert.Equal(37, council.WaveStartBank(0));
            // Five bounties of 12 make the 60 raw units the settlement reports.
            for (int i = 0; i < 5; i++) council.RecordBounty(12);
            council.SetForwardOutpostRewards(1, 4, 2);
            council.CompleteWave(true);
            CommanderState p = council.Players[0];
            // BountyPayoutUnits turns a wave's raw units into paid units, 120 of which make one
            // coin; this payout is under 120, so all of it carries as a remainder and adds no coin
            // yet.
            int paid = CouncilModel.BountyPayoutUnits(60, 1);
            Assert.True(paid > 0 && paid < 120);
            // Interest 3 is 37 / 10, and the income sums base pay, that interest, 1 for the
            // flawless wave and 4 more, while 2 extra experience joins the passive gain.
            Assert.Equal(3, p.LastWaveInterest);
            Assert.Equal(1, p.LastWaveFlawless);
            Assert.Equal(60, p.LastWaveRawBountyUnits);
            Assert.Equal(paid, p.GoldRemainderUnits);
            Assert.Equal(CouncilModel.BaseIncome(1) + 3 + 1 + 4, p.LastWaveIncome);
            Assert.Equal(p.LastWaveIncome, p.Gold);
            Assert.Equal(CouncilModel.PassiveExperience(1) + 2, p.LastWaveXp);
            // The second seat also banked 37 at combat start and earns the same income on top of
            // it.
            Assert.Equal(37 + p.LastWaveIncome, council.Players[1].Gold);

            // Second wave: leaked damage breaks the flawless streak; the carried fraction completes a coin.
            int goldBefore = p.Gold;
            council.ToggleReady(0); council.ToggleReady(1);
            council.RecordBounty(120 - paid + 30);
            // Any fortress damage ends the flawless streak, and the fortress drops from 100 to 90.
            council.DamageFortress(10f);
            council.CompleteWave(true);
            // Carried units join this wave's payout: units / 120 whole coins are paid and units %
            // 120 carries forward.
            int units = paid + CouncilModel.BountyPayoutUnits(120 - paid + 30, 2);
            Assert.Equal(0, p.LastWaveFlawless);
            Assert.Equal(units % 120, p.GoldRemainderUnits);
            Assert.Equal(goldBefore + p.LastWaveIncome, p.Gold);
            // Interest is capped at 5 coins as min(5, bank / 10), so 37 gives 3 and 50 or more
            // gives 5.
            Assert.Equal(CouncilModel.BaseIncome(2) + Mathf.Min(5, goldBefore / 10) + units / 120, p.LastWaveIncome);
            Assert.Equal(90f, council.FortressHealth);
            Assert.Equal(3, council.Wave);

            // The gates fall: no survival pay and defeat.
            council.ToggleReady(0); council.ToggleReady(1);
            // Damage past the remaining 90 leaves the fortress at 0, and a lost wave ends the
            // campaign in defeat with no income.
            council.DamageFortress(500f);
            council.CompleteWave(false);
            Assert.Equal(Phase.Defeat, council.Phase);
            Assert.Equal(0, p.LastWaveIncome);
            Assert.Equal(0f, council.FortressHealth);
        }

        [Fact]
        public void TheLastWaveIsVictoryAndAMilestoneBossQueuesARecruit()
        {
            var council = Council();
            // DebugFreshSetup takes wave, gold and level; winning wave 25 is victory, and the wave
            // number stays 25.
            Assert.True(council.DebugFreshSetup(25, 0, 9));
            council.ToggleReady(0);
            council.CompleteWave(true);
            Assert.Equal(Phase.Victory, council.Phase);
            Assert.Equal(25, council.Wave);

            // Wave 5 is a milestone; resolving its contract as a success before the wave settles
            // queues one recruit reward.
            Assert.True(council.DebugFreshSetup(5, 0, 1));
            Assert.True(BountyContracts.IsMilestone(5));
            council.ToggleReady(0);
            council.ResolveContract(true);
            council.CompleteWave(true);
            CommanderState p = council.Players[0];
            Assert.True(council.ContractSucceeded);
            Assert.Single(p.PendingContractRewards);
            // Eight bench squads fill the bench, so the claim is refused and the reward stays
            // pending; once the bench is empty the claim adds exactly one squad.
            p.Squads.AddRange(Enumerable.Range(0, 8).Select(i => new SquadState(500 + i, 0, (UnitKind)(i % 2), 1, -1, TargetPriority.Auto)));
            Assert.False(council.ClaimContractReward(0));
            Assert.Single(p.PendingContractRewards);
            p.Squads.Clear();
            Assert.True(council.ClaimContractReward(0));
            Assert.Empty(p.PendingContractRewards);
            Assert.Single(p.Squads);
        }

        [Fact]
        public void DebugToolsReplaceArmiesAndGrantExactRanksToTheBench()
        {
            var council = Council(players: 2);
            council.PlaceFlag(0, 0f, 100f);
            Recruit(council, 0, UnitKind.Ranger);
            council.ToggleReady(0); council.ToggleReady(1);
            council.DamageFortress(30f);
            // A fresh setup wipes battle state and each army: wave 6, full fortress, the given
            // gold and level, no flag and no squads, while names and active seats remain.
            Assert.True(council.DebugFreshSetup(6, 250, 7));
            CommanderState p = council.Players[0];
            Assert.True(council.Wave == 6 && council.Phase == Phase.Council && council.FortressHealth == 100f);
            Assert.True(p.Gold == 250 && p.Level == 7 && !p.HasRally && p.Squads.Count == 0 && p.Name == "Host");
            Assert.Equal(2, council.ActivePlayerCount);
            // Wave 26 lies past the last wave and is refused.
            Assert.False(council.DebugFreshSetup(26, 0, 1));
            // Granted squads are appended to the bench at exactly the requested star, without a
            // purchase.
            Assert.True(council.DebugGrantUnit(0, UnitKind.FrostMage, 2));
            Assert.True(council.DebugGrantUnit(0, UnitKind.DawnKnight, 3));
            Assert.Equal(new[] { UnitKind.FrostMage, UnitKind.DawnKnight }, p.Squads.Select(s => s.Kind));
            Assert.Equal(new[] { 2, 3 }, p.Squads.Select(s => s.Star));
            Assert.Equal(2, p.BenchCount);
            // An unknown kind, a star above 3 and an unseated commander are each refused.
            Assert.False(council.DebugGrantUnit(0, (UnitKind)25, 1));
            Assert.False(council.DebugGrantUnit(0, UnitKind.Ranger, 4));
            Assert.False(council.DebugGrantUnit(3, UnitKind.Ranger, 1));
        }

        [Fact]
        public void SnapshotsSurviveTheWireAndInvalidOnesChangeNothing()
        {
            var host = Council(players: 2, gold: 40);
            host.PlaceFlag(1, 12f, 90f);
            SquadState squad = Recruit(host, 1, UnitKind.Pikeman);
            host.DeployAt(1, squad.Id, 14f, 0.5f, 92f);
            host.Players[0].PendingContractRewards.Add((int)UnitKind.Paladin);
            host.ToggleLock(0);
            host.ToggleReady(0); host.ToggleReady(1);
            host.RecordBounty(48);
            // The snapshot travels as JsonUtility text, as it would between machines.
            string json = JsonUtility.ToJson(host.ExportSnapshot());

            // A separately built model takes the whole state, and its own export must match the
            // host's text exactly.
            var client = new CouncilModel(1, 1);
            Assert.True(client.ApplySnapshot(JsonUtility.FromJson<CouncilSnapshot>(json)));
            Assert.Equal(json, JsonUtility.ToJson(client.ExportSnapshot()));
            Assert.Equal(Phase.Combat, client.Phase);
            // The client sees seat 1's combat-start bank of 39: its 40 gold less the 1 spent on
            // the recruit.
            Assert.Equal(39, client.WaveStartBank(1));
            SquadState copy = client.FindSquad(1, squad.Id);
            // Squads are rebuilt as new objects rather than shared with the host.
            Assert.NotSame(squad, copy);
            Assert.Equal(14f, copy.X);
            Assert.Equal(1, client.Players[1].DeployedCount);

            // The export is independent of the live model.
            CouncilSnapshot exported = host.ExportSnapshot();
            // Changing the exported squad's star leaves the live squad at 1★.
            exported.Players[1].Squads[0].Star = 3;
            exported.Players[0].Shop[0] = -1;
            Assert.Equal(1, squad.Star);

            CouncilSnapshot bad = JsonUtility.FromJson<CouncilSnapshot>(json);
            // Two squads with one id under one owner make the snapshot invalid; the refusal keeps
            // the client's earlier state, so seat 0 still has no squads.
            bad.Players[0].Squads = new[] { squad.Copy(), squad.Copy() };
            bad.Players[0].Squads[0].Owner = bad.Players[0].Squads[1].Owner = 0;
            Assert.False(client.ApplySnapshot(bad));
            Assert.StartsWith("Invalid council snapshot", client.LastMessage);
            Assert.Empty(client.Players[0].Squads);
            bad = JsonUtility.FromJson<CouncilSnapshot>(json);
            // A snapshot with only three seats, or a wave of 26, is refused too, and the wave
            // stays at the 1 the accepted snapshot set.
            bad.Players = bad.Players.Take(3).ToArray();
            Assert.False(client.ApplySnapshot(bad));
            bad = JsonUtility.FromJson<CouncilSnapshot>(json);
            bad.Wave = 26;
            Assert.False(client.ApplySnapshot(bad));
            Assert.Equal(1, client.Wave);
        }

        [Fact]
        public void RestartKeepsTheRosterWhileHostingSeatsOnlyTheHost()
        {
            var council = Council(players: 3, gold: 99);
            // The one-argument Reset keeps every seated commander and name while resetting gold to
            // StartingGold, the wave to 1, the phase to council and the fortress to 100.
            council.Reset(5);
            Assert.Equal(3, council.ActivePlayerCount);
            Assert.Equal("Friend 2", council.Players[2].Name);
            Assert.Equal(CouncilModel.StartingGold, council.Players[2].Gold);
            Assert.True(council.Wave == 1 && council.Phase == Phase.Council && council.FortressHealth == 100f);
            // Passing 1 as the second argument seats only the host again, as Council() does.
            council.Reset(5, 1);
            Assert.Equal(1, council.ActivePlayerCount);
            Assert.True(council.Players[0].IsActive);
        }
    }
}
