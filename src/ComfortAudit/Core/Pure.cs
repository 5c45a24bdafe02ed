namespace ComfortAudit.Core.Pure
{
    public enum MaterialState
    {
        Carried,
        InChests,
        Short
    }

    // Shadowed: a better piece of its kind, or a copy, keeps it from counting (PieceEntry.ShadowedBy).
    public enum PieceStatus
    {
        Contributing,
        Shadowed
    }

    public enum RecommendationKind
    {
        LightIt,
        ReplaceUpgrade
    }

    public static class MaterialMath
    {
        /// <summary>Carried when what you carry covers the amount, InChests when the chests make up the rest, else Short.</summary>
        public static MaterialState Classify(int amount, int have, int inChests)
        {
            if (have >= amount) return MaterialState.Carried;
            return have + inChests >= amount ? MaterialState.InChests : MaterialState.Short;
        }
    }
}
