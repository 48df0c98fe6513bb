/*
 * Holds the title row's settings: an optional replacement title, a row height and the display
 * settings of the title cell. New instances use a larger title text height than plain cells (150
 * metric, 6 imperial, against 100 and 4.5). Initialize fills the display settings from an existing
 * title cell.
 */
using FENVALIN.Lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Shared.Cad;

namespace FENVALIN.Settings;

[Serializable]
public class BRANONOAdvancedScheduleTitleStyleSettings
{
    public double RowHeight { get; set; }

    public bool IsMetric { get; set; }

    public string TitleOverride { get; set; }

    public BRANONOAdvancedScheduleCellDisplaySettings DisplaySettings { get; set; }

    public bool IsInitialized => DisplaySettings.IsInitialized;

    public BRANONOAdvancedScheduleTitleStyleSettings() : this(false)
    {
    }

    public BRANONOAdvancedScheduleTitleStyleSettings(bool isMetric)
    {
        IsMetric = isMetric;
        // NaN marks a row height that has not been set, and it differs from zero.
        RowHeight = double.NaN;
        TitleOverride = string.Empty;
        DisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings(isMetric)
        {
            TextHeight = isMetric ? 150 : 6
        };
    }

    public BRANONOAdvancedScheduleTitleStyleSettings(string title, double rowHeight, BRANONOAdvancedScheduleCellDisplaySettings display, bool isMetric)
    {
        IsMetric = isMetric;
        TitleOverride = title ?? string.Empty;
        RowHeight = rowHeight;
        // A null display argument gets the same title-sized defaults as the other constructor.
        DisplaySettings = display ?? new BRANONOAdvancedScheduleCellDisplaySettings(isMetric) { TextHeight = isMetric ? 150 : 6 };
    }

    public void Initialize(ScheduleType type, Cell cell, Transaction tr, Document doc)
    {
        // IsMetric is reread from the document, but a DisplaySettings object that already exists
        // keeps its own IsMetric and height defaults.
        IsMetric = doc.IsMetric();
        if (DisplaySettings == null)
        {
            DisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings(IsMetric) { TextHeight = IsMetric ? 150 : 6 };
        }
        DisplaySettings.Initialize(type, cell, tr, doc);
    }
}
