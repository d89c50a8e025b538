/*
 * Sets up stress fixtures, keeps the list of short-lived visual effects, and copies the battle
 * state into a BattleSnapshot or back out of one. BeginStress places enemies directly on the
 * routes. AddEffect appends entries that TickEffects (reached through TickVisuals) ages and
 * removes. ExportSnapshot and ApplySnapshot are matching halves: the exporting side copies
 * counters and lists into a snapshot, and ApplySnapshot marks the receiving simulation as a
 * replica and overwrites the same fields. The rest of the file is static tables (colours, offset
 * lists, the Waves roster and its Clues text) and nested records that carry per-entity positions,
 * targets and timestamps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Builds a fixed crowd of enemies for load testing, either spread round-robin along the
        /// routes or packed onto the route points nearest each defender when atFrontline is set.
        /// </summary>
        public void BeginStress(int enemyCount, bool atFrontline = false)
        {
            // Begin runs first, so the stress values assigned below replace whatever it set for
            // the schedule and the totals.
            Begin();
            stressMode = true;
            // A request of 0 or less becomes 1, and anything above MaxScheduledEnemies becomes
            // that maximum; the clamped value sizes the schedule and is the number of enemies
            // added below.
            enemyCount = Mathf.Clamp(enemyCount, 1, MaxScheduledEnemies);
            schedule = new EnemySpawn[enemyCount];
            Total = enemyCount;
            scheduledSpawned = enemyCount;

            // Both arrays stay all zero unless atFrontline is set, and the placement loop reads
            // them only when atFrontline is set and there is at least one defender.
            int[] nearestRoute = new int[Defenders.Count];
            int[] nearestSegment = new int[Defenders.Count];
            if (atFrontline)
            {
                // For each defender, every route point except a route's last is tested, and the
                // one with the smallest FlatSqr value to the defender's Anchor wins. Excluding the
                // last point keeps segment + 1 a valid index later. If no route has two or more
                // points, the defender keeps route 0, segment 0.
                for (int defender = 0; defender < Defenders.Count; defender++)
                {
                    float best = float.MaxValue;
                    for (int route = 0; route < map.Routes.Length; route++)
                    {
                        for (int segment = 0; segment < map.Routes[route].Length - 1; segment++)
                        {
                            float distance = FlatSqr(Defenders[defender].Anchor, map.Routes[route][segment]);
                            if (distance < best)
                            {
                                best = distance;
                                nearestRoute[defender] = route;
                                nearestSegment[defender] = segment;
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < enemyCount; i++)
            {
                // The default placement deals enemies out across the routes in turn and moves one
                // segment further along after each full pass, wrapping after 26 passes. It is
                // capped at the second-to-last point. Example with 3 routes: i = 7 gives route 1
                // and 7 / 3 = 2, so segment 2 if the route has at least four points.
                int route = i % map.Routes.Length;
                int segment = Mathf.Min(map.Routes[route].Length - 2, i / map.Routes.Length % 26);
                if (atFrontline && Defenders.Count > 0)
                {
                    // Enemies are dealt to defenders in turn, so with 4 defenders enemies 0, 4, 8
                    // and so on all start at defender 0's nearest point.
                    int defender = i % Defenders.Count;
                    route = nearestRoute[defender];
                    segment = nearestSegment[defender];
                }

                // The Warboss test comes first, so i = 85 (a multiple of both 17 and 5) gives a
                // Warboss. Other multiples of 5 give Orcs, and everything else gives Skitterers; i
                // = 0 is always a Warboss.
                var kind = i % 17 == 0 ? EnemyKind.Warboss : i % 5 == 0 ? EnemyKind.Orc : EnemyKind.Skitterer;
                // The enemy is placed on its segment's start point and given segment + 1, the
                // index of the following point on the same route.
                var enemy = AddEnemy(kind, route, map.Routes[route][segment], segment + 1, false, 1);
                if (atFrontline)
                {
                    // Frontline enemies would otherwise stack on the same point, so each is pushed
                    // horizontally. The direction angle is i × 2.4 radians and the distance is (i
                    // % 7) × 0.22. That reaches at most 1.32 when i % 7 is 6 and is zero for every
                    // seventh enemy.
                    enemy.Position += new Vector3(Mathf.Sin(i * 2.4f), 0f, Mathf.Cos(i * 2.4f)) * (i % 7) * 0.22f;
                }
            }
            // Both counters take the list size after the loop, so PeakAlive starts equal to the
            // current alive count.
            AliveCount = PeakAlive = Enemies.Count;
            EventMessage = "Simulation stress fixture: " + enemyCount + " concurrent enemies.";
        }

        /// <summary>
        /// Records one visual effect, copying the victim's current facing, arrow counts and arrow
        /// yaws. With a null victim these become zero, and VictimId becomes 0. While abilityEffects
        /// is set, every effect is flagged as an ability, and a negative sourceKind is replaced by
        /// abilitySourceKind. Star values are clamped to 1–3, and VictimScale is never below 1.
        /// </summary>
        public void AddEffect(Vector3 from, Vector3 to, Color color, float life, float size, int type = 1, bool explosion = false,
            int victimKind = -1, Vector3 launchVelocity = default, int victimStar = 1, int sourceKind = -1, bool isAbility = false,
            float victimScale = 1f, int sequenceIndex = 0, int sourceStar = 1, EnemyState victim = null)
        {
            // At 450 live effects new ones are dropped silently, and nextEffectId is not advanced
            // for them, so ids remain consecutive over effects that were actually added.
            if (Effects.Count >= 450) return;
            Effects.Add(new BattleEffect
            {
                Id = nextEffectId++,
                From = from, To = to, Color = color, Life = life, MaxLife = life, Size = size,
                Type = type, Explosion = explosion, IsAbility = isAbility || abilityEffects, VictimKind = victimKind,
                VictimStar = Mathf.Clamp(victimStar, 1, 3),
                VictimScale = Mathf.Max(1f, victimScale),
                VictimId = victim != null ? victim.Id : 0, VictimFacing = victim != null ? victim.Facing : 0f,
                VictimEmbeddedShieldArrows = Mathf.Clamp(victim != null ? victim.EmbeddedArrowCount : 0, 0, 8),
                VictimEmbeddedBodyArrows = Mathf.Clamp(victim != null ? victim.EmbeddedBodyArrowCount : 0, 0, 2),
                VictimBodyArrowYaw0 = victim != null ? victim.BodyArrowYaw0 : 0f,
                VictimBodyArrowYaw1 = victim != null ? victim.BodyArrowYaw1 : 0f,
                VictimShieldMotion = CorpseShieldMotion(victim),
                SourceKind = sourceKind < 0 && abilityEffects ? abilitySourceKind : sourceKind,
                LaunchVelocity = launchVelocity, SequenceIndex = sequenceIndex,
                SourceStar = Mathf.Clamp(sourceStar, 1, 3)
            });
        }

        /// <summary>
        /// Ages every effect by dt and removes those whose Life reaches zero or below.
        /// </summary>
        private void TickEffects(float dt)
        {
            // The loop walks backwards because removal moves the last element into slot i. That
            // element has already been visited, so nothing is skipped or aged twice. The list
            // order is not preserved.
            for (int i = Effects.Count - 1; i >= 0; i--)
            {
                var effect = Effects[i]; effect.Life -= dt;
                // Example: with [A, B, C] and A expired, C is copied over A and the tail is
                // removed, leaving [C, B].
                if (effect.Life <= 0f) { Effects[i] = Effects[Effects.Count - 1]; Effects.RemoveAt(Effects.Count - 1); }
                else Effects[i] = effect;
            }
        }

        /// <summary>
        /// Builds a snapshot of the current battle. Only enemies whose Alive flag is set are
        /// included. The other lists are copied into new arrays, and Exploration and Outposts
        /// supply their own exported parts.
        /// </summary>
        public BattleSnapshot ExportSnapshot()
        {
            var aliveEnemies = new List<EnemyState>();
            foreach (var enemy in Enemies)
                if (enemy.Alive)
                    aliveEnemies.Add(enemy);
            return new BattleSnapshot
            {
                Spawned = Spawned, Total = Total, Killed = Killed, SelfDestructed = SelfDestructed, Leaked = Leaked,
                AliveCount = AliveCount, PeakAlive = PeakAlive,
                WavePlayers = WavePlayers, WaveNumber = WaveNumber, WaveSpawnRate = WaveSpawnRate,
                PendingBirths = PendingBirths, PacketPlan = PacketPlan, CurrentPacket = CurrentPacket,
                InPacketBreak = InPacketBreak, NextPacketAt = NextPacketAt, Contract = Contract
                ,Recap = LastRecap?.Copy(), Elapsed = Elapsed, Running = Running, EventMessage = EventMessage,
                Enemies = aliveEnemies.ToArray(), Defenders = Defenders.ToArray(), Effects = Effects.ToArray(),
                FrozenAreas = FrozenAreas.ToArray(), Mines = Mines.ToArray(), Areas = Areas.ToArray(), Exploration = Exploration.ExportSnapshot(),
                Outposts = Outposts.Export(), BarrierBroken = map.BarrierBroken
            };
        }

        /// <summary>
        /// Overwrites this simulation's state with a received snapshot; a null snapshot changes
        /// nothing, not even the replica flag.
        /// </summary>
        public void ApplySnapshot(BattleSnapshot snapshot)
        {
            if (snapshot == null) return;
            // The replica flag is set before any field is copied and is not cleared here.
            replica = true;
            Exploration.ApplyHostSnapshot(snapshot.Exploration);
            Outposts.Apply(snapshot.Outposts);
            Spawned = snapshot.Spawned; Total = snapshot.Total; Killed = snapshot.Killed;
            SelfDestructed = snapshot.SelfDestructed; Leaked = snapshot.Leaked;
            AliveCount = snapshot.AliveCount; PeakAlive = snapshot.PeakAlive;
            WavePlayers = snapshot.WavePlayers; WaveNumber = snapshot.WaveNumber;
            WaveSpawnRate = snapshot.WaveSpawnRate;
            PendingBirths = snapshot.PendingBirths;
            PacketPlan = snapshot.PacketPlan; CurrentPacket = snapshot.CurrentPacket;
            InPacketBreak = snapshot.InPacketBreak; NextPacketAt = snapshot.NextPacketAt; Contract = snapshot.Contract;
            // A recap that fails IsValid is discarded rather than kept.
            LastRecap = snapshot.Recap != null && snapshot.Recap.IsValid() ? snapshot.Recap.Copy() : null;
            Elapsed = snapshot.Elapsed; Running = snapshot.Running; EventMessage = snapshot.EventMessage;
            // Each list is cleared before refilling, so a null array in the snapshot leaves that
            // list empty instead of keeping old entries.
            Enemies.Clear(); if (snapshot.Enemies != null) Enemies.AddRange(snapshot.Enemies);
            Defenders.Clear(); if (snapshot.Defenders != null) Defenders.AddRange(snapshot.Defenders);
            Effects.Clear(); if (snapshot.Effects != null) Effects.AddRange(snapshot.Effects);
            FrozenAreas.Clear(); if (snapshot.FrozenAreas != null) FrozenAreas.AddRange(snapshot.FrozenAreas);
            Mines.Clear(); if (snapshot.Mines != null) Mines.AddRange(snapshot.Mines);
            Areas.Clear(); if (snapshot.Areas != null) Areas.AddRange(snapshot.Areas);
            // This runs only after Enemies and the other lists hold the snapshot's contents.
            RestoreLocalArrowCosmetics();
            // The barrier is only ever broken here; a snapshot with BarrierBroken false leaves the
            // map's barrier as it is.
            if (snapshot.BarrierBroken) map.BreakBarrier();
        }

        /// <summary>
        /// Only the effect list is advanced; no other simulation state changes.
        /// </summary>
        public void TickVisuals(float dt) => TickEffects(dt);

        private static readonly Color DeathViolet = new Color(0.67f, 0.28f, 0.84f);
        /// <summary>
        /// Seven signed offsets arranged as zero plus symmetric pairs, with the first pair at ±1.7
        /// listed before zero.
        /// </summary>
        private static readonly float[] HarpyLanes = { -1.7f, 1.7f, 0f, -3.5f, 3.5f, -4.8f, 4.8f };
        /// <summary>
        /// Five values widening in steps of 35 with alternating sign after an initial 0.
        /// </summary>
        private static readonly float[] garrisonContactAngles = { 0f, 35f, -35f, 70f, -70f };
        private static readonly Color IronrootColor = new Color(0.55f, 0.84f, 0.32f);
        private static readonly Color TempestColor = new Color(0.52f, 0.78f, 1f);
        /// <summary>
        /// Ten values widening in alternating sign and ending at 180, listed once because +180 and
        /// −180 coincide as angles.
        /// </summary>
        private static readonly float[] orcContactTurns = { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 145f, -145f, 180f };
        private static readonly EnemyKind[] rangedArmyDonors = { EnemyKind.Orc, EnemyKind.Skitterer, EnemyKind.Skeleton, EnemyKind.Charger, EnemyKind.Phalanx };
        private static readonly Color Amber = new Color(1f, 0.72f, 0.3f);
        private static readonly Color Ice = new Color(0.4f, 0.88f, 1f);
        private static readonly Color Corrosion = new Color(0.65f, 0.85f, 0.23f);

        /// <summary>
        /// One inner array per wave, 25 in all. The first lists only EnemyKind.Orc with 80, and the
        /// last lists eleven different kinds.
        /// </summary>
        private static readonly Entry[][] Waves =
        {
            new[] { E(EnemyKind.Orc, 80) },
            new[] { E(EnemyKind.Skitterer, 256), E(EnemyKind.Wolf, 48), E(EnemyKind.Orc, 16) },
            new[] { E(EnemyKind.Harpy, 36), E(EnemyKind.Orc, 70) },
            new[] { E(EnemyKind.HuskCarrier, 14), E(EnemyKind.Skitterer, 80), E(EnemyKind.BlightHurler, 2) },
            new[] { E(EnemyKind.Phalanx, 36), E(EnemyKind.OrcShaman, 4), E(EnemyKind.Orc, 76) },
            new[] { E(EnemyKind.Ram, 4), E(EnemyKind.Troll, 8), E(EnemyKind.Phalanx, 16), E(EnemyKind.OrcShaman, 4), E(EnemyKind.Orc, 79), E(EnemyKind.Wurm, 2), E(EnemyKind.Warboss, 1) },
            new[] { E(EnemyKind.Troll, 18), E(EnemyKind.Wolf, 12), E(EnemyKind.Skitterer, 78) },
            new[] { E(EnemyKind.Wurm, 10), E(EnemyKind.Wolf, 60), E(EnemyKind.Phalanx, 16), E(EnemyKind.OrcShaman, 8), E(EnemyKind.Orc, 56) },
            new[] { E(EnemyKind.BlightHurler, 12), E(EnemyKind.OrcShaman, 8), E(EnemyKind.HuskCarrier, 10), E(EnemyKind.Phalanx, 18), E(EnemyKind.Skitterer, 108) },
            new[] { E(EnemyKind.Charger, 30), E(EnemyKind.Skitterer, 150), E(EnemyKind.Harpy, 60) },
            new[] { E(EnemyKind.Harpy, 90), E(EnemyKind.Wurm, 12), E(EnemyKind.Phalanx, 60) },
            new[] { E(EnemyKind.Skeleton, 150), E(EnemyKind.SkeletonArcher, 48), E(EnemyKind.SkeletonGiant, 10), E(EnemyKind.DeathKnight, 1) },
            new[] { E(EnemyKind.Warboss, 4), E(EnemyKind.Orc, 130), E(EnemyKind.Phalanx, 72) },
            new[] { E(EnemyKind.FrostDrake, 3), E(EnemyKind.Harpy, 96), E(EnemyKind.Wolf, 100) },
            new[] { E(EnemyKind.Phalanx, 108), E(EnemyKind.Charger, 70), E(EnemyKind.Warboss, 4) },
            new[] { E(EnemyKind.Ram, 12), E(EnemyKind.Wurm, 16), E(EnemyKind.Skitterer, 160) },
            new[] { E(EnemyKind.BlightHurler, 24), E(EnemyKind.Troll, 36), E(EnemyKind.Harpy, 90) },
            new[] { E(EnemyKind.HuskCarrier, 36), E(EnemyKind.Warboss, 6), E(EnemyKind.Phalanx, 90) },
            new[] { E(EnemyKind.FrostDrake, 5), E(EnemyKind.Charger, 60), E(EnemyKind.Wolf, 100) },
            new[] { E(EnemyKind.Warboss, 6), E(EnemyKind.Troll, 30), E(EnemyKind.Phalanx, 90), E(EnemyKind.Harpy, 90), E(EnemyKind.BlightHurler, 16) },
            new[] { E(EnemyKind.Skitterer, 260), E(EnemyKind.HuskCarrier, 36), E(EnemyKind.Warboss, 8) },
            new[] { E(EnemyKind.Phalanx, 144), E(EnemyKind.BlightHurler, 24), E(EnemyKind.Wurm, 24) },
            new[] { E(EnemyKind.Harpy, 180), E(EnemyKind.FrostDrake, 7), E(EnemyKind.Ram, 12) },
            new[] { E(EnemyKind.Troll, 54), E(EnemyKind.Charger, 108), E(EnemyKind.Warboss, 10), E(EnemyKind.HuskCarrier, 28) },
            new[] { E(EnemyKind.Skitterer, 140), E(EnemyKind.Phalanx, 90), E(EnemyKind.Charger, 45), E(EnemyKind.Troll, 24), E(EnemyKind.Ram, 10), E(EnemyKind.Harpy, 100), E(EnemyKind.Wurm, 18), E(EnemyKind.BlightHurler, 16), E(EnemyKind.Warboss, 8), E(EnemyKind.FrostDrake, 6), E(EnemyKind.HuskCarrier, 24) }
        };

        /// <summary>
        /// One "TITLE | text" string per entry, with " | " separating the headline from the
        /// description; the array has 25 entries, the same count as Waves.
        /// </summary>
        private static readonly string[] Clues =
        {
            "FIRST CONTACT | Orcs seek nearby defenders and fight until the line falls. Hold them with melee while ranged troops provide covering fire.",
            "THE CHITTERING FLOOD | Skitterers crouch, leap at nearby ground troops and burst into acid. Kill or stun them before landing. Four surges bring wolves and 2-star Orc escorts; keep splash behind the line.",
            "WINGS OVER THE VALE | Harpies fly directly to the gate. Draft Marksmen or air-capable Mystics.",
            "THE HOLLOW HOST | Carriers throw writhing parasite bundles. Each carries eight; heavy finishers incinerate brood still carried. Hurlers arc over ridges: spread or disrupt exposed firing nests.",
            "THE IRON SQUARE | Phalanxes block arrows and light bombs. Mortars, cannonballs and magic bypass their shields; melee breaks the canopy.",
            "THE STONEBREAKER | A Warboss leads the Orc column; break its command presence. Rams open the permanent seal, while durable wurms threaten clustered melee lines.",
            "THE REGENERATING LINE | Trolls stop to brawl and regenerate. Apply anti-heal and concentrated fire.",
            "DUST BENEATH THE BANNERS | Tanky wurms tunnel beneath dense melee formations. Split the front and support it with pikes, armor shred and healing.",
            "BLIGHT AT THE CROSSING | Skitterer fronts screen poison hurlers, shadow-bolt shamans and parasite carriers. Hold the swarm with infantry, spread the firing line and disrupt the ranged support.",
            "HORNS AND WINGS | Chargers ignore their first control effect; skitterers and harpies split targeting priorities.",
            "THE DOUBLE ENVELOPMENT | Air bypasses the roads while wurms disrupt the melee line. Reserve anti-air fire, anti-monster damage and recovery.",
            "THE OSSUARY MARCH | Death Knights lead a complete undead assault: skeletal infantry, drawn-bow archers and huge mace-bearing giants. Interrupt the marked slams, engage the archers and use holy troops against the knights.",
            "THE FRENZY STANDARD | Warbosses grant nearby swarm and ironclad troops +50% speed and control immunity. Kill the standard.",
            "WINTER DESCENDS | Drakes freeze formations for 12 seconds. Disrupt the breath or protect your frozen soldiers until they thaw.",
            "THE IRON STAMPEDE | Phalanxes screen chargers. Combine flank damage, layered control and warboss focus.",
            "BREACH AND BURROW | Rams open shortcuts while wurms break up crowded melee lines. Assassins threaten exposed ranged squads: protect both layers.",
            "THE WITHERING SKY | Blight punishes clumps, trolls demand anti-heal, and harpies demand air coverage.",
            "THE IRON INVASION | Three infantry assaults establish the front, followed by tanks, catapults and twelve troop transports. The Ironwood Tyrant leads the mechanized division.",
            "FROZEN HOOVES | Chargers knock soldiers into danger while drakes freeze formations. Stagger control and cover the sky.",
            "THE FIVE-FOLD SIEGE | Armor, regeneration, frenzy, blight and flight arrive together. Balanced local formations matter.",
            "THE GREAT SWARM | Massive skitterer packs carry husks under frenzy banners. Heavy splash and standard removal are essential.",
            "THE UNDERGROUND LEGION | Phalanxes advance under blight while wurms surface among clustered melee. Layer pikes and healing; keep firing nests dispersed.",
            "SKYBREAK | Harpies and drakes bypass ground defenses as rams alter the roads. Set Air First on dedicated hunters.",
            "THE LAST WAR COUNCIL | Regenerating aggressors, chargers, carriers and frenzy standards test every ground counter.",
            "THE CATASTROPHIC HOST | Ground and air, armor and regeneration, burrows and long frost lockdowns converge with the graveyard and Orc camp."
        };

        /// <summary>
        /// Mutable per-squad record grouping a current threat, two timestamps, per-index arrays and
        /// a navigation record. Being a class, it is shared by reference wherever it is stored.
        /// </summary>
        private sealed class AutoResponse
        {
            public EnemyState Threat;
            public float LastFireAt;
            public float NextPlanAt;
            public Vector3[] RetreatOrigins;
            public bool[] Engaging;
            public SquadNavigation Navigation;
        }

        /// <summary>
        /// Holds one path array per index in Paths, with a matching waypoint index in Next, plus a
        /// target and two timestamps.
        /// </summary>
        private sealed class SquadNavigation
        {
            public Vector3[][] Paths;
            public int[] Next;
            public Vector3 Target;
            public float RepathAt;
            public float LastProgressAt;
        }

        private sealed class BroodProjectile
        {
            public EnemyState Carrier;
            public Vector3 Landing;
            public float ArrivesAt;
        }

        private sealed class DaybreakPrayer
        {
            public DefenderState Source;
            public MemberCombatState Caster;
            public float At;
            public int EffectId;
            public Vector3 Origin;
        }

        private sealed class DeathCoil
        {
            public EnemyState Source;
            public DefenderState Squad;
            public MemberCombatState Member;
            public Vector3 Landing;
            public float ReleaseAt;
            public float ImpactAt;
            public bool Released;
            /// <summary>
            /// −1 is the starting value before an effect id is stored.
            /// </summary>
            public int EffectId = -1;
        }

        /// <summary>
        /// Per-wolf movement record. Escort points at another WolfFlank instance, so two wolves can
        /// share the same record by reference.
        /// </summary>
        private sealed class WolfFlank
        {
            public Vector3[] Trail;
            public Vector3[] Chase;
            public int Index;
            public int ChaseIndex;
            public int ReturnRoute;
            public int ReturnSegment;
            public bool Returning;
            public float SearchAt;
            public float RepathAt;
            public Vector3 Destination;
            public WolfFlank Escort;
            public int HomeRoute;
            public int HomeSegment;
            public int HuntStart;
            public int RejoinSegment;
            public bool Hunting;
            /// <summary>
            /// Target and EscortTarget start at −1 until a real index is assigned.
            /// </summary>
            public int Target = -1;
            public int EscortTarget = -1;
            /// <summary>
            /// The track list is preallocated for 256 points; the field is readonly, so the list
            /// object is fixed while its contents change.
            /// </summary>
            public readonly List<Vector3> Track = new List<Vector3>(256);
        }

        private sealed class HarpyFlight
        {
            public float Progress;
            public float Lane;
            public float Altitude;
            public float Phase;
            public float WaitUntil;
        }

        /// <summary>
        /// Groups enemies marching together. The member lists are readonly, so they are reused and
        /// refilled rather than replaced.
        /// </summary>
        private sealed class MarchPlatoon
        {
            public int Route;
            public int Start;
            public float ReadyAt;
            public bool Broken;
            public float NextCoverPlan;
            public readonly List<EnemyState> Members = new List<EnemyState>(10);
            public readonly List<EnemyState> CoverFollowers = new List<EnemyState>(32);
            public readonly List<EnemyState> CoverMembers = new List<EnemyState>(32);
            public readonly List<EnemyState> CoverGuards = new List<EnemyState>(6);
            /// <summary>
            /// Six stations and six positions match the initial capacity of CoverGuards.
            /// </summary>
            public readonly Dictionary<int, ColumnCoverStation> CoverStations = new Dictionary<int, ColumnCoverStation>(6);
            public readonly Vector3[] CoverPositions = new Vector3[6];
        }

        private sealed class GarrisonRaid
        {
            public int Site;
            public Vector3 Contact;
            public Vector3 Return;
            public float Until;
            public bool Returning;
            public bool Siege;
        }

        private sealed class GarrisonRecoil
        {
            public Vector3 Origin;
            public Vector3 Destination;
            public float Distance;
            public float Travelled;
            public float ReadyAt;
            public float Clearance;
            public bool Returning;
            public bool Finished;
        }

        private sealed class LocalArrowActor
        {
            public EnemyState State;
            public float SeenAt;
            public int DeathEffect;
        }

        private sealed class BoneRemnant
        {
            public EnemyState Fallen;
            public float Expires;
            public bool Claimed;
        }

        private sealed class DeathRaise
        {
            public EnemyState Knight;
            public float At;
            public readonly List<BoneRemnant> Bones = new List<BoneRemnant>();
            public readonly List<int> Effects = new List<int>();
        }

        private sealed class OrcContact
        {
            public EnemyState Owner;
            public MemberCombatState Target;
            public int Slot;
            public int Cell;
            public Vector3 Position;
            public bool Planted;
            /// <summary>
            /// BlockedSince starts at −1 until a time is recorded.
            /// </summary>
            public float BlockedSince = -1f;
        }

        /// <summary>
        /// Collects enemies together with the axis-aligned box that encloses their positions.
        /// </summary>
        private sealed class OrcBodyBucket
        {
            public Vector3 Min;
            public Vector3 Max;
            public readonly List<EnemyState> Bodies = new List<EnemyState>(8);

            /// <summary>
            /// The first body sets both corners to its own position, so the box is never anchored
            /// at the origin. Later bodies widen it component by component. Example: positions
            /// (0,0,2) then (3,0,1) give Min (0,0,1) and Max (3,0,2).
            /// </summary>
            public void Add(EnemyState enemy)
            {
                if (Bodies.Count == 0) Min = Max = enemy.Position;
                else { Min = Vector3.Min(Min, enemy.Position); Max = Vector3.Max(Max, enemy.Position); }
                Bodies.Add(enemy);
            }
        }

        /// <summary>
        /// Friendly counterpart of the enemy bucket, which also tracks Gap, the largest body radius
        /// plus 0.4 seen so far.
        /// </summary>
        private sealed class OrcFriendlyBucket
        {
            public Vector3 Min;
            public Vector3 Max;
            public float Gap;
            public readonly List<FriendlyBody> Bodies = new List<FriendlyBody>(8);

            public void Add(FriendlyBody body)
            {
                // On the first body Gap is reset to 0 along with the box, so values from a
                // previous fill don't carry over. Example: radii 0.5 then 0.8 give Gap 0.9 then
                // 1.2.
                if (Bodies.Count == 0) { Min = Max = body.Member.Position; Gap = 0f; }
                else { Min = Vector3.Min(Min, body.Member.Position); Max = Vector3.Max(Max, body.Member.Position); }
                Gap = Mathf.Max(Gap, body.Radius + 0.4f);
                Bodies.Add(body);
            }
        }

        /// <summary>
        /// Road description with a centre line plus, per lane index, point and edge arrays.
        /// Distance sits beside OriginalDistance so a value can be changed while the starting one
        /// is kept.
        /// </summary>
        private sealed class ShoulderRoad
        {
            public Vector3[] Center;
            public Vector3[][] Lanes;
            public bool[][] Edges;
            public float[] Distance;
            public float[] OriginalDistance;
            public int[] Segment;
        }

        private sealed class ShoulderWalker
        {
            public int Route;
            public int Lane;
            public int DesiredLane;
            public int Next;
            public Vector3 Expected;
            public Vector3 Join;
            public bool Joining;
            public bool Returning;
            public float RetryAt;
        }

        /// <summary>
        /// Troll movement record. BlockedTarget starts at −1 until a target index is stored.
        /// </summary>
        private sealed class TrollWalk
        {
            public Vector3[] Path;
            public Vector3 Goal;
            public int Next;
            public float RepathAt;
            public float BlockedUntil;
            public bool OffRoad;
            public Vector3 DirectGoal;
            public float DirectUntil;
            public bool DirectClear;
            public int BlockedTarget = -1;
        }

        private sealed class OrcCommandCharge
        {
            public EnemyState Commander;
            public DefenderTarget Target;
        }

        private sealed class WurmRecoil
        {
            public Vector3 Origin;
            public Vector3 Destination;
            public Vector3 Body;
            public float StartedAt;
            public bool Returning;
        }

        /// <summary>
        /// Kept as a class so that every SiegeRound referencing the same volley sees the same
        /// Ability and ManaGranted flags.
        /// </summary>
        private sealed class SiegeVolley
        {
            public DefenderState Source;
            public MemberCombatState Member;
            public bool Ability;
            public bool ManaGranted;
        }

        /// <summary>
        /// Value pair of an enemy kind and a count, used as the element type of each Waves row.
        /// </summary>
        private struct Entry
        {
            public EnemyKind Kind;
            public int Count;

            public Entry(EnemyKind k, int n)
            {
                Kind = k;
                Count = n;
            }
        }

        /// <summary>
        /// Value type: a copy read from a list or array must be written back for changes to stick.
        /// </summary>
        private struct AetherShot
        {
            public DefenderState Source;
            public MemberCombatState Member;
            public Vector3 Origin;
            public Vector3 Landing;
            public float Damage;
            public float Radius;
            public float Started;
            public float ImpactAt;
            public bool Ability;
            public bool Marked;
            public bool Released;
            public int ReticleId;
        }

        /// <summary>
        /// Value record of a route, segment, star level and position.
        /// </summary>
        private struct Birth
        {
            public int Route;
            public int Segment;
            public int Star;
            public Vector3 Position;
        }

        private struct BlackwakeShot
        {
            public Vector3 Aim;
            public float At;
            public float Damage;
            public float Radius;
            public EnemyState Source;
            public bool Meteor;
        }

        private struct CatapultStone
        {
            public Vector3 To;
            public int Site;
            public float ImpactAt;
            public float Damage;
            public float FortDamage;
            public EnemyState Source;
        }

        private struct ColumnCoverStation
        {
            public float Offset;
            public float Lane;
        }

        private struct DawnBuffet
        {
            public DefenderState Source;
            public MemberCombatState Caster;
            public Vector3 Origin;
            public float At;
        }

        private struct DawnFallen
        {
            public DefenderState Squad;
            public MemberCombatState Member;
        }

        private struct DawnInvocation
        {
            public DefenderState Source;
            public DefenderState Ally;
            public MemberCombatState Caster;
            public MemberCombatState Friend;
            public EnemyState Enemy;
            public float At;
        }

        private struct DawnPatient
        {
            public DefenderState Squad;
            public MemberCombatState Member;
        }

        /// <summary>
        /// Pairs a squad and one member with a distance, so candidates can be compared by distance.
        /// </summary>
        private struct DefenderTarget
        {
            public DefenderState Squad;
            public MemberCombatState Member;
            public float Distance;
        }

        /// <summary>
        /// Enemy shot record with separate release and impact times plus an effect id; as a struct
        /// it is copied on read.
        /// </summary>
        private struct EnemyProjectile
        {
            public EnemyState Source;
            public DefenderState Squad;
            public MemberCombatState Member;
            public Vector3 From;
            public Vector3 Landing;
            public float ReleaseAt;
            public float ImpactAt;
            public float Damage;
            public float Radius;
            public bool Released;
            public int EffectId;
        }

        private struct FriendlyBody
        {
            public DefenderState Squad;
            public MemberCombatState Member;
            public float Radius;
        }

        private struct GarrisonBolt
        {
            public int Site;
            public int Target;
            public float ImpactAt;
            public float Damage;
            public Vector3 Origin;
        }

        private struct GarrisonShell
        {
            public int Site;
            public Vector3 Aim;
            public Vector3 Origin;
            public float ImpactAt;
            public float Damage;
        }

        private struct GarrisonStrike
        {
            public EnemyState Enemy;
            public int Site;
            public float StartedAt;
            public float ImpactAt;
            public float Damage;
            public float Range;
            public float Flight;
            public bool Launched;
        }

        /// <summary>
        /// Records the target by EnemyId, not by object reference, alongside release and impact
        /// times.
        /// </summary>
        private struct HunterBolt
        {
            public DefenderState Source;
            public MemberCombatState Member;
            public int EnemyId;
            public int EffectId;
            public float Damage;
            public float ReleaseAt;
            public float ImpactAt;
            public bool Ability;
            public bool Released;
        }

        private struct IronboundSlam
        {
            public DefenderState Source;
            public MemberCombatState Member;
            public Vector3 Origin;
            public Vector3 Direction;
            public float At;
            public float Damage;
        }

        /// <summary>
        /// Holds a damage amount together with the time until which it applies.
        /// </summary>
        private struct MineHitWindow
        {
            public float Until;
            public float Damage;
        }

        private struct MortarScorchHit
        {
            public EnemyState Enemy;
            public DefenderState Source;
            public MemberCombatState Member;
            public float Damage;
        }

        private struct RangerArrow
        {
            public DefenderState Source;
            public MemberCombatState Member;
            public int Target;
            public Vector3 From;
            public Vector3 Impact;
            public float ArrivesAt;
            public float Damage;
            public float Burn;
            public bool Air;
            public bool Flaming;
        }

        private struct SapperBomb
        {
            public DefenderState Source;
            public MemberCombatState Member;
            public int TargetEnemy;
            public Vector3 From;
            public Vector3 Landing;
            public float ReleaseAt;
            public float ImpactAt;
            public float Damage;
            public float Radius;
            public bool Released;
        }

        /// <summary>
        /// Each round carries its own timing and landing but refers to a shared SiegeVolley object.
        /// </summary>
        private struct SiegeRound
        {
            public SiegeVolley Volley;
            public int TargetEnemy;
            public int Sequence;
            public Vector3 From;
            public Vector3 Landing;
            public float ReleaseAt;
            public float ImpactAt;
            public float Damage;
            public float Radius;
            public bool Released;
        }

        private struct TimberShell
        {
            public Vector3 From;
            public Vector3 To;
            public float ImpactAt;
            public float Damage;
            public float Radius;
            public EnemyState Source;
        }

        private struct WarAirshipShell
        {
            public EnemyState Source;
            public Vector3 To;
            public float At;
            public float Radius;
            public float Damage;
            public float FortDamage;
        }
    }
}
