/*
 * Holds the per-entity records of a battle and the BattleSnapshot that bundles them with the wave
 * counters, effects, mines, areas, outposts, exploration and bounty contract. EnemyState and
 * MemberCombatState each describe one unit. DefenderState groups a squad's soldiers in Members and
 * works out Alive, Routed and MemberReach by scanning that array, so those values follow the
 * soldiers' Health without being stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    // The battle's wire state. SnapshotWireCopy lists the replicated fields; the rest is host-only
    // ([NonSerialized]) and what nothing writes is derived, so replicas read it correctly too.
    [Serializable]
    public sealed class EnemyState
    {
        public int Id, Star, Route, Segment, GarrisonSiteId = -1, GarrisonSegment;
        public EnemyKind Kind;
        public float Lane;
        public Vector3 Position, KnockbackVelocity, TelegraphPosition, GraveRisePosition;
        public float Facing, AttackFacing, Health, MaxHealth, Speed, Cooldown, Mana, MaxMana, BarrierTime;
        public bool Burrowed, Enraged, ThrowsAxes, Charging, FirstCcBlocked, Emerged, BlackwakeInfected;
        public float EmergedAt, AttackUntil, StunnedUntil, SlowUntil, SlowFraction, ChannelUntil, AbilityClock,
            AntiHealUntil, AntiHealAmount, ShredUntil, ArmorShred, WeakpointUntil, WeakpointDamageBonus, HasteUntil,
            DeathCoilUntil, EnemyShieldHealth, EnemyShieldUntil, WhirlwindWindupUntil, WhirlwindUntil, WhirlwindNextTick,
            GraveRiseStartedAt, GraveRiseUntil;
        public float BurnUntil, BurnNextTick, BurnDamage;
        public int BurnOwnerSquad, BurnOwnerMember;
        public int ContractWave;
        public float ContractScale;
        public bool ContractStandAndFight;
        public int CreaturePhase;
        public Vector3 CreatureFrom, CreatureTo;
        public float CreaturePhaseUntil;
        /// <summary>
        /// ShadowTargetMemberId starts at -1, like the other id fields set to -1 below, so a newly
        /// built enemy holds no value equal to a non-negative member id.
        /// </summary>
        public int ShadowTargetMemberId = -1;
        public Vector3 ShadowStepFrom, ShadowStepTo;
        public float ShadowStabAt;
        public bool ShadowOffRoute, ShadowReturning, ShadowConcealed, ShadowAmbushReady;
        public int HuskBrood, HuskPayloads;

        [NonSerialized] public Vector3 MovementVelocity;
        /// <summary>
        /// MarchGroup and the two member ids start at -1 rather than 0, while every other host-only
        /// int here starts at 0.
        /// </summary>
        [NonSerialized] public int MarchGroup = -1, MarchRow, AirPatrolIndex, GraveWalkoutIndex, OrcScanBody, OrcScanCell,
            MeleeTargetMemberId = -1, LastAttackerMemberId = -1, EmbeddedArrowCount, EmbeddedBodyArrowCount;
        [NonSerialized] public bool RaisedUndead, OrcForceReturn;
        [NonSerialized] public float DeathDrainNextAt, MortarScorchNextAt, NextDeckShot, NextShadowSearch, NextShieldSearch,
            NextBlackwakeAttack, NextDeathRaise, OrcReachabilityAt, OrcSearchAt, CreatureSearchAt, LastAttackedAt,
            ParasiteExpiresAt, AirPatrolUntil, ShadowBlockedAt, BodyArrowYaw0, BodyArrowYaw1, LastArrowEmbedAt,
            LastBodyArrowEmbedAt;
        [NonSerialized] public Vector3[] AirPatrol, GraveWalkout;
        [NonSerialized] public List<Vector3> OrcTrail;
        [NonSerialized] public DefenderState BurnSource, CreatureTargetSquad, OrcTargetSquad;
        [NonSerialized] public MemberCombatState BurnMember, CreatureTarget, OrcTarget;

        /// <summary>
        /// Derived from the replicated Health, so a replica needs no separate flag; Health of
        /// exactly 0 already counts as dead.
        /// </summary>
        public bool Alive => Health > 0f;
        /// <summary>
        /// Computed from Kind on every read; only these five kinds fly, so a new flying kind has to
        /// be added to this list.
        /// </summary>
        public bool Flying => Kind == EnemyKind.Harpy || Kind == EnemyKind.FrostDrake || Kind == EnemyKind.OrcAirship ||
            Kind == EnemyKind.OrcWarAirship || Kind == EnemyKind.OrcLightGunship;
    }

    [Serializable]
    public sealed class DefenderState
    {
        public SquadState Squad;
        public MemberCombatState[] Members;
        public Vector3 Position, Anchor, CombatStation;
        public bool HasCombatStation, FrozenForWave, Assisting, RallyBlocked;
        public CombatSquadOrder CombatOrder;
        public float Health, MaxHealth, Cooldown, Facing, DamageScale = 1f, RangeBonus, StunnedUntil, NextRepair, RepairWindow,
            RepairReceived, ChainReadyAt, RallyProgress, RecoverySupportAt;
        public int EngagementTargetId = -1;
        [NonSerialized] public FormationBonuses Bonuses;

        public bool Alive
        {
            get
            {
                // True while at least one non-null soldier has Health above 0; a null Members
                // array, or one holding only nulls or dead soldiers, reads as not alive and
                // therefore as routed.
                if (Members != null) foreach (MemberCombatState member in Members) if (member != null && member.Alive) return true;
                return false;
            }
        }
        public bool Routed => !Alive;
        // Broad-phase radius: how far the farthest soldier stands from the squad centre.
        public float MemberReach
        {
            get
            {
                float reach = 0f;
                if (Members != null)
                    foreach (MemberCombatState member in Members)
                        if (member != null)
                        {
                            // Height is dropped so a raised or flying soldier doesn't widen the
                            // radius: a soldier offset by (3, 5, 4) from Position gives a reach of
                            // 5, not about 7.07. A null Members array gives 0.
                            Vector3 delta = member.Position - Position; delta.y = 0f;
                            reach = Mathf.Max(reach, delta.magnitude);
                        }
                return reach;
            }
        }
    }

    [Serializable]
    public sealed class MemberCombatState
    {
        /// <summary>
        /// The three target ids start at -1 and the attack and cast counters at 0 for a new
        /// soldier.
        /// </summary>
        public int Id, Index, Casts, Attacks, RifleAmmo, TargetEnemyId = -1, AwarenessTargetId = -1, AttackTargetId = -1;
        public Vector3 Position, BodyPosition, Displacement, Post, FlightDestination, FearFrom, LungeFrom, LungeTo;
        public float Facing, Health, MaxHealth, Mana, MaxMana, ShieldHealth, ShieldwallHealth, OverclockShield, AttackTimer;
        public float AttackUntil, CastUntil, StunnedUntil, FearUntil, FearImmuneUntil, FearReturnUntil, TargetCommitUntil,
            HolyEmpowerUntil, AcidUntil, RifleReloadUntil, RifleAttackUntil, OverclockUntil, FlightUntil, NextAwareness,
            DaybreakUntil, WingBuffetUntil, DamageManaUntil, AttackBoostUntil, ShieldUntil, LungeUntil, EngagementHoldUntil,
            ParryUntil;
        public bool FrozenForWave;
        /// <summary>
        /// The contact and avoid ids start at -1; like the floats on the next line they are
        /// [NonSerialized] and stay with the host.
        /// </summary>
        [NonSerialized] public int ContactEnemyId = -1, ContactSlot = -1, AvoidMeleeEnemyId = -1;
        [NonSerialized] public float AvoidMeleeUntil, MeleeBlockedAt, DrakeFrozenUntil, DrakeThawGraceUntil, LastTurnAt;

        public bool Alive => Health > 0f;
    }

    // An ice patch left by a drake's breath: a box around Center, 12 s long (see the expiry in the simulation).
    [Serializable]
    public struct FrozenArea
    {
        /// <summary>
        /// HalfExtents holds half the box size on each axis, so HalfExtents (2, 1, 2) covers 4 by 2
        /// by 4 units around Center.
        /// </summary>
        public Vector3 Center, HalfExtents;
        public float CreatedAt;
        public int SourceEnemy;

        /// <summary>
        /// Inclusive on every face and never rotated: with Center at the origin and HalfExtents (2,
        /// 1, 2), the point (2, 0.5, -2) is inside while (2.1, 0, 0) is outside.
        /// </summary>
        public bool Contains(Vector3 point) => Mathf.Abs(point.x - Center.x) <= HalfExtents.x &&
            Mathf.Abs(point.z - Center.z) <= HalfExtents.z && Mathf.Abs(point.y - Center.y) <= HalfExtents.y;
    }

    [Serializable]
    public sealed class BattleSnapshot
    {
        /// <summary>
        /// One snapshot carries the whole replicated battle at a moment: these wave counters plus
        /// the entity arrays below.
        /// </summary>
        public int Spawned, Total, Killed, SelfDestructed, Leaked, AliveCount, PeakAlive, WavePlayers, WaveNumber,
            PendingBirths, CurrentPacket;
        public float WaveSpawnRate, NextPacketAt, Elapsed;
        public bool InPacketBreak, Running, BarrierBroken;
        public string EventMessage;
        public WavePacket[] PacketPlan;
        public EnemyState[] Enemies;
        public DefenderState[] Defenders;
        public BattleEffect[] Effects;
        public FrozenArea[] FrozenAreas;
        public BlastMine[] Mines;
        public BattleArea[] Areas;
        public ForwardOutpostState[] Outposts;
        public ExplorationSnapshot Exploration;
        public BountyContractState Contract;
        public BattleRecap Recap;
    }

    // A milestone boss contract. EnemyId stays -1 until the boss has spawned.
    [Serializable]
    public sealed class BountyContractState
    {
        public int Wave, EnemyId = -1, Route, Star, BossCasts;
        public EnemyKind Kind;
        public BountyContractStatus Status;
        public string Name, Objective, Reward, Landmark, Outcome, SkillSummary;
        public Vector3 ObjectivePosition, BossOrigin, BossAim, BossSideA, BossSideB;
        public float SpawnAt, StartedAt, Deadline, Remaining, BossCastAt, BossNextAbilityAt, BossAftershockAt;
        public bool StandAndFight;
    }

    // A boss corridor drawn on the planning map; Optional marks the contract boss's route.
    public struct BossApproach
    {
        public Vector3 Spawn;
        public Vector3[] Path;
        public bool Optional;
    }

    // BattleEffect.Type codes.
    public enum EffectType { Projectile, Explosion, Death }

    // Effect SourceKind codes of the squads whose arrows the replicas pin into enemies (see EmbeddableArrow).
    public enum StructureKind { Ranger = UnitKind.Ranger, GulletChomper = UnitKind.WindrunnerSentinel }
}
