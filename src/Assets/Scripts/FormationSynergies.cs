/*
 * Gives each unit kind a bitmask of traits and rates every trait for one source unit. It collects
 * the distinct kinds of eligible units within Radius of the source. Evaluate returns one
 * TraitStatus per definition with tier, next threshold, colour and text. GetBonuses turns the
 * statuses that apply to the source into numeric bonuses. Units count whatever owner they have,
 * from 0 to 3.
 */
using System;
using System.Collections.Generic;

namespace Pritanor
{
    // Six formation traits. Each is evaluated independently, so a battlefield can activate
    // several traits at once. Only distinct unit kinds count toward a trait's tier.
    [Serializable]
    public struct FormationMember
    {
        public int Id;
        public int Owner;
        /// <summary>
        /// Eligible accepts only Star 1 to 3, and Include treats 3 as elite.
        /// </summary>
        public int Star;
        public UnitKind Kind;
        public float X;
        public float Z;
        public bool Alive;

        /// <summary>
        /// alive defaults to true.
        /// </summary>
        public FormationMember(int id, UnitKind kind, int owner, int star, float x, float z, bool alive = true)
        {
            Id = id; Kind = kind; Owner = owner; Star = star; X = x; Z = z; Alive = alive;
        }
    }

    [Serializable] public sealed class FormationTraitDef
    {
        public readonly string Name, Description;
        /// <summary>
        /// Thresholds count distinct unit kinds, not units.
        /// </summary>
        public readonly int BronzeThreshold, SilverThreshold, PrismaticThreshold;
        public readonly bool PrismaticRequiresElite;
        public FormationTraitDef(string name, int bronze, int silver, int prismatic, string description)
        {
            Name = name;
            BronzeThreshold = bronze;
            SilverThreshold = silver;
            PrismaticThreshold = prismatic;
            // True whenever a prismatic tier exists, which means Vanguard and Mystic here.
            // Evaluate checks PrismaticThreshold directly.
            PrismaticRequiresElite = prismatic > 0;
            Description = description;
        }
    }

    [Serializable] public sealed class TraitStatus
    {
        public string Name, Description, ColorHex;
        /// <summary>
        /// NextThreshold is 0 when the current tier has no higher tier.
        /// </summary>
        public int Count, NextThreshold;
        public FormationTier Tier;
        public bool AppliesToSource;
        public bool ElitePresent;
        public bool NeedsElite;
    }

    public static class FormationSynergies
    {
        /// <summary>
        /// Uses the same units as X and Z and is compared squared, so 15 becomes 225.
        /// </summary>
        public const float Radius = 15f;
        /// <summary>
        /// The order matters: entry i matches bit 1 &lt;&lt; i in the constants below. Mask,
        /// GetTraits, HasTrait and Evaluate all rely on this.
        /// </summary>
        public static readonly FormationTraitDef[] Definitions =
        {
            new FormationTraitDef("Vanguard", 2, 3, 4, "Nearby ground guardians reduce incoming melee damage."),
            new FormationTraitDef("Marksmen", 2, 4, 0, "Nearby marksmen gain critical chance, doubled on ridges."),
            new FormationTraitDef("Artillery", 2, 3, 0, "Nearby artillery gains wider blasts and armor shred."),
            new FormationTraitDef("Forgeborn", 2, 4, 0, "Nearby forged units gain 2 / 4 extra mana per successful basic attack. Each volley counts once."),
            new FormationTraitDef("Mystic", 2, 3, 4, "Nearby mystics release chain lightning after lethal strikes."),
            new FormationTraitDef("Ravager", 2, 3, 0, "Nearby ravagers amplify melee strike and damaging ability power.")
        };

        const int Vanguard = 1 << 0, Marksmen = 1 << 1, Artillery = 1 << 2,
            Forgeborn = 1 << 3, Mystic = 1 << 4, Ravager = 1 << 5;

        /// <summary>
        /// Returns names in Definitions order, or an empty array for kinds with no traits.
        /// </summary>
        public static string[] GetTraits(UnitKind kind)
        {
            var result = new List<string>();
            int mask = Mask(kind);
            for (int i = 0; i < Definitions.Length; i++) if ((mask & (1 << i)) != 0) result.Add(Definitions[i].Name);
            return result.ToArray();
        }

        /// <summary>
        /// Uses an exact, case-sensitive name match. An unknown trait name returns false.
        /// </summary>
        public static bool HasTrait(UnitKind kind, string trait)
        {
            int v = Mask(kind);
            for (int i = 0; i < Definitions.Length; i++) if (Definitions[i].Name == trait) return (v & (1 << i)) != 0;
            return false;
        }

