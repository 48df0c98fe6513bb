/*
 * Builds and refreshes AutoCAD table entities that show schedule data.
 * GetSettingsAdjustedScheduleData turns the schedule's column definitions and raw value rows into
 * a request object, optionally repeating the item number column at the end, prefixing item numbers
 * and filling blank cells with dashes. GenerateTable lays that request out as a new table with a
 * title row, an optional group header row and a column header row, styles and sizes it, and adds
 * it to the current space only after the user places it. UpdateExistingSubtable rewrites an
 * existing table in place while its column layout still matches, returning false when a new table
 * should be inserted instead.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FENVALIN.Data;
using FENVALIN.Settings;
using FENVALIN.UI;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Exception = System.Exception;

namespace FENVALIN.Lib
{
    /// <summary>
    /// Holds no fields; every call works only on the settings, drawing data, document and
    /// transaction it is given.
    /// </summary>
    public static class DynamicScheduleGen
    {
        /// <summary>
        /// Produces the request that GenerateTable consumes. The incoming values arrays are copied
        /// row by row, so the caller's arrays are never changed. When e.ScheduleData is null an
        /// empty request is returned instead of null.
        /// </summary>
        public static UtilityScheduleRequestData GetSettingsAdjustedScheduleData(DrawScheduleEventArgs e, string[][] values, BRANONOAdvancedScheduleSubtableSettings settings, BRANONODrawingSettings drawingSettings)
        {
            UtilityScheduleRequestData usrd = null;
            if (e.ScheduleData != null)
            {
                List<List<string>> values2 = new List<List<string>>();

                // Both options need a known item number column; without one, neither the repeat
                // nor the prefix happens, whatever the settings say.
                var shouldCopyItemNumberColumn = settings.RepeatItemNumberColumn && e.ScheduleData.ItemNumberColumn.HasValue;
                var shouldPrefixSchedules = settings.PrefixSchedules && e.ScheduleData.ItemNumberColumn.HasValue;

                usrd = new UtilityScheduleRequestData
                {
                    IsPartial = e.ScheduleData.IsPartial,
                    ItemNumberColumn = e.ScheduleData.ItemNumberColumn,
                    ProjectId = e.ScheduleData.ProjectId,
                    Title = e.ScheduleData.Title,
                    Type = e.ScheduleData.Type,
                    Columns = new List<ScheduleColumns>()
                };
                // Columns is a new list, so appending the repeated column below does not touch
                // e.ScheduleData.Columns.
                usrd.Columns.AddRange(e.ScheduleData.Columns);
                foreach (var val in values)
                {
                    values2.Add(val.ToList());
                }

                // The repeated column goes last, and each row gets a copy of its own item number
                // cell at the end, keeping column and cell counts aligned. A row shorter than the
                // item number index makes the indexer throw here.
                if (shouldCopyItemNumberColumn)
                {
                    usrd.Columns.Add(e.ScheduleData.Columns[e.ScheduleData.ItemNumberColumn.Value]);
                    foreach (var val2 in values2)
                    {
                        val2.Add(val2[e.ScheduleData.ItemNumberColumn.Value]);
                    }
                }

                // These arrays are fresh copies, so the prefix and dash edits below change only
                // the returned values.
                var valuesFinal = values2.Select(p => p.ToArray()).ToArray();
                if (shouldPrefixSchedules || settings.DashInEmptyCells)
                {
                    var pfx = CadScheduleExtensions.GetScheduleItemPrefix(drawingSettings, e.ScheduleData.Type);
                    // The -1 fallback is never used for indexing, because shouldPrefixSchedules
                    // already requires ItemNumberColumn to have a value.
                    var itemNumberColumn = e.ScheduleData.ItemNumberColumn ?? -1;
                    // The repeated column was appended last, so its index is the final column
                    // index; -1 disables the second prefix pass when nothing was repeated.
                    var secondItemNumberColumn = shouldCopyItemNumberColumn ? usrd.Columns.Count - 1 : -1;
                    for (var i = 0; i < valuesFinal.Length; i++)
                    {
                        var row = valuesFinal[i];
                        // Rows too short to hold the item number column are skipped rather than
                        // indexed.
                        if (shouldPrefixSchedules && row.Length > itemNumberColumn)
                        {
                            var iivalue2 = row[itemNumberColumn] ?? string.Empty;
                            // Blank item numbers get no prefix, and a null cell becomes an empty
                            // string. Example: with prefix "P", "12" becomes "P12" while "" stays
                            // "".
                            row[itemNumberColumn] = (string.IsNullOrWhiteSpace(iivalue2) ? "" : pfx) + iivalue2;
                        }
                        if (shouldPrefixSchedules && secondItemNumberColumn > -1 && row.Length > secondItemNumberColumn)
                        {
                            var iivalue = row[secondItemNumberColumn] ?? string.Empty;
                            row[secondItemNumberColumn] = (string.IsNullOrWhiteSpace(iivalue) ? "" : pfx) + iivalue;
                        }
                        // This runs after prefixing, so a blank item number turns into "-" and not
                        // into a prefixed value.
                        if (settings.DashInEmptyCells)
                        {
                            for (var j = 0; j < row.Length; j++)
                            {
                                if (string.IsNullOrWhiteSpace(row[j])) { row[j] = "-"; }
                            }
                        }
                    }
                }

                usrd.Values = valuesFinal;
            }

            return usrd ?? new UtilityScheduleRequestData();
        }

        /// <summary>
        /// Creates a table with row 0 as the merged title, then an optional group header row, then
        /// the column header row, then one row per value row. The table joins the database only if
        /// the placement jig returns OK, but it is returned either way.
        /// </summary>
        public static Table GenerateTable(ObjectId scheduleLayer, UtilityScheduleRequestData usrd, BRANONODrawingData data, BRANONODrawingSettings settings, BRANONOAdvancedScheduleSubtableSettings subtableSettings, Document doc, Transaction tr)
        {
            Table t = new Table
            {
                TableStyle = ScheduleStyleCreation.CreateNewTableStyle(tr, doc.Database, subtableSettings.ScheduleType)
            };

            // Any column with a non-blank group header adds a group header row. Example: 4 value
            // rows with groups give 4 + 3 = 7 rows, without groups 4 + 2 = 6.
            bool hasGroupHeaders = usrd?.Columns?.Any(p => !string.IsNullOrWhiteSpace(p.GroupHeader)) ?? false;
            int gheaderOffset = hasGroupHeaders ? 3 : 2;
            int rows = usrd.Values.Length + gheaderOffset;
            // GetSettingsAdjustedScheduleData has already added any repeated item column, so this
            // count matches a value row.
            int columns = usrd.Columns.Count();
            string subtableTitle = string.IsNullOrWhiteSpace(subtableSettings.StyleSettings.TitleRowStyle.TitleOverride) ? usrd.Title : subtableSettings.StyleSettings.TitleRowStyle.TitleOverride;

            Dictionary<int, BRANONOAdvancedScheduleColumnSettings> sysLookup = new Dictionary<int, BRANONOAdvancedScheduleColumnSettings>();
            List<int> starCols = new List<int>();
            bool makingDefaultColSettings = false;
            // Writes values from column 0 onward and sets the row style; cells past the end of
            // values are left untouched.
            void setRowValues(int row, string[] values, RowType rowType)
            {
                t.Rows[row].Style = rowType.ToStyleName();
                for (int i = 0; i < values.Length; i++)
                {
                    t.Cells[row, i].TextString = values[i];
                }
            }
            // The title row is inserted on its own so it can be taller (0.5 × scale) than the
            // other rows (0.3 × scale). At least one column is inserted even when there are no
            // columns.
            t.InsertRows(0, 0.5 * CadUtil.GetTableScaleForDB(doc.Database), 1);
            t.InsertRows(1, 0.3 * CadUtil.GetTableScaleForDB(doc.Database), rows - 1);
            t.InsertColumns(0, 5 * CadUtil.GetTableScaleForDB(doc.Database), Math.Max(1, columns));

            t.MergeCells(t.Rows[0]);
            t.Rows[0].Style = RowType.TitleRow.ToStyleName();

            t.Cells[0, 0].TextString = (string.IsNullOrWhiteSpace(subtableTitle) ? "TITLE" : subtableTitle);

            // With no stored column settings, defaults are built and added to subtableSettings, so
            // the caller's settings object gains one entry per column. makingDefaultColSettings is
            // passed on to the styling step so it can tell this case apart.
            if (!subtableSettings.StyleSettings.ColumnSettings.Any())
            {
                makingDefaultColSettings = true;
                var groupHeader = "";
                for (int c = 0; c < usrd.Columns.Count; c++)
                {
                    var originalColumn = usrd.Columns[c];
                    var originalHeaderValue = usrd.Columns[c].OriginalHeader;
                    BRANONOAdvancedScheduleColumnSettings columnSettings = new BRANONOAdvancedScheduleColumnSettings
                    {
                        AQHeaderText = originalHeaderValue,
                        GroupHeaderText = (!string.IsNullOrWhiteSpace(originalColumn.GroupHeader)) ? originalColumn.GroupHeader :
                        (originalColumn.Header == "*" ? groupHeader : ""),
                        ColumnIndex = (byte)c,
                        HeaderText = string.IsNullOrWhiteSpace(originalColumn.Header?.Replace("*", "")) ? originalHeaderValue : originalColumn.Header,
                        UseFixedWidth = false
                    };
                    subtableSettings.StyleSettings.ColumnSettings.Add(columnSettings);
                    // Only non-"*" columns update the carried group, so a run of "*" columns all
                    // inherit the same one.
                    if (originalColumn.Header != "*")
                    {
                        groupHeader = originalColumn.GroupHeader ?? string.Empty;
                    }
                }

            }

            for (int c = 0; c < usrd.Columns.Count; c++)
            {
                var header = usrd.Columns[c].OriginalHeader;

                t.Columns[c].Name = header;

                // Each table column is mapped to the first settings entry whose AQHeaderText
                // equals its original header, or to null when none matches. Two columns sharing a
                // header, such as a repeated item number column, share one entry.
                sysLookup.Add(c, subtableSettings.StyleSettings.ColumnSettings.Where(p => p.AQHeaderText == header).DefaultIfEmpty(null).First());
                if (usrd.Columns[c].Header == "*")
                {
                    starCols.Add(c);
                }
            }

            List<string> headerDT = new List<string>();
            for (int i = 0; i < sysLookup.Count; i++)
            {
                BRANONOAdvancedScheduleColumnSettings ss = sysLookup[i];
                // Stored header text wins unless it is blank once "*" characters are removed;
                // otherwise the original header is shown.
                string headerText = !string.IsNullOrWhiteSpace(ss?.HeaderText?.Replace("*", "")) ? ss.HeaderText : usrd.Columns[i].OriginalHeader;
                headerDT.Add(headerText);
            }

            // Builds the group header row by merging each run of adjacent columns that share a
            // group. Example: groups A, A, B merge columns 0–1 under "A"; the final B run is
            // merged after the loop.
            if (gheaderOffset == 3)
            {
                t.Rows[1].Style = RowType.HeaderRow.ToStyleName();
                string groupHeader = "";
                int startGroupHeaderCol = 0;
                for (int i = 0; i < columns; i++)
                {
                    string columnGroupHeader = starCols.Contains(i) ? groupHeader
                                    : i < usrd.Columns.Count ? usrd.Columns[i].GroupHeader : "";
                    // A change of group closes the previous run. On column 0 nothing is merged,
                    // and the empty text written to cell 0 is overwritten when that run closes.
                    if (columnGroupHeader != groupHeader)
                    {
                        if (i > 0)
                        {
                            t.MergeCells(CellRange.Create(t, 1, startGroupHeaderCol, 1, i - 1));
                        }
                        t.Cells[1, startGroupHeaderCol].SetValue(groupHeader, ParseOption.ParseOptionNone);
                        groupHeader = columnGroupHeader;
                        startGroupHeaderCol = i;
                    }
                }
                // The last run never meets a change inside the loop, so it is merged and labeled
                // here.
                t.MergeCells(CellRange.Create(t, 1, startGroupHeaderCol, 1, columns - 1));
                t.Cells[1, startGroupHeaderCol].SetValue(groupHeader, ParseOption.ParseOptionNone);
            }
            // The column header row always sits just above the first data row: row 1 without group
            // headers, row 2 with them.
            setRowValues(gheaderOffset - 1, headerDT.ToArray(), RowType.HeaderRow);
            // Every value row is written into its own table row below the headers, with row
            // styling applied.
            for (int r = 0; r < usrd.Values.Length; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    setRowValues(r + gheaderOffset, usrd.Values[r], RowType.DataRow);
                }
            }
            // Trims rows and columns beyond those computed above. Column count follows the first
            // value row, or the number of column settings when there are no value rows.
            if (t.Rows.Count > rows) { t.DeleteRows(rows, t.Rows.Count - rows); }
            if (usrd.Values.Length > 0 && t.Columns.Count > usrd.Values[0].Length) { t.DeleteColumns(usrd.Values[0].Length, (t.Columns.Count) - usrd.Values[0].Length); }
            else if (usrd.Values.Length == 0 && t.Columns.Count > subtableSettings.StyleSettings.ColumnSettings.Count()) { t.DeleteColumns(subtableSettings.StyleSettings.ColumnSettings.Count(), t.Columns.Count - subtableSettings.StyleSettings.ColumnSettings.Count()); }

            // Styling runs before fitting, so the fit uses the applied styles and leaves the
            // returned fixed-width columns at their set width.
            var fixedWidthIndexes = subtableSettings.StyleSettings.ApplyToTableAndGetFixedWidthColumnIndices(usrd.Type, t, tr, doc, true, makingDefaultColSettings);
            var tableStyle = tr.GetObject(t.TableStyle, OpenMode.ForRead) as TableStyle;
            CadUtil.FitTableToContent(t, tableStyle, 5, gheaderOffset, CadUtil.GetTableScaleForDB(doc.Database), fixedWidthIndexes);
            t.Visible = true;

            // In paper space the table is scaled about its own center by the database's down-scale
            // factor before placement.
            if (CadUtil.IsPaperSpace(doc.Database))
            {
                t.TransformBy(Matrix3d.Scaling(CadUtil.GetTableDownScale(doc.Database), t.GeometricExtents.Center()));
            }

            // The current space is opened for write in the outer transaction, while the append
            // happens inside a nested transaction that is committed only on OK. On cancel the
            // table is never appended.
            var cs = doc.Database.GetCurrentSpace(tr);
            cs.UpgradeOpen();
            using (var trLoc = doc.Database.TransactionManager.StartTransaction())
            {
                if (TableOutlineLocationJig.RunTableOutlineLocationJig(trLoc, doc, doc.Database, t) == PromptStatus.OK)
                {

                    cs.AppendEntity(t);
                    t.LayerId = scheduleLayer;
                    trLoc.AddNewlyCreatedDBObject(t, true);
                    trLoc.Commit();
                }
            }
            doc.Database.TransactionManager.QueueForGraphicsFlush();
            return t;
        }

        /// <summary>
        /// Returns true only when the table was rewritten in place. It returns false when no
        /// schedule data is stored under the table's handle, when the table has fewer than two
        /// rows, when the layer is locked or frozen, when columns were removed or changed count,
        /// when the user or the stored preference chooses insert, or when any exception is thrown.
        /// </summary>
        public static bool UpdateExistingSubtable(bool fromSettings, Table table, List<ScheduleColumns> columns, string[][] values, BRANONODrawingData data, BRANONODrawingSettings settings, BRANONOAdvancedScheduleSubtableSettings subtableSettings, Document doc, Transaction tr)
        {
            var madeItToUpdate = false;

            if (table != null)
            {
                // A handle of -1 is treated as having no stored schedule.
                if (table.ObjectId.ToHandle() is long handle && handle != -1)
                {
                    if (data?.AdvancedScheduleDataDictionary.GetOrDefault(handle) is BRANONOAdvancedScheduleData schedule && schedule != null && table.Rows.Count >= 2)
                    {
                        if (CadStylesLayersExtensions.IsLayerLockedOrFrozen(table.LayerId, tr))
                        {
                            AQDMessageBox.Show($"The schedule layer ({table.Layer}) is currently locked or frozen.", "Schedule Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            try
                            {
                                // Three header rows are used only when the stored schedule had
                                // three and some current column still has a group header;
                                // otherwise two.
                                var scheduleHeaderOffset = schedule.NumberOfHeaderRows == 3 && columns.Any(p => !string.IsNullOrEmpty(p.GroupHeader)) ? 3 : 2;
                                var tableColumnLookup = new Dictionary<string, List<int>>();

                                var removedColumns = new List<string>();
                                var recountedColumns = new List<string>();

                                var newColumns = new List<string>();

                                table.UpgradeOpen();
                                // Groups table column indices by column name, since a name can
                                // appear more than once. Example: a repeated item number column
                                // gives one name with two indices.
                                for (var c = 0; c < table.Columns.Count; c++)
                                {
                                    var headerName = table.Columns[c].Name?.ToString() ?? "";
                                    if (!tableColumnLookup.ContainsKey(headerName))
                                    {
                                        tableColumnLookup.Add(headerName, new List<int>());
                                    }
                                    tableColumnLookup[headerName].Add(c);
                                }
                                foreach (var key in tableColumnLookup.Keys)
                                {
                                    // A name whose count differs from the incoming columns is
                                    // either recounted (still present) or removed (gone entirely).
                                    // Either case blocks updating in place.
                                    if (columns.Where(p => p.OriginalHeader == key).Count() != tableColumnLookup[key].Count)
                                    {
                                        if (columns.Any(p => p.OriginalHeader == key))
                                        {
                                            recountedColumns.Add(key);
                                        }
                                        else
                                        {
                                            removedColumns.Add(key);
                                        }
                                    }
                                }
                                // Incoming columns whose header has no table column are new; they
                                // alone do not block the update.
                                foreach (var originalColumn in columns)
                                {
                                    if (!tableColumnLookup.ContainsKey(originalColumn.OriginalHeader))
                                    {
                                        newColumns.Add(originalColumn.OriginalHeader);
                                    }
                                }

                                if (removedColumns.Any() || recountedColumns.Any())
                                {
                                    AQDMessageBox.Show("The schedule format has changed. " + (fromSettings ? "Please update the preview tables to see the change." : "A new schedule will be inserted."));
                                }
                                else
                                {
                                    bool shouldInsert = false;

                                    // A stored preference decides silently. Without one the user
                                    // is asked, and the answer is saved for next time. If the
                                    // dialog returns null, shouldInsert stays false and the table
                                    // is updated.
                                    if (newColumns.Any())
                                    {
                                        var updateWhenAdded = doc.GetUpdateScheduleWhenColumnsAdded(tr);
                                        if (updateWhenAdded.HasValue)
                                        {
                                            shouldInsert = !updateWhenAdded.Value;
                                        }
                                        else
                                        {
                                            string errorMsg = $"There are columns in your AQ Project that are not in your existing schedule: {Environment.NewLine}{string.Join(", ", newColumns).TrimEnd(',', ' ')}{Environment.NewLine}{Environment.NewLine} Do you want to update the data in your existing table or insert a new table?";
                                            var buttons = new List<AQDMessageBoxButton>();
                                            var update = new AQDMessageBoxButton("Update Table") { Tag = "UpdateAlways" };
                                            var insert = new AQDMessageBoxButton("Insert Table") { Tag = "InsertAlways" };
                                            buttons.Add(update);
                                            buttons.Add(insert);
                                            var result = AQDMessageBox.Show(errorMsg, "AQ Schedule Column Mismatch", buttons, MessageBoxImage.Question, update);
                                            if (result != null)
                                            {
                                                shouldInsert = result != update;
                                                // Update maps to true, Insert to false, and any
                                                // other result to null, which is saved as no
                                                // preference.
                                                updateWhenAdded = (result == update ? true : result == insert ? false : (bool?)null);
                                                // Remember whether or not to not warn about cases where new columns are added 
                                                doc.SetUpdateScheduleWhenColumnsAdded(updateWhenAdded, tr);
                                            }

                                        }
                                    }
                                    if (!shouldInsert)
                                    {
                                        // If the table is too longer than the values array, add rows as needed. If it's too short, delete rows, but keep the floor of scheduleHeaderOffset
                                        if (table.Rows.Count - scheduleHeaderOffset < values.Length)
                                        {
                                            // Fewer rows, insert more
                                            table.InsertRowsAndInherit(table.Rows.Count, Math.Min(scheduleHeaderOffset, table.Rows.Count - 1), values.Length - (table.Rows.Count - scheduleHeaderOffset));
                                        }
                                        else if (table.Rows.Count - scheduleHeaderOffset > values.Length)
                                        {
                                            table.DeleteRows(values.Length + scheduleHeaderOffset, (table.Rows.Count - scheduleHeaderOffset) - values.Length);
                                        }
                                        // Only columns already in the table are filled, so new
                                        // incoming columns are not added to it. The i-th table
                                        // column with a name takes the i-th incoming column with
                                        // that name.
                                        foreach (var columnName in tableColumnLookup.Keys)
                                        {
                                            var columnsInTable = tableColumnLookup[columnName];
                                            List<int> valueIndexesForColumn = new List<int>();
                                            for (int vi = 0; vi < columns.Count; vi++)
                                            {
                                                if (columns[vi].OriginalHeader == columnName)
                                                {
                                                    valueIndexesForColumn.Add(vi);
                                                }
                                            }
                                            // Counts are compared again per name; a mismatch
                                            // switches to insert and skips writing that name and
                                            // any later name.
                                            shouldInsert |= columnsInTable.Count != valueIndexesForColumn.Count;
                                            if (!shouldInsert)
                                            {
                                                for (int i = 0; i < columnsInTable.Count; i++)
                                                {
                                                    BRANONOAdvancedScheduleColumnSettings columnSettings = null;
                                                    try
                                                    {
                                                        // A missing settings entry gives null, and then the
                                                        // column name is used as header text.
                                                        columnSettings = subtableSettings.StyleSettings.ColumnSettings.Where(p => p.AQHeaderText == columnName).DefaultIfEmpty(null).First();
                                                    }
                                                    catch { }
                                                    var headerText = (columnSettings != null && !String.IsNullOrEmpty(columnSettings.HeaderText)) ? columnSettings.HeaderText : columnName;
                                                    table.Cells[scheduleHeaderOffset - 1, columnsInTable[i]].Value = headerText;
                                                    for (int j = 0; j < values.Length; j++)
                                                    {
                                                        var val = values[j];
                                                        table.Cells[j + scheduleHeaderOffset, columnsInTable[i]].Value = val[valueIndexesForColumn[i]];
                                                    }
                                                }
                                            }
                                        }
                                        // Styles are reapplied after the values are written, and
                                        // then the table block is recomputed so the drawing shows
                                        // the changes.
                                        subtableSettings.StyleSettings.ApplyToTableAndGetFixedWidthColumnIndices(subtableSettings.ScheduleType, table, tr, doc, false, false);
                                        table.RecomputeTableBlock(true);
                                    }
                                    // Exceptions caught after this point would still leave the
                                    // table changed but the result false; an exception before it
                                    // keeps the result false.
                                    madeItToUpdate = !shouldInsert;
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            return madeItToUpdate;
        }
    }
}
