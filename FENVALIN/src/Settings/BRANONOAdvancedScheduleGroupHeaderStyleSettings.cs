/*
 * Holds the row height and cell display settings for a schedule table's group header row, reading
 * them from an existing row and writing them back to one. Initialize takes the display settings
 * from the first cell with text in the row's top line, stepping over merged spans, and reads
 * column 0 instead if that leaves them uninitialized. ApplyToRow pushes the same display settings
 * onto each cell or merged span of a row.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Shared.Cad;

namespace FENVALIN.Settings {
    public class BRANONOAdvancedScheduleGroupHeaderStyleSettings {
        public BRANONOAdvancedScheduleGroupHeaderStyleSettings() : this(false) { }
        /// <summary>
        /// Delegates with a NaN row height and new display settings built for the given unit
        /// system.
        /// </summary>
        public BRANONOAdvancedScheduleGroupHeaderStyleSettings(bool isMetric) : this(double.NaN, new BRANONOAdvancedScheduleCellDisplaySettings(isMetric), isMetric) { }
        public bool IsMetric { get; set; }
        public BRANONOAdvancedScheduleGroupHeaderStyleSettings(double rowHeight, BRANONOAdvancedScheduleCellDisplaySettings display, bool isMetric) {
            IsMetric = isMetric;
            RowHeight = rowHeight;
            // A null display argument is replaced, so DisplaySettings is not null after
            // construction.
            DisplaySettings = display ?? new BRANONOAdvancedScheduleCellDisplaySettings(isMetric);
        }
        public double RowHeight { get; set; }
        public BRANONOAdvancedScheduleCellDisplaySettings DisplaySettings { get; set; }
        public bool IsInitialized => DisplaySettings?.IsInitialized == true;
        public void Initialize(ScheduleType type, Row row, Transaction tr, Document doc) {
            IsMetric = doc.IsMetric();
            DisplaySettings ??= new BRANONOAdvancedScheduleCellDisplaySettings(IsMetric);
            if (row != null) {
                int topRow = row.TopRow;
                for (int i = row.LeftColumn; i <= row.RightColumn; i++) {
                    var cell = row[topRow, i];
                    if (!string.IsNullOrWhiteSpace(cell.TextString)) {
                        // Setting i past RightColumn ends the loop, so only the first cell with
                        // text supplies the settings.
                        i = row.RightColumn + 1;
                        DisplaySettings.Initialize(type, cell, tr, doc);
                    } else if (cell.IsMerged == true) {
                        // Jumping to the merge range's right column lets i++ resume at the first
                        // column after the merged span, so its hidden cells are not read.
                        i = cell.GetMergeRange().RightColumn;
                    }
                }
                // Falls back to column 0 of the top row, not LeftColumn, when no text cell was
                // found or its read left the settings uninitialized.
                if (!IsInitialized) { DisplaySettings.Initialize(type, row[topRow, 0], tr, doc); }
            }
        }
        public void ApplyToRow(Row row, Transaction tr, Document doc, bool allowResize) {
            // Each cell decides from the flag whether it may be resized.
            if (row != null) {
                int topRow = row.TopRow;
                for (int i = row.LeftColumn; i <= row.RightColumn; i++) {
                    var cell = row[topRow, i];
                    DisplaySettings.ApplyToCell(cell, doc, tr, allowResize);
                    if (cell.IsMerged == true) {
                        // A merged span is styled once, through its first cell, and the loop then
                        // continues after the span.
                        i = cell.GetMergeRange().RightColumn;
                    }
                }
            }
        }
    }
}
