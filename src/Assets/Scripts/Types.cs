/*
 * Shared data for the game: serializable structs for wave spawn windows, formation bonus values,
 * mines, battle visual effects, map pings and timed damage areas, plus enums that name enemies,
 * units, phases, contract states and combat orders. The structs hold no behaviour. They are value
 * types, so assigning one copies every field, and a change to the copy does not reach the
 * original. Several enums declare alias members set equal to an earlier member, which adds another
 * name for an existing value rather than a new value.
 */
using System;
using UnityEngine;

namespace Pritanor
{
[Serializable]
public struct WavePacket
{
    public int Number;
    public int FirstSpawn;
    public int Count;
    public float StartAt;
    public float EndAt;
}

/// <summary>
/// Members without an initializer count up from Orc at 0, so RiftHorror is 29. The aliases on the
/// last line reuse the values of Orc or Phalanx, so OrcSapper == EnemyKind.Phalanx is true, and a
/// switch cannot list both names as separate case labels.
/// </summary>
public enum EnemyKind
{
    Orc,
    Wolf,
    Troll,
    Ram,
    Skitterer,
    Harpy,
    HuskCarrier,
    Parasite,
    Phalanx,
    Charger,
    Wurm,
    BlightHurler,
    Warboss,
    FrostDrake,
    Skeleton,
    OrcBrute,
    OrcShaman,
    ShadowAssassin,
    TimberSiegeTank,
    DeathKnight,
    SkeletonArcher,
    SkeletonGiant,
    OrcCatapult,
    OrcAirship,
    OrcWarAirship,
    OrcLightGunship,
    BlackwakeThrall,
    FallenVanguard,
    FallenRanger,
    RiftHorror,
    OrcWarrior = Orc, OrcRaider = Orc, OrcSwordsman = Orc, Footman = Orc, OrcArcher = Orc, Grunt = Orc, Agitator = Orc, Wizard = Orc, BoneBrute = Orc, OrcSapper = Phalanx
}

/// <summary>
/// Planning, Prepare and Rest hold Council's value, so any test for Phase.Council is also true for
/// each of them.
/// </summary>
public enum Phase { Council, Combat, Victory, Defeat, Planning = Council, Prepare = Council, Rest = Council }
public enum ValeMusicArrangement { Day, Council, Dusk, Night, Contract, OrcMarch }

public enum ValeTimeOfDay { Day, Dusk, Night }

/// <summary>
/// None and Accepted share Unavailable's value of 0, which is also the default of an uninitialized
/// field of this type.
/// </summary>
public enum BountyContractStatus { Unavailable, Offered, Active, Succeeded, Failed, None = Unavailable, Accepted = Unavailable }

public enum WallRank { Outer, Middle, Inner }
/// <summary>
/// The aliases on the last two lines map onto existing kinds, so several names can share one value;
/// for example, SylvanRegular and HunterLodge both equal WyrmBane.
/// </summary>
public enum UnitKind
{
    ShieldInfantry, Ranger, BombardCannon, FrostMage, DwarfEngineer, Paladin, Arbalest, Alchemist,
    MortarBattery, WindrunnerSentinel, Geomancer, WyrmBane, AetherColossus, SunTemplar, Sapper,
    Oathblade, DawnKnight, Pikeman, BattleCleric, ScoutBrigade, DwarfGyrocopter,
    IronrootAncient, TempestArchon, Ironbound, Dawnwarden,
    Vanguard = ShieldInfantry, Clanspear = Pikeman, ShadowCompany = AetherColossus, HunterLodge = WyrmBane, IceSister = FrostMage, DwarfPaladin = DwarfEngineer,
    SteamMechanism = DwarfGyrocopter, SylvanRegular = WyrmBane, SylvanBrave = IronrootAncient, WallFortress = Geomancer, Arcanist = TempestArchon
}

/// <summary>
/// None equals Grey, the first value, so a default FormationTier reads as Grey.
/// </summary>
public enum FormationTier { Grey, Bronze, Silver, Prismatic, None = Grey }

[Serializable]
public struct FormationBonuses
{
    public float MeleeDamageReduction;
    public float CriticalChance;
    public float SplashMultiplier;
    public float ArmorShred;
    public float MeleeDamageMultiplier;
    public float RepairInterval;
    public float RepairFraction;
    public float ChainDamageFraction;
    public float ChainRadius;
    public float ChainCooldown;
    public int BasicAttackMana;
    public int ChainTargets;
}

public enum DefenseClass { Unarmored, Armored, Warded }
/// <summary>
/// Physical is the same value as Steel.
/// </summary>
public enum DamageSchool { Steel, Piercing, Siege, Magic, Physical = Steel }
public enum CombatOrderKind { Auto, AttackMove, Focus, Return, None = Auto }
/// <summary>
/// Air is an alias of AirFirst and Close is an alias of Auto, so only three distinct priorities
/// exist.
/// </summary>
public enum TargetPriority { Auto, AirFirst, Strongest, Air = AirFirst, Close = Auto }
public enum GarrisonCannonOrderKind { Auto, Focus, Ground, AttackGround = Ground }

[Serializable]
public struct BlastMine
{
    public int Id;
    public int OwnerSquad;
    public Vector3 Position;
    public float Damage;
    public float Radius;
    public float CreatedAt;
}

[Serializable]
public struct BattleEffect
{
    public int Id;
    public int Type;
    public int VictimKind;
    public int VictimStar;
    public int SourceKind;
    public int SequenceIndex;
    public int SourceStar;
    /// <summary>
    /// Fields marked NonSerialized are skipped by Unity's serializer and by .NET serialization, so
    /// a serialized copy does not carry them.
    /// </summary>
    [NonSerialized] public int VictimId;
    [NonSerialized] public int VictimEmbeddedShieldArrows;
    [NonSerialized] public int VictimEmbeddedBodyArrows;
    [NonSerialized] public float VictimFacing;
    [NonSerialized] public float VictimBodyArrowYaw0;
    [NonSerialized] public float VictimBodyArrowYaw1;
    [NonSerialized] public Vector4 VictimShieldMotion;
    public Vector3 From;
    public Vector3 To;
    public Vector3 LaunchVelocity;
    public Color Color;
    public float Life;
    public float MaxLife;
    public float Size;
    public float VictimScale;
    public bool Explosion;
    public bool IsAbility;
}

[Serializable]
public struct BattlePingState
{
    public int Id;
    public int Sender;
    public int TargetId;
    public int TargetOwner;
    public int Wave;
    public BattlePingKind Kind;
    public Vector3 Position;
    public float SecondsRemaining;
}

public enum BattlePingKind
{
    Location,
    Squad,
    Enemy,
    /// <summary>
    /// Position is an alias of Location, not a fourth kind.
    /// </summary>
    Position = Location
}

[Serializable]
public struct BattleArea
{
    public int Id;
    public int OwnerSquad;
    public int OwnerMember;
    public int SourceKind;
    public int PulsesLeft;
    public Vector3 Position;
    public float Radius;
    public float Damage;
    public float Stun;
    public float Slow;
    public float SlowFraction;
    public float NextAt;
    public float Interval;
    public float ExpiresAt;
}
}
