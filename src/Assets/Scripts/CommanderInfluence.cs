using System;
using System.Collections.Generic;

namespace Pritanor
{
    /// <summary>One influence circle. Squad circles carry their squad id;
    /// seed circles (home, rally flag, garrison roots) use negative ids.</summary>
    public struct InfluenceCircle
    {
        public int Owner;
        public int SquadId;
        public float X;
        public float Z;
        public float Radius;

        public bool IsSeed
        {
            get { return SquadId < 0; }
        }

        public InfluenceCircle(int owner, int squadId, float x, float z,
            float radius)
        {
            Owner = owner;
            SquadId = squadId;
            X = x;
            Z = z;
            Radius = radius;
        }
    }

    /// <summary>A commander's continuous drop and connected-outpost area.</summary>
    public static class CommanderInfluence
    {
        public const float FirstFlagRadius = 85f;
        public const float SeedRadius = 55f;
        public const float BaseSquadRadius = 36f;
        public const float GarrisonRootRadius = 36f; // same star-1 footprint as squads
        public static float FlagRadius(int wave)
        {
            // Example: wave 1 gives 55, and wave 16 reaches the 145 cap.
            return Math.Min(145f, SeedRadius + 6f * (CampaignWave(wave) - 1));
        }

        /// <summary>
        /// Radius of the area around the home in which the first flag may be
        /// dropped. Grows with the wave and steps up at waves 3, 6 and 10.
        /// </summary>
        public static float FirstDropRadius(int wave)
        {
            int w = CampaignWave(wave);
            // Example: wave 2 gives 99. At wave 3 the linear 113 steps up to 170, at wave 6 it
            // jumps to 320, and at wave 10 it reaches the 364 cap.
            float linearRadius = FirstFlagRadius + 14f * (w - 1);
            if (w >= 3) linearRadius = Math.Max(linearRadius, 170f);
            if (w >= 6) linearRadius = Math.Max(linearRadius, 320f);
            if (w >= 10) linearRadius = Math.Max(linearRadius, 364f);
            return Math.Min(364f, linearRadius);
        }

        /// Give every active commander without a home one, spread
        /// horizontally by join order.
        public static void ResetHomes(CouncilModel council)
        {
            if (council == null || council.Players == null) return;
            // Slots follow join order among active commanders, not slot id.
            int teamSize = 0;
            foreach (var player in council.Players)
                if (player != null && player.IsActive) teamSize++;
            int teamIndex = 0;
            for (int i = 0; i < council.Players.Length; i++)
            {
                var player = council.Players[i];
                if (player == null) continue;
                if (!player.IsActive)
                {
                    // Inactive slots lose their home.
                    player.HasHome = false;
                    continue;
                }
                if (!player.HasHome)
                {
                    // Two commanders sit one step either side of center;
                    // larger teams spread evenly across 60u.
                    float slot = teamSize == 2
                        ? (teamIndex == 0 ? -22f : 22f)
                        : teamSize == 1 ? 0f
                        : -30f + teamIndex * 60f / (teamSize - 1);
                    // Example: three commanders get -30, 0 and 30, and four get -30, -10, 10 and
                    // 30.
                    player.HomeX = slot;
                    player.HomeZ = 125f;
                    player.HasHome = true;
                }
                // Counts every active commander, including those that kept a home, so a new slot
                // matches its join position.
                teamIndex++;
            }
        }

        // Grows with the campaign wave and the squad's star level.
        public static float SquadRadius(int star, int wave = 1)
        {
            // The wave part caps at 96 by wave 11. Stars clamp to 1..3 and add up to 8, so star 3
            // at wave 1 gives 44.
            return Math.Min(96f, BaseSquadRadius + 6f * (CampaignWave(wave) - 1))
                + 4f * (Math.Max(1, Math.Min(3, star)) - 1);
        }

        private static int CampaignWave(int wave)
        {
            // Waves outside 1..25 are treated as the nearest end.
            return Math.Max(1, Math.Min(25, wave));
        }

        /// <summary>
        /// A joining commander gets the candidate home X farthest from the
        /// homes of the other active commanders.
        /// </summary>
        public static void InitializeJoiningHome(CouncilModel council, int owner)
        {
            // Assumes council, the owner's slot and every other slot are non-null.
            CommanderState player = council.Players[owner];
            if (player.HasHome) return;
            float bestX = 0f;
            float bestGap = -1f;
            foreach (float candidate in new float[] { -30f, 30f, -10f, 10f,
                                                      0f, -22f, 22f })
            {
                float nearest = float.MaxValue;
                foreach (CommanderState other in council.Players)
                {
                    if (other.Id != owner && other.IsActive && other.HasHome)
                        nearest = Math.Min(nearest,
                            Math.Abs(other.HomeX - candidate));
                }
                // Strict > keeps the earliest candidate on ties. With no other homes every gap is
                // MaxValue, so -30 is chosen.
                if (nearest > bestGap) { bestGap = nearest; bestX = candidate; }
            }
            player.HomeX = bestX;
            player.HomeZ = 125f;
            player.HasHome = true;
        }

