/*
 * Builds the settings panel for one schedule type: a live preview of sample tables, a wait
 * overlay, and buttons that edit the selected schedule's column settings through the controller.
 * The controller is set through Datasource and also becomes the DataContext; Initialize runs once
 * on first load and again after settings are added or deleted. Loading from AQ opens the project
 * over IPC and polls until it is ready. It then requests the schedule and handles the reply in a
 * one-shot event handler. That handler rebuilds a sample table and the column settings on the UI
 * thread, then rebinds the settings control.
 */
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Lib;
using FENVALIN.Settings;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace FENVALIN.UI.ScheduleSettings
{
    /// <summary>
    /// Interaction logic for NewScheduleTypeSettingsControl.xaml
    /// </summary>
    public partial class NewScheduleTypeSettingsControl : UserControl
    {
        /// <summary>
        /// Set only at the end of Initialize, so selection changes raised while the first preview
        /// is being built do not trigger a rebind.
        /// </summary>
        bool __isInitialized = false;
        NewScheduleSettingsController __controller;
        /// <summary>
        /// The setter also makes the controller the DataContext, so XAML bindings follow whichever
        /// controller was assigned last.
        /// </summary>
        public NewScheduleSettingsController Datasource
        {
            get => __controller;
            set
            {
                __controller = value;
                DataContext = __controller;
            }
        }

        public NewScheduleTypeSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The Loaded handler removes itself before calling Initialize. The preview is therefore
        /// built once, when the control is first loaded and ActualHeight is available for sizing
        /// the tables.
        /// </summary>
        public NewScheduleTypeSettingsControl(NewScheduleSettingsController controller) : this()
        {
            Datasource = controller;

            void loaded(object s, System.Windows.RoutedEventArgs ea)
            {
                Loaded -= loaded;
                Initialize();
            }


            Loaded += loaded;
        }

        /// <summary>
        /// Shows the wait overlay, refreshes the button states, then replaces the preview content.
        /// The content is either one row per sample table or a single placeholder TextBlock
        /// explaining why there is no preview. A schedule that is missing or read-only counts as
        /// read-only, so no tables are built for it.
        /// </summary>
        private void Initialize()
        {
            SetWaitingStatus(true);

            ToggleProjectAndScheduleDataStatus();

            var tableDisplayControls = new List<NewScheduleTableDisplayControl>();

            bool isReadOnly = __controller.Selected?.IsReadOnlyDefault ?? true;
            if (!isReadOnly)
            {
                // Math.Min caps this at 1. Because tableDisplayControls is still empty here,
                // sample tables are fetched only when the selected schedule has at least one
                // subtable setting.
                int subTablesToDisplay = Math.Min(1, __controller.Selected?.SubtableSettings.Count ?? 0);
                if (__controller.HasColumnSettings && tableDisplayControls.Count < subTablesToDisplay)
                {
                    var sampleTables = __controller.GetSampleDataTables();
                    foreach (var sampleTable in sampleTables)
                    {
                        tableDisplayControls.Add(GetTableDisplayControl(sampleTable.Value, sampleTable.Key));
                    }
                }

                // Existing table controls are disposed before the old content is dropped; this
                // happens only on the editable path.
                if (this.pnlpreview.Content is not null) // The preview contains child tables. They need to be disposed.
                {
                    var childTables = this.pnlpreview.GetChildrenOfType<NewScheduleTableDisplayControl>(true).ToArray();
                    foreach (var table in childTables)
                    {
                        table.Dispose();
                    }
                }
            }

            this.pnlpreview.Content = null;
            var previewGrid = new Grid();
            // Each non-null control gets an auto-height row at its own list index. A null entry
            // leaves its index unused rather than shifting later tables up.
            if (tableDisplayControls.Any(p => p is not null))
            {
                for (int i = 0; i < tableDisplayControls.Count; i++)
                {
                    var tableContent = tableDisplayControls[i];

                    if (tableContent is not null)
                    {
                        previewGrid.RowDefinitions.Add(new RowDefinition() { Height = new System.Windows.GridLength(0, System.Windows.GridUnitType.Auto) });
                        tableContent.SetValue(Grid.RowProperty, i);
                        previewGrid.Children.Add(tableContent);
                    }

                }
            }
            else
            {
                // The message is chosen in order: read-only schedule, then no linked project
                // (empty project id), then a project that simply has no loaded data.
                var noData = new TextBlock() { Text = isReadOnly ? "The default schedule is read only. Create a new schedule to modify settings." : (__controller.BRANONOProjectId == Guid.Empty ? "Link this drawing to a project to load schedule data." : "Load schedule from AQ to enable preview and settings edit."), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black), FontWeight = System.Windows.FontWeights.Bold, FontSize = 18, Margin = new System.Windows.Thickness(5) };
                previewGrid.Children.Add(noData);
            }

            this.pnlpreview.Content = previewGrid;
            this.__isInitialized = true;

            SetWaitingStatus(false);
            this.InvalidateVisual();
        }

        /// <summary>
        /// Chooses the overlay's Activate or Deactivate method as a delegate and calls it.
        /// </summary>
        public void SetWaitingStatus(bool isWaiting)
        {
            (isWaiting ? (Action)pnlWait.Activate : (Action)pnlWait.Deactivate)();
        }

        /// <summary>
        /// Sleeps on a new background thread, then queues the action on the UI dispatcher. The
        /// click handlers use this so the wait overlay can render before the rebind runs.
        /// </summary>
        void Delay(int milliseconds, Action action)
        {
            new Thread(() =>
            {
                Thread.Sleep(milliseconds);
                this.pnlWait.Dispatcher.BeginInvoke(action);
            }).Start();
        }

        /// <summary>
        /// When nothing is selected yet, picks the first schedule that owns a subtable with this
        /// id. Failing that it takes the first schedule of the type, or null if there are none, in
        /// which case no control is returned. The subtable settings fall back to the schedule's
        /// CurrentSubtable when no id matches. Table height is the control's height minus 75.
        /// </summary>
        NewScheduleTableDisplayControl? GetTableDisplayControl(Table t, Guid subtableId)
        {
            NewScheduleTableDisplayControl? tableContent = null;
            if (this.__controller.Selected is null)
            {
                this.__controller.Selected = this.__controller.SchedulesForType.Where(p => p.SubtableSettings.Any(q => q.SubTableId == subtableId)).DefaultIfEmpty(this.__controller.SchedulesForType.DefaultIfEmpty().First()).First();
            }

            if (this.__controller.Selected is not null)
            {
                tableContent = new NewScheduleTableDisplayControl();
                var availableheight = this.ActualHeight - 75;
                tableContent.Init(t, this.__controller, this.__controller.Selected.SubtableSettings.Where(p => p.SubTableId == subtableId).DefaultIfEmpty(this.__controller.Selected.CurrentSubtable).First()!, availableheight);
            }

            return tableContent;
        }

        /// <summary>
        /// Updates the fields and buttons related to the data status
        /// </summary>
        public void ToggleProjectAndScheduleDataStatus()
        {
            // Queued on the dispatcher, so callers on any thread can request a refresh.
            Dispatcher.BeginInvokeAction(ToggleProjectAndScheduleDataStatusInternal);

            void ToggleProjectAndScheduleDataStatusInternal()
            {
                bool hasProject = (this.__controller?.BRANONOProjectId ?? Guid.Empty) != Guid.Empty;
                bool scheduleIsEditable = !(this.__controller?.Selected?.IsReadOnlyDefault ?? true);
                // Settings-dependent buttons need a linked project, an editable schedule, and at
                // least one column setting with nonblank AQ header text, which the AQ load fills
                // in.
                bool hasSettings = hasProject && scheduleIsEditable && this.__controller.Selected is not null && this.__controller.Selected.SubtableSettings.Any(p => p.StyleSettings?.ColumnSettings?.Any(q => !string.IsNullOrWhiteSpace(q.AQHeaderText)) == true);

                this.btnLoadDataFromAQ.IsEnabled = hasProject && scheduleIsEditable;
                this.btnLoadDataFromAQ.ToolTip = "Load column list from AQ";
                this.btnLoadDataFromAQ.Content = "Load column list from AQ";

                this.btnAdjustTextSize.IsEnabled = hasSettings;
                this.btnForceCaps.IsEnabled = hasSettings;

                this.btnLoadFromStyle.IsEnabled = hasSettings;
                this.btnLoadFromStyle.ToolTip = $"Load from CAD Table Style (AQSL-{__controller.ScheduleType}TableStyle)";

                var grid = this.pnlpreview?.Content as Grid;
                // A preview holding exactly one TextBlock is the placeholder built by Initialize;
                // its text is updated to match the current state.
                if (grid?.Children?.Count == 1)
                {
                    if (grid.Children[0] is TextBlock tb)
                    {
                        tb.Text = (!scheduleIsEditable ? "The default schedule is read only. Create a new schedule to modify settings." : (hasProject ? "Load columns from AQ to enable settings edit." : "Link this drawing to a project to load schedule data."));
                    }
                }
            }
        }


        /// <summary>
        /// With no linked project, it returns early; when promptForError is set it also shows a
        /// message and disables the load button.
        /// </summary>
        public void ReloadData(bool promptForError)
        {
            if ((this.__controller?.BRANONOProjectId ?? Guid.Empty) == Guid.Empty)
            {
                if (promptForError)
                {
                    AQDMessageBox.Show("The drawing must have a linked project to load columns from AQ.");
                    this.Dispatcher.BeginInvoke(() => this.btnLoadDataFromAQ.IsEnabled = false);
                }
                return;
            }

            SetWaitingStatus(true);

            var ipc = FENVALIN.AQ8.ToAQ8IPC.GetInstance();
            ipc.OpenProject(this.__controller.BRANONOProjectId);
            bool isProjectReady() => ipc.IsProjectReady(this.__controller.BRANONOProjectId);
            bool projectReady = isProjectReady();
            // Polls readiness up to 40 more times, 125 ms apart, waiting about 5 seconds at most.
            // Each wait blocks the calling thread through .Result.
            for (int i = 0; !projectReady && i < 40; i++)
            {
                projectReady = Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(125);
                    return isProjectReady();
                }).Result;
            }

            if (projectReady)
            {
                // The handler unsubscribes itself on the first reply, so each ReloadData call
                // handles one DrawScheduleForTemplate event.
                ipc.DrawScheduleForTemplate += Ipc_DrawScheduleForTemplate;
                ipc.RequestScheduleForTemplate(this.__controller.BRANONOProjectId, this.__controller.ScheduleType);
            }
            else
            {
                SetWaitingStatus(false);
                AQDMessageBox.Show("Error getting schedule from project.");
            }
        }

        public void Regenerate()
        {
            this.__controller.__settingsControl!.Databind(true);
        }

        /// <summary>
        /// Runs the rebuild on the UI thread. Replies for a different schedule type are ignored
        /// apart from clearing the wait overlay and rebinding.
        /// </summary>
        private void Ipc_DrawScheduleForTemplate(object sender, Shared.Cad.DrawScheduleEventArgs e)
        {
            FENVALIN.AQ8.ToAQ8IPC.GetInstance().DrawScheduleForTemplate -= Ipc_DrawScheduleForTemplate;
            this.Dispatcher.BeginInvoke(() =>
            {
                if (e?.ScheduleData is not null && e.ScheduleData.Type == this.__controller.ScheduleType)
                {
                    var schedule = this.__controller.Selected!;
                    var sampleTable = this.__controller.GetDefaultTable();
                    // One extra header row is used when any incoming column has a group header.
                    // For example, with group headers the table gets 3 header rows plus 1 data row
                    // at the top, with the group row at index 1 and column headers at row 2.
                    int numberOfHeaderRows = e.ScheduleData.Columns?.Any(p => !string.IsNullOrWhiteSpace(p.GroupHeader)) == true ? 3 : 2;
                    int numberOfDataRowsToUse = numberOfHeaderRows + 1;
                    var columnWidth = 5 * __controller.__doc.Database.GetTableScaleForDB();
                    // Row height and column width scale with the drawing's table scale: 0.5 units
                    // per row and 5 units per column before scaling.
                    sampleTable.InsertRows(0, 0.5 * __controller.__doc.Database.GetTableScaleForDB(), numberOfHeaderRows + 1);
                    if (numberOfHeaderRows == 3)
                    {
                        sampleTable.Rows[2].Style = RowType.HeaderRow.ToStyleName();
                    }
                    sampleTable.InsertColumns(0, columnWidth, e.ScheduleData.Columns!.Count);
                    var settings = schedule.PriorityOrder().First();
                    // 200 is beyond any real index. Settings matched below are moved to their new
                    // position, and any that match no incoming column keep 200.
                    settings.StyleSettings!.ColumnSettings.ForEach(p => p.ColumnIndex = 200); // Temporarily set all column indices to an impossible value
                    settings.StyleSettings!.ColumnSettings.ForEach(p => p.Settings.ColumnIndex = 200);

                    if(numberOfHeaderRows == 3)
                    {
                        var groupRow = sampleTable.Rows[1];
                        // Merges the whole group row into one cell with a placeholder label, so
                        // group header styling can be read from that row.
                        sampleTable.MergeCells(CellRange.Create(sampleTable, 1, 0, 1, sampleTable.Columns.Count - 1));
                        sampleTable.Cells[1, 0].TextString = "Grouping";
                        
                        // Check that the settings are in sync with ud varient of group header
                        if (!settings.StyleSettings.GroupHeaderStyle.Settings.IsInitialized)
                        {
                            settings.StyleSettings.GroupHeaderStyle.Settings.Initialize(this.__controller.ScheduleType, groupRow, this.__controller.__tr, this.__controller.__doc);
                        }
                    }
                    // Pick the first style as a base for the new settings
                    var headerSettings = settings.StyleSettings.ColumnSettings.Any() ? settings.StyleSettings.ColumnSettings.GroupBy(p => (p.HeaderDisplaySettings.TextHeight, p.HeaderDisplaySettings.TextStyleSettings.TextStyleName)).OrderBy(p => p.Count()).First().First() : null;
                    var dataSettings = settings.StyleSettings.ColumnSettings.Any() ? settings.StyleSettings.ColumnSettings.GroupBy(p => (p.DataDisplaySettings.TextHeight, p.DataDisplaySettings.TextStyleSettings.TextStyleName)).OrderBy(p => p.Count()).First().First() : null;

                    string lastGroupHeader = string.Empty;
                    for (int i = 0; i < e.ScheduleData.Columns.Count; i++)
                    {
                        var column = e.ScheduleData.Columns[i];
                        // A header of "*" marks a column that continues the previous group;
                        // lastGroupHeader carries that group name forward so the column inherits it
                        // further down.
                        if (column.Header != "*")
                        {
                            lastGroupHeader = column.GroupHeader;
                        }
                        // A setting matches an incoming column when either its AQ header text or
                        // its display header equals the column's original header; the first match
                        // wins.
                        var columnSetting = settings.StyleSettings.ColumnSettings.Where(p => p.AQHeaderText == column.OriginalHeader || p.HeaderText == column.OriginalHeader).DefaultIfEmpty().First();
                        if (columnSetting is not null) // Set existing columns to the expected position for the rebuild
                        {
                            // The index is cast to byte, so a column at position 256 or beyond
                            // would wrap around.
                            columnSetting.ColumnIndex = (byte)i;
                            columnSetting.Settings.ColumnIndex = (byte)i;
                            columnSetting.Settings.GroupHeaderText = column.GroupHeader;
                        }
                        else
                        {
                            try
                            {
                                var columnIndex = (byte)i;
                                var headerDisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings();
                                var dataDisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings();

                                if (headerSettings is not null)
                                {
                                    headerDisplaySettings.FillColor = headerSettings.HeaderDisplaySettings.Settings.FillColor;
                                    headerDisplaySettings.TextColor = headerSettings.HeaderDisplaySettings.Settings.TextColor;
                                    headerDisplaySettings.TextStyle = headerSettings.HeaderDisplaySettings.Settings.TextStyle;
                                    headerDisplaySettings.TextHeight = headerSettings.HeaderDisplaySettings.Settings.TextHeight;
                                }

                                if (dataSettings is not null)
                                {
                                    dataDisplaySettings.FillColor = dataSettings.DataDisplaySettings.Settings.FillColor;
                                    dataDisplaySettings.TextColor = dataSettings.DataDisplaySettings.Settings.TextColor;
                                    dataDisplaySettings.TextStyle = dataSettings.DataDisplaySettings.Settings.TextStyle;
                                    dataDisplaySettings.TextHeight = dataSettings.DataDisplaySettings.Settings.TextHeight;
                                }

                                // Removing "*" from the header may leave it blank; the original
                                // header is used then. For example "*" becomes "", so
                                // OriginalHeader is shown.
                                var headerText = (string.IsNullOrWhiteSpace(column.Header.Replace("*", ""))) ? column.OriginalHeader : column.Header;
                                var headerCell = sampleTable.Cells[numberOfHeaderRows - 1, columnIndex];
                                if (headerCell.IsContentEditable != true)
                                {
                                    sampleTable.InsertColumns(sampleTable.Columns.Count, columnWidth, 1);
                                }
                                headerCell.TextString = headerText;

                                var dataCell = sampleTable.Cells[numberOfHeaderRows, columnIndex];
                                dataCell.TextString = "Test data";

                                // The display settings are initialized from the real header and
                                // data cells, after the text and base style have been applied, so
                                // they reflect the cell's formatting in the drawing.
                                headerDisplaySettings.Initialize(this.__controller.ScheduleType, headerCell, this.__controller.__tr, this.__controller.__doc);
                                dataDisplaySettings.Initialize(this.__controller.ScheduleType, dataCell, this.__controller.__tr, this.__controller.__doc);

                                // A "*" column inherits the group header carried forward in
                                // lastGroupHeader; any other column uses its own.
                                var groupHeader = column.Header == "*" ? lastGroupHeader : column.GroupHeader;

                                // The new setting gets zero for both numeric arguments and false
                                // for the flag, and its display settings come from the sample
                                // cells.
                                settings.StyleSettings.AddColumnSetting(column.OriginalHeader, headerText, groupHeader, columnIndex, 0.0, 0.0, false, dataDisplaySettings, headerDisplaySettings);
                                sampleTable.Columns[i].Name = column.OriginalHeader; // So we know what the col was originally called
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Removes every row below the header rows and the single data row. For
                    // example, with 2 header rows a 5-row table keeps rows 0 to 2 and drops rows 3
                    // and 4.
                    if (sampleTable.Rows.Count > numberOfDataRowsToUse)
                    {
                        sampleTable.DeleteRows(numberOfDataRowsToUse, sampleTable.Rows.Count - numberOfDataRowsToUse);
                    }

                    // Removes columns past the incoming column count, including any added while
                    // filling header cells.
                    if (sampleTable.Columns.Count > e.ScheduleData.Columns.Count)
                    {
                        sampleTable.DeleteColumns(e.ScheduleData.Columns.Count, sampleTable.Columns.Count - e.ScheduleData.Columns.Count);
                    }
                }
                this.SetWaitingStatus(false);
                this.__controller.__settingsControl!.Databind(true);
            });
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Acts only when one schedule replaces another after the first Initialize, so initial
            // binding does not cause a rebind.
            if (this.__isInitialized && e.AddedItems.Count == 1 && e.RemovedItems.Count == 1) // We remove one selected schedule for a type and add back another.
            {
                this.__controller.__settingsControl!.Databind(true);
            }
        }

        /// <summary>
        /// The controller adds the new settings first; Initialize then rebuilds the preview against
        /// the updated selection.
        /// </summary>
        private void btnAddNewSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.__controller.AddNewScheduleSettings();
            this.Initialize();
        }

        /// <summary>
        /// The overlay stays up until Regenerate rebinds about 500 ms later.
        /// </summary>
        private void btnLoadFromStyle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetWaitingStatus(true);
            this.__controller.LoadFromStyle();
            Delay(500, Regenerate);
        }

        private void btnForceCaps_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetWaitingStatus(true);
            this.__controller.ForceCaps();
            Delay(500, Regenerate);
        }

        private void btnAdjustTextSize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetWaitingStatus(true);
            // A false result from AdjustTextSizes skips the rebind, so the overlay is cleared
            // here.
            if (this.__controller.AdjustTextSizes(this))
            {
                Delay(500, Regenerate);
            }
            else
            {
                SetWaitingStatus(false);
            }
        }

        /// <summary>
        /// Deleting is followed by a full Initialize, so the preview and button states match
        /// whichever schedule is selected afterwards.
        /// </summary>
        private void btnDeleteSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.__controller.DeleteNewScheduleSettings();
            this.Initialize();
        }

        /// <summary>
        /// Passes true so that a drawing with no linked project shows a message and has its load
        /// button disabled.
        /// </summary>
        private void btnLoadDataFromAQ_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ReloadData(true);
        }
    }
}