        /// <summary>
        /// If the source is ineligible, no kinds are collected. Every status is then Grey with
        /// count 0, and AppliesToSource is false.
        /// </summary>
        public static TraitStatus[] Evaluate(FormationMember source, IList<FormationMember> members)
        {
            var kinds = new HashSet<UnitKind>();
            var elite = new bool[Definitions.Length];
            bool canSource = Eligible(source);
            if (canSource)
            {
                Include(source, kinds, elite);
                if (members != null) foreach (var other in members)
                    {
                        // Skips entries sharing the source's Id, so a list that includes the
                        // source does not add it again.
                        if (other.Id == source.Id || !Eligible(other)) continue;
                        float dx = other.X - source.X, dz = other.Z - source.Z;
                        // The boundary counts: dx 9 and dz 12 give 81 + 144 = 225, which is
                        // included.
                        if (dx * dx + dz * dz <= Radius * Radius) Include(other, kinds, elite);
                    }
            }
            int sourceMask = canSource ? Mask(source.Kind) : 0;
            var statuses = new TraitStatus[Definitions.Length];
            for (int i = 0; i < Definitions.Length; i++)
            {
                var def = Definitions[i]; int count = 0;
                // Counts distinct kinds carrying bit i. Two Rangers and an Arbalest give {Ranger,
                // Arbalest}, so Marksmen reaches 2 and Bronze.
                foreach (var kind in kinds) if ((Mask(kind) & (1 << i)) != 0) count++;
                FormationTier tier = FormationTier.Grey;
                // Tiers are tested in ascending order, so the highest one reached wins. Prismatic
                // also needs a 3-star unit of that trait.
                if (count >= def.BronzeThreshold) tier = FormationTier.Bronze;
                if (count >= def.SilverThreshold) tier = FormationTier.Silver;
                if (def.PrismaticThreshold > 0 && count >= def.PrismaticThreshold && elite[i]) tier = FormationTier.Prismatic;
                // Grey points to Bronze and Bronze to Silver. Silver points to PrismaticThreshold,
                // which is 0 for traits without one. Prismatic points to 0.
                int next = tier == FormationTier.Grey ? def.BronzeThreshold : tier == FormationTier.Bronze ? def.SilverThreshold :
                    tier == FormationTier.Silver ? def.PrismaticThreshold : 0;
                // Set for any Silver tier that lacks an elite, even below the prismatic count.
                // Three distinct Vanguard kinds with no 3-star unit set it at count 3.
                bool needsElite = def.PrismaticThreshold > 0 && tier == FormationTier.Silver && !elite[i];
                string suffix = Describe(def.Name, tier);
                if (needsElite) suffix += " Prismatic also requires a nearby 3-star " + def.Name + " squad.";
                statuses[i] = new TraitStatus
                {
                    Name = def.Name,
                    Count = count,
                    Tier = tier,
                    NextThreshold = next,
                    ColorHex = TierColor(tier),
                    Description = suffix,
                    AppliesToSource = (sourceMask & (1 << i)) != 0,
                    ElitePresent = elite[i],
                    NeedsElite = needsElite
                };
            }
            return statuses;
        }

        /// <summary>
        /// Skips null statuses, statuses that do not apply to the source, and Grey ones. It matches
        /// on Name, so a renamed definition yields no bonus. A later status with the same name
        /// overwrites an earlier one.
        /// </summary>
        public static FormationBonuses GetBonuses(TraitStatus[] statuses, bool onRidge = false)
        {
            var b = new FormationBonuses { SplashMultiplier = 1f, MeleeDamageMultiplier = 1f };
            if (statuses == null) return b;
            foreach (var status in statuses)
            {
                if (status == null || !status.AppliesToSource || status.Tier == FormationTier.Grey) continue;
                // silver is true for Prismatic as well, which relies on FormationTier ordering
                // Silver below Prismatic.
                bool silver = status.Tier >= FormationTier.Silver, prismatic = status.Tier == FormationTier.Prismatic;
                switch (status.Name)
                {
                    case "Vanguard": b.MeleeDamageReduction = prismatic ? .5f : silver ? .35f : .15f; break;
                    // On a ridge, Silver gives 0.35 × 2 = 0.7.
                    case "Marksmen": b.CriticalChance = (silver ? .35f : .15f) * (onRidge ? 2f : 1f); break;
                    case "Artillery": b.SplashMultiplier = silver ? 1.6f : 1.3f; b.ArmorShred = silver ? .3f : .15f; break;
                    case "Forgeborn": b.BasicAttackMana = silver ? 4 : 2; break;
                    case "Ravager": b.MeleeDamageMultiplier = silver ? 1.45f : 1.2f; break;
                    case "Mystic":
                        b.ChainTargets = prismatic ? 4 : silver ? 2 : 1;
                        b.ChainDamageFraction = prismatic ? .7f : silver ? .45f : .25f;
                        b.ChainRadius = prismatic ? 8 : silver ? 7 : 6;
                        b.ChainCooldown = prismatic ? .8f : silver ? 1f : 1.2f;
                        break;
                }
            }
            return b;
        }

