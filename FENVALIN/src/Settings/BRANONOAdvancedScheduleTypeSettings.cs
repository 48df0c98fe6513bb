using FENVALIN.Lib;
using FENVALIN.Serialization;
using Shared.Cad;
namespace FENVALIN.Settings;
/// <summary>
/// Settings for one schedule kind, holding an ordered set of sub-table settings. The storage key is
/// built from the schedule kind, so each kind is stored separately.
/// </summary>
public class BRANONOAdvancedScheduleTypeSettings:BRANONOSettingsBase
{
    public Guid SettingsId { get; set; } = Guid.NewGuid();
    public bool IsMetric { get; set; }
    public bool IsReadOnlyDefault { get; set; }
    public ScheduleType ScheduleType { get; set; }
    public string Name { get; set; }
    public List<BRANONOAdvancedScheduleSubtableSettings> SubtableSettings { get; set; } = [];
    /// <summary>
    /// False when the list is empty, so a set with no sub-tables still counts as uninitialized.
    /// </summary>
    public bool IsInitialized => SubtableSettings.Any() && SubtableSettings.All(p => p.IsInitialized);

    public BRANONOAdvancedScheduleTypeSettings():this(false) { }
    public BRANONOAdvancedScheduleTypeSettings(bool isMetric):this(default,false,isMetric) { }
    public BRANONOAdvancedScheduleTypeSettings(ScheduleType sched, bool isReadOnlyDefault, bool isMetric):base($"AQSL-AQXAQVANCEDSCHEDULESETTINGS_{sched}")
    {
        IsMetric = isMetric;
        ScheduleType = sched;
        IsReadOnlyDefault = isReadOnlyDefault;
        // A read-only default gets one base sub-table at once; other instances start with an empty
        // list.
        Name             = isReadOnlyDefault ? $"Default {sched}" : $"Unnamed {sched}";
        if(isReadOnlyDefault)
        {
            CreateDefaultBaseTable();
        }        
    }
    public void Initialize(ScheduleType type, Autodesk.AutoCAD.DatabaseServices.Table table, Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        // With no sub-tables yet, one is created from the drawing's units and filled from the
        // table. Otherwise the existing settings are pushed onto the table, not read back from it.
        if (!SubtableSettings.Any())
        {
            SubtableSettings.Clear();
            var s = new BRANONOAdvancedScheduleSubtableSettings(doc.IsMetric());
            SubtableSettings.Add(s);
            s.Initialize(type, table, tr, doc);
        }
        else
        {
            // This is somewhat complicated. We could initialize the settings from the tables, but I've decided
            // that for now, the settings objects will not keep track changes in the tables. So we can just 
            // Initialize this tables from the settings object.
            SubtableSettings.ForEach(p => p.Initialize(type, table, tr, doc));
        }
    }
    public void CreateDefaultBaseTable()
    {
        // Both ids come from fixed keys per schedule kind, so the default set and its base
        // sub-table keep the same ids on every run.
        SettingsId = DEFAULT_KEYS.Instance.GetKey(ScheduleType, false);
        BRANONOAdvancedScheduleSubtableSettings t = new BRANONOAdvancedScheduleSubtableSettings(IsMetric)
        {
            IsBaseTable   = true,
            PinnedRowsOnly= false,
            ScheduleType  = ScheduleType,
            Selection     = new SubTableDataRowSelection(),
            StyleSettings = new BRANONOAdvancedScheduleStyleSettings(IsMetric),
            SubtableId    = DEFAULT_KEYS.Instance.GetKey(ScheduleType,true),
        };
        SubtableSettings.Add(t);
    }
    public BRANONOAdvancedScheduleSubtableSettings GetSubtableSettingsOrClone(Guid subtableId)
    {
        // This is complicatad. First see if we already have these settings.
        var p = SubtableSettings.Where(p => !p.UseBaseTableSettings && p.SubtableId == subtableId).FirstOrDefault();
        if (p==null)
        {
            // If not, then see if we have a table with that id
            var f = SubtableSettings.Where(p => p.SubtableId == subtableId).FirstOrDefault();
            if (f != null)
            {
                // If we do, restore some settings on it with the values that are in the
                // current settings.
                var t                       = SubtableSettings.PriorityOrder().First();
                f.DashInEmptyCells          = t.DashInEmptyCells;
                f.PrefixSchedules           = t.PrefixSchedules;
                f.RepeatItemNumberColumn    = t.RepeatItemNumberColumn;
                f.Selection.FixedRowCount   = t.Selection.FixedRowCount;
                p = f;
            }
            else
            {
                // Otherwise, take the current settings and clone them with the highest priority.
                // This last part may look wrong. We haven't finished making the subtable settings yet
                // So, the values that were before, like the selection may change. But we need to copy
                // to get the other settings like border styles. So, in the end, we need to present the
                // dialog again so the user can change the selection values.
                p = SubtableSettings.PriorityOrder().DefaultIfEmpty(new BRANONOAdvancedScheduleSubtableSettings(IsMetric)).First().CreateCloneTable(SubtableSettings.DefaultIfEmpty(new BRANONOAdvancedScheduleSubtableSettings(IsMetric)).Max(p=>p.Priority));
            }
        }
        return p;
    }
    
    protected override bool Defaults()
    {
        // Resetting copies from a fresh instance that is not a read-only default, so the result
        // has no sub-tables and is named "Unnamed" plus the kind.
        return Clone(new BRANONOAdvancedScheduleTypeSettings(ScheduleType, false, IsMetric));
    }
    public override bool Clone(DrawingDataBase copy)
    {
        bool rv = false;
        if (copy is BRANONOAdvancedScheduleTypeSettings s)
        {
            base.Clone(s);
            DB_KEY                  = s.DB_KEY;
            IsReadOnlyDefault       = s.IsReadOnlyDefault;
            Name                    = s.Name;
            ScheduleType            = s.ScheduleType;
            SettingsId              = s.SettingsId;
            // The list is refilled with the same sub-table objects, so both settings sets share
            // them. IsMetric is not copied here.
            SubtableSettings.Clear();
            SubtableSettings.AddRange(s.SubtableSettings);
            rv = true;
        }
        return rv;
    }
}
