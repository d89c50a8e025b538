/*
 * Holds a fixed table of four milestone bosses keyed by wave number. It turns a wave number into a
 * contract offer or into that boss's skill timings. Every public member goes through IndexOf.
 * Offer and IsMilestone treat an unlisted wave as having no contract. The radius, wind-up and
 * cooldown accessors instead clamp the -1 miss to index 0, so they answer with the wave 5 row.
 * Offer copies a row into a fresh state object and places the objective at the map's barrier.
 */
using UnityEngine;

namespace Pritanor
{
    // The milestone bosses: every fifth wave up to 20 offers a contract on one marked boss that arrives with
    // Assault 2 and must be stopped before it crosses the Stone Seal. The simulation keys its casts on these
    // waves (5 FAULTLINE SLAM, 10 IRON REQUIEM, 15 RIMEFALL, 20 ASHFALL); routes, ranks and timings are this
    // table's own choice.
    public static class BountyContracts
    {
        /// <summary>
        /// One table row; Wave is the lookup key, and the four rows use distinct waves, so a wave
        /// matches at most one row.
        /// </summary>
        struct Boss
        {
            /// <summary>
            /// Route is passed as-is to the map's spawn and ingress lookups; Star is copied into
            /// the offer unchanged.
            /// </summary>
            public int Wave, Route, Star;
            public EnemyKind Kind;
            public string Name, Skill;
            /// <summary>
            /// Callers reach these three only through BossRadius, BossWindup and BossCooldown.
            /// </summary>
            public float Radius, Windup, Cooldown;
            /// <summary>
            /// Left unset on the wave 15 row, so it is false there and true on the other three.
            /// </summary>
            public bool StandAndFight;
        }

        /// <summary>
        /// Also spliced into the Objective text that Offer builds.
        /// </summary>
        public const string Landmark = "Stone Seal";

        static readonly Boss[] Bosses =
        {
            new Boss { Wave = 5, Kind = EnemyKind.Troll, Route = 1, Star = 2, Name = "Bridgebreaker", StandAndFight = true,
                Radius = 2.5f, Windup = 1.6f, Cooldown = 9f,
                Skill = "FAULTLINE SLAM: tears a marked furrow of ground toward the largest cluster of troops. Step out of the lane or interrupt the wind-up." },
            new Boss { Wave = 10, Kind = EnemyKind.DeathKnight, Route = 4, Star = 2, Name = "The Iron Challenger", StandAndFight = true,
                Radius = 7f, Windup = 1.8f, Cooldown = 10f,
                Skill = "IRON REQUIEM: a marked circle around the boss erupts. A garrison cannon that hits it draws a counter-strike on that fort." },
            new Boss { Wave = 15, Kind = EnemyKind.FrostDrake, Route = 2, Star = 3, Name = "The Rimefall Drake",
                Radius = 4.5f, Windup = 2.2f, Cooldown = 11f,
                Skill = "RIMEFALL: three marked circles of falling ice strike ground and air troops alike." },
            new Boss { Wave = 20, Kind = EnemyKind.SkeletonGiant, Route = 8, Star = 3, Name = "The Ashfall Colossus", StandAndFight = true,
                Radius = 5f, Windup = 2f, Cooldown = 10f,
                Skill = "ASHFALL: three marked circles of burning rock, followed by an aftershock on the same ground two seconds later." }
        };

        /// <summary>
        /// Linear search in table order; e.g. wave 10 gives 1, wave 7 gives -1.
        /// </summary>
        static int IndexOf(int wave)
        {
            for (int i = 0; i < Bosses.Length; i++) if (Bosses[i].Wave == wave) return i;
            return -1;
        }

        public static bool IsMilestone(int wave) => IndexOf(wave) >= 0;

        // The contract for a milestone wave, as offered during planning (null on other waves).
        public static BountyContractState Offer(int wave, CanyonTerrain map)
        {
            int index = IndexOf(wave);
            // Non-milestone waves get null, which BridgebreakerPath and BossApproachForecast.Build
            // check before reading the offer.
            if (index < 0) return null;
            Boss boss = Bosses[index];
            // EnemyId is -1 and Status is Offered at this point; for wave 5 the objective reads
            // "Stop Bridgebreaker before it crosses the Stone Seal in front of the gates."
            return new BountyContractState
            {
                Wave = wave, EnemyId = -1, Route = boss.Route, Kind = boss.Kind, Star = boss.Star,
                Status = BountyContractStatus.Offered, Name = boss.Name, Landmark = Landmark, SkillSummary = boss.Skill,
                Objective = "Stop " + boss.Name + " before it crosses the " + Landmark + " in front of the gates.",
                Reward = RewardSummary(wave), ObjectivePosition = map.BarrierPosition, StandAndFight = boss.StandAndFight
            };
        }

        /// <summary>
        /// The XP figure comes from CouncilModel.ContractRewardXp for the same wave.
        /// </summary>
        public static string RewardSummary(int wave) =>
            "+" + CouncilModel.ContractRewardXp(wave) + " XP and a boss recruit for each commander who takes the contract";

        /// <summary>
        /// A wave with no boss makes IndexOf return -1, which Max clamps to 0, so e.g.
        /// BossRadius(7) returns the wave 5 radius of 2.5 rather than throwing.
        /// </summary>
        public static float BossRadius(int wave) => Bosses[Mathf.Max(0, IndexOf(wave))].Radius;
        public static float BossWindup(int wave) => Bosses[Mathf.Max(0, IndexOf(wave))].Windup;
        public static float BossCooldown(int wave) => Bosses[Mathf.Max(0, IndexOf(wave))].Cooldown;
    }
}