        /// <summary>
        /// Grey and any other value fall through to the default colour.
        /// </summary>
        public static string TierColor(FormationTier tier)
        {
            switch (tier)
            {
                case FormationTier.Bronze: return "#B77A42";
                case FormationTier.Silver: return "#CBD5DF";
                case FormationTier.Prismatic: return "#D8A8FF";
                default: return "#65717B";
            }
        }

        /// <summary>
        /// A 3-star unit flags elite for every trait its kind carries. A Sun Templar flags
        /// Vanguard, Mystic and Ravager.
        /// </summary>
        static void Include(FormationMember member, HashSet<UnitKind> kinds, bool[] elite)
        {
            kinds.Add(member.Kind);
            if (member.Star < 3) return;
            int mask = Mask(member.Kind);
            for (int i = 0; i < elite.Length; i++) if ((mask & (1 << i)) != 0) elite[i] = true;
        }

        static bool Eligible(FormationMember member)
        {
            // Besides being alive with finite coordinates, the kind must index inside
            // CouncilModel.Definitions.
            return member.Alive && member.Owner >= 0 && member.Owner < 4 &&
                (int)member.Kind >= 0 && (int)member.Kind < CouncilModel.Definitions.Length && member.Star >= 1 && member.Star <= 3 &&
                !float.IsNaN(member.X) && !float.IsInfinity(member.X) && !float.IsNaN(member.Z) && !float.IsInfinity(member.Z);
        }

        /// <summary>
        /// The Aether Colossus carries five traits. Unlisted kinds return 0, so they add a kind to
        /// the set but count toward no trait.
        /// </summary>
        static int Mask(UnitKind kind)
        {
            switch (kind)
            {
                case UnitKind.ShieldInfantry: case UnitKind.Paladin: case UnitKind.IronrootAncient: return Vanguard;
                case UnitKind.Ranger: case UnitKind.Arbalest: case UnitKind.WindrunnerSentinel: case UnitKind.WyrmBane: return Marksmen;
                case UnitKind.BombardCannon: case UnitKind.MortarBattery: case UnitKind.Sapper: return Artillery | Forgeborn;
                case UnitKind.DwarfEngineer: case UnitKind.DwarfGyrocopter: return Marksmen | Forgeborn;
                case UnitKind.Alchemist: return Forgeborn | Mystic;
                case UnitKind.FrostMage: case UnitKind.Geomancer: case UnitKind.BattleCleric: case UnitKind.TempestArchon: return Mystic;
                case UnitKind.SunTemplar: return Vanguard | Mystic | Ravager;
                case UnitKind.AetherColossus: return Vanguard | Artillery | Forgeborn | Mystic | Ravager;
                case UnitKind.Oathblade: case UnitKind.DawnKnight: return Ravager;
                case UnitKind.Pikeman: return Vanguard | Ravager;
                case UnitKind.ScoutBrigade: return Marksmen | Ravager;
                default: return 0;
            }
        }

        /// <summary>
        /// The percentages mirror the figures in GetBonuses, so change both together.
        /// </summary>
        static string Describe(string trait, FormationTier tier)
        {
            // The 15 metres here is written as text and does not follow Radius.
            if (tier == FormationTier.Grey) return "Place more distinct " + trait + " squads within 15 metres to activate this formation.";
            bool silver = tier >= FormationTier.Silver, prismatic = tier == FormationTier.Prismatic;
            switch (trait)
            {
                case "Vanguard": return (prismatic ? "50" : silver ? "35" : "15") + "% less melee damage taken.";
                case "Marksmen": return (silver ? "35" : "15") + "% critical chance; doubled on ridges.";
                case "Artillery": return (silver ? "60" : "30") + "% wider blasts and " + (silver ? "30" : "15") + "% armor shred.";
                case "Forgeborn": return "+" + (silver ? "4" : "2") + " mana per successful basic attack (" + (silver ? "14" : "12") + " total). Each volley counts once, even at full health.";
                case "Ravager": return (silver ? "45" : "20") + "% more melee strike and damaging ability power.";
                case "Mystic": return "Lethal strikes arc to " + (prismatic ? "4" : silver ? "2" : "1") + " enemies for " +
                        (prismatic ? "70" : silver ? "45" : "25") + "% strike damage.";
                default: return string.Empty;
            }
        }
    }
}
