/*
 * Shows a dialog that lists the available versions in a grid, each wrapped for display. Picking a
 * row records its version in Selected and fills the notes text. It also enables the update button,
 * but only for a valid upgrade. The caller reads DialogResult, which is true from the update
 * button and false from exit, and then reads Selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVALIN.AQDSUpdateService;
using System.Windows.Controls;

namespace FENVALIN.UI
{
    public partial class UpdateWindow : DarkDialogWindow // Window
    {
        #region Private Fields
        private List<VersionInfoWrapper> __dataset = new List<VersionInfoWrapper>();
        #endregion

        #region Public Fields
        public AQDSVersion? Selected;
        #endregion

        #region Constructors
        /// <summary>
        /// The update button starts disabled, so the dialog cannot return true until a row marked
        /// as a valid upgrade is selected.
        /// </summary>
        private UpdateWindow() : base()
        {
            InitializeComponent();
            btnUpdate.IsEnabled = false;
        }

        public UpdateWindow(List<AQDSVersion> dataset) : this()
        {
            // Each version is wrapped once here. The grid and the selection handler both work on
            // these wrappers, and each wrapper keeps its version in __data.
            __dataset = dataset.Select(p => new VersionInfoWrapper(p)).ToList();
            this.gridUpdates.ItemsSource = __dataset;
           this.Loaded += UpdateWindow_Loaded;
        }
        #endregion

        private void UpdateWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

    #region UI Event Handlers
    private void btnUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
        private void btnExit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        #endregion

        private void gridUpdates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = (sender as DataGrid).SelectedItem as VersionInfoWrapper;
            Selected = item?.__data;

            //Ensure a seperation between desc and change-log if both are set
            var __changelog = item?.Description ?? ""; 
            // Example: description "Fixes" and change-log "v2 notes" give "Fixes", a newline, then
            // "v2 notes". A blank description adds no newline. With no selection the text is empty
            // and Selected is null.
            if(!string.IsNullOrWhiteSpace(__changelog))
                __changelog += Environment.NewLine;
            __changelog += item?.ChangeLog;
            lblSelectedUpdateNotes.Text = __changelog;
            // A null item, or a wrapper whose IsValidUpgrade is false, disables the button.
            btnUpdate.IsEnabled = item?.IsValidUpgrade ?? false;
        }

    }
}
