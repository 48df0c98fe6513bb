using System;

namespace FENVALIN.Settings
{
    /// <summary>
    /// How tags are drawn for one plan type: one tag per block or per symbol, a leader line for
    /// each symbol, one tag per line item, a description below the tag, and the tag's text size,
    /// alignment and side. Stored inside its plan settings.
    /// </summary>
    [Serializable]
    public class BRANONOAdvancedTagSettings
    {
        public LeaderPlanTypes PlanType { get; set; }
        public MultiTagTypes MultiTagOptions { get; set; } = MultiTagTypes.TagByBlockLineByBlock;
        public bool SingleTagForLineItem { get; set; }
        public bool IncludeDescription { get; set; }
        public bool AlignBottomRightToLeader { get; set; }
        public bool FlipTag { get; set; }

        /// <summary>
        /// Zero or less keeps the leader style's text size.
        /// </summary>
        public double TextSize { get; set; }

        public bool TagBySymbol => MultiTagOptions == MultiTagTypes.TagBySymbol;
        public bool LineForEachSymbol => MultiTagOptions == MultiTagTypes.TagByBlockLineBySymbol;

        public BRANONOAdvancedTagSettings() : this(LeaderPlanTypes.Structural) { }

        public BRANONOAdvancedTagSettings(LeaderPlanTypes planType)
        {
            PlanType = planType;
        }
    }
}