        /// <summary>
        /// Final before-confirm validation of the first flag: it must lie
        /// within the home's first drop area during preparation.
        /// </summary>
        public static bool CanPlaceFlag(CouncilModel council, int owner,
            float x, float z)
        {
            if (council == null || council.Phase !=
                    CouncilModel.RoundPhase.Preparation ||
                owner < 0 || owner >= council.Players.Length ||
                !CouncilModel.IsDeploymentPositionValid(x, 0f, z))
                return false;
            CommanderState player = council.Players[owner];
            // Once anything is deployed, the first-flag check always fails.
            if (!player.IsActive || !player.HasHome || player.DeployedCount > 0)
                return false;
            // Footprint 0 means only the flag's point must lie in the drop area.
            return Fits(new InfluenceCircle(owner, -1, player.HomeX,
                    player.HomeZ, FirstDropRadius(council.Wave)),
                x, z, 0f);
        }

        /// <summary>
        /// The owner's influence circles: the first drop area before a rally
        /// flag exists, otherwise the flag, unlocked garrison roots and every
        /// squad reachable through a chain of circles.
        /// </summary>
        public static List<InfluenceCircle> GetCircles(CouncilModel council,
            int owner, int ignoreSquadId = -1)
        {
            var circles = new List<InfluenceCircle>();
            if (council == null || council.Players == null || owner < 0 ||
                owner >= council.Players.Length) return circles;
            CommanderState player = council.Players[owner];
            if (player == null || !player.IsActive || !player.HasHome ||
                !Finite(player.HomeX) || !Finite(player.HomeZ))
                return circles;

            // Without a rally flag only the home drop area counts, so no squads or garrison roots
            // are added.
            if (!player.HasRally)
            {
                circles.Add(new InfluenceCircle(owner, -1, player.HomeX,
                    player.HomeZ, FirstDropRadius(council.Wave)));
                return circles;
            }
            if (!Finite(player.RallyX) || !Finite(player.RallyZ))
                return circles;

            circles.Add(new InfluenceCircle(owner, -1, player.RallyX,
                player.RallyZ, FlagRadius(council.Wave)));
            // Garrison roots count once their wave unlocks them.
            for (int role = 0; role < 6; role++)
            {
                if (council.Wave < GarrisonLayout.UnlockWave(role)) continue;
                // Garrison roots take ids -2 through -7, so IsSeed holds and they never collide
                // with the flag's -1.
                circles.Add(new InfluenceCircle(owner, -2 - role,
                    GarrisonLayout.X(role), GarrisonLayout.Z(role),
                    GarrisonRootRadius));
            }
            var pending = new List<SquadState>();
            foreach (var squad in player.Squads)
            {
                // Only free-placed squads with a slot, star 1..3 and finite coordinates can extend
                // the area.
                if (squad == null || squad.Id == ignoreSquadId ||
                    squad.Owner != owner || squad.Slot < 0 ||
                    !squad.FreePlaced || squad.Star < 1 || squad.Star > 3 ||
                    !Finite(squad.X) || !Finite(squad.Z)) continue;
                pending.Add(squad);
            }

            // circles grows inside this loop, so each newly reached squad circle is scanned in
            // turn. This walks the chain outward from the seeds.
            for (int reached = 0; reached < circles.Count; reached++)
            {
                // Walking backwards keeps RemoveAt from skipping an entry, and removal means each
                // squad is added at most once.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    SquadState squad = pending[i];
                    // A squad joins when its center lies in a reached circle. Its own footprint is
                    // not checked here.
                    if (!Fits(circles[reached], squad.X, squad.Z, 0f)) continue;
                    circles.Add(new InfluenceCircle(owner, squad.Id, squad.X,
                        squad.Z, SquadRadius(squad.Star, council.Wave)));
                    pending.RemoveAt(i);
                }
            }
            return circles;
        }

        public static HashSet<int> GetConnectedSquadIds(CouncilModel council,
            int owner, int ignoreSquadId = -1)
        {
            var ids = new HashSet<int>();
            foreach (InfluenceCircle circle in GetCircles(council, owner, ignoreSquadId))
                if (!circle.IsSeed) ids.Add(circle.SquadId);
            return ids;
        }

        /// <summary>True when an entity's full footprint sits within some
        /// circle. A point uses footprint 0.</summary>
        public static bool Contains(CouncilModel council, int owner,
            float x, float z, float footprint, int ignoreSquadId = -1)
        {
            // Negative or non-finite input never fits.
            if (!Finite(x) || !Finite(z) || !Finite(footprint) || footprint < 0f)
                return false;
            foreach (InfluenceCircle circle in GetCircles(
                    council, owner, ignoreSquadId))
                if (Fits(circle, x, z, footprint)) return true;
            return false;
        }

        static bool Fits(InfluenceCircle circle, float x, float z, float footprint)
        {
            // The footprint shrinks the usable radius. Example: a footprint of 6 in a 36 circle
            // needs the center within 30.
            double radius = (double)circle.Radius - footprint;
            if (radius < 0.0) return false;
            // Doubles plus the small tolerance let a point exactly on the edge count despite float
            // rounding.
            double dx = (double)x - circle.X;
            double dz = (double)z - circle.Z;
            return dx * dx + dz * dz <= radius * radius + 0.00001;
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
