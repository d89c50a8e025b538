/*
 * Defines the static squad catalogue, which CouncilModel indexes by casting a UnitKind to int, so
 * the array order must match UnitKind's member order. Every entry is built through U, which packs
 * the positional arguments into a UnitDef. The shop draws from this table by Cost, and each cost
 * tier 1 to 5 holds exactly five squad types. MemberCount reads Members by star, and
 * HealthPerMember and DamagePerMember split the squad totals among those soldiers. Every non-melee
 * row uses the same value for range and aggro radius. Melee rows pair a short range of 1.8 to 3.2
 * with an aggro radius of 9 to 12.
 */
namespace Pritanor
{
    public sealed partial class CouncilModel
    {
        // All 25 squad types in UnitKind order. Names, cost tiers, classes and roles follow the game's texts; the
        // numbers (squad health, attack, interval, reach, speed, soldiers per rank, mana) are plain authored values.
        public static readonly UnitDef[] Definitions =
        {
            U(UnitKind.ShieldInfantry, "Vanguard", "Valeguard", "Infantry", "Shield wall frontline", 1, 4, 5, 6, 640, 36, 1.2f, 1.8f, 9, 3.2f, true, false, 0, false, 0, 0, 70,
                "Sword strikes from behind a locked shield wall.", "Shieldwall", "Each soldier raises a barrier worth half its maximum health for 4 seconds."),
            U(UnitKind.Ranger, "Ranger", "Wildwood", "Marksman", "Ranged archer", 1, 4, 5, 6, 300, 40, 1.3f, 22, 22, 3.4f, false, true, 0, false, 0.1f, 0, 80,
                "Arcing arrows at ground and air targets.", "Arcane Volley", "Looses an enchanted volley of arrows at the target."),
            U(UnitKind.BombardCannon, "Bombard Cannon", "Dwarfholds", "Artillery", "Siege artillery", 2, 2, 2, 3, 380, 90, 3.6f, 30, 30, 2.2f, false, false, 3f, true, 0, 0, 90,
                "Cannonballs with a full-damage impact core.", "Heavy Shell", "Fires a triple-strength shell that bursts on impact."),
            U(UnitKind.FrostMage, "Frost Mage", "Arcane Conclave", "Arcanist", "Control caster", 2, 3, 4, 5, 300, 42, 1.6f, 18, 18, 3f, false, true, 0, false, 0, 0, 80,
                "Frost bolts at ground and air targets.", "Frost Nova", "Freezes the target area, dealing magic damage and stunning enemies. Veterans alternate with a lingering Blizzard."),
            U(UnitKind.DwarfEngineer, "Dwarf Engineer", "Dwarfholds", "Engineer", "Support marksman", 2, 3, 4, 5, 420, 34, 1.2f, 16, 16, 2.8f, false, true, 0, false, 0.3f, 0, 90,
                "Repeating crossbow bolts at ground and air targets.", "Overclock", "Repairs nearby siege squads and shields soldiers within 8m for 6 seconds."),
            U(UnitKind.Paladin, "Paladin", "Sunward Order", "Knight", "Holy guardian", 3, 3, 4, 5, 760, 48, 1.4f, 1.9f, 9, 3f, true, false, 0, false, 0, 0, 90,
                "Blessed hammer blows.", "Holy Bulwark", "Heals the formation and shields allied soldiers within 7m for 4 seconds."),
            U(UnitKind.Arbalest, "Arbalest", "Valeguard", "Marksman", "Armor-piercing marksman", 2, 3, 4, 5, 320, 60, 2.2f, 24, 24, 3f, false, true, 0, false, 0.6f, 0, 80,
                "Heavy bolts that punch through armor.", "Piercing Bolt", "A single bolt for 4.5x damage."),
            U(UnitKind.Alchemist, "Alchemist", "Arcane Conclave", "Arcanist", "Corrosive support", 3, 3, 4, 5, 320, 36, 1.5f, 14, 14, 3f, false, true, 1.8f, false, 0, 0.5f, 80,
                "Corrosive flasks that splash and suppress enemy healing.", "Vitriol Burst", "Leaves a pool of acid that damages ground enemies for several seconds."),
            U(UnitKind.MortarBattery, "Mortar Battery", "Dwarfholds", "Artillery", "Long-range bombardment", 3, 2, 2, 3, 360, 96, 4.2f, 36, 36, 2.2f, false, false, 3.5f, true, 0, 0, 100,
                "Three-round volleys lobbed over the line.", "Barrage", "Fires a concentrated bombardment at the target."),
            U(UnitKind.WindrunnerSentinel, "Windrunner Sentinel", "Wildwood", "Marksman", "Anti-air marksman", 3, 3, 4, 5, 340, 52, 1.4f, 26, 26, 3.6f, false, true, 0, false, 0.2f, 0, 90,
                "Swift longbow shots, deadly against flyers.", "Arrow Torrent", "Rains arrows over the target area."),
            U(UnitKind.Geomancer, "Geomancer", "Arcane Conclave", "Arcanist", "Earth shaper", 4, 2, 3, 4, 420, 70, 2.2f, 18, 18, 2.8f, false, false, 2.2f, false, 0, 0, 100,
                "Stone shards that crash into ground enemies.", "Fault Line", "Three eruptions along a line damage and stun ground enemies."),
            U(UnitKind.WyrmBane, "Wyrm Bane", "Wildwood", "Marksman", "Monster hunter", 4, 2, 2, 3, 400, 110, 2.8f, 28, 28, 2.6f, false, true, 0, false, 0.5f, 0, 90,
                "Ballista bolts that pierce armor and hunt great beasts.", "Hunter's Bolt", "A bolt for 4x damage, 6x against great beasts."),
            U(UnitKind.AetherColossus, "Aether Colossus", "Arcane Conclave", "Construct", "Arcane war engine", 5, 1, 1, 1, 1800, 150, 2.4f, 22, 22, 2f, false, true, 2f, false, 0, 0, 110,
                "Aether bolts that burst among enemies.", "Aether Lance", "A charged lance for 2.8x damage."),
            U(UnitKind.SunTemplar, "Sun Templar", "Sunward Order", "Knight", "Radiant bruiser", 4, 3, 4, 5, 820, 60, 1.4f, 2f, 10, 3f, true, false, 0, false, 0, 0, 90,
                "Sunlit glaive sweeps.", "Solar Flare", "Holy fire bursts around the templar and heals the formation."),
            U(UnitKind.Sapper, "Sapper", "Dwarfholds", "Artillery", "Demolition", 1, 3, 4, 5, 300, 40, 2f, 12, 12, 3f, false, false, 2.5f, true, 0.2f, 0, 90,
                "Short-fused bombs thrown at ground enemies.", "Blast Mine", "Plants a mine on the road that erupts for 4x damage."),
            U(UnitKind.Oathblade, "Oathblade", "Valeguard", "Infantry", "Duelist", 1, 3, 4, 5, 480, 44, 1f, 1.8f, 10, 3.6f, true, false, 0, false, 0.15f, 0, 70,
                "Swift twin-blade strikes.", "Sword Lunge", "Lunges at the target for 2.8x damage."),
            U(UnitKind.DawnKnight, "Dawn Knight", "Sunward Order", "Cavalry", "Holy cavalry", 4, 2, 3, 4, 860, 64, 1.5f, 2.2f, 12, 5f, true, false, 0, false, 0, 0, 90,
                "Mounted lance charges.", "Dawn's Grace", "Heals the formation and empowers the knights for 5 seconds."),
            U(UnitKind.Pikeman, "Pikeman", "Valeguard", "Infantry", "Anti-charge line", 1, 4, 5, 6, 560, 38, 1.3f, 2.6f, 9, 3f, true, false, 0, false, 0.35f, 0, 80,
                "Long pike thrusts that reach past the front rank.", "Pike Thrust", "A braced thrust for 2.2x damage."),
            U(UnitKind.BattleCleric, "Battle Cleric", "Sunward Order", "Healer", "Healing support", 2, 3, 4, 5, 380, 24, 1.5f, 14, 14, 3f, false, false, 0, false, 0, 0, 90,
                "Healing prayers for allied ground and flying soldiers.", "Mass Heal", "Heals every soldier of nearby allied squads."),
            U(UnitKind.ScoutBrigade, "Scout Brigade", "Valeguard", "Cavalry", "Mounted rifle + blade", 3, 3, 4, 5, 520, 40, 1.2f, 2f, 12, 5.2f, true, true, 0, false, 0.25f, 0, 80,
                "Rifle volleys from the saddle, then the blade.", "Flanking Charge", "Charges a ground enemy's flank for double damage."),
            U(UnitKind.DwarfGyrocopter, "Dwarf Gyrocopter", "Dwarfholds", "Aircraft", "Flying gunship", 4, 2, 2, 3, 520, 48, 1f, 14, 14, 6f, false, true, 0, false, 0.3f, 0, 90,
                "Autocannon bursts at ground and air targets.", "Bombing Run", "Drops a heavy bomb on a ground target."),
            U(UnitKind.IronrootAncient, "Ironroot Ancient", "Wildwood", "Champion", "Legendary frontline protector", 5, 1, 1, 1, 2600, 120, 1.8f, 3.2f, 10, 2.4f, true, false, 0, false, 0, 0, 110,
                "Branch strikes that cleave two nearby enemies.", "Ironroot Bastion", "Raises bark barriers over nearby allied soldiers."),
            U(UnitKind.TempestArchon, "Tempest Archon", "Arcane Conclave", "Champion", "Legendary stormcaster", 5, 1, 1, 1, 1400, 130, 1.8f, 22, 22, 2.6f, false, true, 0, false, 0, 0, 110,
                "Chain lightning that jumps twice.", "Tempest Storm", "Calls a lightning storm over the target area."),
            U(UnitKind.Ironbound, "Ironbound", "Dwarfholds", "Champion", "Legendary siege breaker", 5, 1, 1, 1, 2400, 140, 2f, 3f, 10, 2.4f, true, false, 0, false, 0.3f, 0, 110,
                "Crushing hammer blows.", "Iron Slam", "Slams the ground, damaging and stunning nearby enemies."),
            U(UnitKind.Dawnwarden, "Dawnwarden", "Sunward Order", "Champion", "Legendary protection support", 5, 1, 1, 1, 1600, 90, 1.6f, 16, 16, 2.6f, false, true, 0, false, 0, 0, 110,
                "A radiant beam that burns enemies and mends allies.", "Daybreak", "Shields and heals nearby allies. At 3 stars it raises a fallen squad.")
        };

