using FENVALIN.Lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Shared.Cad;

namespace FENVALIN.Settings;

/// <summary>
/// Pairs a cell selector with the display settings applied to the cells it picks.
/// </summary>
[Serializable]
public class BRANONOAdvancedScheduleCellStyleOverrideSettings
{
    /// <summary>
    /// Cell Selector Type.
    /// </summary>
    public BRANONOCellOverrideSelector Selector { get; set; } = new();

    /// <summary>
    /// The <see cref="BRANONOAdvancedScheduleCellDisplaySettings"/> describing the override.
    /// </summary>
    public BRANONOAdvancedScheduleCellDisplaySettings DisplaySettings { get; set; }

    /// <summary>
    /// True if this style has been fully initialized.
    /// </summary>
    public bool IsInitialized => DisplaySettings?.IsInitialized ?? false;

    /// <summary>
    /// Constructor of a new empty <see cref="BRANONOAdvancedScheduleCellStyleOverrideSettings"/>
    /// </summary>
    public BRANONOAdvancedScheduleCellStyleOverrideSettings()
    {
    }

    public BRANONOAdvancedScheduleCellStyleOverrideSettings(BRANONOAdvancedScheduleCellDisplaySettings displaySettings, BRANONOCellOverrideSelector selector)
    {
        Selector = selector;
        DisplaySettings = displaySettings;
    }

    public void Initialize(ScheduleType type, Cell cell, Transaction tr, Document doc)
    {
        DisplaySettings ??= new BRANONOAdvancedScheduleCellDisplaySettings(doc.IsMetric());
        DisplaySettings.Initialize(type, cell, tr, doc);
    }
}
