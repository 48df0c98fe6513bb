/*
 * Holds the options for one subtable of an advanced schedule: its priority, unit system, row
 * selection, display flags and a nested style settings object. The constructor fills in defaults
 * and a fresh id. Initialize records the schedule type and passes the drawing table, transaction
 * and document to the style settings. CreateCloneTable builds a new non-base subtable from this
 * one.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Shared.Cad;
namespace FENVALIN.Settings;
public class BRANONOAdvancedScheduleSubtableSettings
{
    public int Priority { get; set; }
    public bool IsMetric { get; set; }
    public ScheduleType ScheduleType { get; set; }
    public Guid SubtableId { get; set; }
    public bool UseBaseTableSettings { get; set; }
    public BRANONOAdvancedScheduleStyleSettings StyleSettings { get; set; }
    public bool IsBaseTable { get; set; }
    public SubTableDataRowSelection Selection { get; set; }
    public bool PinnedRowsOnly { get; set; }
    public bool RepeatItemNumberColumn { get; set; }
    public bool PrefixSchedules { get; set; }
    public bool DashInEmptyCells { get; set; }
    /// <summary>
    /// Readiness depends only on the nested style settings, not on any of this object's own flags.
    /// </summary>
    public bool IsInitialized=>StyleSettings.IsInitialized;

    /// <summary>
    /// The parameterless form builds non-metric settings.
    /// </summary>
    public BRANONOAdvancedScheduleSubtableSettings():this(false) { }
    public BRANONOAdvancedScheduleSubtableSettings(bool isMetric)
    {
        Priority                = 0;
        IsMetric                = isMetric;
        ScheduleType            = default;
        StyleSettings           = new BRANONOAdvancedScheduleStyleSettings(isMetric);
        IsBaseTable             = true;       
        PinnedRowsOnly          = false;   
        RepeatItemNumberColumn  = false;     
        PrefixSchedules         = false;    
        DashInEmptyCells        = false;   
        UseBaseTableSettings    = false;
        // A new random id per instance is what tells subtables apart.
        SubtableId              = Guid.NewGuid();
        Selection               = new();
    }

    internal void Initialize(ScheduleType type, Autodesk.AutoCAD.DatabaseServices.Table table, Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        ScheduleType = type;
        StyleSettings.Initialize(table,type,tr,doc);
    }
    public BRANONOAdvancedScheduleSubtableSettings CreateCloneTable(int priority)
    {
        // A fresh id and IsBaseTable set to false make the clone a separate subtable at the given
        // priority.
        BRANONOAdvancedScheduleSubtableSettings clone = new(IsMetric)
        {
            Priority                = priority,
            ScheduleType            = ScheduleType,
            SubtableId              = Guid.NewGuid(),
            IsBaseTable             = false,
        };        
        // Only the fixed row count is carried over; every other selection value starts at its
        // default.
        clone.Selection = new SubTableDataRowSelection { FixedRowCount = this.Selection.FixedRowCount };
        clone.PinnedRowsOnly            = false;
        clone.DashInEmptyCells          = DashInEmptyCells;
        clone.PrefixSchedules           = PrefixSchedules;
        clone.RepeatItemNumberColumn    = RepeatItemNumberColumn;
        // Cloning the base table, or a table that already follows it, yields a clone that follows
        // the base settings.
        clone.UseBaseTableSettings      = IsBaseTable || this.UseBaseTableSettings;
        // Styles are copied into the clone's own style object, which the constructor created.
        clone.StyleSettings.Clone(StyleSettings);
        return clone;
    }
}