        /// <summary>
        /// Only argument order ties each number to its field. The Vanguard row traces as cost 1,
        /// soldiers 4/5/6 by star, health 640, damage 36, attack interval 1.2, range 1.8, aggro
        /// radius 9, move speed 3.2, melee true, anti-air false, splash 0, heavy splash false,
        /// armor pierce 0, anti-heal 0 and mana cost 70. Health and damage are whole-squad totals.
        /// Heavy splash is set only for Bombard Cannon, Mortar Battery and Sapper.
        /// </summary>
        private static UnitDef U(UnitKind kind, string name, string faction, string cls, string role, int cost, int members1, int members2, int members3,
            float health, float damage, float interval, float range, float aggro, float speed, bool melee, bool air, float splash, bool heavy,
            float pierce, float antiHeal, int mana, string description, string ability, string abilityDescription)
        {
            // Each call builds its own Members array, and Members[0] holds the 1★ count. Across
            // the table the counts never fall as the star rises, running from 4, 5, 6 for Vanguard
            // down to 1, 1, 1 for the five cost-5 types.
            return new UnitDef
            {
                Kind = kind, Name = name, Faction = faction, Class = cls, Role = role, Cost = cost, Members = new[] { members1, members2, members3 },
                Health = health, Damage = damage, AttackInterval = interval, Range = range, AggroRadius = aggro, MoveSpeed = speed,
                IsMelee = melee, CanTargetAir = air, SplashRadius = splash, HeavySplash = heavy, ArmorPierce = pierce, AntiHeal = antiHeal,
                ManaCost = mana, Description = description, AbilityName = ability, AbilityDescription = abilityDescription
            };
        }
    }
}
