namespace Pritanor
{
    // One squad type. Health is the whole 1★ squad; Damage is one squad attack (heal amount for the cleric),
    // split across its soldiers. Rank scaling is CouncilModel.StarScale.
    public sealed class UnitDef
    {
        public UnitKind Kind;
        public string Name, Faction, Class, Role, Description, AbilityName, AbilityDescription;
        public int Cost;
        public float Health, Damage, AttackInterval, Range, AggroRadius, MoveSpeed, SplashRadius, ArmorPierce, AntiHeal;
        public bool IsMelee, CanTargetAir, HeavySplash;
        public int ManaCost;
        public int[] Members = { 1, 1, 1 };

        public int RarityTier { get { return Cost; } }

        public string AbilityNameAtRank(int star)
        {
            if (Kind == UnitKind.FrostMage && star >= 2) return AbilityName + " · Blizzard";
            if (Kind == UnitKind.Dawnwarden && star >= 3) return "Dawn's Return";
            return AbilityName;
        }

        // Higher ranks cast a little sooner: 100% / 90% / 80% of the base mana.
        public int ManaCostAtRank(int star)
        {
            int rank = star < 1 ? 1 : star > 3 ? 3 : star;
            return ManaCost * (11 - rank) / 10;
        }
    }
}
