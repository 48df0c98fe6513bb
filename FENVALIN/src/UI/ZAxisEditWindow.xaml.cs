/*
 * Grid dialog that edits values which come back as doubles keyed by long, backed by a
 * ZAxisDatasource built from the supplied tuples once the window loads. Typing in the filter box
 * is debounced by 200 ms before the filter is applied and the grid rebound. The expand and
 * collapse commands commit the current cell edit, change the selected row, then refresh. OK copies
 * the datasource's results into Results and closes with a true DialogResult.
 */
using FENVALIN.Data;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace FENVALIN.UI
{
    /// <summary>
    /// Interaction logic for ZAxisEditWindow.xaml
    /// </summary>
    public partial class ZAxisEditWindow : DarkDialogWindow
    {
        public Dictionary<long, double> Results = new Dictionary<long, double>();

        public ZAxisEditWindow()
        {
            InitializeComponent();
            __searchDelayDelegate = new WPFDelayDelegate(FilterSearch_Delayed, 200);
        }


        /// <summary>
        /// The datasource is created only in the Loaded handler, so before that OK yields an empty
        /// Results and a filter change has no datasource to act on.
        /// </summary>
        public ZAxisEditWindow(List<Tuple<long, BRANONOProjectData, BRANONOBlockData, BlockReference>> data)
            : this()
        {
            this.Loaded += (s, ea) =>
            {
                __datasource = new ZAxisDatasource();
                __datasource.CreateDataView(data);
                __datasource.PropertyChanged += __datasource_PropertyChanged;
                this.Refresh();
            }; 
        }


        private void __datasource_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(ZAxisDatasource.Dataset))
            {
                this.gridValues.Items.Refresh();
            }
        }

        private void FilterSearch_Delayed()
        {
            // Runs about 200 ms after typing stops; the null-conditional calls skip filtering when
            // no datasource exists yet.
            this.__datasource?.SetFilterText(this.tbFilter?.Text);
            this.Refresh();
        }

        private void Filter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            this.__searchDelayDelegate?.Invoke();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to an empty dictionary when no datasource was created.
            this.Results = this.__datasource?.GetResults() ?? new Dictionary<long, double>();
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Only the expand and collapse commands are enabled; other commands keep the default
        /// CanExecute of false.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if(e.Command == ZAxisEditCommands.ExpandRowCommand ||
               e.Command == ZAxisEditCommands.CollapseRowCommand)
            {
                e.CanExecute = true;
            }
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if(e.Command == ZAxisEditCommands.CollapseRowCommand)
            {
                // The pending cell edit is committed and edit mode ended before rows change and
                // the grid is refreshed, so the typed value is included in the data being
                // reshaped.
                this.gridValues.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                var selectedRow = this.gridValues.SelectedItem as ZAxisEditorDataRow;
                this.__datasource.ExpandRow(selectedRow, false);
                this.Refresh();
            }
            else if (e.Command == ZAxisEditCommands.ExpandRowCommand)
            {
                this.gridValues.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                var selectedRow = this.gridValues.SelectedItem as ZAxisEditorDataRow;
                this.__datasource.ExpandRow(selectedRow, true);
                this.Refresh();
            }
        }

        /// <summary>
        /// Rebuilds the datasource view and rebinds the grid; any exception is swallowed so the
        /// dialog stays open.
        /// </summary>
        void Refresh()
        {
            try
            {
                this.__datasource.RefreshView();
                this.gridValues.ItemsSource = this.__datasource.Dataset;
                this.gridValues.DataContext = this.__datasource;
                this.gridValues.Items.Refresh();
            }
            catch { }
        }

        bool __isDisposed = false;
        private WPFDelayDelegate __searchDelayDelegate = null;
        private ZAxisDatasource __datasource;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The flag makes repeated calls harmless; only the delay delegate's timer is released, and
        /// only when disposing is true.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!__isDisposed)
            {
                if (disposing)
                {
                    this.__searchDelayDelegate?.Dispose();
                    this.__searchDelayDelegate = null;
                }

                __isDisposed = true;
            }
        }
    }
}
