/*
 * Stores and applies a whole schedule table style: title row, group header row, header and data
 * cell settings per column, and overrides for cells picked by a selector. Initialize reads these
 * from an existing Table, finding rows by their style names.
 * ApplyToTableAndGetFixedWidthColumnIndices writes them back to a table and returns the indices of
 * columns whose width it set from a fixed width. Before applying, it calls
 * InitializeTextStyleRecords when the settings are not fully initialized. Clone takes another
 * instance's values, and Defaults resets to a fixed style name, new title and group header
 * settings and empty lists.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Settings {
    public class BRANONOAdvancedScheduleStyleSettings : BRANONOSettingsBase {

        public BRANONOAdvancedScheduleStyleSettings() : this(false) { }
        public BRANONOAdvancedScheduleStyleSettings(bool isMetric)
            : this("AQSL-AQXAQVANCEDSCHEDULESETTINGS_AQSL-AdvancedTableStyle", isMetric) { }
        public string StyleName { get; set; } = "";
        public string LineType { get; set; } = "";
        public bool IsMetric { get; set; }
        public BRANONOAdvancedScheduleStyleSettings(string key, bool isMetric)
            : base(key) {
            IsMetric = isMetric;
            TitleRowStyle = new BRANONOAdvancedScheduleTitleStyleSettings(isMetric);
            GroupHeaderSettings = new BRANONOAdvancedScheduleGroupHeaderStyleSettings(isMetric);
            ColumnSettings = new List<BRANONOAdvancedScheduleColumnSettings>();
            OverrideSettings = new List<BRANONOAdvancedScheduleCellStyleOverrideSettings>();
        }
        public BRANONOAdvancedScheduleTitleStyleSettings TitleRowStyle { get; set; }
        public BRANONOAdvancedScheduleGroupHeaderStyleSettings GroupHeaderSettings { get; set; }
        public List<BRANONOAdvancedScheduleColumnSettings> ColumnSettings { get; set; }
        public List<BRANONOAdvancedScheduleCellStyleOverrideSettings> OverrideSettings { get; set; }
        /// <summary>
        /// Needs at least one column, with every column and override initialized; an empty override
        /// list passes because All on an empty list is true, and GroupHeaderSettings is not
        /// checked.
        /// </summary>
        public bool IsInitialized => TitleRowStyle?.IsInitialized == true
            && ColumnSettings?.All(p => p.IsInitialized) == true && ColumnSettings.Count > 0
            && OverrideSettings?.All(p => p.IsInitialized) == true;
        public void Initialize(Table table, ScheduleType type, Transaction tr, Document doc) {
            IsMetric = doc.IsMetric();
            StyleName = $"AQSL-{type}TableStyle";
            // Stored columns are kept only when at least one has a non-blank AQHeaderText;
            // otherwise the list is rebuilt from the table, while overrides are always cleared.
            bool keepStoredColumns = ColumnSettings.Any(p => !string.IsNullOrWhiteSpace(p.AQHeaderText));
            if (!keepStoredColumns) { ColumnSettings.Clear(); }
            OverrideSettings.Clear();
            LineType = table.Linetype;
            _ = table.TableStyle;
            try {
                // FirstOrDefault gives null when no title row exists, so only the title read is
                // skipped and the header and column read still runs.
                var titleRow = table.Rows.FirstOrDefault(p => p.Style == AdvancedScheduleExtensions.ToStyleName(RowType.TitleRow));
                if (titleRow != null) {
                    string titleText = titleRow.TopLeft?.TextString;
                    TitleRowStyle = new BRANONOAdvancedScheduleTitleStyleSettings(titleText, titleRow.Height,
                        new BRANONOAdvancedScheduleCellDisplaySettings(type, table.Cells[titleRow.TopRow, titleRow.LeftColumn], tr, doc), IsMetric);
                }
                // firstHeaderRow is the first header row and lastHeaderRow the last; with several header rows the
                // top one is the group header row and the bottom one holds column titles.
                int firstHeaderRow = table.Rows.First(p => p.Style == AdvancedScheduleExtensions.ToStyleName(RowType.HeaderRow)).TopRow;
                int lastHeaderRow = table.Rows.Last(p => p.Style == AdvancedScheduleExtensions.ToStyleName(RowType.HeaderRow)).BottomRow;
                GroupHeaderSettings = new BRANONOAdvancedScheduleGroupHeaderStyleSettings(IsMetric);
                // With several header rows the group header comes from the top one; with a single
                // header row that row itself is used.
                if (firstHeaderRow != lastHeaderRow) { GroupHeaderSettings.Initialize(type, table.Rows[firstHeaderRow], tr, doc); }
                else if (lastHeaderRow != -1) { GroupHeaderSettings.Initialize(type, table.Rows[lastHeaderRow], tr, doc); }
                // Also throws when there is no data row, so columns are read only from a table
                // that has both a header and a data row.
                int firstDataRow = table.Rows.First(p => p.Style == AdvancedScheduleExtensions.ToStyleName(RowType.DataRow)).TopRow;
                for (int col = 0; col < table.Columns.Count; col++) {
                    var hCell = table.Cells[lastHeaderRow, col];
                    var dCell = table.Cells[firstDataRow, col];
                    string headerText = hCell.TextString;
                    // Matches a stored column by HeaderText, ignoring case;
                    // DefaultIfEmpty().First() yields null when nothing matches, so a new column
                    // entry is added below.
                    var columnSettings = keepStoredColumns ? ColumnSettings.Where(p => string.Equals(p.HeaderText, headerText, StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty()?.First() : null;

                    var hCellSettings = new BRANONOAdvancedScheduleCellDisplaySettings(type, hCell, tr, doc);
                    var dCellSettings = new BRANONOAdvancedScheduleCellDisplaySettings(type, dCell, tr, doc);
                    if (columnSettings == null) {
                        // New columns start with a fixed width equal to the table's current width
                        // and UseFixedWidth on. The byte cast keeps only the low 8 bits, so column
                        // 256 would store 0.
                        ColumnSettings.Add(new BRANONOAdvancedScheduleColumnSettings() {
                            HeaderText = hCell.TextString,
                            GroupHeaderText = "",
                            ColumnIndex = (byte)(col),
                            ColumnWidth = table.Columns[col].Width,
                            FixedWidth = table.Columns[col].Width,
                            UseFixedWidth = true,
                            HeaderDisplaySettings = hCellSettings,
                            DataDisplaySettings = dCellSettings
                        });
                    } else {
                        columnSettings.HeaderDisplaySettings = hCellSettings;
                        columnSettings.DataDisplaySettings = dCellSettings;
                        // A kept column gets fresh display settings, but its width is refreshed
                        // only when it uses a fixed width.
                        if (columnSettings.UseFixedWidth) {
                            columnSettings.FixedWidth = table.Columns[col].Width;
                        }
                    }
                }
            }
            catch (Exception e) {
                DebugAQDLogging.Instance.Log($"Error Initializing Schedule settings: {e}");
            }
        }
        /// <summary>
        /// Resolves the text style of every display settings object held here; null columns or
        /// display settings are skipped.
        /// </summary>
        public void InitializeTextStyleRecords(ScheduleType type, Table table, Transaction tr, Document doc, bool useDefaultTextStyle) {
            LineType = table.Linetype;
            foreach (var column in ColumnSettings) {
                column?.DataDisplaySettings?.InitializeTextStyle(type, tr, doc, useDefaultTextStyle);
                column?.HeaderDisplaySettings?.InitializeTextStyle(type, tr, doc, useDefaultTextStyle);
            }
            GroupHeaderSettings?.DisplaySettings?.InitializeTextStyle(type, tr, doc, useDefaultTextStyle);
            foreach (var overrideSettings in OverrideSettings) {
                overrideSettings?.DisplaySettings?.InitializeTextStyle(type, tr, doc, useDefaultTextStyle);
            }
            TitleRowStyle?.DisplaySettings?.InitializeTextStyle(type, tr, doc, useDefaultTextStyle);
        }
        public List<int> ApplyToTableAndGetFixedWidthColumnIndices(ScheduleType type, Table table, Transaction tr, Document doc, bool allowResize, bool useDefaultTextStyle) {
            List<int> fixedWidthIndices = new List<int>();
            bool isMetric = doc.IsMetric();
            if (table != null) {
                // Opens the table for write only when it is read-only and belongs to a database,
                // and the matching DowngradeOpen at the end runs only in that case.
                bool upgradedToWrite = !table.IsWriteEnabled && table.Database != null;
                if (upgradedToWrite) { table.UpgradeOpen(); }
                if (!IsInitialized) {
                    InitializeTextStyleRecords(type, table, tr, doc, useDefaultTextStyle);
                }

                int columnHeaderRow = -1;
                int groupHeaderRow = -1;
                try {
                    // groupHeaderRow first holds the top header row; it becomes -1 when there is a
                    // single header row, so no group header row is styled.
                    groupHeaderRow = table.Rows.First(p => p.Style.ToRowType() == RowType.HeaderRow).TopRow;
                    columnHeaderRow = table.Rows.Last(p => p.Style.ToRowType() == RowType.HeaderRow).BottomRow;
                    if (groupHeaderRow == columnHeaderRow) { groupHeaderRow = -1; }

                    if (groupHeaderRow != -1 && GroupHeaderSettings != null) {
                        GroupHeaderSettings.ApplyToRow(table.Rows[groupHeaderRow], tr, doc, allowResize);
                    }

                    //apply to merged for settings.
                    var titleRows = from p in table.Rows where p.Style.ToRowType() == RowType.TitleRow select p;
                    // The query is re-evaluated by each Count and ElementAt call. Each title row
                    // is merged into one cell, a non-blank TitleOverride replaces the text in
                    // column 0, and the title display settings style the top-left cell.
                    for (int i = 0; i < titleRows.Count(); i++) {
                        var row = titleRows.ElementAt(i);
                        table.MergeCells(row);
                        if (!string.IsNullOrWhiteSpace(TitleRowStyle.TitleOverride)) { table.Cells[row.TopRow, 0].TextString = TitleRowStyle.TitleOverride; }
                        TitleRowStyle.DisplaySettings.ApplyToCell(row.TopLeft, doc, tr, allowResize);
                    }
                }
                catch (Exception e) {
                    DebugAQDLogging.Instance.Log($"Error in ApplyToTableAndGetFixedWidthColumnIndices : {e}");
                }
                // The loop runs only when a header row was found; each column has its own try, so
                // one failing column does not stop the rest.
                for (int col = 0; columnHeaderRow != -1 && col < table.Columns.Count; col++) {
                    try {
                        var cell = table.Cells[columnHeaderRow, col];
                        // Looks first for AQHeaderText equal to the column Name, then for
                        // HeaderText equal to the header cell text, both ignoring case. The
                        // differing fallback strings keep two nulls from matching, e.g. a null
                        // AQHeaderText becomes "$%$" and a null Name "_$_$".
                        var columnSettings = ColumnSettings.Where(p => string.Equals(p.AQHeaderText ?? "$%$", table.Columns[col].Name ?? "_$_$", StringComparison.OrdinalIgnoreCase))
                            .DefaultIfEmpty()?.First() ?? ColumnSettings.Where(p => string.Equals(p.HeaderText ?? "$%$", cell?.TextString ?? "_#_$", StringComparison.OrdinalIgnoreCase))
                            .DefaultIfEmpty()?.First();
                        if (columnSettings != null && allowResize) {
                            // The width is set and the index returned only when resizing is
                            // allowed, the fixed width is nonzero and UseFixedWidth is on.
                            if (columnSettings.FixedWidth != 0d && columnSettings.UseFixedWidth) {
                                table.Columns[col].Width = columnSettings.FixedWidth;
                                fixedWidthIndices.Add(col);
                            }
                        }
                        // An unmatched column with non-blank header text gets new settings copying
                        // five display fields from the first stored column.
                        if (columnSettings == null) {
                            if (!string.IsNullOrWhiteSpace(cell?.TextString)) {
                                // First throws on an empty column list; the per-column catch logs
                                // it and the column stays unstyled.
                                var templateColumn = ColumnSettings.First();
                                if (templateColumn != null) {
                                    columnSettings = new BRANONOAdvancedScheduleColumnSettings() {
                                        AQHeaderText = cell.TextString,
                                        HeaderText = cell.TextString,
                                        ColumnIndex = (byte)col,
                                        DataDisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings(isMetric) {
                                            FillColor = templateColumn.DataDisplaySettings.FillColor,
                                            TextColor = templateColumn.DataDisplaySettings.TextColor,
                                            TextFormatting = templateColumn.DataDisplaySettings.TextFormatting,
                                            TextStyle = templateColumn.DataDisplaySettings.TextStyle,
                                            TextHeight = templateColumn.DataDisplaySettings.TextHeight
                                        },
                                        HeaderDisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings(isMetric) {
                                            FillColor = templateColumn.HeaderDisplaySettings.FillColor,
                                            TextColor = templateColumn.HeaderDisplaySettings.TextColor,
                                            TextFormatting = templateColumn.HeaderDisplaySettings.TextFormatting,
                                            TextStyle = templateColumn.HeaderDisplaySettings.TextStyle,
                                            TextHeight = templateColumn.HeaderDisplaySettings.TextHeight
                                        }
                                    };
                                    // Adding the entry with AQHeaderText set lets later calls
                                    // match this column by that text.
                                    ColumnSettings.Add(columnSettings);
                                }
                            }
                        }
                        if (columnSettings != null) {
                            for (int row = 0; row < table.Rows.Count; row++) {
                                cell = table.Cells[row, col];
                                // The row type comes from the cell's own style, falling back to
                                // the row's style when the cell's is unknown.
                                var rt = cell.Style.ToRowType();
                                if (rt == RowType.UnknownRow) { rt = table.Rows[row].Style.ToRowType(); }
                                if (rt == RowType.DataRow) {
                                    columnSettings.DataDisplaySettings.ApplyToCell(cell, doc, tr, allowResize);
                                } else {
                                    // Header cells outside the group header row get their text
                                    // replaced by HeaderText and take the header styling; title
                                    // and other rows are left alone here.
                                    if (rt == RowType.HeaderRow && row != groupHeaderRow) {
                                        cell.TextString = columnSettings.HeaderText;
                                        columnSettings.HeaderDisplaySettings.ApplyToCell(cell, doc, tr, allowResize);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e) {
                        DebugAQDLogging.Instance.Log($"Error further inside ApplyToTableAndGetFixedWidthColumnIndices: {e}");
                    }
                }
                // Overrides run after the column pass, so their settings overwrite the column
                // styling on matched cells; each failing cell is logged on its own.
                foreach (var overrideSettings in OverrideSettings) {
                    foreach (var cell in overrideSettings.Selector.Matches(table)) {
                        try {
                            overrideSettings.DisplaySettings.ApplyToCell(cell, doc, tr, allowResize);
                        }
                        catch (Exception e) { DebugAQDLogging.Instance.Log($"Error processing override settings{e}"); }
                    }
                }

                if (upgradedToWrite) { table.DowngradeOpen(); }
            }
            return fixedWidthIndices;
        }
        /// <summary>
        /// Returns true and copies values only when copy is this type; for any other type nothing
        /// changes and false is returned.
        /// </summary>
        public override bool Clone(DrawingDataBase copy) {
            bool result = false;
            if (copy is BRANONOAdvancedScheduleStyleSettings sCopy) {
                base.Clone(sCopy);
                this.IsMetric = sCopy.IsMetric;

                this.LineType = sCopy.LineType;
                this.StyleName = sCopy.StyleName;
                // The title and group header settings objects are shared with the copy, and columns
                // and overrides replace any already present.
                this.TitleRowStyle = sCopy.TitleRowStyle;
                this.GroupHeaderSettings = sCopy.GroupHeaderSettings;
                // The lists receive the same element objects held by copy, so editing a column or
                // override through either instance affects both.
                this.ColumnSettings.Clear();
                this.ColumnSettings.AddRange(sCopy.ColumnSettings);
                this.OverrideSettings.Clear();
                this.OverrideSettings.AddRange(sCopy.OverrideSettings);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Uses the fixed style name rather than one built from a schedule type, and keeps the
        /// current IsMetric when building the new title and group header settings.
        /// </summary>
        protected override bool Defaults() {
            StyleName = "AQSL-AdvancedTableStyle";
            LineType = string.Empty;
            TitleRowStyle = new BRANONOAdvancedScheduleTitleStyleSettings(IsMetric);
            GroupHeaderSettings = new BRANONOAdvancedScheduleGroupHeaderStyleSettings(IsMetric);
            ColumnSettings = new List<BRANONOAdvancedScheduleColumnSettings>();
            OverrideSettings = new List<BRANONOAdvancedScheduleCellStyleOverrideSettings>();
            return true;
        }
    }
}
