/*
 * Lets the user regroup schedule rows into numbered sub-tables by pinning and unpinning them, and
 * shows the result as one grid per sub-table. Init stores the controllers and schedule type, waits
 * for the AQ8 IPC instance to open the project, and requests schedule data.
 * Ipc_DrawScheduleForTemplate stores the returned headers and values and queues an Init command.
 * Each button raises TriggerCommand after a delay, and the control's own handler runs the matching
 * action through WaitAndDoAction. Each action ends in RefreshData, which rebuilds DataWrappers,
 * the grids and the buttons, and CheckButtonState then enables buttons from the grid selections.
 */
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using FENVALIN.UI.Brushes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FENVALIN.UI.ScheduleTables
{
    /// <summary>
    /// Interaction logic for ScheduleDataEdit.xaml
    /// </summary>
    public partial class ScheduleDataEdit : UserControl, IDisposable
    {
        #region Fields

        /// <summary>
        /// Set by Dispose(bool), so the handler is unhooked at most once.
        /// </summary>
        bool __isDisposed;
        /// <summary>
        /// Supplies DrawingData, whose pinned rows the pin and unpin actions edit.
        /// </summary>
        ProjectDataEditController __controller;
        /// <summary>
        /// Settings dereferences this without a null check, so Init must run before any settings
        /// property is read.
        /// </summary>
        SettingsEditController __settingsController;

        #endregion

        #region Properties

        /// <summary>
        /// Set by Init; picks which type settings ScheduleTypeSettings returns and is named in the
        /// read-only message.
        /// </summary>
        ScheduleType __schedule { get; set; }

        /// <summary>
        /// Null until the IPC reply arrives; used both to build the grids and to turn wrappers back
        /// into pinned rows.
        /// </summary>
        public string[] ColumnHeaders
        {
            get;
            private set;
        }

        /// <summary>
        /// Row values from the same reply, passed with ColumnHeaders to GetSubTableDataRows.
        /// </summary>
        public string[][] Values
        {
            get;
            private set;
        }

        public BRANONODrawingData DrawingData => __controller?.DrawingData;

        public BRANONODrawingSettings Settings => __settingsController.DrawingSettings;

        public BRANONOAdvancedScheduleSettings ScheduleSettings => Settings?.NewScheduleSettings;

        /// <summary>
        /// Looked up on every read; a null settings controller or document counts as non-metric.
        /// </summary>
        public BRANONOAdvancedScheduleTypeSettings ScheduleTypeSettings => ScheduleSettings?
            .GetSettings(__schedule, __settingsController?.Doc?.IsMetric() ?? false);

        /// <summary>
        /// Maps each sub-table id to the wrappers shown in its grid; RefreshData clears and refills
        /// it, and GetSelectedWrappers maps grid selections back through it.
        /// </summary>
        public Dictionary<Guid, List<ScheduleDataRowWrapper>> DataWrappers
        { get; } = new Dictionary<Guid, List<ScheduleDataRowWrapper>>();
        #endregion

        #region Events
        /// <summary>
        /// Raised only by OnTriggerCommand; the constructor subscribes the control itself, so every
        /// command comes back into ScheduleDataEdit_TriggerCommand.
        /// </summary>
        public event EventHandler<CommandTypeEventArgs> TriggerCommand;

        #endregion

        #region Constructor
        public ScheduleDataEdit()
        {
            InitializeComponent();
            // If no ProjectDataEdit ancestor is found yet, the call does nothing; Init repeats it.
            ToggleWait(true); //start waiting
            this.TriggerCommand += ScheduleDataEdit_TriggerCommand;
        }
        #endregion

        #region Init
        /// <summary>
        /// No request is made when DrawingData is null, has no project id, the id is Guid.Empty, or
        /// the wait for the project fails; the reply handler is then never attached and no grids
        /// are built.
        /// </summary>
        public void Init(ProjectDataEditController controller, SettingsEditController settingsController, ScheduleType schedule)
        {
            ToggleWait(true); //start waiting
            __schedule = schedule;
            __controller = controller;
            __settingsController = settingsController;
            var ipc = FENVALIN.AQ8.ToAQ8IPC.GetInstance();
            if (this.DrawingData?.BRANONOProjectId is Guid g)
            {
                if (g != Guid.Empty) //wait for AQ8 to open project
                {
                    if (ipc.WaitForProjectToOpen(g))
                    {
                        // Subscribed before the request, so a reply raised while the request is
                        // being made is still caught.
                        ipc.DrawScheduleForTemplate += Ipc_DrawScheduleForTemplate;
                        ipc.RequestScheduleForTemplate(g, __schedule);
                    }
                }
            }
        }

        /// <summary>
        /// Reached through the Init command that the IPC reply queues; builds the first view after
        /// the wait.
        /// </summary>
        private void PostInit()
        {
            WaitAndDoAction(RefreshData);
        }
        #endregion

        /// <summary>
        /// The wait indicator belongs to the nearest ProjectDataEdit ancestor, if there is one.
        /// </summary>
        private void ToggleWait(bool isWaiting)
        {
            this.GetParentOfType<ProjectDataEdit>()
                ?.ToggleWaitStatus(isWaiting);
        }

        /// <summary>
        /// Buttons start disabled; CheckButtonState at the end of RefreshData sets their final
        /// state.
        /// </summary>
        private Button CreateButton(string content)
        {
            var btn = new Button
            {
                Margin = new Thickness(5),
                Content = new TextBlock() { Text = content },
                IsEnabled = false
            };
            // Any exception from the resource lookup or the assignment is swallowed, and the
            // button keeps its default style.
            try
            {
                btn.Style = this.Resources["DialogWindowButton"] as System.Windows.Style;
            }
            catch
            {
            }
            return btn;
        }

        /// <summary>
        /// An empty string gives a blank spacer line between the instruction lines.
        /// </summary>
        private void AddTextBlock(StackPanel pnl, string s)
        {
            var tb = new TextBlock()
            {
                Foreground = new SolidColorBrush(Colors.Black),
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Text = s
            };
            pnl.Children.Add(tb);
        }

        /// <summary>
        /// The action runs in RunWorkerCompleted after a 500 ms sleep on a worker thread. When
        /// started from the UI thread, that event is raised back on the UI thread, so the action
        /// can touch controls. Clearing the wait indicator is queued to the dispatcher after the
        /// action.
        /// </summary>
        public void WaitAndDoAction(Action action)
        {
            var bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork +=
                (s, ea) =>
                {
                    Thread.Sleep(500);
                };
            bw.RunWorkerCompleted +=
                (s, ea) =>
                {
                    action.Invoke();
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        ToggleWait(false); //stop waiting;
                    });
                };
            bw.RunWorkerAsync();
        }

        public Dictionary<Guid, List<ScheduleDataRowWrapper>> GetSelectedWrappers()
        {
            var result = new Dictionary<Guid, List<ScheduleDataRowWrapper>>();
            // Each SubTableGrid under pnlGrids gives its sub-table id and its selected row ids.
            // ToDictionary needs distinct ids, which holds when the grids come from RefreshData's
            // dictionary keys.
            foreach (var p in this.pnlGrids.GetChildrenOfType<SubTableGrid>(true).Select(p => new
            {
                Key = p.SubTableId,
                Values = p.SelectedRows
            }).ToDictionary(p => p.Key, v => v.Values))
            {
                // A grid whose table is not in DataWrappers adds nothing to the result.
                if (DataWrappers.ContainsKey(p.Key))
                {
                    // Join yields the wrappers whose DataRowId is among the selected ids, in
                    // wrapper order. For example, wrappers A, B, C with selected ids C and A give
                    // A, C.
                    result[p.Key] = new List<ScheduleDataRowWrapper>(DataWrappers[p.Key].Join(p.Value,
                        p1 => p1.DataRowId,
                        p2 => p2,
                        (a, b) => a)); //using join to protect from interuption from user activity
                }
            }
            return result;
        }

        private Dictionary<Guid, List<ScheduleDataRowWrapper>> GetWrapperData()
        {
            var result = new Dictionary<Guid, List<ScheduleDataRowWrapper>>();
            // A null ScheduleSettings gives an empty dictionary, so no grids are built; each
            // tuple's flag and string array go straight to the wrapper constructor.
            foreach (var p in this.ScheduleSettings?.GetSubTableDataRows(this.DrawingData, this.ScheduleTypeSettings, ColumnHeaders, Values)
                ?? new Dictionary<Guid, List<Tuple<bool, string[]>>>())
            {
                var wrappers = p.Value
                    .Select(p => new ScheduleDataRowWrapper(p.Item1, p.Item2)).ToList();
                result[p.Key] = wrappers;
            }
            return result;
        }

        private void CheckButtonState()
        {
            var dic = GetSelectedWrappers();
            // Pin to new needs any selected row, and Unpin selected needs a selected pinned row.
            // Unpin all looks at every wrapper, selected or not.
            var pinNewEnabled = dic.Any(p => p.Value.Any());
            var unPinSelectedEnabled = dic.Any(p => p.Value.Any(q => q.IsPinned));
            var unPinAllEnabled = DataWrappers.Any(p => p.Value.Any(q => q.IsPinned));

            foreach (var btn in this.pnlButtons.GetChildrenOfType<Button>(true))
            {
                // Tags are joined with "" so that null or non-string tags compare as text without
                // throwing; a Guid tag never equals these keywords.
                if (btn.Tag + "" == "UNPINALL")
                {
                    btn.IsEnabled = unPinAllEnabled;
                }
                else if (btn.Tag + "" == "UNPINSELECTED")
                {
                    btn.IsEnabled = unPinSelectedEnabled;
                }
                else if (btn.Tag + "" == "PINTONEW")
                {
                    btn.IsEnabled = pinNewEnabled;
                }
                else if (btn.CommandParameter is CommandType && (CommandType)btn.CommandParameter == CommandType.DeleteTable)
                {
                    btn.IsEnabled = true;
                }
                else if (btn.Tag is Guid)
                {
                    btn.IsEnabled = dic
                        .Where(p => p.Key != (Guid)btn.Tag)
                        .Any(p => p.Value.Any());
                }
                else
                {
                    btn.IsEnabled = true;
                }
            }
        }
        #region Trigger Functions
        private void CreateNew()
        {
            WaitAndDoAction(() =>
            {
                Guid sourceTableId;
                Guid targetTableId;
                // A fresh Guid matches no existing sub-table id; the target id is read back from
                // the returned settings rather than taken from this value.
                sourceTableId = Guid.NewGuid(); //using a fake ID for the new table
                //creates copy of present table for editing
                var subtableSetting = ScheduleTypeSettings.GetSubtableSettingsOrClone(sourceTableId);
                // Added before the rows move, so the new table has settings when RefreshData
                // rebuilds the grids.
                ScheduleTypeSettings.SubtableSettings.Add(subtableSetting);
                targetTableId = subtableSetting.SubtableId;
                var selectedWrappers = GetSelectedWrappers();
                foreach (var p in selectedWrappers)
                {
                    foreach (var q in p.Value)
                    {
                        // Each row is removed from its source table, keyed by the selection's
                        // table id, and then added to the target.
                        var row = q.ToPinnedRow(ColumnHeaders);//backup all data in case settings are byreferenced instead of cloned 
                        DrawingData.RemovePinnedRow(p.Key, row);
                        DrawingData.AddPinnedRow(targetTableId, row);
                    }
                }
                RefreshData();
            });
        }

        private void PinToTable(Guid g)
        {
            WaitAndDoAction(() =>
            {
                // An empty id leaves the data unchanged but still refreshes, which rebuilds the
                // view and ends the wait.
                if (g != Guid.Empty)
                {
                    var selectedWrappers = GetSelectedWrappers();
                    foreach (var p in selectedWrappers)
                    {
                        foreach (var q in p.Value)
                        {
                            var row = q.ToPinnedRow(ColumnHeaders);//backup all data in case settings are byreferenced instead of cloned 
                            DrawingData.RemovePinnedRow(p.Key, row);
                            DrawingData.AddPinnedRow(g, row);
                        }
                    }
                }
                RefreshData();
            });
        }

        private void UnPinSelected()
        {
            WaitAndDoAction(() =>
            {
                var selectedWrappers = GetSelectedWrappers();
                foreach (var p in selectedWrappers)
                {
                    foreach (var q in p.Value)
                    {
                        var row = q.ToPinnedRow(ColumnHeaders);//backup all data in case settings are byreferenced instead of cloned 
                        DrawingData.RemovePinnedRow(p.Key, row);
                    }
                }
                RefreshData();
            });
        }

        private void UnPinAll()
        {
            WaitAndDoAction(() =>
            {
                // ToList takes a snapshot because SetValue writes back into the same dictionary
                // during the loop. Each entry's rows are cleared and written back, so its key
                // stays.
                foreach (var p in DrawingData.PinnedRowDataDictionary.ReadOnlyDictionary.ToList())
                {
                    var v = p.Value;
                    v.Rows.Clear();
                    DrawingData.PinnedRowDataDictionary.SetValue(null, p.Key, v, null);
                }
                RefreshData();
            });
        }

        private void DeleteTable(Guid g)
        {
            WaitAndDoAction(() =>
            {
                if (g != Guid.Empty)
                {
                    // Only sub-table settings are removed here; pinned row data is not changed.
                    this.ScheduleTypeSettings.SubtableSettings.RemoveAll(p => p.SubtableId == g);
                }
                RefreshData();
            });
        }

        /// <summary>
        /// Rebuilds in order: clear, unpin buttons, one grid per sub-table numbered from 1, then
        /// Pin to new, then CheckButtonState. Table 1 gets no pin or delete button, and a delete
        /// button appears only for an empty table. For three tables with only table 3 empty, the
        /// buttons are Unpin all, Unpin selected, Pin to table 2, Pin to table 3, Delete table 3,
        /// Pin to new.
        /// </summary>
        private void RefreshData()
        {
            DataWrappers.Clear();
            this.pnlGrids.Children.Clear();
            this.pnlButtons.Children.Clear();
            // With read-only default settings, the grids are still built but get no buttons, so
            // selections cannot be acted on.
            var readOnlyDefault = this.ScheduleTypeSettings.IsReadOnlyDefault;
            if (readOnlyDefault)
            {
                AddTextBlock(this.pnlButtons, $"This drawing is using the default settings for the {__schedule} schedule.");
                AddTextBlock(this.pnlButtons, $"");
                AddTextBlock(this.pnlButtons, $"To edit schedule format: ");
                AddTextBlock(this.pnlButtons, $"");
                AddTextBlock(this.pnlButtons, $"1. Go to \"Schedule Display Settings\" tab.");
                AddTextBlock(this.pnlButtons, $"2. Click on \"Add New\" button to create new settings.");
                AddTextBlock(this.pnlButtons, $"3. Return to \"Schedule Table Management\" tab and edit format.");
            }
            else
            {
                var btnUnPinAll = CreateButton("Unpin all rows");
                btnUnPinAll.Click += UnPinAll_Click;
                btnUnPinAll.Tag = "UNPINALL";
                btnUnPinAll.IsEnabled = false;
                this.pnlButtons.Children.Add(btnUnPinAll);

                var btnUnPinSelected = CreateButton("Unpin selected rows");
                btnUnPinSelected.Tag = "UNPINSELECTED";
                btnUnPinSelected.Click += UnPinSelected_Click;
                this.pnlButtons.Children.Add(btnUnPinSelected);
            }

            var dictWrapperData = GetWrapperData();

            var i = 1;
            foreach (var keyValuePair in dictWrapperData)
            {
                // Filled before the grid is built, so GetSelectedWrappers can resolve this grid's
                // selection.
                DataWrappers.Add(keyValuePair.Key, keyValuePair.Value);
                var stg = new SubTableGrid(i);
                stg.SelectedRowsChanged += Stg_SelectedRowsChanged;
                stg.Init(keyValuePair.Key, ColumnHeaders, keyValuePair.Value);
                // Starts each grid with no selected row, so CheckButtonState sees no selection
                // until the user picks one.
                stg.gridData.SelectedIndex = -1;
                this.pnlGrids.Children.Add(stg);
                if (!readOnlyDefault)
                {
                    if (i > 1)
                    {
                        var btnPinToTable = CreateButton($"Pin selected rows to table {i}");
                        btnPinToTable.Tag = keyValuePair.Key;
                        btnPinToTable.Click += BtnPinToTable_Click;
                        this.pnlButtons.Children.Add(btnPinToTable);

                        if (!keyValuePair.Value.Any())
                        {
                            var btnDelTable = CreateButton($"Delete table {i}");
                            btnDelTable.Background = ColorToBrushDictionary.Instance.Brush(Colors.Red);
                            btnDelTable.Tag = keyValuePair.Key;
                            btnDelTable.CommandParameter = CommandType.DeleteTable;
                            btnDelTable.Click += BtnDeleteTable_Click;
                            btnDelTable.IsEnabled = true;
                            this.pnlButtons.Children.Add(btnDelTable);
                        }
                    }
                }
                i++;
            }
            if (!readOnlyDefault)
            {
                var btnPinToNew = CreateButton($"Pin selected rows to new table");
                btnPinToNew.Tag = "PINTONEW";
                btnPinToNew.Click += CreateNew_Click;
                this.pnlButtons.Children.Add(btnPinToNew);
            }
            CheckButtonState();
        }

        /// <summary>
        /// The command is raised 500 ms later on the UI dispatcher. With WaitAndDoAction's own
        /// wait, an action runs about one second after the click.
        /// </summary>
        private void OnTriggerCommand(CommandType cmd, Guid parameter)
        {
            Task.Run(() =>
            {
                Task.Delay(500).Wait();
                this.Dispatcher.BeginInvoke(() =>
                {
                    TriggerCommand?.Invoke(this, new CommandTypeEventArgs(cmd, parameter));
                });
            });
        }

        private void ScheduleDataEdit_TriggerCommand(object sender, CommandTypeEventArgs e)
        {
            // Null arguments fall to the default case and do nothing.
            switch (e?.Command)
            {
                case CommandType.CreateNew:
                    CreateNew();
                    break;
                case CommandType.Init:
                    PostInit();
                    break;
                case CommandType.PinRows:
                    PinToTable(e.Parameter);
                    break;
                case CommandType.UnPinAll:
                    UnPinAll();
                    break;
                case CommandType.UnPinSelected:
                    UnPinSelected();
                    break;
                case CommandType.DeleteTable:
                    DeleteTable(e.Parameter);
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region Ipc
        private void Ipc_DrawScheduleForTemplate(object sender, DrawScheduleEventArgs e)
        {
            // Unsubscribes at once, so only the first reply sets the data and queues Init; a new
            // Init subscribes again.
            FENVALIN.AQ8.ToAQ8IPC.GetInstance().DrawScheduleForTemplate -= Ipc_DrawScheduleForTemplate;
            if (e?.ScheduleData is UtilityScheduleRequestData usrd)
            {
                Values = usrd.Values;
                // Headers come from each column's OriginalHeader, in column order; they are what
                // ToPinnedRow and GetSubTableDataRows receive.
                ColumnHeaders = usrd.Columns.Select(p => p.OriginalHeader).ToArray();
                OnTriggerCommand(CommandType.Init, Guid.Empty);
            }
        }

        #endregion

        #region Events

        private void UnPinAll_Click(object sender, RoutedEventArgs e)
        {
            ToggleWait(true);
            OnTriggerCommand(CommandType.UnPinAll, Guid.Empty);
        }

        private void CreateNew_Click(object sender, RoutedEventArgs e)
        {
            ToggleWait(true);
            OnTriggerCommand(CommandType.CreateNew, Guid.Empty);
        }

        private void BtnPinToTable_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // A tag that is not a Guid becomes Guid.Empty, and PinToTable then only refreshes.
            var p = btn.Tag as Guid? ?? Guid.Empty;
            ToggleWait(true);
            OnTriggerCommand(CommandType.PinRows, p);
        }

        private void UnPinSelected_Click(object sender, RoutedEventArgs e)
        {
            ToggleWait(true);
            OnTriggerCommand(CommandType.UnPinSelected, Guid.Empty);
        }

        private void BtnDeleteTable_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // A tag that is not a Guid becomes Guid.Empty, and DeleteTable then removes nothing.
            var p = btn.Tag as Guid? ?? Guid.Empty;
            ToggleWait(true);
            OnTriggerCommand(CommandType.DeleteTable, p);
        }

        /// <summary>
        /// A selection change re-checks the buttons at once, with no wait or refresh.
        /// </summary>
        private void Stg_SelectedRowsChanged(object sender, SelectedRowsEventArgs e)
        {
            CheckButtonState();
        }

        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the self-subscription is removed; the IPC handler is left as it is, and later calls
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!__isDisposed)
            {
                if (disposing)
                {
                    this.TriggerCommand -= ScheduleDataEdit_TriggerCommand;
                }
                __isDisposed = true;
            }
        }
        #endregion
    }

    /// <summary>
    /// Carries a command and its target sub-table id; commands with no target pass Guid.Empty.
    /// </summary>
    public class CommandTypeEventArgs : EventArgs
    {
        public CommandType Command { get; set; }
        public Guid Parameter { get; set; } = Guid.Empty;

        public CommandTypeEventArgs(CommandType command, Guid parameter)
        {
            Command = command;
            Parameter = parameter;
        }
    }
}
