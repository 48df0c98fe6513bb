
namespace FENVALIN.Conversion.Settings;

public class TagSettings
{
    public LeaderPlanTypes TagType { get; set; }
    public TagSymbolType SymbolType { get; set; }
    public bool LollipopTag { get; set; }

    public string Name { get; set; }

    private const string STRUCTURE_PLAN_NAME = "Plan Tag";
    private const string ELECTRICAL_PLAN_NAME = "Electrical Tag";
    private const string PLUMBING_MECHANICAL_PLAN_NAME = "Plumbing/Mechanical Tag";
    private const string CONDITIONS_PLAN_NAME = "Conditions Tag";
    private const string ELEVATION_PLAN_NAME = "Elevation Tag";

    /// <summary>
    /// The parameterless form gives a structural oval tag without a lollipop.
    /// </summary>
    public TagSettings() : this(LeaderPlanTypes.Structural, TagSymbolType.Oval, false) { }
    public TagSettings(LeaderPlanTypes plan, TagSymbolType symbol, bool lollipop)
    {
        TagType = plan;
        SymbolType = symbol;
        LollipopTag = lollipop;
        // Every plan type not listed below, Structural included, falls back to the "Plan Tag"
        // name, so new plan types get it until added here.
        Name = plan switch
        {
            LeaderPlanTypes.Conditions => CONDITIONS_PLAN_NAME,
            LeaderPlanTypes.Electrical => ELECTRICAL_PLAN_NAME,
            LeaderPlanTypes.Elevation => ELEVATION_PLAN_NAME,
            LeaderPlanTypes.PlumbingMechanical => PLUMBING_MECHANICAL_PLAN_NAME,
            _ => STRUCTURE_PLAN_NAME,
        };
    } //end constructor
} //end class
