/*
 * A WPF user control that shows five schedule tabs and keeps an editor only in the selected one. A
 * tab switch turns on the wait panel and calls Databind. Databind empties every unselected tab and
 * maps the selected tab's Tag to a ScheduleType. It then puts a new ScheduleDataEdit in that tab,
 * set up with the two controllers passed to the constructor. The wait-panel change is queued
 * through the control's dispatcher rather than run directly.
 */
using Shared.Cad;
using FENVALIN.UI.ScheduleTables;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace FENVALIN.UI
{
    public partial class ProjectDataEdit : UserControl
    {
        private ProjectDataEditController __controller;
        private SettingsEditController __settingsController;

        /// <summary>
        /// Checks the tabs in a fixed order and returns the first selected one, or null when none
        /// of the five is selected.
        /// </summary>
        public TabItem SelectedScheduleTab
        {
            get
            {
                if (tabElectricalSchedule.IsSelected)
                    return tabElectricalSchedule;

                if (tabConditionsSchedule.IsSelected)
                    return tabConditionsSchedule;

                if (tabPlumbingSchedule.IsSelected)
                    return tabPlumbingSchedule;

                if (tabEquipmentSchedule.IsSelected)
                    return tabEquipmentSchedule;

                return tabUtilitySchedule.IsSelected ? tabUtilitySchedule : null;
            }
        }

        /// <summary>
        /// The public constructor chains to this one, so the XAML is loaded before the controller
        /// fields are assigned.
        /// </summary>
        private ProjectDataEdit()
        {
            InitializeComponent();
        }

        public ProjectDataEdit(ProjectDataEditController controller, SettingsEditController settingsController)
            : this()
        {
            __controller = controller;
            __settingsController = settingsController;
        }

        public void ToggleWaitStatus(bool isWaiting)
        {
            // Without a dispatcher the call does nothing, so the wait panel keeps its current
            // state.
            var dispatcher = Dispatcher;
            if (dispatcher == null)
                return;

            // The conditional picks a method group and then invokes it, so true queues
            // pnlWait.Activate and false queues pnlWait.Deactivate.
            dispatcher.BeginInvokeAction(() => (isWaiting ? (Action) pnlWait.Activate : pnlWait.Deactivate)());
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so it can bubble up from selectors nested inside
            // a tab; only a TabControl source is handled, and only while it is visible.
            if (!(e.OriginalSource is TabControl originalSource) || !originalSource.IsVisible)
                return;

            ToggleWaitStatus(true);
            Databind(false);
        }

        private void ClearTabContent(TabItem item, bool forceClear)
        {
            // A selected tab keeps its content unless forceClear is set.
            if (item.IsSelected && !forceClear)
                return;

            item.Content = null;
        }

        public void Databind(bool forceClear)
        {
            // After these calls only the selected tab can still hold an editor.
            ClearTabContent(tabElectricalSchedule, false);
            ClearTabContent(tabConditionsSchedule, false);
            ClearTabContent(tabPlumbingSchedule, false);
            ClearTabContent(tabEquipmentSchedule, false);
            ClearTabContent(tabUtilitySchedule, false);

            TabItem selectedScheduleTab = SelectedScheduleTab;
            if (selectedScheduleTab != null)
            {
                // forceClear empties the selected tab first; either way its content is replaced
                // with a new editor below.
                if (forceClear)
                    ClearTabContent(selectedScheduleTab, true);

                ScheduleType schedType;
                // string.Format turns a null Tag into an empty string, which falls to the default
                // case.
                switch (string.Format("{0}", selectedScheduleTab.Tag))
                {
                    case "Electrical":
                        schedType = ScheduleType.Electrical;
                        break;
                    case "Plumbing":
                        schedType = ScheduleType.Plumbing;
                        break;
                    case "Conditions":
                        schedType = ScheduleType.Conditions;
                        break;
                    case "Equipment":
                        schedType = ScheduleType.Equipment;
                        break;
                    case "Utility":
                        schedType = ScheduleType.Utility;
                        break;
                    default:
                        // An unrecognised Tag creates no editor, so the wait panel is switched off
                        // here.
                        ToggleWaitStatus(false);
                        InvalidateVisual();
                        return;
                }

                var dataEdit = new ScheduleDataEdit()
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch
                };
                // The editor is placed in the tab before Init receives the controllers and
                // schedule type; this path does not switch the wait panel off.
                selectedScheduleTab.Content = dataEdit;
                dataEdit.Init(__controller, __settingsController, schedType);
            }
            InvalidateVisual();
        }
    }
}
