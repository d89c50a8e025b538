/*
 * Holds the mutable game state of the War Council: each commander's economy, level, shop, home and
 * rally points, and the squads it owns. It also defines serializable snapshot types that copy
 * those fields as plain values and arrays. SquadState is in both the live state and the snapshots.
 * A squad's Slot tells where it sits: zero or above is on the field, Bench is the reserve, Staging
 * is army staging. CommanderState counts its squads by testing Slot.
 */
using System;
using System.Collections.Generic;

namespace Pritanor
{
    // Slot >= 0: on the field (free placed at X/Y/Z, or a legacy map post); -1: reserve bench (8); -2: army staging.
    [Serializable]
    public sealed class SquadState
    {
        public const int Bench = -1, Staging = -2;
        public int Id, Owner;
        public UnitKind Kind;
        public int Star, Slot;
        public TargetPriority Priority;
        public bool FreePlaced;
        public float X, Y, Z;

        public SquadState() { }

        public SquadState(int id, int owner, UnitKind kind, int star, int slot, TargetPriority priority)
        {
            Id = id; Owner = owner; Kind = kind; Star = star; Slot = slot; Priority = priority;
        }

        /// <summary>
        /// MemberwiseClone gives a full independent copy, because every field of SquadState is a
        /// value type or an enum.
        /// </summary>
        public SquadState Copy() { return (SquadState)MemberwiseClone(); }
    }

    public sealed class CommanderState
    {
        public const int BenchCapacity = 8, ShopSize = 5;
        public int Id;
        public string Name;
        public bool IsActive, Ready;
        /// <summary>
        /// Level starts at 1, and XpToNextLevel switches from level XP to reinforcement XP at level
        /// 9.
        /// </summary>
        public int Gold, Level = 1, Xp, Reinforcements, GoldRemainderUnits, FlawlessStreak;
        public int LastWaveIncome, LastWaveInterest, LastWaveFlawless, LastWaveBountyUnits, LastWaveRawBountyUnits,
            LastWaveBaseIncome, LastWaveXp, LastWaveOutpostGold, LastWaveOutpostXp;
        public bool HasHome, HasRally;
        public float HomeX, HomeZ, RallyX, RallyZ;
        public bool ShopLocked, ContractConsent;
        /// <summary>
        /// The shop holds ShopSize entries, and every entry starts at -1. ShopStars runs alongside
        /// it by index, with every entry starting at 1 star.
        /// </summary>
        public int[] Shop = { -1, -1, -1, -1, -1 };
        public int[] ShopStars = { 1, 1, 1, 1, 1 };
        public List<int> PendingContractRewards = new List<int>();
        public List<SquadState> Squads = new List<SquadState>();

        public CommanderState(int id) { Id = id; }

        /// <summary>
        /// Both free-placed squads and squads on legacy map posts have Slot &gt;= 0, so both count
        /// as deployed.
        /// </summary>
        public int DeployedCount { get { return Count(s => s.Slot >= 0); } }
        public int BenchCount { get { return Count(s => s.Slot == SquadState.Bench); } }
        public int StagingCount { get { return Count(s => s.Slot == SquadState.Staging); } }
        public int DeploymentCap { get { return CouncilModel.DeploymentCapFor(Level, Reinforcements); } }

        // XP still needed for the next level or reinforcement; 0 once fully reinforced.
        public int XpToNextLevel
        {
            get
            {
                int needed = Level < 9 ? CouncilModel.XpRequirement(Level) : CouncilModel.ReinforcementXp(Reinforcements);
                // While some XP is still needed, the result is never below 1, even if Xp already
                // covers it. For example, needed 10 and Xp 4 gives 6, and needed 10 and Xp 12
                // gives 1. Only a requirement of zero or less gives 0.
                return needed <= 0 ? 0 : Math.Max(1, needed - Xp);
            }
        }

        /// <summary>
        /// Scans every squad on each call, so the three counts cost time linear in Squads.
        /// </summary>
        private int Count(Predicate<SquadState> match)
        {
            int count = 0;
            foreach (SquadState squad in Squads) if (match(squad)) count++;
            return count;
        }
    }

    [Serializable]
    public sealed class CouncilSnapshot
    {
        public Phase Phase;
        public int Wave, WonWaves, LostWaves, NextId;
        public float FortressHealth;
        public string LastMessage;
        public CommanderSnapshot[] Players;
        public bool WaveEconomyCaptured;
        public int WaveEconomyWave, WaveBountyUnits, WaveOutpostCount, WaveOutpostGold, WaveOutpostXp;
        public int[] WaveStartGold;
        public bool[] WaveParticipants;
        public int ContractWave;
        public bool ContractCommitted, ContractResolved, ContractSucceeded;
        public bool[] ContractParticipants;
    }

    [Serializable]
    public sealed class CommanderSnapshot
    {
        public int Id, Gold, Level, Xp, Reinforcements, GoldRemainderUnits, FlawlessStreak, LastWaveIncome, LastWaveInterest,
            LastWaveFlawless, LastWaveBountyUnits, LastWaveRawBountyUnits, LastWaveBaseIncome, LastWaveXp,
            LastWaveOutpostGold, LastWaveOutpostXp;
        public bool HasHome, HasRally;
        public float HomeX, HomeZ, RallyX, RallyZ;
        public string Name;
        public bool IsActive, Ready, ShopLocked, ContractConsent;
        public int[] PendingContractRewards, Shop, ShopStars;
        public SquadState[] Squads;
    }
}
