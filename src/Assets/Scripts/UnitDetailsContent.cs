/*
 * Turns a unit kind, star rank and wave into one record of stats and display text for a unit
 * details view. Build reads the kind's definition from CouncilModel, derives rank-scaled numbers
 * through CouncilModel helpers, asks BattleSimulation for ranges, and attaches the formation
 * traits that FormationSynergies reports for the kind. Text fields are picked by chained
 * conditionals on the kind, so earlier special cases win over the generic melee and ranged
 * wording.
 */
namespace Pritanor
{
    public sealed class UnitDetailsContent
    {
        public UnitKind Kind { get; private set; }
        public int Star, Tier, Members, Wave;
        public float Health, HealthPerSoldier, ActionPerSoldier, ActionPerSecond, AttackInterval, Range, HighGroundRange, ManaCost, RankMultiplier;
        public bool IsHealer;
        public string Name, Role, Targeting, AttackDescription, AbilityName, AbilityDescription, ManaDescription;
        public FormationTraitDef[] Traits;

        public static UnitDetailsContent Build(UnitKind kind, int star, int wave)
        {
            // Kinds with no entry in the definitions table are rejected before the table is
            // indexed; the first test catches negative enum values.
            if (kind < 0 || (int)kind >= CouncilModel.Definitions.Length) throw new System.ArgumentOutOfRangeException("kind");
            // Out-of-range input is clamped rather than rejected: star 0 becomes 1, star 5 becomes
            // 3, and any wave below 1 becomes 1, so later helpers always see star 1 to 3.
            star = System.Math.Max(1, System.Math.Min(3, star));
            wave = System.Math.Max(1, wave);
            var d = CouncilModel.Definitions[(int)kind];
            bool healer = kind == UnitKind.BattleCleric;
            bool scout = kind == UnitKind.ScoutBrigade;
            bool drone = kind == UnitKind.DwarfGyrocopter;
            var traits = new System.Collections.Generic.List<FormationTraitDef>();
            // Traits are kept in the order of FormationSynergies.Definitions, filtered by name for
            // this kind.
            foreach (var t in FormationSynergies.Definitions) if (FormationSynergies.HasTrait(kind, t.Name)) traits.Add(t);
            // ActionPerSecond is scaled damage divided by the interval, so damage 10, star scale
            // 1.5 and interval 2 give 7.5. Scouts use their rifle range instead of the general
            // effective range, and the second range repeats the query with the high-ground flag
            // set.
            UnitDetailsContent details = new UnitDetailsContent { Kind = kind, Star = star, Wave = wave, Tier = d.RarityTier, Name = d.Name,
                Members = CouncilModel.MemberCount(kind, star), RankMultiplier = CouncilModel.StarScale(star),
                Health = d.Health * CouncilModel.StarScale(star), HealthPerSoldier = CouncilModel.HealthPerMember(kind, star),
                ActionPerSoldier = CouncilModel.DamagePerMember(kind, star),
                ActionPerSecond = d.Damage * CouncilModel.StarScale(star) / d.AttackInterval, AttackInterval = d.AttackInterval,
                ManaCost = d.ManaCostAtRank(star), IsHealer = healer,
                Range = scout ? BattleSimulation.ScoutRifleRange(wave, false, 0f) : BattleSimulation.EffectiveRange(kind, wave, false, 0f),
                HighGroundRange = scout ? BattleSimulation.ScoutRifleRange(wave, true, 0f) : BattleSimulation.EffectiveRange(kind, wave, true, 0f) };
            // Healer, scout and drone are tested first, so they never reach the melee or ranged
            // label, and the Dawnwarden's role text changes at star 3.
            details.Role = healer ? "Healing support" : scout ? "Mounted rifle + blade"
                : drone ? "Flying gunship"
                : kind == UnitKind.Dawnwarden ? (star >= 3 ? "Frontline restoration" : "Legendary protection support")
                : kind == UnitKind.TempestArchon ? "Legendary stormcaster"
                : kind == UnitKind.IronrootAncient ? "Legendary frontline protector"
                : d.IsMelee ? "Melee" : "Ranged";
            // Melee is checked before Alchemist and the air flag, so a melee kind always gets the
            // ground-only text.
            details.Targeting = healer ? "Heals allied ground and flying squads. Does not attack enemies. Routed allies need a safe recovery window."
                : scout ? "Rifle targets ground + air. Sword and Flanking Charge target ground only."
                : drone ? "Autocannon targets ground + air in its forward firing arc. Bombing Run hits ground only. Orc shamans track aircraft with shadow bolts."
                : d.IsMelee ? "Ground enemies only. Cannot attack flying enemies."
                : kind == UnitKind.Alchemist ? "Basic flasks target ground + air. Vitriol Burst pools damage ground enemies only."
                : d.CanTargetAir ? "Targets ground + air." : "Ground enemies only. Cannot attack flying enemies.";
            // Kinds not listed add an empty string, which leaves AttackDescription equal to the
            // definition's description. The scout figures are fixed constants formatted into the
            // text and are not read from the definition.
            string multiplicity = scout ? " Each rider fires three rifle shots at " + (160f.ToString("0"))
                + "% base attack power, " + (1f.ToString("0.#")) + " second apart. Reload takes "
                + (7f.ToString("0")) + " seconds; the blade remains available in melee."
                : kind == UnitKind.MortarBattery ? " The attack power below is the whole three-round volley. Shell edges deal less damage. Overlapping mortar fires burn a target only once per half-second."
                : kind == UnitKind.BombardCannon ? " The impact core deals full damage; the outer edge falls to 55% damage."
                : kind == UnitKind.Ranger ? " Arrows arc to a fixed predicted ground or air position and can miss moving enemies. Holding or slowing the enemy line improves accuracy."
                : kind == UnitKind.TempestArchon ? " The attack power below is the first lightning strike; its two diminishing jumps do not generate extra attack mana. Magic bypasses physical armor, but wards reduce its damage."
                : kind == UnitKind.IronrootAncient ? " The attack power below is the main branch strike. Its two cleave hits deal half damage and do not grant extra attack mana. Barriers absorb damage instead of restoring lost health." : "";
            details.AttackDescription = d.Description + multiplicity;
            details.AbilityName = d.AbilityNameAtRank(star);
            details.AbilityDescription = d.AbilityDescription + (BattleSimulation.IsHoly(kind) ? " Holy: immune to Death Coil fear." : "");
            // Only the mana-source clause varies by kind; taking damage is named for every kind.
            details.ManaDescription = "Each soldier has an independent mana bar and casts automatically when full and a valid target is available. Mana comes from "
                + (healer ? "successful healing" : kind == UnitKind.Dawnwarden ? "successful beam-and-healing actions (once per action; resurrection grants none)" : kind == UnitKind.Ranger ? "launching basic arrows, even if they miss" : "successful basic attacks") + " and taking damage.";
            details.Traits = traits.ToArray();
            return details;
        }
    }
}
