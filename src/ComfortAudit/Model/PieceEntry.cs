using ComfortAudit.Core.Pure;

namespace ComfortAudit.Model
{
    // One contributing-or-not piece in comfort.pieces. Holds both the piece's own comfort
    // and the effective comfort it adds.
    public sealed class PieceEntry
    {
        public string PrefabName;
        public string DisplayName;
        public string NameToken;
        public Piece.ComfortGroup Group;
        public bool GroupKnown;
        public int Comfort;              // live effective comfort, contribution applied
        public int RawComfort;           // the piece's own comfort
        public bool Inactive;
        public PieceStatus Status;
        public string ShadowedBy;
        public int LightGain;
        public int RemovalLoss;
        public float Distance;

        /// <summary>
        /// Both must hold, so a piece with Contributing status whose effective comfort is 0 or less
        /// still reads false.
        /// </summary>
        public bool Contributing => Status == PieceStatus.Contributing && Comfort > 0;
    }

    public sealed class GateCondition
    {
        public string Token;
        public bool Met;
        public GateCondition( string token, bool met )
        {
            Token = token;
            Met = met;
        }
    }

    public sealed class RestGateResult
    {
        /// <summary>
        /// Created empty, so a new result never holds a null list.
        /// </summary>
        public System.Collections.Generic.List< GateCondition > Conditions =
            new System.Collections.Generic.List< GateCondition >();
    }

    // One material line for a recommendation. What sits in chests stays separate
    // from what you already carry.
    public sealed class MaterialLine
    {
        public string DisplayName;
        public int Amount;
        public int Have;
        public int InChests;
        /// <summary>
        /// Worked out from the three counts on every read, so it never lags behind them and there
        /// is nothing to set.
        /// </summary>
        public MaterialState State => MaterialMath.Classify( Amount, Have, InChests );
    }

    // One option ranked by the Rested it adds, with a CostScore to rank on.
    public sealed class Recommendation
    {
        public RecommendationKind Kind;
        public string DisplayName;
        public string PrefabName;
        public Piece.ComfortGroup Group;
        public bool GroupKnown;
        public int Gain;
        public float CostScore;
        /// <summary>
        /// Starts empty rather than null, so callers can add to it or loop over it without a check.
        /// </summary>
        public System.Collections.Generic.List< MaterialLine > Materials =
            new System.Collections.Generic.List< MaterialLine >();
        /// <summary>
        /// Only LightIt counts as free. The flag follows Kind and cannot be set apart from it.
        /// </summary>
        public bool Free => Kind == RecommendationKind.LightIt;
        public bool HaveAllMaterials;
        public bool HaveAllWithChests;
        public bool StationInRange;
        // ReplaceUpgrade only
        public string Replaces;
    }

    // Why candidates are missing, so an empty list is explainable instead of
    // silent. Plain counters.
    public sealed class RecommendationStats
    {
        public int Catalogue;
        public int NotInMenu;
        public int NoGain;
        public int RecipeUnknown;
        public int StationOutOfRange;
        public int MaterialsShort;
        public int Candidates;

        /// <summary>
        /// One line with every counter, ending in how many candidates remain.
        /// </summary>
        public override string ToString() =>
            $"catalogue={Catalogue} notInMenu={NotInMenu} noGain={NoGain} " +
            $"recipeUnknown={RecipeUnknown} stationOutOfRange={StationOutOfRange} " +
            $"materialsShort={MaterialsShort} -> candidates={Candidates}";
    }

    // The pending-piece preview: where you're standing with it.
    public sealed class PlacementPreviewResult
    {
        public bool Active;
        public string DisplayName;
        public string PrefabName;
        public int Delta;
        public int NewTotal;
        public float Distance;
        public bool InRange;
        public string BlockedBy;
    }
}
