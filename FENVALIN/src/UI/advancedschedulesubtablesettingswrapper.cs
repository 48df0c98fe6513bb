/*
 * Presents one schedule subtable's settings for data binding. Scalar properties read and write
 * straight through to the wrapped Settings object and raise a change notification named after
 * themselves, so the settings object itself holds the state. The row selection and style settings
 * are instead held as child wrappers, built once in the constructor from the matching members of
 * the same settings object.
 */
using FENVALIN.Settings;
using FENVALIN.UI;
using Shared.Cad;
using System;
using System.Text.Json.Serialization;

namespace FENVALIN.UI
{
    public class AdvancedScheduleSubtableSettingsWrapper : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleSubtableSettings>
    {
        public ScheduleType ScheduleType => Settings.ScheduleType;
        public Guid SubTableId => Settings.SubtableId;
        /// <summary>
        /// Derived from two other properties: a non-base subtable with Priority 2 shows as
        /// "Subtable 2", while a base table shows "Main table" whatever its priority.
        /// </summary>
        public string TableDisplayName => IsBaseTable ? "Main table" : $"Subtable {Priority}";
        public bool IsBaseTable
        {
            get
            {
                return Settings.IsBaseTable;
            }
            set
            {
                Settings.IsBaseTable = value;
                OnPropertyChanged(nameof(IsBaseTable));
            }
        }

        public bool PinnedRowsOnly
        {
            get
            {
                return Settings.PinnedRowsOnly;
            }
            set
            {
                Settings.PinnedRowsOnly = value;
                OnPropertyChanged(nameof(PinnedRowsOnly));
            }
        }

        /// <summary>
        /// Feeds both the display name and the sort key that the type-level wrapper's PriorityOrder
        /// uses for non-base subtables.
        /// </summary>
        public int Priority
        {
            get
            {
                return Settings.Priority;
            }
            set
            {
                Settings.Priority = value;
                OnPropertyChanged(nameof(Priority));
                // TableDisplayName has no setter of its own, so its notification is raised here,
                // where the value it is built from changes.
                OnPropertyChanged(nameof(TableDisplayName));
            }
        }

        public bool DashInEmptyCells
        {
            get
            {
                return Settings.DashInEmptyCells;
            }
            set
            {
                Settings.DashInEmptyCells = value;
                OnPropertyChanged(nameof(DashInEmptyCells));
            }
        }

        public bool UseBaseTableSettings
        {
            get
            {
                return Settings.UseBaseTableSettings;
            }
            set
            {
                Settings.UseBaseTableSettings = value;
                OnPropertyChanged(nameof(UseBaseTableSettings));
            }
        }

        public bool PrefixSchedules
        {
            get
            {
                return Settings.PrefixSchedules;
            }
            set
            {
                Settings.PrefixSchedules = value;
                OnPropertyChanged(nameof(PrefixSchedules));
            }
        }

        public bool RepeatItemNumberColumn
        {
            get
            {
                return Settings.RepeatItemNumberColumn;
            }
            set
            {
                Settings.RepeatItemNumberColumn = value;
                OnPropertyChanged(nameof(RepeatItemNumberColumn));
            }
        }

        /// <summary>
        /// Created in the constructor around settings.Selection; the setter swaps only this wrapper
        /// and assigns nothing back onto Settings.
        /// </summary>
        private SubTableDataRowSelectionWrapper __selection;
        public SubTableDataRowSelectionWrapper Selection
        {
            get
            {
                return __selection;
            }
            set
            {
                __selection = value;
                OnPropertyChanged(nameof(Selection));
            }
        }

        /// <summary>
        /// Follows the same pattern as the selection: it is built from settings.StyleSettings, and
        /// replacing it later leaves the underlying settings' style object untouched.
        /// </summary>
        private AdvancedScheduleStyleSettingsWrapper __styleSettings;
        public AdvancedScheduleStyleSettingsWrapper StyleSettings
        {
            get
            {
                return __styleSettings;
            }
            set
            {
                __styleSettings = value;
                OnPropertyChanged(nameof(StyleSettings));
            }
        }

        public AdvancedScheduleSubtableSettingsWrapper(BRANONOAdvancedScheduleSubtableSettings settings)
            : base(settings)
        {
            // Child wrappers must exist before any binding reads Selection or StyleSettings, as
            // neither getter creates one lazily.
            __selection = new SubTableDataRowSelectionWrapper(settings.Selection);
            __styleSettings = new AdvancedScheduleStyleSettingsWrapper(settings.StyleSettings);
            OnPropertyChanged("");
        }
    }
}
