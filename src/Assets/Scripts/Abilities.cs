namespace Pritanor
{
    // Effect source kinds whose impacts throw no debris in DestructionPhysics. Values are UnitKind indices
    // (BattleEffect.SourceKind): the two area "rains" (DrawSpellAreas reads kind 10 as rain), the garrison
    // bolt source (6, with GarrisonBoltImpactSequence) and the two holy flare bursts. Inferred from their use.
    public enum Abilities
    {
        /// <summary>
        /// These values must stay in step with UnitKind's numbering, because effects carry the kind
        /// as an int.
        /// </summary>
        Cateran = (int)UnitKind.Arbalest,
        BowRain = (int)UnitKind.WindrunnerSentinel,
        ArcaneRain = (int)UnitKind.Geomancer,
        SurvivorFlare = (int)UnitKind.SunTemplar,
        FlareMarch = (int)UnitKind.DawnKnight
    }
}
