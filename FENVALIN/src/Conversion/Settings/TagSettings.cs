
/*
 * Describes a leader tag by its plan type, symbol shape and lollipop flag, with a display name
 * picked once in the constructor from the plan type.
 */
namespace FENVALIN.Conversion.Settings;

public class TagSettings
{
    public LeaderPlanTypes TagType { get; set; }
    public TagSymbolType SymbolType { get; set; }
    public bool LollipopTag { get; set; }

    public string Name { get; set; }

    private const string STRUCTURE_TAG_NAME = "Plan Tag";
    private const string ELECTRICAL_TAG_NAME = "Electrical Tag";
    private const string PLUMBING_MECHANICAL_TAG_NAME = "Plumbing/Mechanical Tag";
    private const string CONDITIONS_TAG_NAME = "Conditions Tag";
    private const string ELEVATION_TAG_NAME = "Elevation Tag";

    /// <summary>
    /// Defaults to an oval, non-lollipop structural tag, so Name becomes Plan Tag.
    /// </summary>
    public TagSettings() : this(LeaderPlanTypes.Structural, TagSymbolType.Oval, false) { }
    public TagSettings(LeaderPlanTypes plan, TagSymbolType symbol, bool lollipop)
    {
        TagType = plan;
        SymbolType = symbol;
        LollipopTag = lollipop;
        // Name is set only here, so changing TagType later leaves it stale; Structural and any
        // other unlisted plan type fall to Plan Tag.
        Name = plan switch
        {
            LeaderPlanTypes.Conditions => CONDITIONS_TAG_NAME,
            LeaderPlanTypes.Electrical => ELECTRICAL_TAG_NAME,
            LeaderPlanTypes.Elevation => ELEVATION_TAG_NAME,
            LeaderPlanTypes.PlumbingMechanical => PLUMBING_MECHANICAL_TAG_NAME,
            _ => STRUCTURE_TAG_NAME,
        };
    } //end constructor
} //end class
