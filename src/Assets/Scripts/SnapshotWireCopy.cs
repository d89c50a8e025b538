/*
 * Produces a detached copy of a session message and the snapshot objects nested inside it,
 * rebuilding each level field by field with object initializers. SessionMessage.Copy hands its
 * council and battle parts to their own Copy overloads. These in turn copy players, squads,
 * enemies, defenders, members, outposts, the contract, exploration data and the recap. Arrays of
 * plain values are copied with Values, arrays of objects with Objects plus the matching overload,
 * and battle effects with CopyEffects. The class keeps no state, so calls can come in any order,
 * and a null input gives a null result at every level.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    /// <summary>
    /// Each public Copy overload lists its type's fields one by one, so a field added to one of
    /// these types is left at its default in copies until it is added to the matching initializer
    /// here.
    /// </summary>
    public static class SnapshotWireCopy
    {
        /// <summary>
        /// Makes a new array of the same length whose elements are copied as they are; for int[]
        /// {3, 5} the result is a separate {3, 5}, so writing result[0] = 9 leaves the source
        /// alone. Reference-type elements are shared, not copied.
        /// </summary>
        private static T[] Values<T>(T[] source)
        {
            // A null array gives null rather than an empty array, so the copy keeps the difference
            // between a missing array and an empty one.
            return source != null ? (T[])source.Clone() : null;
        }

        /// <summary>
        /// Builds a new array and fills each slot by running the given copy function on the source
        /// element at the same index, so order and length match the source. The Copy overloads
        /// passed in here all return null for null, so a source like {a, null} becomes {copy of a,
        /// null} and does not throw.
        /// </summary>
        private static T[] Objects<T>(T[] source, Func<T, T> copy) where T : class
        {
            if (source == null) return null;
            // A new array is allocated here, rather than cloning the source, so no slot of the
            // result still points at a source object once the loop has finished.
            var result = new T[source.Length];
            for (var index = 0; index < source.Length; index++)
                result[index] = copy(source[index]);
            return result;
        }

        /// <summary>
        /// Hands the work to SquadState's own Copy method; the null-conditional call returns null
        /// for a null squad, which is what Objects needs when squad arrays hold empty slots.
        /// </summary>
        private static SquadState Copy(SquadState source)
        {
            return source?.Copy();
        }

        /// <summary>
        /// Same pattern as the squad overload: the recap copies itself through its own Copy method,
        /// and a missing recap stays null.
        /// </summary>
        private static BattleRecap Copy(BattleRecap source)
        {
            return source?.Copy();
        }

        /// <summary>
        /// Copies one message; scalar and string fields are assigned directly, while Council and
        /// Battle go through the Copy overload picked by each field's static type, so the nested
        /// snapshots are rebuilt rather than shared.
        /// </summary>
        public static SessionMessage Copy(SessionMessage source)
        {
            if (source == null) return null;
            // Pings is the one array on the message and goes through Values, so the copy gets its
            // own array with the same element values.
            return new SessionMessage
            {
                Type = source.Type,
                Name = source.Name,
                Command = source.Command,
                Message = source.Message,
                Slot = source.Slot,
                A = source.A,
                B = source.B,
                Sequence = source.Sequence,
                Protocol = source.Protocol,
                Started = source.Started,
                Paused = source.Paused,
                BarrierBroken = source.BarrierBroken,
                DebugSession = source.DebugSession,
                DebugRevision = source.DebugRevision,
                TrainingLeveledUp = source.TrainingLeveledUp,
                Speed = source.Speed,
                X = source.X,
                Y = source.Y,
                Z = source.Z,
                Council = Copy(source.Council),
                Battle = Copy(source.Battle),
                PingRevision = source.PingRevision,
                Pings = Values(source.Pings)
            };
        }

        /// <summary>
        /// Copies the council-level state. Each player goes through the CommanderSnapshot overload
        /// by way of Objects, and the three per-wave and contract arrays are cloned with Values, so
        /// changing the copy's arrays or player objects does not reach the source.
        /// </summary>
        public static CouncilSnapshot Copy(CouncilSnapshot source)
        {
            if (source == null) return null;
            // The method group Copy passed to Objects resolves to the overload whose parameter
            // matches the element type of Players, and that type comes from the array itself.
            return new CouncilSnapshot
            {
                Phase = source.Phase,
                Wave = source.Wave,
                WonWaves = source.WonWaves,
                LostWaves = source.LostWaves,
                NextId = source.NextId,
                FortressHealth = source.FortressHealth,
                LastMessage = source.LastMessage,
                Players = Objects(source.Players, Copy),
                WaveEconomyCaptured = source.WaveEconomyCaptured,
                WaveEconomyWave = source.WaveEconomyWave,
                WaveBountyUnits = source.WaveBountyUnits,
                WaveOutpostCount = source.WaveOutpostCount,
                WaveOutpostGold = source.WaveOutpostGold,
                WaveOutpostXp = source.WaveOutpostXp,
                WaveStartGold = Values(source.WaveStartGold),
                WaveParticipants = Values(source.WaveParticipants),
                ContractWave = source.ContractWave,
                ContractCommitted = source.ContractCommitted,
                ContractResolved = source.ContractResolved,
                ContractSucceeded = source.ContractSucceeded,
                ContractParticipants = Values(source.ContractParticipants)
            };
        }

        /// <summary>
        /// Copies one commander. The shop, shop-star and pending-reward arrays are cloned with
        /// Values, and each squad is copied through the private SquadState overload, which calls
        /// SquadState's own Copy.
        /// </summary>
        public static CommanderSnapshot Copy(CommanderSnapshot source)
        {
            if (source == null) return null;
            return new CommanderSnapshot
            {
                Id = source.Id,
                Gold = source.Gold,
                Level = source.Level,
                Xp = source.Xp,
                Reinforcements = source.Reinforcements,
                GoldRemainderUnits = source.GoldRemainderUnits,
                FlawlessStreak = source.FlawlessStreak,
                LastWaveIncome = source.LastWaveIncome,
                LastWaveInterest = source.LastWaveInterest,
                LastWaveFlawless = source.LastWaveFlawless,
                LastWaveBountyUnits = source.LastWaveBountyUnits,
                LastWaveRawBountyUnits = source.LastWaveRawBountyUnits,
                LastWaveBaseIncome = source.LastWaveBaseIncome,
                LastWaveXp = source.LastWaveXp,
                LastWaveOutpostGold = source.LastWaveOutpostGold,
                LastWaveOutpostXp = source.LastWaveOutpostXp,
                HasHome = source.HasHome,
                HasRally = source.HasRally,
                HomeX = source.HomeX,
                HomeZ = source.HomeZ,
                RallyX = source.RallyX,
                RallyZ = source.RallyZ,
                Name = source.Name,
                IsActive = source.IsActive,
                Ready = source.Ready,
                ShopLocked = source.ShopLocked,
                ContractConsent = source.ContractConsent,
                PendingContractRewards = Values(source.PendingContractRewards),
                Shop = Values(source.Shop),
                ShopStars = Values(source.ShopStars),
                Squads = Objects(source.Squads, Copy)
            };
        }

        /// <summary>
        /// Copies the live battle state. Enemies, defenders and outposts are rebuilt element by
        /// element, effects go through CopyEffects, and the packet plan and area arrays are cloned
        /// with Values. Exploration, contract and recap are copied through their own overloads.
        /// </summary>
        public static BattleSnapshot Copy(BattleSnapshot source)
        {
            if (source == null) return null;
            // Effects is the one field copied with changes: CopyEffects clears the victim fields
            // of every effect, while every other field here keeps the source value.
            return new BattleSnapshot
            {
                Spawned = source.Spawned,
                Total = source.Total,
                Killed = source.Killed,
                Leaked = source.Leaked,
                SelfDestructed = source.SelfDestructed,
                AliveCount = source.AliveCount,
                PeakAlive = source.PeakAlive,
                WavePlayers = source.WavePlayers,
                WaveNumber = source.WaveNumber,
                PendingBirths = source.PendingBirths,
                WaveSpawnRate = source.WaveSpawnRate,
                PacketPlan = Values(source.PacketPlan),
                CurrentPacket = source.CurrentPacket,
                InPacketBreak = source.InPacketBreak,
                NextPacketAt = source.NextPacketAt,
                Elapsed = source.Elapsed,
                Running = source.Running,
                BarrierBroken = source.BarrierBroken,
                EventMessage = source.EventMessage,
                Enemies = Objects(source.Enemies, Copy),
                Defenders = Objects(source.Defenders, Copy),
                Effects = CopyEffects(source.Effects),
                FrozenAreas = Values(source.FrozenAreas),
                Mines = Values(source.Mines),
                Areas = Values(source.Areas),
                Exploration = Copy(source.Exploration),
                Outposts = Objects(source.Outposts, Copy),
                Contract = Copy(source.Contract),
                Recap = Copy(source.Recap)
            };
        }

        /// <summary>
        /// Copies one enemy by assigning every listed field directly; none of these fields goes
        /// through Values, Objects or another Copy overload, so the copy holds exactly the values
        /// the source had.
        /// </summary>
        public static EnemyState Copy(EnemyState source)
        {
            if (source == null) return null;
            return new EnemyState
            {
                Id = source.Id,
                Route = source.Route,
                Segment = source.Segment,
                GarrisonSiteId = source.GarrisonSiteId,
                GarrisonSegment = source.GarrisonSegment,
                Star = source.Star,
                Kind = source.Kind,
                Position = source.Position,
                GraveRiseStartedAt = source.GraveRiseStartedAt,
                GraveRiseUntil = source.GraveRiseUntil,
                GraveRisePosition = source.GraveRisePosition,
                TelegraphPosition = source.TelegraphPosition,
                KnockbackVelocity = source.KnockbackVelocity,
                Health = source.Health,
                MaxHealth = source.MaxHealth,
                Speed = source.Speed,
                Cooldown = source.Cooldown,
                SlowUntil = source.SlowUntil,
                Lane = source.Lane,
                BarrierTime = source.BarrierTime,
                Facing = source.Facing,
                AttackUntil = source.AttackUntil,
                AttackFacing = source.AttackFacing,
                StunnedUntil = source.StunnedUntil,
                AntiHealUntil = source.AntiHealUntil,
                AntiHealAmount = source.AntiHealAmount,
                ShredUntil = source.ShredUntil,
                ArmorShred = source.ArmorShred,
                ChannelUntil = source.ChannelUntil,
                AbilityClock = source.AbilityClock,
                SlowFraction = source.SlowFraction,
                WeakpointUntil = source.WeakpointUntil,
                WeakpointDamageBonus = source.WeakpointDamageBonus,
                HasteUntil = source.HasteUntil,
                BurnUntil = source.BurnUntil,
                BurnNextTick = source.BurnNextTick,
                BurnDamage = source.BurnDamage,
                BurnOwnerSquad = source.BurnOwnerSquad,
                BurnOwnerMember = source.BurnOwnerMember,
                ContractWave = source.ContractWave,
                ContractScale = source.ContractScale,
                ContractStandAndFight = source.ContractStandAndFight,
                Mana = source.Mana,
                MaxMana = source.MaxMana,
                WhirlwindWindupUntil = source.WhirlwindWindupUntil,
                WhirlwindUntil = source.WhirlwindUntil,
                WhirlwindNextTick = source.WhirlwindNextTick,
                ThrowsAxes = source.ThrowsAxes,
                Burrowed = source.Burrowed,
                Enraged = source.Enraged,
                FirstCcBlocked = source.FirstCcBlocked,
                Charging = source.Charging,
                Emerged = source.Emerged,
                ShadowTargetMemberId = source.ShadowTargetMemberId,
                ShadowStepFrom = source.ShadowStepFrom,
                ShadowStepTo = source.ShadowStepTo,
                ShadowStabAt = source.ShadowStabAt,
                EmergedAt = source.EmergedAt,
                ShadowOffRoute = source.ShadowOffRoute,
                ShadowReturning = source.ShadowReturning,
                DeathCoilUntil = source.DeathCoilUntil,
                ShadowConcealed = source.ShadowConcealed,
                ShadowAmbushReady = source.ShadowAmbushReady,
                EnemyShieldHealth = source.EnemyShieldHealth,
                EnemyShieldUntil = source.EnemyShieldUntil,
                CreaturePhase = source.CreaturePhase,
                CreatureFrom = source.CreatureFrom,
                CreatureTo = source.CreatureTo,
                CreaturePhaseUntil = source.CreaturePhaseUntil,
                HuskBrood = source.HuskBrood,
                HuskPayloads = source.HuskPayloads,
                BlackwakeInfected = source.BlackwakeInfected
            };
        }

        /// <summary>
        /// Returns a cloned effect array in which each element keeps its own data, but its victim
        /// id, arrow counts, facing, arrow yaws and shield motion are reset to zero. A null array
        /// stays null, and an empty array gives an empty clone.
        /// </summary>
        private static BattleEffect[] CopyEffects(BattleEffect[] source)
        {
            if (source == null) return null;
            // Clone gives a new array of the same length. If BattleEffect is a struct, each
            // element is a separate value, so the clearing below touches only the copy and not the
            // source.
            var copy = (BattleEffect[])source.Clone();
            for (var index = 0; index < copy.Length; index++)
            {
                // The chained assignment runs right to left: VictimEmbeddedBodyArrows is set to 0
                // first, and that value is then written to VictimEmbeddedShieldArrows and
                // VictimId, so all three end up at 0.
                copy[index].VictimId = copy[index].VictimEmbeddedShieldArrows =
                    copy[index].VictimEmbeddedBodyArrows = 0;
                // Same right-to-left chain for the float fields: both arrow yaws and VictimFacing
                // end up at 0f.
                copy[index].VictimFacing = copy[index].VictimBodyArrowYaw0 =
                    copy[index].VictimBodyArrowYaw1 = 0f;
                copy[index].VictimShieldMotion = Vector4.zero;
            }
            return copy;
        }

        /// <summary>
        /// Copies one defender; its squad goes through the private SquadState overload and each
        /// member through the MemberCombatState overload, so the copy holds its own squad and
        /// member objects.
        /// </summary>
        public static DefenderState Copy(DefenderState source)
        {
            if (source == null) return null;
            return new DefenderState
            {
                Squad = Copy(source.Squad),
                Position = source.Position,
                Anchor = source.Anchor,
                CombatOrder = source.CombatOrder,
                HasCombatStation = source.HasCombatStation,
                CombatStation = source.CombatStation,
                Health = source.Health,
                MaxHealth = source.MaxHealth,
                Cooldown = source.Cooldown,
                Facing = source.Facing,
                DamageScale = source.DamageScale,
                RangeBonus = source.RangeBonus,
                StunnedUntil = source.StunnedUntil,
                FrozenForWave = source.FrozenForWave,
                Members = Objects(source.Members, Copy),
                EngagementTargetId = source.EngagementTargetId,
                Assisting = source.Assisting,
                NextRepair = source.NextRepair,
                RepairWindow = source.RepairWindow,
                RepairReceived = source.RepairReceived,
                ChainReadyAt = source.ChainReadyAt,
                RallyProgress = source.RallyProgress,
                RecoverySupportAt = source.RecoverySupportAt,
                RallyBlocked = source.RallyBlocked
            };
        }

        /// <summary>
        /// Copies one squad member's combat state with direct assignments; no array or nested
        /// object is copied here.
        /// </summary>
        public static MemberCombatState Copy(MemberCombatState source)
        {
            if (source == null) return null;
            return new MemberCombatState
            {
                Id = source.Id,
                Index = source.Index,
                Casts = source.Casts,
                Position = source.Position,
                Displacement = source.Displacement,
                Post = source.Post,
                BodyPosition = source.BodyPosition,
                TargetEnemyId = source.TargetEnemyId,
                AwarenessTargetId = source.AwarenessTargetId,
                AttackTargetId = source.AttackTargetId,
                Attacks = source.Attacks,
                TargetCommitUntil = source.TargetCommitUntil,
                HolyEmpowerUntil = source.HolyEmpowerUntil,
                RifleAmmo = source.RifleAmmo,
                AcidUntil = source.AcidUntil,
                FearUntil = source.FearUntil,
                FearImmuneUntil = source.FearImmuneUntil,
                FearReturnUntil = source.FearReturnUntil,
                FearFrom = source.FearFrom,
                RifleReloadUntil = source.RifleReloadUntil,
                RifleAttackUntil = source.RifleAttackUntil,
                OverclockUntil = source.OverclockUntil,
                OverclockShield = source.OverclockShield,
                FlightDestination = source.FlightDestination,
                FlightUntil = source.FlightUntil,
                Facing = source.Facing,
                NextAwareness = source.NextAwareness,
                Health = source.Health,
                MaxHealth = source.MaxHealth,
                Mana = source.Mana,
                MaxMana = source.MaxMana,
                AttackTimer = source.AttackTimer,
                CastUntil = source.CastUntil,
                DaybreakUntil = source.DaybreakUntil,
                WingBuffetUntil = source.WingBuffetUntil,
                AttackUntil = source.AttackUntil,
                StunnedUntil = source.StunnedUntil,
                DamageManaUntil = source.DamageManaUntil,
                ShieldHealth = source.ShieldHealth,
                AttackBoostUntil = source.AttackBoostUntil,
                ShieldUntil = source.ShieldUntil,
                ShieldwallHealth = source.ShieldwallHealth,
                LungeUntil = source.LungeUntil,
                EngagementHoldUntil = source.EngagementHoldUntil,
                ParryUntil = source.ParryUntil,
                LungeFrom = source.LungeFrom,
                LungeTo = source.LungeTo,
                FrozenForWave = source.FrozenForWave
            };
        }

        /// <summary>
        /// Copies the bounty contract with direct assignments; strings such as Name, Objective and
        /// Outcome can be shared safely because strings in .NET are immutable.
        /// </summary>
        public static BountyContractState Copy(BountyContractState source)
        {
            if (source == null) return null;
            return new BountyContractState
            {
                Wave = source.Wave,
                EnemyId = source.EnemyId,
                Route = source.Route,
                Kind = source.Kind,
                Star = source.Star,
                Status = source.Status,
                Name = source.Name,
                Objective = source.Objective,
                Reward = source.Reward,
                Landmark = source.Landmark,
                Outcome = source.Outcome,
                SkillSummary = source.SkillSummary,
                ObjectivePosition = source.ObjectivePosition,
                SpawnAt = source.SpawnAt,
                StartedAt = source.StartedAt,
                Deadline = source.Deadline,
                Remaining = source.Remaining,
                StandAndFight = source.StandAndFight,
                BossCastAt = source.BossCastAt,
                BossNextAbilityAt = source.BossNextAbilityAt,
                BossAftershockAt = source.BossAftershockAt,
                BossOrigin = source.BossOrigin,
                BossAim = source.BossAim,
                BossSideA = source.BossSideA,
                BossSideB = source.BossSideB,
                BossCasts = source.BossCasts
            };
        }

        /// <summary>
        /// RevealedSites and Cells are assigned as they are, without Values or Objects; if they are
        /// reference types, the copy and the source point to the same object.
        /// </summary>
        public static ExplorationSnapshot Copy(ExplorationSnapshot source)
        {
            if (source == null) return null;
            return new ExplorationSnapshot
            {
                Format = source.Format,
                Revision = source.Revision,
                RevealedSites = source.RevealedSites,
                Cells = source.Cells
            };
        }

        /// <summary>
        /// Copies one forward outpost with direct assignments; GuardingSquads and DistinctTypes are
        /// assigned as they are, the same way as every other field here.
        /// </summary>
        public static ForwardOutpostState Copy(ForwardOutpostState source)
        {
            if (source == null) return null;
            return new ForwardOutpostState
            {
                Id = source.Id,
                UnlockWave = source.UnlockWave,
                Gold = source.Gold,
                UpgradeLevel = source.UpgradeLevel,
                CannonCooldown = source.CannonCooldown,
                CannonAttackUntil = source.CannonAttackUntil,
                CannonFacing = source.CannonFacing,
                CannonOrder = source.CannonOrder,
                CannonTargetId = source.CannonTargetId,
                CannonCommander = source.CannonCommander,
                CannonOrderPoint = source.CannonOrderPoint,
                Xp = source.Xp,
                GuardingSquads = source.GuardingSquads,
                DistinctTypes = source.DistinctTypes,
                Name = source.Name,
                Position = source.Position,
                SecureProgress = source.SecureProgress,
                Engaged = source.Engaged,
                Contested = source.Contested,
                Secured = source.Secured,
                BuildProgress = source.BuildProgress,
                Health = source.Health,
                MaxHealth = source.MaxHealth,
                Built = source.Built,
                Destroyed = source.Destroyed,
                DestroyedWave = source.DestroyedWave,
                AttackCooldown = source.AttackCooldown,
                AttackUntil = source.AttackUntil,
                AttackFacing = source.AttackFacing,
                LastDamagedAt = source.LastDamagedAt,
                DamageDealt = source.DamageDealt,
                Kills = source.Kills
            };
        }
    }
}
