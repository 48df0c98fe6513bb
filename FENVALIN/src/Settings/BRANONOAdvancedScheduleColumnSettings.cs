using FENVALIN.Lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Shared.Cad;

namespace FENVALIN.Settings;

/// <summary>
/// Header and data styling for one column. Initialize must be given the column's header cell and
/// one of its data cells.
/// </summary>
[Serializable]
public class BRANONOAdvancedScheduleColumnSettings
{
    public bool IsMetric { get; set; }

    public string HeaderText { get; set; }

    public byte ColumnIndex { get; set; }

    /// <summary>
    /// Special header text for column on import.
    /// </summary>
    public string AQHeaderText { get; set; }

    /// <summary>
    /// Width of the column during data merge.
    /// </summary>
    public double ColumnWidth { get; set; }

    /// <summary>
    /// Flag set to fix the width of the merged column during data merge. 
    /// </summary>
    public bool UseFixedWidth { get; set; }

    /// <summary>
    /// Actual fixed width of the merged column during data merge.
    /// </summary>
    public double FixedWidth { get; set; }

    /// <summary>
    /// Column group header text. This is not saved to the style. It is an temporary
    /// value to help identify the columns that belong to the group during style merge time.
    /// </summary>
    public string GroupHeaderText { get; set; }

    /// <summary>
    /// Header display information.
    /// </summary>
    public BRANONOAdvancedScheduleCellDisplaySettings HeaderDisplaySettings { get; set; }

    /// <summary>
    /// Data display information.
    /// </summary>
    public BRANONOAdvancedScheduleCellDisplaySettings DataDisplaySettings { get; set; }

    /// <summary>
    /// This is false when either display part is null, so a column only counts as ready when both
    /// header and data have been read from cells.
    /// </summary>
    public bool IsInitialized => HeaderDisplaySettings?.IsInitialized == true && DataDisplaySettings?.IsInitialized == true;

    public BRANONOAdvancedScheduleColumnSettings()
    {
    }

    public void Initialize(ScheduleType type, Cell headerCell, Cell dataCell, Transaction tr, Document doc)
    {
        // The unit flag comes from the document before any missing display part is created, so new
        // parts get the drawing's default text height.
        IsMetric = doc.IsMetric();
        if (DataDisplaySettings == null)
        {
            DataDisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings(IsMetric);
        }

        if (HeaderDisplaySettings == null)
        {
            HeaderDisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings(IsMetric);
        }

        DataDisplaySettings.Initialize(type, dataCell, tr, doc);
        HeaderDisplaySettings.Initialize(type, headerCell, tr, doc);
    }
}
