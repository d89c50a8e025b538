/*
 * Runs the council between waves and the wave economy around each battle, keeping every
 * commander's gold, XP, shop and squads in one host object. Planning orders pass through Planning,
 * which admits only active seats during Phase.Council, and every refusal goes through Fail. When
 * ToggleReady or a departing seat leaves every active commander ready, StartCombatIfAllReady
 * freezes starting gold and participants and switches to combat. The battle then feeds
 * RecordBounty, DamageFortress, SetForwardOutpostRewards and ResolveContract before CompleteWave
 * pays out and opens the next council or ends the campaign. ExportSnapshot and ApplySnapshot carry
 * the whole state, with Validate guarding the apply.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    // The host-authoritative war council: four commander seats, wave, phase, gates, shops, armies and wave pay.
    // Every order returns whether it changed the council and leaves its result text in LastMessage.
    public sealed partial class CouncilModel
    {
        /// <summary>
        /// Bounty is counted in units of 1/120 gold, so 250 units pay 2 gold and leave 10 units to
        /// carry into the next wave.
        /// </summary>
        public const int Seats = 4, LastWave = 25, MaxLevel = 9, MaxReinforcements = 12, BountyUnitsPerGold = 120;
        /// <summary>
        /// A training purchase spends 4 gold for 4 XP, and a reroll spends 2 gold.
        /// </summary>
        public const int RerollCost = 2, XpPurchaseCost = 4, XpPurchaseAmount = 4;
        // Plain authored economy values that no text fixes.
        public const int StartingGold = 10;
        /// <summary>
        /// LevelXp[i] is the XP that lifts level i + 1 to i + 2, covering levels 1 to 8; at level
        /// 9, XP goes to reinforcements instead.
        /// </summary>
        private static readonly int[] LevelXp = { 2, 4, 6, 10, 16, 22, 28, 34 };
        /// <summary>
        /// LevelCaps[i] is the squad cap at level i + 1: 3 squads at level 1 and 20 at level 9
        /// before reinforcements.
        /// </summary>
        private static readonly int[] LevelCaps = { 3, 4, 5, 7, 9, 11, 13, 16, 20 };
        /// <summary>
        /// One row per commander level 1 to 9 and one column per cost tier 1 to 5, in percent;
        /// every row sums to 100, so RandomKind always lands in a tier.
        /// </summary>
        private static readonly int[,] ShopOdds =
        {
            { 100, 0, 0, 0, 0 }, { 75, 25, 0, 0, 0 }, { 55, 30, 15, 0, 0 }, { 45, 33, 20, 2, 0 }, { 30, 40, 25, 5, 0 },
            { 25, 30, 35, 10, 0 }, { 19, 30, 35, 15, 1 }, { 16, 20, 35, 25, 4 }, { 9, 15, 30, 30, 16 }
        };

        /// <summary>
        /// Preparation is another name for Phase.Council.
        /// </summary>
        public static class RoundPhase { public const Phase Preparation = Phase.Council; }

        public CommanderState[] Players { get; } = new CommanderState[Seats];
        public Phase Phase { get; private set; }
        public int Wave { get; private set; }
        public float FortressHealth { get; private set; }
        public string LastMessage { get; private set; } = "";
        public bool ContractSucceeded { get; private set; }
        // Campaign counters, the wave economy frozen when combat starts, and the milestone contract of that wave.
        private int WonWaves, LostWaves, NextId;
        /// <summary>
        /// WaveEconomyCaptured together with WaveEconomyWave says that waveStartGold belongs to the
        /// current wave; otherwise WaveStartBank falls back to live gold.
        /// </summary>
        private bool WaveEconomyCaptured, ContractCommitted, ContractResolved;
        /// <summary>
        /// WaveBountyUnits is the raw bounty total of the wave before diminishing. ContractWave
        /// records the wave a contract was committed for, and ResolveContract acts only while it
        /// equals Wave.
        /// </summary>
        private int WaveEconomyWave, WaveBountyUnits, WaveOutpostCount, WaveOutpostGold, WaveOutpostXp, ContractWave;
        private readonly int[] waveStartGold = new int[Seats];
        private readonly bool[] waveParticipants = new bool[Seats];
        private readonly bool[] contractParticipants = new bool[Seats];
        /// <summary>
        /// Gate damage taken during this wave; any positive total denies the flawless bonus in
        /// CompleteWave.
        /// </summary>
        private float waveGateDamage;
        /// <summary>
        /// Seeded in Reset. Shop rolls and contract recruits draw from it in call order, so the
        /// same seed followed by the same orders yields the same offers.
        /// </summary>
        private System.Random random;

        public CouncilModel(int seed, int seatedPlayers)
        {
            // The seats must exist before Reset runs, because Reset and ResetCommander write into
            // every seat.
            for (int i = 0; i < Seats; i++) Players[i] = new CommanderState(i);
            Reset(seed, seatedPlayers);
        }

        public int ActivePlayerCount
        {
            get { int count = 0; foreach (CommanderState p in Players) if (p.IsActive) count++; return count; }
        }

        // seatedPlayers < 0 keeps the connected roster (names and seats) for a campaign restart.
        public void Reset(int seed, int seatedPlayers = -1)
        {
            // A fresh generator on each Reset lets a campaign restart replay the offers of that
            // seed.
            random = new System.Random(seed);
            Phase = Phase.Council; Wave = 1; FortressHealth = 100f;
            WonWaves = LostWaves = 0; NextId = 1;
            ClearWaveEconomy(); ClearContract();
            foreach (CommanderState p in Players)
            {
                if (seatedPlayers >= 0)
                {
                    // With seatedPlayers = 2, seats 0 and 1 become active and seats 2 and 3 open.
                    p.IsActive = p.Id < seatedPlayers;
                    p.Name = p.IsActive ? "Commander " + (p.Id + 1) : "Open seat";
                    p.HasHome = false;
                }
                // Every seat, open or not, gets starting gold, level 1 and a freshly rolled shop.
                ResetCommander(p, StartingGold, 1);
            }
            LastMessage = "A new War Council gathers. Wave 1 approaches.";
        }

        public void SetPlayerActive(int slot, bool active, string name = null)
        {
            if (slot < 0 || slot >= Seats) return;
            CommanderState p = Players[slot];
            // joining is true only when a seat goes from inactive to active; a repeated join of a
            // seat that is already active keeps its army and progress and can only rename it.
            bool joining = active && !p.IsActive;
            // A joiner starts with StartingGold and a leaver is emptied down to 0 gold, so a seat
            // never carries over an earlier commander's army.
            if (joining || !active) { ResetCommander(p, active ? StartingGold : 0, 1); p.HasHome = false; }
            p.IsActive = active;
            if (!string.IsNullOrEmpty(name)) p.Name = name;
            else if (!active) p.Name = "Open seat";
            else if (joining) p.Name = "Commander " + (slot + 1);
            LastMessage = active ? p.Name + " joined the War Council." : "A commander left the War Council.";
            // The leaver may have been the last commander not yet ready, so the start check runs
            // again.
            if (!active) StartCombatIfAllReady();
        }

        private void ResetCommander(CommanderState p, int gold, int level)
        {
            // Level is clamped into 1..MaxLevel whatever the caller passes.
            p.Ready = false; p.Gold = gold; p.Level = Mathf.Clamp(level, 1, MaxLevel); p.Xp = 0; p.Reinforcements = 0;
            p.GoldRemainderUnits = 0; p.FlawlessStreak = 0; ClearLastWave(p);
            p.HasRally = false; p.RallyX = p.RallyZ = 0f;
            p.ShopLocked = false; p.ContractConsent = false;
            p.PendingContractRewards.Clear(); p.Squads.Clear();
            // The shop is rolled last, after Squads is cleared, so ReinforcementCandidate finds no
            // squad and the fifth card can only turn into a veteran.
            RollShop(p);
        }

        private static void ClearLastWave(CommanderState p)
        {
            // Zeroes the previous wave's pay breakdown; CompleteWave runs it for every seat, so
            // seats that sat out a wave show no stale figures.
            p.LastWaveIncome = p.LastWaveInterest = p.LastWaveFlawless = p.LastWaveBountyUnits = p.LastWaveRawBountyUnits = 0;
            p.LastWaveBaseIncome = p.LastWaveXp = p.LastWaveOutpostGold = p.LastWaveOutpostXp = 0;
        }

        private void ClearWaveEconomy()
        {
            // Runs at each combat start and on resets, so figures from an earlier wave never leak
            // into the next payout.
            WaveEconomyCaptured = false; WaveEconomyWave = 0; WaveBountyUnits = 0;
            WaveOutpostCount = WaveOutpostGold = WaveOutpostXp = 0; waveGateDamage = 0f;
            Array.Clear(waveStartGold, 0, Seats); Array.Clear(waveParticipants, 0, Seats);
        }

        private void ClearContract()
        {
            // ContractSucceeded is cleared along with the rest, so it only reports the contract of
            // the current combat.
            ContractWave = 0; ContractCommitted = ContractResolved = ContractSucceeded = false;
            Array.Clear(contractParticipants, 0, Seats);
        }

        // ---------------------------------------------------------------- statics

        public static float StarScale(int star) { return star <= 1 ? 1f : star == 2 ? 1.8f : 3.24f; }

        public static int MemberCount(UnitKind kind, int star)
        {
            int index = (int)kind;
            if (index < 0 || index >= Definitions.Length) return 1;
            // Members is indexed by star - 1 after clamping, so Vanguard fields 4, 5 or 6 soldiers
            // at 1, 2 or 3 stars; an unknown kind counts as 1 soldier.
            return Definitions[index].Members[Mathf.Clamp(star, 1, 3) - 1];
        }

        /// <summary>
        /// Whole-squad health is scaled by star and split across the soldiers: ShieldInfantry at 2★
        /// gives 640 × 1.8 / 5 = 230.4 per soldier. StarScale's 3.24 is 1.8 squared.
        /// </summary>
        public static float HealthPerMember(UnitKind kind, int star) { return Definitions[(int)kind].Health * StarScale(star) / MemberCount(kind, star); }
        /// <summary>
        /// A Ranger squad at 3★ gives 40 × 3.24 / 6 = 21.6 damage per soldier.
        /// </summary>
        public static float DamagePerMember(UnitKind kind, int star) { return Definitions[(int)kind].Damage * StarScale(star) / MemberCount(kind, star); }

        /// <summary>
        /// Level 1 needs 2 XP and level 8 needs 34; level 9 and any level outside 1..8 return 0.
        /// </summary>
        public static int XpRequirement(int level) { return level >= 1 && level < MaxLevel ? LevelXp[level - 1] : 0; }

        // "Slots 21–24 cost 12 XP each; 25–28 cost 16; 29–32 cost 20."
        public static int ReinforcementXp(int index) { return index < 0 || index >= MaxReinforcements ? 0 : index < 4 ? 12 : index < 8 ? 16 : 20; }

        public static int DeploymentCapFor(int level, int reinforcements)
        {
            int l = Mathf.Clamp(level, 1, MaxLevel);
            // Reinforcements count only at level 9: level 9 with 3 reinforcements gives 20 + 3 =
            // 23, while level 8 gives 16 whatever the count.
            return LevelCaps[l - 1] + (l == MaxLevel ? Mathf.Clamp(reinforcements, 0, MaxReinforcements) : 0);
        }

        /// <summary>
        /// Pays 5 gold on waves 1–4 and 6 on waves 5–9, rising by one every five waves to 10 on
        /// wave 25.
        /// </summary>
        public static int BaseIncome(int wave) { return 5 + Mathf.Clamp(wave, 1, LastWave) / 5; }
        /// <summary>
        /// A flat 2 XP for any wave.
        /// </summary>
        public static int PassiveExperience(int wave) { return 2; }
        /// <summary>
        /// 3 gold on waves 1–4, rising to 8 on wave 25; the bounty payout approaches this many gold
        /// but never reaches it.
        /// </summary>
        public static int BountyLimitCoins(int wave) { return 3 + Mathf.Clamp(wave, 1, LastWave) / 5; }
        /// <summary>
        /// The division comes before the doubling: wave 10 gives 4 + 2 × 2 = 8 XP and wave 25 gives
        /// 14, so the clamp at 16 isn't reached within waves 1 to 25.
        /// </summary>
        public static int ContractRewardXp(int wave) { return Mathf.Clamp(4 + Mathf.Clamp(wave, 1, LastWave) / 5 * 2, 0, 16); }

        // Diminishing bounty: raw units approach BountyLimitCoins gold.
        public static int BountyPayoutUnits(int rawUnits, int wave)
        {
            // Zero or negative raw units pay nothing.
            if (rawUnits <= 0) return 0;
            double limit = BountyLimitCoins(wave) * BountyUnitsPerGold;
            // On wave 10 the limit is 5 × 120 = 600 units. 600 raw units pay 600 × (1 − e⁻¹) ≈ 379
            // units, about 3.16 gold, and 1,200 raw units pay about 518. The cast truncates toward
            // zero.
            return (int)(limit * (1.0 - Math.Exp(-rawUnits / limit)));
        }

        public static int[] GetShopOdds(int level)
        {
            // The level is clamped so any int maps to a row, and a new array is returned so
            // callers can't change the table.
            int row = Mathf.Clamp(level, 1, MaxLevel) - 1;
            int[] odds = new int[5];
            for (int tier = 0; tier < 5; tier++) odds[tier] = ShopOdds[row, tier];
            return odds;
        }

        /// <summary>
        /// No reinforcement offers on waves 1–2, then 25 % on waves 3–4 and 35 % from wave 5 on.
        /// </summary>
        public static int ReinforcementOfferChance(int wave) { return wave < 3 ? 0 : wave < 5 ? 25 : 35; }
        /// <summary>
        /// 0 % below level 6, then 5 % per level: 5 % at level 6 and 20 % at level 9.
        /// </summary>
        public static int VeteranOfferChance(int level) { return level < 6 ? 0 : (Mathf.Min(level, MaxLevel) - 5) * 5; }

        // Cheap sanity bounds of the valley (the exploration grid); the terrain checks come afterwards.
        public static bool IsDeploymentPositionValid(float x, float y, float z)
        {
            // y has no range test, so Finite is the only check that rejects a NaN or infinite
            // height.
            return Finite(x) && Finite(y) && Finite(z) && x >= -240f && x <= 240f && z >= -330f && z <= 220f;
        }

        public static int SellValue(UnitKind kind, int star)
        {
            // Each star above the first triples the cost, so a cost-2 squad sells for 2, 6 or 18.
            int value = Definitions[(int)kind].Cost;
            for (int s = 1; s < star; s++) value *= 3;
            return value;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        // ---------------------------------------------------------------- queries

        public SquadState FindSquad(int owner, int squadId)
        {
            // Searches only the owner's list, so an id belonging to another commander returns
            // null; out-of-range owners and negative ids return null before any lookup.
            if (owner < 0 || owner >= Seats || squadId < 0) return null;
            return Players[owner].Squads.Find(s => s.Id == squadId);
        }

        public IEnumerable<SquadState> DeployedSquads()
        {
            // Lazily walks the active seats only; a Slot of 0 or more means the squad stands on
            // the field.
            foreach (CommanderState p in Players)
                if (p.IsActive)
                    foreach (SquadState squad in p.Squads)
                        if (squad.Slot >= 0) yield return squad;
        }

        public int ShopPrice(int owner, int shopIndex)
        {
            // Out-of-range arguments and a card already bought (stored as -1) price at 0.
            if (owner < 0 || owner >= Seats || shopIndex < 0 || shopIndex >= CommanderState.ShopSize) return 0;
            int kind = Players[owner].Shop[shopIndex];
            if (kind < 0 || kind >= Definitions.Length) return 0;
            // A 2★ veteran of a cost-2 kind costs 3 × 2 + 1 = 7, while selling that 2★ squad
            // returns 6.
            int cost = Definitions[kind].Cost;
            // A veteran card is three copies already combined plus a 1 gold recruitment fee.
            return Players[owner].ShopStars[shopIndex] >= 2 ? 3 * cost + 1 : cost;
        }

        // The star a recruit of this kind and star would fuse into, or 0 when it would not fuse.
        public int PurchaseFusionStar(int owner, UnitKind kind, int star)
        {
            // Counts only squads already owned; the recruit itself is the starting 1 in each
            // step's copy count.
            if (owner < 0 || owner >= Seats) return 0;
            int result = 0;
            for (int s = star; s < 3; s++)
            {
                int copies = 1;
                foreach (SquadState squad in Players[owner].Squads) if (squad.Kind == kind && squad.Star == s) copies++;
                // Owning two 1★ and two 2★ Rangers, a 1★ recruit makes 3 copies at 1★ (result 2),
                // then the fused 2★ plus two more (result 3), so the answer is 3; owning a single
                // 1★ gives 0.
                if (copies < 3) break;
                result = s + 1;
            }
            return result;
        }

        public int WaveStartBank(int owner)
        {
            if (owner < 0 || owner >= Seats) return 0;
            // During combat for the current wave this is the gold frozen at combat start, which
            // CompleteWave uses for interest; at any other time it is the live gold.
            return WaveEconomyCaptured && WaveEconomyWave == Wave ? waveStartGold[owner] : Players[owner].Gold;
        }

        // ---------------------------------------------------------------- shop

        public bool Buy(int owner, int card)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            if (card < 0 || card >= CommanderState.ShopSize || p.Shop[card] < 0 || p.Shop[card] >= Definitions.Length)
                return Fail("That shop card has already been recruited.");
            // The price is read before anything changes, and Recruit runs before gold is spent, so
            // a refusal for a full bench costs nothing.
            int price = ShopPrice(owner, card);
            if (p.Gold < price) return Fail("Not enough gold: " + price + " needed.");
            UnitKind kind = (UnitKind)p.Shop[card];
            int star = p.ShopStars[card];
            if (!Recruit(p, kind, star, out SquadState result)) return false;
            p.Gold -= price;
            // -1 marks the card as taken, and the range check above then refuses a second purchase
            // of it.
            p.Shop[card] = -1;
            LastMessage = RecruitMessage("Recruited", result, star);
            return true;
        }

        public bool ClaimContractReward(int owner)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            if (p.PendingContractRewards.Count == 0) return Fail("No boss recruit is waiting to be claimed.");
            // Rewards are claimed in the order they were queued, one per call.
            int kind = p.PendingContractRewards[0];
            // An out-of-range kind is dropped from the queue so it can't block the rewards behind
            // it.
            if (kind < 0 || kind >= Definitions.Length) { p.PendingContractRewards.RemoveAt(0); return Fail("That boss recruit is no longer available."); }
            // When Recruit refuses, the reward stays at the head of the queue and this message
            // replaces Recruit's bench message.
            if (!Recruit(p, (UnitKind)kind, 1, out SquadState result))
                return Fail("Your reserves are full. The boss recruit stays queued safely.");
            p.PendingContractRewards.RemoveAt(0);
            LastMessage = RecruitMessage("Claimed boss recruit", result, 1);
            return true;
        }

        private static string RecruitMessage(string verb, SquadState squad, int boughtStar)
        {
            string name = Definitions[(int)squad.Kind].Name;
            // A star above the bought star means at least one fusion happened.
            if (squad.Star <= boughtStar) return verb + " " + name + ". It waits on the reserve bench.";
            return verb + " " + name + ": three copies fused into " + new string('★', squad.Star) + (squad.Slot >= 0
                ? ". It upgraded at the same post." : ". It is in reserve.");
        }

        // Adds a squad to the bench, then fuses three matching copies into the next star, cascading. The fused
        // squad keeps the id and post of a copy already in the army, preferring one on the field.
        private bool Recruit(CommanderState p, UnitKind kind, int star, out SquadState result)
        {
            result = null;
            // A recruit that will fuse skips the bench limit, since fusion removes two of the
            // three copies right after the recruit is added.
            if (PurchaseFusionStar(p.Id, kind, star) == 0 && p.BenchCount >= CommanderState.BenchCapacity)
                return Fail("The reserve bench is full (8). Sell or deploy a squad first.");
            // NextId only grows, so every squad gets a distinct id; Validate later requires all
            // ids to stay below it.
            SquadState squad = new SquadState(NextId++, p.Id, kind, star, SquadState.Bench, TargetPriority.Auto);
            p.Squads.Add(squad);
            while (squad.Star < 3)
            {
                // Each pass looks for three squads of the current kind and star, and after a
                // fusion these include the squad just promoted.
                List<SquadState> copies = p.Squads.FindAll(s => s.Kind == squad.Kind && s.Star == squad.Star);
                if (copies.Count < 3) break;
                // Field squads come first, then staging, then all others, with lower ids first
                // within each post.
                copies.Sort((a, b) => PostRank(a) != PostRank(b) ? PostRank(a).CompareTo(PostRank(b)) : a.Id.CompareTo(b.Id));
                for (int i = 1; i < 3; i++) p.Squads.Remove(copies[i]);
                // copies[0] is kept and promoted under its own id and post, and the other two
                // leave the army, so two 1★ plus a new 1★ become one 2★.
                squad = copies[0];
                squad.Star++;
            }
            result = squad;
            return true;
        }

        private static int PostRank(SquadState squad)
        {
            // 0 for a field post (Slot 0 or more), 1 for staging and 2 for anything else.
            return squad.Slot >= 0 ? 0 : squad.Slot == SquadState.Staging ? 1 : 2;
        }

        public bool Reroll(int owner)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            if (p.Gold < RerollCost) return Fail("Rerolling the shop costs " + RerollCost + " gold.");
            p.Gold -= RerollCost;
            RollShop(p);
            LastMessage = "New recruits answer the call.";
            return true;
        }

        public bool ToggleLock(int owner)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            // The reroll in CompleteWave skips a locked shop, so the same cards and prices wait
            // for the next council.
            p.ShopLocked = !p.ShopLocked;
            LastMessage = p.ShopLocked ? "Shop locked: this exact offer stays for the next council." : "Shop unlocked: it refreshes after the wave.";
            return true;
        }

        public bool BuyXp(int owner)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            if (p.XpToNextLevel == 0) return Fail("Fully reinforced: 32 squads per commander.");
            if (p.Gold < XpPurchaseCost) return Fail("Training costs " + XpPurchaseCost + " gold.");
            p.Gold -= XpPurchaseCost;
            // Comparing the cap before and after picks the message: a level-up or a reinforcement
            // raises the cap, while plain XP does not.
            int capBefore = p.DeploymentCap;
            AddXp(p, XpPurchaseAmount);
            LastMessage = p.DeploymentCap > capBefore
                ? "Training complete: level " + p.Level + " · " + p.DeploymentCap + " squad cap."
                : "Training: +" + XpPurchaseAmount + " XP.";
            return true;
        }

        // XP rolls into levels 1..9, then into reinforcements; each raises the deployment cap.
        private static void AddXp(CommanderState p, int amount)
        {
            // Negative amounts count as 0.
            p.Xp += Mathf.Max(0, amount);
            // At level 1 with 0 XP, buying 4 XP spends 2 to reach level 2, and the remaining 2
            // falls short of the 4 that level 2 needs.
            while (p.Level < MaxLevel && p.Xp >= XpRequirement(p.Level)) { p.Xp -= XpRequirement(p.Level); p.Level++; }
            // At level 9 with no reinforcements, 30 XP buys two slots at 12 each and keeps 6.
            while (p.Level == MaxLevel && p.Reinforcements < MaxReinforcements && p.Xp >= ReinforcementXp(p.Reinforcements))
            { p.Xp -= ReinforcementXp(p.Reinforcements); p.Reinforcements++; }
            // Once all 12 reinforcements are bought, leftover XP is discarded so it can't keep
            // growing.
            if (p.Level == MaxLevel && p.Reinforcements >= MaxReinforcements) p.Xp = 0;
        }

        // Four cards by the level's tier odds; the fifth may reinforce a 1–2 cost unit of the army (a 2★ copy from
        // wave 5) or, otherwise, be a level-based 2★ veteran.
        private void RollShop(CommanderState p)
        {
            int[] odds = GetShopOdds(p.Level);
            for (int card = 0; card < CommanderState.ShopSize; card++)
            {
                // All five cards are rolled first, so the fifth always has a kind even when no
                // special offer replaces it.
                p.Shop[card] = (int)RandomKind(odds); p.ShopStars[card] = 1;
            }
            int last = CommanderState.ShopSize - 1;
            // The reinforcement roll is drawn first. Only when it fails or finds no candidate is
            // the veteran roll drawn, so the number of random draws varies and shifts every later
            // roll.
            if (random.Next(100) < ReinforcementOfferChance(Wave) && ReinforcementCandidate(p, out UnitKind kind, out int star))
            {
                p.Shop[last] = (int)kind; p.ShopStars[last] = star;
            }
            else if (random.Next(100) < VeteranOfferChance(p.Level)) p.ShopStars[last] = 2;
        }

        private UnitKind RandomKind(int[] odds)
        {
            // At level 3 (55, 30, 15), a roll of 70 passes 55, leaves 15 and lands in tier 2;
            // zero-odds tiers are never chosen.
            int roll = random.Next(100), tier = 1;
            for (int t = 0; t < odds.Length; t++) { if (roll < odds[t]) { tier = t + 1; break; } roll -= odds[t]; }
            var kinds = new List<UnitKind>();
            foreach (UnitDef def in Definitions) if (def.Cost == tier) kinds.Add(def.Kind);
            // Every cost tier 1–5 has entries in Definitions, so the fallback isn't reached with
            // this table.
            return kinds.Count > 0 ? kinds[random.Next(kinds.Count)] : UnitKind.ShieldInfantry;
        }

        private bool ReinforcementCandidate(CommanderState p, out UnitKind kind, out int star)
        {
            kind = UnitKind.ShieldInfantry; star = 0;
            int best = 0;
            foreach (SquadState squad in p.Squads)
            {
                // Skips 3★ squads, kinds costing more than 2 and, before wave 5, 2★ squads.
                if (squad.Star >= 3 || Definitions[(int)squad.Kind].Cost > 2 || squad.Star == 2 && Wave < 5) continue;
                int copies = 0;
                foreach (SquadState other in p.Squads) if (other.Kind == squad.Kind && other.Star == squad.Star) copies++;
                // The kind and star with the most copies wins; a tie goes to the higher star, and
                // after that to the earliest squad in the list.
                if (copies > best || copies == best && squad.Star > star) { best = copies; kind = squad.Kind; star = squad.Star; }
            }
            // False when no squad qualifies, which leaves the fifth card to the veteran roll.
            return best > 0;
        }

        // ---------------------------------------------------------------- army

        public bool DeployAt(int owner, int squadId, float x, float y, float z)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            SquadState squad = FindSquad(owner, squadId);
            if (squad == null) return Fail("This squad belongs to another commander or no longer exists.");
            if (!IsDeploymentPositionValid(x, y, z)) return Fail("Choose ground inside the valley.");
            if (!p.HasRally) return Fail("Plant your war flag before deploying squads.");
            // Only a squad entering the field counts against the cap; moving a squad already
            // deployed is allowed whatever the count.
            if (squad.Slot < 0 && p.DeployedCount >= p.DeploymentCap)
                return Fail("All " + p.DeploymentCap + " deployment slots are filled. Train your commander for more.");
            bool moved = squad.Slot >= 0;
            // Every newly deployed squad gets Slot 0 and is then positioned by its free-placed
            // coordinates.
            if (!moved) squad.Slot = 0;
            squad.FreePlaced = true; squad.X = x; squad.Y = y; squad.Z = z;
            LastMessage = Definitions[(int)squad.Kind].Name + (moved ? " moved to its new post." : " deployed.");
            return true;
        }

        public bool BenchSquad(int owner, int squadId)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            SquadState squad = FindSquad(owner, squadId);
            if (squad == null) return Fail("This squad belongs to another commander or no longer exists.");
            if (squad.Slot < 0) return Fail("That squad is not on the field.");
            // A squad leaving the field goes to staging rather than the bench, so it uses no bench
            // capacity.
            squad.Slot = SquadState.Staging; squad.FreePlaced = false;
            LastMessage = Definitions[(int)squad.Kind].Name + " returned to army staging.";
            return true;
        }

        public bool ReserveSquad(int owner, int squadId)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            SquadState squad = FindSquad(owner, squadId);
            if (squad == null) return Fail("This squad belongs to another commander or no longer exists.");
            if (squad.Slot == SquadState.Bench) return Fail("That squad is already on the reserve bench.");
            // Staging and field squads need a free bench place, because moving them here adds to
            // BenchCount.
            if (p.BenchCount >= CommanderState.BenchCapacity) return Fail("The reserve bench is full (8).");
            squad.Slot = SquadState.Bench; squad.FreePlaced = false;
            LastMessage = Definitions[(int)squad.Kind].Name + " moved to the reserve bench.";
            return true;
        }

        // Exchanges the posts of two of the owner's squads; a bench squad takes a field squad's post.
        public bool SwapReserve(int owner, int firstId, int secondId)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            SquadState first = FindSquad(owner, firstId), second = FindSquad(owner, secondId);
            if (first == null || second == null) return Fail("Both squads must belong to your commander.");
            if (first == second) return Fail("Choose two different squads.");
            // The whole post (slot, placement flag and coordinates) moves in both directions, so
            // the number of field squads stays the same and no cap check applies.
            int slot = first.Slot; bool free = first.FreePlaced; float x = first.X, y = first.Y, z = first.Z;
            first.Slot = second.Slot; first.FreePlaced = second.FreePlaced; first.X = second.X; first.Y = second.Y; first.Z = second.Z;
            second.Slot = slot; second.FreePlaced = free; second.X = x; second.Y = y; second.Z = z;
            LastMessage = Definitions[(int)first.Kind].Name + " and " + Definitions[(int)second.Kind].Name + " exchanged places.";
            return true;
        }

        public bool Sell(int owner, int squadId)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            SquadState squad = FindSquad(owner, squadId);
            if (squad == null) return Fail("This squad belongs to another commander or no longer exists.");
            // The refund depends only on kind and star, whatever post the squad holds.
            int refund = SellValue(squad.Kind, squad.Star);
            p.Squads.Remove(squad);
            p.Gold += refund;
            LastMessage = "Sold " + Definitions[(int)squad.Kind].Name + " for " + refund + " gold.";
            return true;
        }

        public bool SetTargetPriority(int owner, int squadId, TargetPriority priority)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            SquadState squad = FindSquad(owner, squadId);
            if (squad == null) return Fail("This squad belongs to another commander or no longer exists.");
            // Rejects values cast into TargetPriority that no member defines.
            if (!Enum.IsDefined(typeof(TargetPriority), priority)) return Fail("Unknown target priority.");
            squad.Priority = priority;
            LastMessage = Definitions[(int)squad.Kind].Name + " targets " + priority + ".";
            return true;
        }

        public bool PlaceFlag(int owner, float x, float z)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            if (!IsDeploymentPositionValid(x, 0f, z)) return Fail("Choose ground inside the valley.");
            // The flag can only move while none of this commander's squads stands on the field.
            if (p.DeployedCount > 0) return Fail("Recall your entire field army before moving the war flag.");
            p.HasRally = true; p.RallyX = x; p.RallyZ = z;
            LastMessage = "War flag planted. Deploy your squads around it.";
            return true;
        }

        public bool UpgradeGarrison(int owner, ForwardOutposts outposts, int siteId, int expectedLevel)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            if (outposts == null || siteId < 0 || siteId >= outposts.States.Length) return Fail("That garrison does not exist.");
            ForwardOutpostState site = outposts.States[siteId];
            // The caller passes the level it saw. If another commander upgraded first, the levels
            // differ and this order fails without charging gold.
            if (site.UpgradeLevel != expectedLevel) return Fail("Another commander already upgraded this garrison.");
            if (site.UpgradeLevel >= 2) return Fail("This garrison is fully equipped.");
            // The site must already be unlocked by the current wave, built, not destroyed and
            // above 0 health.
            if (site.UnlockWave > Wave || !site.Built || site.Destroyed || site.Health <= 0f) return Fail("Build the watchtower first.");
            int cost = ForwardOutposts.UpgradeCost(site.UpgradeLevel);
            if (p.Gold < cost) return Fail("Need " + (cost - p.Gold) + " more gold.");
            p.Gold -= cost;
            // The site is shared, so one commander's payment raises its level for the whole
            // council.
            site.UpgradeLevel++;
            LastMessage = site.Name + " upgraded to " + ForwardOutposts.EquipmentName(site.UpgradeLevel) + ". All commanders benefit.";
            return true;
        }

        public bool ToggleContractConsent(int owner)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            p.ContractConsent = !p.ContractConsent;
            LastMessage = p.ContractConsent ? "You accepted the boss contract." : "You withdrew from the boss contract.";
            return true;
        }

        // ---------------------------------------------------------------- ready and waves

        public bool ToggleReady(int owner)
        {
            CommanderState p;
            if (!Planning(owner, out p)) return false;
            p.Ready = !p.Ready;
            LastMessage = p.Ready ? p.Name + " is ready." : p.Name + " is planning.";
            StartCombatIfAllReady();
            return true;
        }

        // Every active commander ready: freeze the wave economy (interest uses gold held now) and fight.
        private void StartCombatIfAllReady()
        {
            // With no active commander, no wave ever starts.
            if (Phase != Phase.Council || ActivePlayerCount == 0) return;
            foreach (CommanderState p in Players) if (p.IsActive && !p.Ready) return;
            // Clearing first discards figures from any earlier wave before the new ones are
            // captured.
            ClearWaveEconomy(); ClearContract();
            foreach (CommanderState p in Players)
            {
                // Every seat is written: inactive seats record their gold but are marked as
                // non-participants, and Ready is reset for the next council.
                waveStartGold[p.Id] = p.Gold;
                waveParticipants[p.Id] = p.IsActive;
                p.Ready = false;
            }
            WaveEconomyCaptured = true; WaveEconomyWave = Wave;
            // On a milestone wave the contract is committed for this wave, and its participants
            // are the commanders active now.
            if (BountyContracts.IsMilestone(Wave))
            {
                ContractWave = Wave; ContractCommitted = true;
                Array.Copy(waveParticipants, contractParticipants, Seats);
            }
            Phase = Phase.Combat;
            LastMessage = "Every commander is ready. Wave " + Wave + " begins!";
        }

        public void RecordBounty(int units)
        {
            // The sum is taken as a long and capped at int.MaxValue; non-positive bounty, or
            // bounty outside combat, is ignored.
            if (Phase == Phase.Combat && units > 0) WaveBountyUnits = (int)Math.Min(int.MaxValue, (long)WaveBountyUnits + units);
        }

        public void DamageFortress(float amount)
        {
            // NaN, infinite, zero and negative damage change nothing.
            if (!Finite(amount) || amount <= 0f) return;
            waveGateDamage += amount;
            // Health stops at 0, while waveGateDamage keeps the full amount for the flawless test.
            FortressHealth = Mathf.Max(0f, FortressHealth - amount);
        }

        public void SetForwardOutpostRewards(int secured, int gold, int xp)
        {
            // Negative inputs become 0 and the rewards are capped by the ForwardOutposts limits;
            // CompleteWave pays the same values to every participant.
            WaveOutpostCount = Mathf.Max(0, secured);
            WaveOutpostGold = Mathf.Clamp(gold, 0, ForwardOutposts.MaxGold);
            WaveOutpostXp = Mathf.Clamp(xp, 0, ForwardOutposts.MaxXp);
        }

        // The battle resolves the milestone boss: each contract participant earns XP and a queued recruit.
        public void ResolveContract(bool success)
        {
            // Acts once per committed contract and only during its own combat. CompleteWave moves
            // Phase out of Combat, so the battle must resolve the contract before completing the
            // wave.
            if (Phase != Phase.Combat || !ContractCommitted || ContractResolved || ContractWave != Wave) return;
            ContractResolved = true; ContractSucceeded = success;
            if (!success) return;
            // The recruit tier is 2 + Wave / 5: wave 5 draws a cost-3 kind, wave 10 a cost-4 kind,
            // and waves 15 and later a cost-5 kind.
            int tier = Mathf.Clamp(2 + Wave / 5, 1, 5);
            var kinds = new List<UnitKind>();
            foreach (UnitDef def in Definitions) if (def.Cost == tier) kinds.Add(def.Kind);
            // One kind is drawn once and queued alike for every participant.
            UnitKind recruit = kinds[random.Next(kinds.Count)];
            foreach (CommanderState p in Players)
            {
                if (!contractParticipants[p.Id]) continue;
                AddXp(p, ContractRewardXp(Wave));
                p.PendingContractRewards.Add((int)recruit);
            }
        }

        // Settles a finished wave before the battle builds its recap. A won wave pays every participant (base,
        // interest on the gold held at combat start, flawless streak, forward outposts and the shared bounty with
        // its fractional coins carried) and opens the next council; after the last wave it is victory. A lost
        // wave (the gates fell) pays nothing and ends the campaign in defeat.
        public void CompleteWave(bool won)
        {
            if (Phase != Phase.Combat) return;
            int wave = Wave;
            // A win reported while the gates stand at 0 counts as a loss.
            won = won && FortressHealth > 0f;
            // Flawless needs a win with no gate damage at all.
            bool flawless = won && waveGateDamage <= 0f;
            // The shared bounty is converted once, and every participant receives the same paid
            // units.
            int paidUnits = BountyPayoutUnits(WaveBountyUnits, wave);
            foreach (CommanderState p in Players)
            {
                // Every seat's breakdown is cleared first, so non-participants show zeros.
                ClearLastWave(p);
                p.Ready = false;
                if (!waveParticipants[p.Id] || !p.IsActive) continue;
                // A loss pays nothing and breaks the flawless streak.
                if (!won) { p.FlawlessStreak = 0; continue; }
                p.FlawlessStreak = flawless ? p.FlawlessStreak + 1 : 0;
                p.LastWaveBaseIncome = BaseIncome(wave);
                // Interest is 1 gold per 10 gold held at combat start, up to 5: 47 gold gives 4,
                // and 80 gives 5.
                p.LastWaveInterest = Mathf.Min(5, Mathf.Max(0, WaveStartBank(p.Id)) / 10);
                // The flawless bonus equals the streak, capped at 3 gold.
                p.LastWaveFlawless = Mathf.Min(3, p.FlawlessStreak);
                p.LastWaveOutpostGold = WaveOutpostGold;
                p.LastWaveOutpostXp = WaveOutpostXp;
                p.LastWaveRawBountyUnits = WaveBountyUnits;
                p.LastWaveBountyUnits = paidUnits;
                // Fractional bounty gold carries between waves: 100 units carried plus 379 paid
                // make 479 units, which pay 3 gold and keep 119.
                int units = p.GoldRemainderUnits + paidUnits;
                p.GoldRemainderUnits = units % BountyUnitsPerGold;
                // On wave 10, base 7 + interest 4 + flawless 1 + outposts 0 + bounty 3 gives 15
                // gold.
                p.LastWaveIncome = p.LastWaveBaseIncome + p.LastWaveInterest + p.LastWaveFlawless + p.LastWaveOutpostGold + units / BountyUnitsPerGold;
                p.Gold += p.LastWaveIncome;
                // XP is the passive 2 plus the outpost XP, applied through AddXp so it can raise
                // the level or buy reinforcements.
                p.LastWaveXp = PassiveExperience(wave) + WaveOutpostXp;
                AddXp(p, p.LastWaveXp);
            }
            // The frozen economy is released, so WaveStartBank reports live gold again.
            WaveEconomyCaptured = false;
            if (!won)
            {
                LostWaves++;
                Phase = Phase.Defeat;
                LastMessage = "The gates fell on wave " + wave + ".";
                return;
            }
            WonWaves++;
            if (wave >= LastWave)
            {
                Phase = Phase.Victory;
                LastMessage = "Twenty-five waves broken against your banners. The vale is saved.";
                return;
            }
            // The wave advances before the reroll, so ReinforcementOfferChance sees the new wave
            // number.
            Wave = wave + 1;
            Phase = Phase.Council;
            // Seats reroll in seat order, which fixes how the shared generator's draws are spread
            // among them.
            foreach (CommanderState p in Players) if (p.IsActive && !p.ShopLocked) RollShop(p);
            LastMessage = "Wave " + wave + " defended. The War Council gathers for wave " + Wave + ".";
        }

        // ---------------------------------------------------------------- debug tools

        // Replaces armies, flags and shops, restores the gates and keeps the connected party; no skipped-wave rewards.
        public bool DebugFreshSetup(int wave, int gold, int level)
        {
            // All bounds are checked before anything changes, so a rejected setup leaves the
            // campaign as it was.
            if (wave < 1 || wave > LastWave || gold < 0 || gold > 9999 || level < 1 || level > MaxLevel)
                return Fail("Choose a wave 1–25, gold 0–9999 and level 1–9.");
            Phase = Phase.Council; Wave = wave; FortressHealth = 100f;
            // Earlier waves count as won, but no gold or XP is paid for them.
            WonWaves = wave - 1; LostWaves = 0;
            ClearWaveEconomy(); ClearContract();
            // ResetCommander leaves IsActive and Name untouched, so the connected party stays
            // seated.
            foreach (CommanderState p in Players) ResetCommander(p, gold, level);
            LastMessage = "DEBUG SETUP · Wave " + wave + " · " + gold + " gold · level " + level + ". Armies, flags and shops replaced.";
            return true;
        }

        public bool DebugGrantUnit(int owner, UnitKind kind, int star)
        {
            CommanderState p;
            if (owner < 0 || owner >= Seats || !Players[owner].IsActive) return Fail("Choose an active commander.");
            if (Phase != Phase.Council) return Fail("Start a fresh test wave to add recruits during planning.");
            // No fusion runs here, so granted copies stay separate until a later Recruit of that
            // kind and star fuses them.
            if ((int)kind < 0 || (int)kind >= Definitions.Length || star < 1 || star > 3) return Fail("Choose a valid squad type and rank.");
            p = Players[owner];
            if (p.BenchCount >= CommanderState.BenchCapacity) return Fail("The reserve bench is full (8).");
            p.Squads.Add(new SquadState(NextId++, owner, kind, star, SquadState.Bench, TargetPriority.Auto));
            LastMessage = "DEBUG · " + Definitions[(int)kind].Name + " " + new string('★', star) + " added to " + p.Name + "'s bench.";
            return true;
        }

        // ---------------------------------------------------------------- replication

        public CouncilSnapshot ExportSnapshot()
        {
            var players = new CommanderSnapshot[Seats];
            for (int i = 0; i < Seats; i++)
            {
                CommanderState p = Players[i];
                var squads = new SquadState[p.Squads.Count];
                // Squads are gathered into a new array through SquadState.Copy, and the shop and
                // seat arrays are cloned, so the snapshot's arrays are separate from the live
                // ones.
                for (int s = 0; s < squads.Length; s++) squads[s] = p.Squads[s].Copy();
                players[i] = new CommanderSnapshot
                {
                    Id = p.Id, Gold = p.Gold, Level = p.Level, Xp = p.Xp, Reinforcements = p.Reinforcements,
                    GoldRemainderUnits = p.GoldRemainderUnits, FlawlessStreak = p.FlawlessStreak,
                    LastWaveIncome = p.LastWaveIncome, LastWaveInterest = p.LastWaveInterest, LastWaveFlawless = p.LastWaveFlawless,
                    LastWaveBountyUnits = p.LastWaveBountyUnits, LastWaveRawBountyUnits = p.LastWaveRawBountyUnits,
                    LastWaveBaseIncome = p.LastWaveBaseIncome, LastWaveXp = p.LastWaveXp,
                    LastWaveOutpostGold = p.LastWaveOutpostGold, LastWaveOutpostXp = p.LastWaveOutpostXp,
                    HasHome = p.HasHome, HasRally = p.HasRally, HomeX = p.HomeX, HomeZ = p.HomeZ, RallyX = p.RallyX, RallyZ = p.RallyZ,
                    Name = p.Name, IsActive = p.IsActive, Ready = p.Ready, ShopLocked = p.ShopLocked, ContractConsent = p.ContractConsent,
                    PendingContractRewards = p.PendingContractRewards.ToArray(),
                    Shop = (int[])p.Shop.Clone(), ShopStars = (int[])p.ShopStars.Clone(), Squads = squads
                };
            }
            return new CouncilSnapshot
            {
                Phase = Phase, Wave = Wave, WonWaves = WonWaves, LostWaves = LostWaves, NextId = NextId,
                FortressHealth = FortressHealth, LastMessage = LastMessage, Players = players,
                WaveEconomyCaptured = WaveEconomyCaptured, WaveEconomyWave = WaveEconomyWave, WaveBountyUnits = WaveBountyUnits,
                WaveOutpostCount = WaveOutpostCount, WaveOutpostGold = WaveOutpostGold, WaveOutpostXp = WaveOutpostXp,
                WaveStartGold = (int[])waveStartGold.Clone(), WaveParticipants = (bool[])waveParticipants.Clone(),
                ContractWave = ContractWave, ContractCommitted = ContractCommitted, ContractResolved = ContractResolved,
                ContractSucceeded = ContractSucceeded, ContractParticipants = (bool[])contractParticipants.Clone()
            };
        }

        // Replaces the whole council with the host's state; an invalid snapshot changes nothing but LastMessage.
        public bool ApplySnapshot(CouncilSnapshot s)
        {
            // Validation runs before any field is written, so a bad snapshot never leaves a
            // half-applied council.
            string problem = Validate(s);
            if (problem != null) { LastMessage = "Invalid council snapshot: " + problem; return false; }
            Phase = s.Phase; Wave = s.Wave; WonWaves = s.WonWaves; LostWaves = s.LostWaves; NextId = s.NextId;
            FortressHealth = s.FortressHealth; LastMessage = s.LastMessage ?? "";
            WaveEconomyCaptured = s.WaveEconomyCaptured; WaveEconomyWave = s.WaveEconomyWave; WaveBountyUnits = s.WaveBountyUnits;
            WaveOutpostCount = s.WaveOutpostCount; WaveOutpostGold = s.WaveOutpostGold; WaveOutpostXp = s.WaveOutpostXp;
            // CopyArray zeroes the target first, so a shorter or null source leaves the missing
            // seats at 0 or false.
            CopyArray(s.WaveStartGold, waveStartGold); CopyArray(s.WaveParticipants, waveParticipants);
            ContractWave = s.ContractWave; ContractCommitted = s.ContractCommitted; ContractResolved = s.ContractResolved;
            ContractSucceeded = s.ContractSucceeded; CopyArray(s.ContractParticipants, contractParticipants);
            for (int i = 0; i < Seats; i++)
            {
                CommanderSnapshot c = s.Players[i];
                CommanderState p = Players[i];
                p.Gold = c.Gold; p.Level = c.Level; p.Xp = c.Xp; p.Reinforcements = c.Reinforcements;
                p.GoldRemainderUnits = c.GoldRemainderUnits; p.FlawlessStreak = c.FlawlessStreak;
                p.LastWaveIncome = c.LastWaveIncome; p.LastWaveInterest = c.LastWaveInterest; p.LastWaveFlawless = c.LastWaveFlawless;
                p.LastWaveBountyUnits = c.LastWaveBountyUnits; p.LastWaveRawBountyUnits = c.LastWaveRawBountyUnits;
                p.LastWaveBaseIncome = c.LastWaveBaseIncome; p.LastWaveXp = c.LastWaveXp;
                p.LastWaveOutpostGold = c.LastWaveOutpostGold; p.LastWaveOutpostXp = c.LastWaveOutpostXp;
                p.HasHome = c.HasHome; p.HasRally = c.HasRally; p.HomeX = c.HomeX; p.HomeZ = c.HomeZ; p.RallyX = c.RallyX; p.RallyZ = c.RallyZ;
                p.Name = c.Name ?? ""; p.IsActive = c.IsActive; p.Ready = c.Ready; p.ShopLocked = c.ShopLocked; p.ContractConsent = c.ContractConsent;
                p.PendingContractRewards.Clear();
                // A null reward list is read as an empty one.
                if (c.PendingContractRewards != null) p.PendingContractRewards.AddRange(c.PendingContractRewards);
                // Validate has already checked that both shop arrays hold exactly ShopSize
                // entries.
                Array.Copy(c.Shop, p.Shop, CommanderState.ShopSize); Array.Copy(c.ShopStars, p.ShopStars, CommanderState.ShopSize);
                p.Squads.Clear();
                // Squads go through SquadState.Copy into the cleared list, and a null list leaves
                // the commander with no squads.
                if (c.Squads != null) foreach (SquadState squad in c.Squads) p.Squads.Add(squad.Copy());
            }
            return true;
        }

        private static void CopyArray<T>(T[] source, T[] target)
        {
            Array.Clear(target, 0, target.Length);
            if (source != null) Array.Copy(source, target, Math.Min(source.Length, target.Length));
        }

        private static string Validate(CouncilSnapshot s)
        {
            // Checks run in order and the first problem found is returned as text; null means the
            // snapshot may be applied.
            if (s == null || s.Players == null || s.Players.Length != Seats) return "four commander seats are required.";
            if (s.Wave < 1 || s.Wave > LastWave || !Enum.IsDefined(typeof(Phase), s.Phase)) return "wave or phase out of range.";
            if (!Finite(s.FortressHealth) || s.FortressHealth < 0f || s.FortressHealth > 100f) return "gate health out of range.";
            if (s.NextId < 0 || s.WaveBountyUnits < 0) return "counters out of range.";
            // One id set spans all four seats, so a squad id used by two commanders is rejected.
            var ids = new HashSet<int>();
            for (int i = 0; i < Seats; i++)
            {
                CommanderSnapshot c = s.Players[i];
                if (c == null || c.Id != i) return "seat " + i + " is missing.";
                if (c.Level < 1 || c.Level > MaxLevel || c.Xp < 0 || c.Reinforcements < 0 || c.Reinforcements > MaxReinforcements || c.Gold < 0)
                    return "commander " + i + " progression out of range.";
                if (!Finite(c.HomeX) || !Finite(c.HomeZ) || !Finite(c.RallyX) || !Finite(c.RallyZ)) return "commander " + i + " positions are not finite.";
                if (c.Shop == null || c.Shop.Length != CommanderState.ShopSize || c.ShopStars == null || c.ShopStars.Length != CommanderState.ShopSize)
                    return "commander " + i + " shop is malformed.";
                for (int card = 0; card < CommanderState.ShopSize; card++)
                    if (c.Shop[card] < -1 || c.Shop[card] >= Definitions.Length || c.ShopStars[card] < 0 || c.ShopStars[card] > 3)
                        return "commander " + i + " shop card out of range.";
                if (c.PendingContractRewards != null)
                    foreach (int kind in c.PendingContractRewards) if (kind < 0 || kind >= Definitions.Length) return "unknown boss recruit.";
                if (c.Squads == null) continue;
                foreach (SquadState squad in c.Squads)
                {
                    // Ids must lie below NextId so a later NextId++ can't repeat one. A squad slot
                    // below SquadState.Staging is rejected, while a shop card of -1 (bought)
                    // passes the check above.
                    if (squad == null || squad.Owner != i || (int)squad.Kind < 0 || (int)squad.Kind >= Definitions.Length ||
                        squad.Star < 1 || squad.Star > 3 || squad.Slot < SquadState.Staging || squad.Id < 0 || squad.Id >= s.NextId ||
                        !ids.Add(squad.Id) || !Finite(squad.X) || !Finite(squad.Y) || !Finite(squad.Z))
                        return "commander " + i + " has an invalid squad.";
                }
            }
            return null;
        }

        // ---------------------------------------------------------------- helpers

        private bool Planning(int owner, out CommanderState p)
        {
            // p stays null on refusal, and every order returns before touching p.
            p = null;
            if (owner < 0 || owner >= Seats || !Players[owner].IsActive) return Fail("This commander is not part of the active council.");
            if (Phase != Phase.Council) return Fail("Orders are locked during battle.");
            p = Players[owner];
            return true;
        }

        private bool Fail(string reason)
        {
            // Returns false so each order can refuse with a single return Fail(...).
            LastMessage = reason;
            return false;
        }
    }
}
