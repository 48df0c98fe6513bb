/*
 * A settings dialog for one drawing. It edits drawing settings and, once a project is linked,
 * project schedule data and tag descriptions. The settings controller is set up in the constructor
 * from the document, transaction and drawing data. The data controller is filled later through the
 * IPC channel: a link event or selecting a data tab with a known project id subscribes to the
 * line-item event and sends a request. The response fills the data controller, which then rebuilds
 * and shows the data tabs. Exit commits settings and saves data; Reset reverts both and closes
 * with DialogResult false.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.AQ8;
using FENVALIN.Data;
using FENVALIN.Settings;
using FENVALIN.UI.ScheduleSettings;
using FENVALIN.UI.ScheduleTables;
using FENVALIN.Validation;
using Shared.Cad;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FENVALIN.UI
{
    public partial class OptionsWindow : DarkDialogWindow
    {
        #region Props
        /// <summary>
        /// Comes straight from the settings controller; it is null only while the controller is
        /// null.
        /// </summary>
        public BRANONODrawingSettings DrawingSettings => __settingsController?.DrawingSettings;

        #endregion

        #region Fields

        /// <summary>
        /// Assigned only in the four-argument constructor; every helper that subscribes to or calls
        /// the IPC relies on it being set.
        /// </summary>
        private ToAQ8IPC __ipc;

        /// <summary>
        /// Set by SaveAndExit; it is true only when the dialog closed after a successful import.
        /// </summary>
        public bool Imported { get; set; } = false;

        private SettingsEditController __settingsController = new SettingsEditController();
        /// <summary>
        /// Stays uninitialized until line items arrive over IPC, so every use checks IsInitialized
        /// first.
        /// </summary>
        private ProjectDataEditController __dataController = new ProjectDataEditController();

        #endregion

        #region Constructors
        public OptionsWindow() : base()
        {
            InitializeComponent();
            Title = $@"{Validation.Validation.Instance.GetProgramName()} Settings - Version {Assembly.GetExecutingAssembly().GetName().Version.ToString()}";
        }
        /// <summary>
        /// The IPC instance must be fetched before ToggleLinkProject, which uses it. InitControls
        /// runs last because the new controls read the initialized settings controller.
        /// </summary>
        public OptionsWindow(Document doc, Transaction tr, BRANONODrawingData data, BRANONODrawingSettings settings) : this()
        {
            __ipc = ToAQ8IPC.GetInstance();
            ToggleLinkProject(true);

            __settingsController.Init(doc, data.BRANONODrawingId, settings, data, tr, false);

            // Flipping the tag description option re-runs the visibility rule, so that tab appears
            // or hides at once.
            __settingsController.TagDescriptionCheckChanged += (s, ea) => ToggleDataVisibility();

            InitControls();
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// This is a one-shot handler, so it unsubscribes first and later responses are ignored.
        /// The data controller is filled from the returned items. Raising the tag description
        /// change then reaches ToggleDataVisibility through the constructor's subscription, and
        /// that builds the data panels.
        /// </summary>
        private void __ipc_GetFullLineItemsForSettingsWindow(object sender, GetFullLineItemDetailsEventArgs e)
        {
            __ipc.GetFullLineItemsForLink -= __ipc_GetFullLineItemsForSettingsWindow;

            __dataController.Init(__settingsController.DrawingData, __settingsController.DrawingSettings, e.Items, __settingsController.Doc, __settingsController.Tr);

            __settingsController.OnTagDescriptionCheckChanged();
        }
        /// <summary>
        /// After one link it stops listening for further link events, stores the project id and
        /// requests that project's line items.
        /// </summary>
        private void __ipc_LinkProject(object sender, LinkProjectEventArgs e)
        {
            ToggleLinkProject(false);
            __settingsController.SetProjectId(e.ProjectId);
            InitializeProjectDataController(e.ProjectId);
        }
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            SaveAndExit();
        }
        /// <summary>
        /// Data is reverted only if it was loaded, because an uninitialized data controller has
        /// nothing to revert.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            __settingsController.Revert(toggleMarks: false);
            if (__dataController?.IsInitialized ?? false) __dataController.Revert();

            DialogResult = false;
            Close();
        }
        /// <summary>
        /// A successful import commits straight away and closes with Imported set to true.
        /// </summary>
        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            if (__settingsController.Import())
            {
                SaveAndExit(true);
            }
        }
        /// <summary>
        /// After a successful export the panels are rebuilt so they show the controller's current
        /// state.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (__settingsController.Export())
            {
                InitControls();
            }
        }
        private void btnAuditScheduleSettings_Click(object sender, RoutedEventArgs e)
        {
            __settingsController.DrawingSettings.LoadScheduleSettingsFromAnotherDrawing(__settingsController.Doc);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Both handlers are removed before any re-adding, so repeated calls never subscribe twice.
        /// Removing a handler that is not attached does nothing. A true value re-adds only the link
        /// handler.
        /// </summary>
        public void ToggleLinkProject(bool enable)
        {
            __ipc.GetFullLineItemsForLink -= __ipc_GetFullLineItemsForSettingsWindow;
            __ipc.LinkProject -= __ipc_LinkProject;

            if (enable)
            {
                __ipc.LinkProject += __ipc_LinkProject;
            }
        }
        private void InitializeProjectDataController(Guid projectId)
        {
            // Guid.Empty means no linked project, so no request is sent and the data controller
            // stays uninitialized.
            if (projectId != Guid.Empty)
            {
                __ipc.GetFullLineItemsForLink += __ipc_GetFullLineItemsForSettingsWindow;
                __ipc.RequestFullLineItemsToLink(projectId);
            }
        }
        /// <summary>
        /// All four panels are cleared first. The data panels are refilled only when the data
        /// controller is ready; otherwise they stay empty.
        /// </summary>
        public void InitControls()
        {
            pnlPlanSettings.Content = null;
            pnlScheduleSettings.Content = null;
            pnlScheduleData.Content = null;
            pnlTagDescriptions.Content = null;

            pnlPlanSettings.Content = new LayerSettingsControl(__settingsController);
            pnlScheduleSettings.Content = new NewScheduleSettingsControl(__settingsController);

            InitDataControls();
        }
        public void InitDataControls()
        {
            if (__dataController.IsInitialized)
            {
                pnlScheduleData.Content = new ProjectDataEdit(__dataController, __settingsController);
                pnlTagDescriptions.Content = new TagDescriptionControl(__dataController);
            }

            ToggleDataVisibility();
        }
        public void ToggleDataVisibility()
        {
            // ensure the dispatcher is running updates from the thread AQDX sends messages on
            Dispatcher.BeginInvoke(() =>
            {
                // Data panels are built lazily: once the controller is ready, whichever panel is
                // still empty triggers a rebuild.
                if (__dataController?.IsInitialized ?? false)
                {
                    if (pnlScheduleData?.Content == null || pnlTagDescriptions?.Content == null)
                    {
                        InitDataControls();
                    }
                }

                // The schedule data tab needs a linked project. The tag description tab also needs
                // ShowTagDescriptionTab to be true.
                pnlScheduleData.Visibility = (__settingsController?.BRANONOProjectId ?? Guid.Empty) != Guid.Empty ? Visibility.Visible : Visibility.Collapsed;
                pnlTagDescriptions.Visibility = (__settingsController?.BRANONOProjectId ?? Guid.Empty) != Guid.Empty && __settingsController.ShowTagDescriptionTab ? Visibility.Visible : Visibility.Collapsed;
            });
        }
        /// <summary>
        /// Settings are committed before data is saved. DialogResult true tells the caller the
        /// edits were kept.
        /// </summary>
        public void SaveAndExit(bool fromImport = false)
        {
            Imported = fromImport;
            __settingsController.Commit();
            if (__dataController?.IsInitialized ?? false)
            {
                __dataController.Save();
            }

            DialogResult = true;
            Close();
        }
        #endregion

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors, so only an event raised by a visible
        /// TabControl is acted on.
        /// </summary>
        private void pnlContent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabControl = (e.OriginalSource as TabControl);

            var isVisible = tabControl != null && tabControl.IsVisible;

            if (!(__dataController?.IsInitialized ?? false) && isVisible)
            {
                // Choosing a data tab before data is loaded sends the request. InitDataControls
                // only updates visibility here; the panels are filled when the IPC response
                // arrives.
                if ((pnlScheduleData?.IsSelected ?? false) || (pnlTagDescriptions?.IsSelected ?? false))
                {
                    InitializeProjectDataController(__settingsController.BRANONOProjectId);
                    InitDataControls();
                }
            }

            if (isVisible)
            {
                if (pnlScheduleData?.IsSelected ?? false)
                {
                    var projectDataEdit = pnlScheduleData.Content as ProjectDataEdit;
                    if (projectDataEdit != null)
                    {
                        // The schedule tab currently shown inside the data panel is re-initialized
                        // with the current controllers and its own schedule type. Handled stops
                        // the event from bubbling further.
                        var scheduleDataEdit = projectDataEdit?.tabPanel?.SelectedContent as ScheduleDataEdit;
                        if (scheduleDataEdit != null)
                        {
                            scheduleDataEdit.Init(__dataController, __settingsController, scheduleDataEdit.ScheduleTypeSettings.ScheduleType);
                            e.Handled = true;
                        }
                    }
                }
            }
        }
    }
}
