/*
 * Builds a tree of binding wrappers over one subtable's stored style. The title row, the group
 * header, each column and each cell override get a wrapper, and each of these wraps its own cell
 * display settings. Setters write to the wrapped settings and then raise PropertyChanged, so the
 * stored style is edited directly.
 */
using FENVALIN.Settings;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.UI
{
    /// <summary>
    /// Wraps a subtable's table look; the column and override wrapper lists are kept parallel to the
    /// stored lists, so the Add methods add to both.
    /// </summary>
    public class AdvancedScheduleStyleSettingsWrapper : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleStyleSettings>
    {
        public AdvancedScheduleTitleStyleSettingsWrapper TitleRowStyle { get; }

        public AdvancedScheduleGroupHeaderStyleSettingsWrapper GroupHeaderStyle { get; }

        public List<AdvancedScheduleColumnSettingsWrapper> ColumnSettings { get; }

        public List<AdvancedScheduleCellStyleOverrideSettingsWrapper> OverrideSettings { get; }

        public AdvancedScheduleStyleSettingsWrapper(BRANONOAdvancedScheduleStyleSettings settings) : base(settings)
        {
            TitleRowStyle = new AdvancedScheduleTitleStyleSettingsWrapper(settings.TitleRowStyle);
            GroupHeaderStyle = new AdvancedScheduleGroupHeaderStyleSettingsWrapper(settings.GroupHeaderSettings);
            // One wrapper per stored entry, in stored order. The lists are built only here and
            // extended only by the Add methods, so after other changes to the stored lists the
            // whole style wrapper is rebuilt, as LoadFromStyle does.
            ColumnSettings = settings.ColumnSettings.Select(p => new AdvancedScheduleColumnSettingsWrapper(p)).ToList();
            OverrideSettings = settings.OverrideSettings.Select(p => new AdvancedScheduleCellStyleOverrideSettingsWrapper(p)).ToList();
        }

        /// <summary>
        /// The stored override is built from the Settings behind the two wrappers, not from the
        /// wrappers themselves. The returned wrapper builds new wrappers of its own around the
        /// override's selector and display settings.
        /// </summary>
        public AdvancedScheduleCellStyleOverrideSettingsWrapper AddOverrideSetting(AdvancedScheduleCellDisplaySettingsWrapper displaySettings, CellOverrideSelectorWrapper selector)
        {
            var overrideSettings = new BRANONOAdvancedScheduleCellStyleOverrideSettings(displaySettings.Settings, selector.Settings);
            Settings.OverrideSettings.Add(overrideSettings);
            var wrapper = new AdvancedScheduleCellStyleOverrideSettingsWrapper(overrideSettings);
            OverrideSettings.Add(wrapper);
            // List<T> raises no change events, so this notification is what tells bindings that
            // the list has grown.
            OnPropertyChanged(nameof(OverrideSettings));
            return wrapper;
        }

        /// <summary>
        /// IsMetric comes from this style, not from the caller. The column is appended at the end
        /// of both lists whatever columnIndex says, because FillSampleTable orders columns by
        /// ColumnIndex rather than by list position.
        /// </summary>
        public void AddColumnSetting(string aqHeaderText, string headerText, string groupHeaderText, byte columnIndex, double columnWidth, double fixedWidth, bool useFixedWidth,
            BRANONOAdvancedScheduleCellDisplaySettings dataDisplaySettings, BRANONOAdvancedScheduleCellDisplaySettings headerDisplaySettings)
        {
            var columnSettings = new BRANONOAdvancedScheduleColumnSettings()
            {
                IsMetric = Settings.IsMetric,
                AQHeaderText = aqHeaderText,
                HeaderText = headerText,
                GroupHeaderText = groupHeaderText,
                ColumnIndex = columnIndex,
                ColumnWidth = columnWidth,
                FixedWidth = fixedWidth,
                UseFixedWidth = useFixedWidth,
                DataDisplaySettings = dataDisplaySettings,
                HeaderDisplaySettings = headerDisplaySettings
            };
            Settings.ColumnSettings.Add(columnSettings);
            ColumnSettings.Add(new AdvancedScheduleColumnSettingsWrapper(columnSettings));
            OnPropertyChanged(nameof(ColumnSettings));
        }
    }

    /// <summary>
    /// Wraps the title row. The preview shows TitleOverride when it is not blank, and otherwise
    /// shows the schedule type followed by " Schedule".
    /// </summary>
    public class AdvancedScheduleTitleStyleSettingsWrapper : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleTitleStyleSettings>
    {
        public AdvancedScheduleCellDisplaySettingsWrapper DisplaySettings { get; }

        public string TitleOverride
        {
            get => Settings.TitleOverride;
            set
            {
                Settings.TitleOverride = value;
                OnPropertyChanged(nameof(TitleOverride));
            }
        }

        public AdvancedScheduleTitleStyleSettingsWrapper(BRANONOAdvancedScheduleTitleStyleSettings settings) : base(settings)
        {
            DisplaySettings = new AdvancedScheduleCellDisplaySettingsWrapper(settings.DisplaySettings);
        }
    }

    /// <summary>
    /// Wraps only the group header row's look; the group texts themselves are stored on each column
    /// as GroupHeaderText.
    /// </summary>
    public class AdvancedScheduleGroupHeaderStyleSettingsWrapper : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleGroupHeaderStyleSettings>
    {
        public AdvancedScheduleCellDisplaySettingsWrapper DisplaySettings { get; }

        public AdvancedScheduleGroupHeaderStyleSettingsWrapper(BRANONOAdvancedScheduleGroupHeaderStyleSettings settings) : base(settings)
        {
            DisplaySettings = new AdvancedScheduleCellDisplaySettingsWrapper(settings.DisplaySettings);
        }
    }

    /// <summary>
    /// Wraps one column. AQHeaderText is read-only here and becomes the table column's name in the
    /// preview, while HeaderText is the editable caption written to the header row.
    /// </summary>
    public class AdvancedScheduleColumnSettingsWrapper : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleColumnSettings>
    {
        public string HeaderText
        {
            get => Settings.HeaderText;
            set
            {
                Settings.HeaderText = value;
                OnPropertyChanged(nameof(HeaderText));
            }
        }

        public string AQHeaderText => Settings.AQHeaderText;

        public byte ColumnIndex
        {
            get => Settings.ColumnIndex;
            set
            {
                Settings.ColumnIndex = value;
                OnPropertyChanged(nameof(ColumnIndex));
            }
        }

        public AdvancedScheduleCellDisplaySettingsWrapper HeaderDisplaySettings { get; }

        public AdvancedScheduleCellDisplaySettingsWrapper DataDisplaySettings { get; }

        public AdvancedScheduleColumnSettingsWrapper(BRANONOAdvancedScheduleColumnSettings settings) : base(settings)
        {
            // A column stored without a header or data look gets a default built for the column's
            // unit system, saved back onto the stored column before wrapping. The display wrapper
            // then fills in any missing colours.
            settings.HeaderDisplaySettings ??= new BRANONOAdvancedScheduleCellDisplaySettings(settings.IsMetric);
            settings.DataDisplaySettings ??= new BRANONOAdvancedScheduleCellDisplaySettings(settings.IsMetric);
            HeaderDisplaySettings = new AdvancedScheduleCellDisplaySettingsWrapper(settings.HeaderDisplaySettings);
            DataDisplaySettings = new AdvancedScheduleCellDisplaySettingsWrapper(settings.DataDisplaySettings);
        }
    }

    /// <summary>
    /// Pairs a selector, made of a cell index and a text to match, with the look given to the cells
    /// it selects.
    /// </summary>
    public class AdvancedScheduleCellStyleOverrideSettingsWrapper : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleCellStyleOverrideSettings>
    {
        public CellOverrideSelectorWrapper Selector { get; }

        public AdvancedScheduleCellDisplaySettingsWrapper DisplaySettings { get; }

        public AdvancedScheduleCellStyleOverrideSettingsWrapper(BRANONOAdvancedScheduleCellStyleOverrideSettings settings) : base(settings)
        {
            Selector = new CellOverrideSelectorWrapper(settings.Selector);
            DisplaySettings = new AdvancedScheduleCellDisplaySettingsWrapper(settings.DisplaySettings);
        }
    }

    public class CellOverrideSelectorWrapper : AdvancedSettingsWrapperBase<BRANONOCellOverrideSelector>
    {
        /// <summary>
        /// Index is read-only; only the match text can be edited through this wrapper.
        /// </summary>
        public CellIndex Index => Settings.Index;

        public string TextMatch
        {
            get => Settings.TextMatch;
            set
            {
                Settings.TextMatch = value;
                OnPropertyChanged(nameof(TextMatch));
            }
        }

        public CellOverrideSelectorWrapper(BRANONOCellOverrideSelector settings) : base(settings)
        {
        }
    }
}
