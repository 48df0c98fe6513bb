using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Lib;
using FENVALIN.Settings;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FENVALIN.UI.ScheduleSettings
{
    /// <summary>
    /// The schedule settings tab's datasource: the drawing's schedule settings as wrappers, with
    /// the document and transaction the preview tables are built in and the tab's actions.
    /// </summary>
    public class NewScheduleSettingsController : AdvancedScheduleSettingsDatasource
    {
        const string SAMPLE_DATA = "Sample data";

        readonly SettingsEditController __settingsController;

        public Document __doc;
        public Transaction __tr;
        public NewScheduleSettingsControl __settingsControl;

        public NewScheduleSettingsController(SettingsEditController settingsController)
            : base(settingsController.DrawingSettings.NewScheduleSettings, Shared.Cad.ScheduleType.Electrical)
        {
            __settingsController = settingsController;
            __doc = settingsController.Doc;
            __tr = settingsController.Tr;
        }

        /// <summary>
        /// Setting the schedule type lists that type's schedules.
        /// </summary>
        public new ScheduleType ScheduleType
        {
            get => base.ScheduleType;
            set => InitForScheduleType(value);
        }

        public Guid BRANONOProjectId => __settingsController.BRANONOProjectId;

        public bool HasColumnSettings => Selected?.SubtableSettings.Any(p => p.StyleSettings.ColumnSettings.Any()) == true;

        public void SetControl(NewScheduleSettingsControl control)
        {
            __settingsControl = control;
        }

        /// <summary>
        /// An empty table in the temporary default table style, on the schedule layer of the current
        /// type; it is not added to the drawing.
        /// </summary>
        public Table GetDefaultTable()
        {
            var layers = __settingsController.DrawingSettings.LayerSettings;
            return new Table
            {
                TableStyle = ScheduleStyleCreation.GetTempDefaultTableStyle(__tr, __doc.Database),
                LayerId = layers.GetLayerOrCreateDefault(__doc, layers.GetScheduleLayer(ScheduleType), layers.GetDefaultScheduleLayer(ScheduleType), __tr)
            };
        }

        /// <summary>
        /// One preview table per subtable of the selected schedule, in priority order, with the
        /// subtable's look applied.
        /// </summary>
        public Dictionary<Guid, Table> GetSampleDataTables()
        {
            var result = new Dictionary<Guid, Table>();
            foreach (var subtable in Selected?.PriorityOrder() ?? Enumerable.Empty<AdvancedScheduleSubtableSettingsWrapper>())
            {
                var style = subtable.Settings.StyleSettings;
                var table = FillSampleTable(GetDefaultTable(), style);
                style.ApplyToTableAndGetFixedWidthColumnIndices(ScheduleType, table, __tr, __doc, true, false);
                result[subtable.SubTableId] = table;
            }
            return result;
        }

        public void AddNewScheduleSettings()
        {
            var isMetric = __doc.IsMetric();
            var settings = new BRANONOAdvancedScheduleTypeSettings(ScheduleType, false, isMetric);
            settings.SubtableSettings.Add(new BRANONOAdvancedScheduleSubtableSettings(isMetric) { ScheduleType = ScheduleType });
            AddScheduleTypeSettings(settings, true);
            InitForScheduleType(ScheduleType);
        }

        public void DeleteNewScheduleSettings()
        {
            if (Selected is not null)
            {
                RemoveScheduleTypeSettings(Selected, __doc.IsMetric());
                InitForScheduleType(ScheduleType);
            }
        }

        /// <summary>
        /// Reads the look of each subtable from the drawing's table style for the schedule type.
        /// </summary>
        public void LoadFromStyle()
        {
            foreach (var subtable in Selected?.SubtableSettings ?? new List<AdvancedScheduleSubtableSettingsWrapper>())
            {
                var style = subtable.Settings.StyleSettings;
                using (var table = FillSampleTable(new Table { TableStyle = ScheduleStyleCreation.CreateNewTableStyle(__tr, __doc.Database, ScheduleType) }, style))
                {
                    style.Initialize(table, ScheduleType, __tr, __doc);
                }
                subtable.StyleSettings = new AdvancedScheduleStyleSettingsWrapper(style);
            }
        }

        public void ForceCaps()
        {
            Selected?.SetCaps();
        }

        /// <summary>
        /// Asks for the text heights of the selected schedule; false when the dialog is cancelled.
        /// </summary>
        public bool AdjustTextSizes(NewScheduleTypeSettingsControl control)
        {
            var textSizes = new TextSizeControl(Selected?.CurrentSubtable, __doc.IsMetric());
            var window = new Window
            {
                Content = textSizes,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = control.GetParentOfType<Window>()
            };
            if (window.ShowDialog() == true && Selected is not null)
            {
                Selected.SetHeights(textSizes.Result);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lays the columns of a subtable look out in the table: the title, the group header row
        /// when a column has a group header, the column headers and one row of sample data.
        /// </summary>
        Table FillSampleTable(Table table, BRANONOAdvancedScheduleStyleSettings style)
        {
            var columns = style.ColumnSettings.OrderBy(p => p.ColumnIndex).ToList();
            int headerRows = columns.Any(p => !string.IsNullOrWhiteSpace(p.GroupHeaderText)) ? 3 : 2;
            int columnCount = Math.Max(1, columns.Count);
            var scale = __doc.Database.GetTableScaleForDB();

            table.InsertRows(0, 0.5 * scale, headerRows + 1);
            table.InsertColumns(0, 5 * scale, columnCount);
            if (table.Rows.Count > headerRows + 1)
            {
                table.DeleteRows(headerRows + 1, table.Rows.Count - headerRows - 1);
            }
            if (table.Columns.Count > columnCount)
            {
                table.DeleteColumns(columnCount, table.Columns.Count - columnCount);
            }

            table.MergeCells(table.Rows[0]);
            table.Rows[0].Style = RowType.TitleRow.ToStyleName();
            table.Cells[0, 0].TextString = string.IsNullOrWhiteSpace(style.TitleRowStyle?.TitleOverride) ? $"{ScheduleType} Schedule" : style.TitleRowStyle.TitleOverride;
            for (int row = 1; row < headerRows; row++)
            {
                table.Rows[row].Style = RowType.HeaderRow.ToStyleName();
            }
            table.Rows[headerRows].Style = RowType.DataRow.ToStyleName();

            for (int col = 0; col < columns.Count; col++)
            {
                table.Columns[col].Name = columns[col].AQHeaderText;
                table.Cells[headerRows - 1, col].TextString = columns[col].HeaderText;
                table.Cells[headerRows, col].TextString = SAMPLE_DATA;
            }

            if (headerRows == 3)
            {
                // Neighbouring columns with the same group header share one merged cell.
                int start = 0;
                for (int col = 1; col <= columns.Count; col++)
                {
                    if (col == columns.Count || columns[col].GroupHeaderText != columns[start].GroupHeaderText)
                    {
                        if (col - 1 > start)
                        {
                            table.MergeCells(CellRange.Create(table, 1, start, 1, col - 1));
                        }
                        table.Cells[1, start].TextString = columns[start].GroupHeaderText ?? string.Empty;
                        start = col;
                    }
                }
            }
            return table;
        }
    }
}
