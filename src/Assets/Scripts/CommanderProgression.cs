/*
 * Serializable per-wave battle summaries: earnings per commander, stats per squad, and a recap
 * that holds arrays of both. Each type can copy itself, and the recap deep-copies its arrays
 * through the element Copy methods. BattleRecap.IsValid checks its own ranges, then has every
 * earnings entry validate itself, then checks each squad's fields and that squad ids are unique.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    [Serializable]
    public sealed class CommanderWaveEarnings
    {
        /// <summary>
        /// Only BossRecruit has an initializer, so it starts at -1, the lowest value IsValid
        /// accepts; the other fields start at zero.
        /// </summary>
        public int Gold, BaseGold, Interest, BountyGold, FlawlessGold, OutpostGold, Xp, OutpostXp, BossXp, BossRecruit = -1;

        public CommanderWaveEarnings Copy() { return (CommanderWaveEarnings)MemberwiseClone(); }
        public bool IsValid()
        {
            // Gold must equal the sum of its parts, added as long so large values cannot overflow
            // into a false match; e.g. 10 base + 2 interest + 3 bounty + 1 flawless + 0 outpost
            // requires Gold 15.
            return Gold >= 0 && BaseGold >= 0 && Interest >= 0 && Interest <= 5 && BountyGold >= 0 &&
                FlawlessGold >= 0 && FlawlessGold <= 3 && OutpostGold >= 0 && OutpostGold <= 42 &&
                (long)BaseGold + Interest + BountyGold + FlawlessGold + OutpostGold == Gold &&
                Xp >= 0 && OutpostXp >= 0 && OutpostXp <= 8 && OutpostXp <= Xp &&
                BossXp >= 0 && BossXp <= 16 && BossRecruit >= -1 && BossRecruit < CouncilModel.Definitions.Length;
        }
    }

    [Serializable]
    public sealed class SquadWaveStats
    {
        public int SquadId, Owner, Star, Kills, RestoredSoldiers;
        public UnitKind Kind;
        public float Damage, Healing, DamageTaken, ShieldAbsorbed;

        public SquadWaveStats Copy() { return (SquadWaveStats)MemberwiseClone(); }
    }

    [Serializable]
    public sealed class BattleRecap
    {
        public int Wave, Kills, Leaks, SelfDestructed, ForwardBasesSecured, ForwardBasesAvailable;
        public bool Won;
        public float Duration, GateHealth;
        public string[] CommanderNames;
        public SquadWaveStats[] Squads;
        public CommanderWaveEarnings[] Earnings;

        public BattleRecap Copy()
        {
            BattleRecap copy = (BattleRecap)MemberwiseClone();
            // The arrays are cloned so the copy and the source do not share them.
            copy.CommanderNames = CommanderNames == null ? null : (string[])CommanderNames.Clone();
            if (Squads != null)
            {
                copy.Squads = new SquadWaveStats[Squads.Length];
                // Null elements stay null in the copy.
                for (int i = 0; i < Squads.Length; i++) copy.Squads[i] = Squads[i]?.Copy();
            }
            if (Earnings != null)
            {
                copy.Earnings = new CommanderWaveEarnings[Earnings.Length];
                for (int i = 0; i < Earnings.Length; i++) copy.Earnings[i] = Earnings[i]?.Copy();
            }
            return copy;
        }

        public bool IsValid()
        {
            // Finite also rejects negatives, so GateHealth must lie in 0 to 100.
            if (Wave < 1 || Wave > 25 || Kills < 0 || Leaks < 0 || SelfDestructed < 0 || !Finite(Duration) || !Finite(GateHealth) || GateHealth > 100f ||
                CommanderNames == null || CommanderNames.Length != 4 || Squads == null || Squads.Length > 80 ||
                ForwardBasesSecured < 0 || ForwardBasesAvailable < ForwardBasesSecured || ForwardBasesAvailable > 6 ||
                Earnings == null || Earnings.Length != 4)
                return false;
            foreach (CommanderWaveEarnings earning in Earnings) if (earning == null || !earning.IsValid()) return false;
            for (int i = 0; i < Squads.Length; i++)
            {
                SquadWaveStats stat = Squads[i];
                if (stat == null || stat.Owner < 0 || stat.Owner >= 4 || stat.SquadId < 0 || stat.Star < 1 || stat.Star > 3 || (int)stat.Kind < 0 ||
                    (int)stat.Kind >= CouncilModel.Definitions.Length || stat.Kills < 0 || stat.RestoredSoldiers < 0 || !Finite(stat.Damage) || !Finite(stat.Healing) || !Finite(stat.DamageTaken) || !Finite(stat.ShieldAbsorbed))
                    return false;
                // Earlier entries already passed the null check, so comparing ids here is safe.
                for (int other = 0; other < i; other++) if (Squads[other].SquadId == stat.SquadId) return false;
            }
            return true;
        }
        /// <summary>
        /// Besides NaN and infinity, negative values also fail.
        /// </summary>
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f; }
    }
}
