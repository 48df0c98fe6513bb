using System;

namespace FENVALIN.Settings
{
    /// <summary>
    /// How tags are drawn for one plan type: one tag per block or per symbol, a leader line for
    /// each symbol, one tag per line item and a description below the tag. Stored inside its plan
    /// settings.
    /// </summary>
    [Serializable]
    public class BRANONOAdvancedTagSettings
    {
        public LeaderPlanTypes PlanType { get; set; }
        public MultiTagTypes MultiTagOptions { get; set; } = MultiTagTypes.TagByBlockLineByBlock;
        public bool SingleTagForLineItem { get; set; }
        public bool IncludeDescription { get; set; }

        public bool TagBySymbol => MultiTagOptions == MultiTagTypes.TagBySymbol;
        public bool LineForEachSymbol => MultiTagOptions == MultiTagTypes.TagByBlockLineBySymbol;

        public BRANONOAdvancedTagSettings() : this(LeaderPlanTypes.Structural) { }

        public BRANONOAdvancedTagSettings(LeaderPlanTypes planType)
        {
            PlanType = planType;
        }
    }
}
