/*
 * Hosts one tab per schedule type and builds a type settings control only for the selected tab.
 * Databind empties the unselected tabs and maps the selected tab to a ScheduleType. It pushes that
 * type to the shared schedule controller and creates content for the tab if it has none. A
 * selection change while the tab control is visible runs Databind again. The constructor registers
 * this control with the controller before its first Databind, and ToggleProjectStatus forwards to
 * whatever control the selected tab holds.
 */
using FENVALIN.Data;
using FENVALIN.UI.ScheduleTables;
using Shared.Cad;
using System.Windows;
using System.Windows.Controls;
using static FENVALIN.UI.SettingsEditController;

namespace FENVALIN.UI.ScheduleSettings
{
    /// <summary>
    /// Interaction logic for NewScheduleSettingsControl.xaml
    /// </summary>
    public partial class NewScheduleSettingsControl : UserControl
    {
        #region Properties

        private SettingsEditController? __settingsController;
        /// <summary>
        /// Resolved through the settings controller on each access, so it stays null until the
        /// second constructor stores that controller.
        /// </summary>
        private NewScheduleSettingsController? __controller => __settingsController?.AdvancedScheduleController;

        /// <summary>
        /// Checks the tabs in a fixed order and returns the first selected one, or null when none
        /// is selected.
        /// </summary>
        public TabItem? CurrentSelectedTab
        {
            get
            {
                if (tabConditions.IsSelected)
                {
                    return tabConditions;
                }
                else if (tabElectrical.IsSelected)
                {
                    return tabElectrical;
                }
                else if (tabEquipment.IsSelected)
                {
                    return tabEquipment;
                }
                else if (tabPlumbing.IsSelected)
                {
                    return tabPlumbing;
                }
                else if (tabUtility.IsSelected)
                {
                    return tabUtility;
                }
                else { return null; }
            }
        }

        #endregion Properties

        #region Constructor

        public NewScheduleSettingsControl()
        {
            InitializeComponent();
        }

        public NewScheduleSettingsControl(SettingsEditController settingsController) : this()
        {
            __settingsController = settingsController;
            __controller!.SetControl(this);

            Databind(false);
        }

        #endregion Constructor

        #region Methods

        public void Databind(bool forceClear)
        {
            // Unselected tabs lose their content, so only the active tab holds a type settings
            // control. The selected tab keeps its content unless forceClear is true below.
            ClearTabContent(tabConditions, false);
            ClearTabContent(tabElectrical, false);
            ClearTabContent(tabPlumbing, false);
            ClearTabContent(tabEquipment, false);
            ClearTabContent(tabUtility, false);

            var currTab = CurrentSelectedTab;

            if (currTab != null)
            {
                if (forceClear) { ClearTabContent(currTab, true); }

                // Falls back to Electrical when no tab reports selected. For example, with
                // tabPlumbing selected the controller receives ScheduleType.Plumbing.
                var scheduleType = tabConditions.IsSelected ? ScheduleType.Conditions :
                                   tabElectrical.IsSelected ? ScheduleType.Electrical :
                                   tabEquipment.IsSelected ? ScheduleType.Equipment :
                                   tabPlumbing.IsSelected ? ScheduleType.Plumbing :
                                   tabUtility.IsSelected ? ScheduleType.Utility : ScheduleType.Electrical;

                __controller!.ScheduleType = scheduleType;

                // An existing control on the tab is reused. A new one is created only on first
                // selection or after a clear, and it receives the controller with ScheduleType
                // already set.
                if (currTab.Content == null)
                {
                    var typeSettingsControl = new NewScheduleTypeSettingsControl(__controller);
                    currTab.Content = typeSettingsControl;
                }
            }

            InvalidateVisual();
        }

        private void ClearTabContent(TabItem item, bool forceClear)
        {
            if (!item.IsSelected || forceClear)
            {
                item.Content = null;
            }
        }

        public void ToggleProjectStatus()
        {
            // The lambda runs through the Dispatcher, so the selected tab is looked up when the
            // lambda executes.
            Dispatcher.BeginInvokeAction(() =>
            {
                var currTab = CurrentSelectedTab;

                if (currTab != null)
                {
                    // Only content that is a NewScheduleTypeSettingsControl is toggled. An empty
                    // tab is skipped.
                    if (currTab.Content is NewScheduleTypeSettingsControl typeSettingsControl)
                    {
                        typeSettingsControl.ToggleProjectAndScheduleDataStatus();
                    }
                }
            });
        }

        #endregion Methods

        #region EventHandlers

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes while the tab control is not visible do not rebind.
            if (sender is TabControl tc && tc.IsVisible)
            {
                Databind(false);
            }
        }


        #endregion EventHandlers
    }
}
