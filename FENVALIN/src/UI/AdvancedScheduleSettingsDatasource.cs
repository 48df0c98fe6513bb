/*
 * Backs a schedule settings editor. It wraps each stored schedule-type settings object, keeps one
 * selected id per schedule type on the underlying settings, and resolves those ids back through
 * the wrapper list. `InitForScheduleType` sets the current type, which decides which per-type
 * property `Selected` reads and writes. Adding and removing entries update both the wrapper list
 * and the settings' own list. Small wrapper classes pair alignment, text-format and cell-override
 * enum values with display text, and static lists back the `GetWrapper` lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Shared.Cad;

namespace FENVALIN.UI
{
    public class AdvancedScheduleSettingsDatasource : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleSettings>
    {
        /// <summary>
        /// Built in the constructor from `Settings.AllSettings`, one wrapper per entry.
        /// `AddScheduleTypeSettings` and `RemoveScheduleTypeSettings` change this list together
        /// with `Settings.AllSettings`.
        /// </summary>
        List<AdvancedScheduleTypeSettingsWrapper> __allSettings;

        public ScheduleType ScheduleType { get; private set; }

        public List<AdvancedScheduleTypeSettingsWrapper> AllSettings
        {
            get => __allSettings;
            set
            {
                __allSettings = value;
                OnPropertyChanged(nameof(AllSettings));
            }
        }

        /// <summary>
        /// The getter resolves the stored id through `GetSettingsById`, so it returns null when no
        /// wrapper has that id. The setter ignores null, so a selection can only be replaced, never
        /// cleared. It also raises `Selected`, because `Selected` may be forwarding to this
        /// property.
        /// </summary>
        public AdvancedScheduleTypeSettingsWrapper SelectedConditions
        {
            get => GetSettingsById(Settings.SelectedConditionsId);
            set 
            {
                if (value != null)
                {
                    Settings.SelectedConditionsId = value.SettingsId;
                    OnPropertyChanged(nameof(SelectedConditions));
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }

        public AdvancedScheduleTypeSettingsWrapper SelectedElectrical
        {
            get => GetSettingsById(Settings.SelectedElectricalId);
            set
            {
                if (value != null)
                {
                    Settings.SelectedElectricalId = value.SettingsId;
                    OnPropertyChanged(nameof(SelectedElectrical));
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }

        public AdvancedScheduleTypeSettingsWrapper SelectedEquipment
        {
            get => GetSettingsById(Settings.SelectedEquipmentId);
            set
            {
                if (value != null)
                {
                    Settings.SelectedEquipmentId = value.SettingsId;
                    OnPropertyChanged(nameof(SelectedEquipment));
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }

        public AdvancedScheduleTypeSettingsWrapper SelectedPlumbing
        {
            get => GetSettingsById(Settings.SelectedPlumbingId);
            set
            {
                if (value != null)
                {
                    Settings.SelectedPlumbingId = value.SettingsId;
                    OnPropertyChanged(nameof(SelectedPlumbing));
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }

        public AdvancedScheduleTypeSettingsWrapper SelectedUtility
        {
            get => GetSettingsById(Settings.SelectedUtilityId);
            set
            {
                if (value != null)
                {
                    Settings.SelectedUtilityId = value.SettingsId;
                    OnPropertyChanged(nameof(SelectedUtility));
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }

        /// <summary>
        /// The getter falls to `SelectedElectrical` for Electrical and for any type not listed. The
        /// setter does nothing for an unlisted type except raise the notification. For listed
        /// types, listeners get `Selected` twice: once from the per-type setter and once here.
        /// </summary>
        public AdvancedScheduleTypeSettingsWrapper Selected
        {
            get
            {
                switch (ScheduleType)
                {
                    case ScheduleType.ConditionsOfSupply:
                        return SelectedConditions;

                    case ScheduleType.Equipment:
                        return SelectedEquipment;

                    case ScheduleType.Plumbing:
                        return SelectedPlumbing;

                    case ScheduleType.Utility:
                        return SelectedUtility;

                    default:
                        return SelectedElectrical;
                }
            }
            set
            {
                switch (ScheduleType)
                {
                    case ScheduleType.ConditionsOfSupply:
                        SelectedConditions = value;
                        break;

                    case ScheduleType.Electrical:
                        SelectedElectrical = value;
                        break;

                    case ScheduleType.Equipment:
                        SelectedEquipment = value;
                        break;

                    case ScheduleType.Plumbing:
                        SelectedPlumbing = value;
                        break;

                    case ScheduleType.Utility:
                        SelectedUtility = value;
                        break;
                }
                OnPropertyChanged("Selected");
            }
        }

        List<AdvancedScheduleTypeSettingsWrapper> __schedulesForType;
        /// <summary>
        /// `InitForScheduleType` fills the backing field directly and raises a blanket notification
        /// instead of going through this setter.
        /// </summary>
        public List<AdvancedScheduleTypeSettingsWrapper> SchedulesForType
        {
            get => __schedulesForType;
            set
            {
                __schedulesForType = value;
                OnPropertyChanged(nameof(SchedulesForType));
            }
        }

        /// <summary>
        /// Uses the type chosen by the last `InitForScheduleType` call.
        /// </summary>
        public AdvancedScheduleTypeSettingsWrapper GetDefault(bool isMetric)
        {
            return GetDefault(ScheduleType, isMetric);
        }

        /// <summary>
        /// Deferred LINQ query over the live list, so each enumeration sees the list as it is at
        /// that moment.
        /// </summary>
        public IEnumerable<AdvancedScheduleTypeSettingsWrapper> GetAllSettings(ScheduleType schedule)
        {
            return __allSettings.Where(p => p.ScheduleType == schedule);
        }

        /// <summary>
        /// `DefaultIfEmpty` on a reference type yields null, so an unknown id gives null instead of
        /// throwing. If several wrappers share an id, the first in list order wins.
        /// </summary>
        public AdvancedScheduleTypeSettingsWrapper GetSettingsById(Guid settingsId)
        {
            return AllSettings.Where(p => p.SettingsId == settingsId).DefaultIfEmpty().First();
        }

        /// <summary>
        /// Returns the first read-only default of the given type. If there is none, it builds one
        /// from `Settings.GetDefault` and appends the wrapper to `AllSettings` only, without
        /// raising a notification; `Settings.AllSettings` is not touched here.
        /// </summary>
        public AdvancedScheduleTypeSettingsWrapper GetDefault(ScheduleType schedule, bool isMetric)
        {
            AdvancedScheduleTypeSettingsWrapper result = null;

            var defaults = GetAllSettings(schedule).Where(p => p.IsReadOnlyDefault);
            if (!defaults.Any())
            {
                result = new AdvancedScheduleTypeSettingsWrapper(Settings.GetDefault(schedule, isMetric));
                AllSettings.Add(result);
            }
            else
                result = defaults.First();

            return result;
        }

        /// <summary>
        /// The entry is selected for its own schedule type, which may differ from the current
        /// `ScheduleType`. The empty property name at the end tells WPF bindings that every
        /// property may have changed.
        /// </summary>
        public void AddScheduleTypeSettings(BRANONOAdvancedScheduleTypeSettings settings, bool makeSelected)
        {
            var wrapper = new AdvancedScheduleTypeSettingsWrapper(settings);
            Settings.AllSettings.Add(settings);
            AllSettings.Add(wrapper);
            if (makeSelected)
            {
                switch (wrapper.ScheduleType)
                {
                    case ScheduleType.ConditionsOfSupply:
                        SelectedConditions = wrapper;
                        break;

                    case ScheduleType.Electrical:
                        SelectedElectrical = wrapper;
                        break;

                    case ScheduleType.Equipment:
                        SelectedEquipment = wrapper;
                        break;

                    case ScheduleType.Plumbing:
                        SelectedPlumbing = wrapper;
                        break;

                    case ScheduleType.Utility:
                        SelectedUtility = wrapper;
                        break;
                }
            }

            OnPropertyChanged("");
        }

        /// <summary>
        /// Read-only defaults are never removed. The id is captured first so it can still be
        /// compared after the wrapper leaves the list. For example, removing the entry that is
        /// selected for Plumbing moves the Plumbing selection to the Plumbing default, which
        /// `GetDefault` may create on the spot.
        /// </summary>
        public void RemoveScheduleTypeSettings(AdvancedScheduleTypeSettingsWrapper wrapper, bool isMetric)
        {
            if (!wrapper.IsReadOnlyDefault)
            {
                var settingsId = wrapper.SettingsId;
                AllSettings.Remove(wrapper);
                Settings.AllSettings.Remove(wrapper.Settings);

                switch (wrapper.ScheduleType)
                {
                    case ScheduleType.ConditionsOfSupply:
                        if (settingsId == Settings.SelectedConditionsId)
                            SelectedConditions = GetDefault(ScheduleType.ConditionsOfSupply, isMetric);
                        break;

                    case ScheduleType.Electrical:
                        if (settingsId == Settings.SelectedElectricalId)
                            SelectedElectrical = GetDefault(ScheduleType.Electrical, isMetric);
                        break;

                    case ScheduleType.Equipment:
                        if (settingsId == Settings.SelectedEquipmentId)
                            SelectedEquipment = GetDefault(ScheduleType.Equipment, isMetric);
                        break;

                    case ScheduleType.Plumbing:
                        if (settingsId == Settings.SelectedPlumbingId)
                            SelectedPlumbing = GetDefault(ScheduleType.Plumbing, isMetric);
                        break;

                    case ScheduleType.Utility:
                        if (settingsId == Settings.SelectedUtilityId)
                            SelectedUtility = GetDefault(ScheduleType.Utility, isMetric);
                        break;
                }

                OnPropertyChanged("AllSettings");
            }
        }

        /// <summary>
        /// Copies the matches at this moment. Entries added later do not appear in
        /// `SchedulesForType` until this method runs again.
        /// </summary>
        public void InitForScheduleType(ScheduleType schedule)
        {
            ScheduleType = schedule;
            __schedulesForType = new List<AdvancedScheduleTypeSettingsWrapper>();
            __schedulesForType.AddRange(GetAllSettings(schedule));
            OnPropertyChanged("");
        }

        /// <summary>
        /// Requires `Selected` to resolve to a wrapper. The rows come from the settings object for
        /// the current selection. Afterwards, any subtable in the raw settings list whose id the
        /// wrapper does not know is moved into the wrapper through `AddSubtableSettings`.
        /// </summary>
        public Dictionary<Guid, List<Tuple<bool, string[]>>> GetSubtableDataRows(BRANONODrawingData drawingData, string[] columnHeaders, string[][] values)
        {
            var rows = Settings.GetSubTableDataRows(drawingData, Selected.Settings, columnHeaders, values);
            var newSubtables = new List<BRANONOAdvancedScheduleSubtableSettings>();

            // Subtables are collected first and moved in a second loop, because changing
            // `SubtableSettings` while this foreach walks it would break the enumeration.
            foreach (var subtable in Selected.Settings.SubtableSettings)
            {
                if (!Selected.SubtableSettings.Any(p => p.SubTableId == subtable.SubtableId))
                    newSubtables.Add(subtable);
            }

            foreach (var subtable in newSubtables)
            {
                Selected.Settings.SubtableSettings.Remove(subtable);
                Selected.AddSubtableSettings(subtable);
            }

            return rows;
        }

        /// <summary>
        /// The wrappers must exist before `InitForScheduleType`, since that method filters
        /// `__allSettings`.
        /// </summary>
        public AdvancedScheduleSettingsDatasource(BRANONOAdvancedScheduleSettings settings, ScheduleType schedule) : base(settings)
        {
            __allSettings = new List<AdvancedScheduleTypeSettingsWrapper>();
            __allSettings.AddRange(Settings.AllSettings.Select(p => new AdvancedScheduleTypeSettingsWrapper(p)));

            InitForScheduleType(schedule);
        }
    }

    /// <summary>
    /// Pairs a text format with display text taken from the `TextFormatDisplayString` extension.
    /// The parameterless constructor uses `None`.
    /// </summary>
    public class TextFormatWrapper
    {
        public TextFormatEnum Format { get; set; }

        public string DisplayText { get => Format.TextFormatDisplayString(); }

        public TextFormatWrapper():this(TextFormatEnum.None)
        {

        }

        public TextFormatWrapper(TextFormatEnum format)
        {
            Format = format;
        }

        /// <summary>
        /// Null, empty and whitespace-only text is returned unchanged, as is text for `None` or any
        /// unlisted format. The upper- and lower-case conversions use the current culture. Example:
        /// "hot water" gives "Hot water" with `FirstCapital` and "HOT WATER" with `Uppercase`.
        /// </summary>
        public string GetFormattedText(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                switch (Format)
                {
                    case TextFormatEnum.FirstCapital:
                        return CapitalizeFirst(text);
                        
                    case TextFormatEnum.Lowercase:
                        return text.ToLower();

                    case TextFormatEnum.TitleCase:
                        // Splits on single spaces only. In "hot  water" the double space yields an
                        // empty word, which CapitalizeFirst returns as "", so the spacing is kept: "Hot
                        // Water".
                        var words = text.Split(' ');
                        return string.Join(" ", words.Select(p => CapitalizeFirst(p)));

                    case TextFormatEnum.Uppercase:
                        return text.ToUpper();
                }
            }
            return text;
        }

        /// <summary>
        /// Only the first character changes; the rest keeps its case, so "wATER" becomes "WATER".
        /// Strings of zero or one character are upper-cased whole, so "" stays "". The argument
        /// must not be null: `GetFormattedText` checks for null, and `Split` never yields null
        /// pieces.
        /// </summary>
        internal static string CapitalizeFirst(string s)
        {
            string result;
            if (s.Length >= 2)
                result = s.Substring(0, 1).ToUpper() + s.Substring(1);
            else
                result = s.ToUpper();

            return result;
        }
    }

    /// <summary>
    /// Maps a table cell alignment onto WPF horizontal and vertical alignment, so one value can
    /// drive both axes.
    /// </summary>
    public class TextAlignmentWrapper
    {
        public CellAlignment Alignment { get; set; }

        public string DisplayText { get; set; }

        public TextAlignmentWrapper():this(CellAlignment.MiddleCenter, "Middle Center")
        {

        }

        public TextAlignmentWrapper(CellAlignment alignment, string displayText)
        {
            Alignment = alignment;
            DisplayText = displayText;
        }

        /// <summary>
        /// The three center-column values, and any other value, fall back to Center. Example:
        /// `TopLeft` gives Left here and Top in `VerticalAlignment`.
        /// </summary>
        public System.Windows.HorizontalAlignment HorizontalAlignment
        {
            get
            {
                switch (Alignment)
                {
                    case CellAlignment.BottomLeft:
                    case CellAlignment.MiddleLeft:
                    case CellAlignment.TopLeft:
                        return System.Windows.HorizontalAlignment.Left;

                    case CellAlignment.BottomRight:
                    case CellAlignment.MiddleRight:
                    case CellAlignment.TopRight:
                        return System.Windows.HorizontalAlignment.Right;
                }
                return System.Windows.HorizontalAlignment.Center;
            }
        }

        public System.Windows.VerticalAlignment VerticalAlignment
        {
            get
            {
                switch (Alignment)
                {
                    case CellAlignment.BottomCenter:
                    case CellAlignment.BottomLeft:
                    case CellAlignment.BottomRight:
                        return System.Windows.VerticalAlignment.Bottom;

                    case CellAlignment.TopCenter:
                    case CellAlignment.TopLeft:
                    case CellAlignment.TopRight:
                        return System.Windows.VerticalAlignment.Top;
                }
                return System.Windows.VerticalAlignment.Center;
            }
        }
    }

    /// <summary>
    /// Pairs a cell-override match type with its display label. The parameterless constructor uses
    /// "Any Match".
    /// </summary>
    public class CellOverrideSelectionTypeWrapper
    {
        public CellOverrideSelectionType SelectionType { get; set; }

        public string DisplayText { get; set; }

        public CellOverrideSelectionTypeWrapper() : this(CellOverrideSelectionType.AnyTextMatch, "Any Match")
        {

        }

        public CellOverrideSelectionTypeWrapper(CellOverrideSelectionType selectionType, string displayText)
        {
            SelectionType = selectionType;
            DisplayText = displayText;
        }
    }

    public static class EnumWrapperLists
    {
        public static List<AdvancedTextStyleSettingsWrapper> TextWrappers { get; set; }

        /// <summary>
        /// The caller must supply an open transaction on the document's database. The old list is
        /// cleared before it is replaced, so any holder of the old reference sees it emptied. If
        /// the table cannot be read as a `TextStyleTable`, the new list stays empty.
        /// </summary>
        public static void InitWrappers(Transaction tr, Document doc)
        {
            TextWrappers?.Clear();
            TextWrappers = new List<AdvancedTextStyleSettingsWrapper>();

            var textStyleTable = doc.Database.TextStyleTableId;
            var table = tr.GetObject(textStyleTable, OpenMode.ForRead) as TextStyleTable;

            if (table != null)
            {
                foreach (ObjectId t in table)
                {
                    TextWrappers.Add(new AdvancedTextStyleSettingsWrapper(new BRANONOTextStyleRecord(t, tr, doc)));
                }
            }
        }

        /// <summary>
        /// Returns the shared instance from the static list, not a copy. A value missing from the
        /// list falls back to the first entry, here `BottomCenter`.
        /// </summary>
        public static TextAlignmentWrapper GetWrapper(this CellAlignment alignment)
        {
            return TextAlignmentList.Where(p => p.Alignment == alignment).DefaultIfEmpty(TextAlignmentList.First()).First();
        }

        /// <summary>
        /// An unmatched format falls back to the first entry, `None`.
        /// </summary>
        public static TextFormatWrapper GetWrapper(this TextFormatEnum format)
        {
            return TextFormatList.Where(p => p.Format == format).DefaultIfEmpty(TextFormatList.First()).First();
        }

        /// <summary>
        /// An unmatched match type falls back to the first entry, `AnyTextMatch`.
        /// </summary>
        public static CellOverrideSelectionTypeWrapper GetWrapper(this CellOverrideSelectionType selectionType)
        {
            return CellOverrideSelectionTypes.Where(p => p.SelectionType == selectionType).DefaultIfEmpty(CellOverrideSelectionTypes.First()).First();
        }

        /// <summary>
        /// The order matters: the first element is the fallback in `GetWrapper`.
        /// </summary>
        public static List<TextAlignmentWrapper> TextAlignmentList { get; } = new List<TextAlignmentWrapper>()
        {
            new TextAlignmentWrapper(CellAlignment.BottomCenter,"Bottom Center"),
            new TextAlignmentWrapper(CellAlignment.BottomLeft, "Bottom Left"),
            new TextAlignmentWrapper(CellAlignment.BottomRight, "Bottom Right"),
            new TextAlignmentWrapper(CellAlignment.MiddleCenter, "Middle Center"),
            new TextAlignmentWrapper(CellAlignment.MiddleLeft, "Middle Left"),
            new TextAlignmentWrapper(CellAlignment.MiddleRight, "Middle Right"),
            new TextAlignmentWrapper(CellAlignment.TopCenter, "Top Center"),
            new TextAlignmentWrapper(CellAlignment.TopLeft, "Top Left"),
            new TextAlignmentWrapper(CellAlignment.TopRight, "Top Right")
        };

        public static List<TextFormatWrapper> TextFormatList { get; } = new List<TextFormatWrapper>()
        {
            new TextFormatWrapper(TextFormatEnum.None),
            new TextFormatWrapper(TextFormatEnum.FirstCapital),
            new TextFormatWrapper(TextFormatEnum.Lowercase),
            new TextFormatWrapper(TextFormatEnum.TitleCase),
            new TextFormatWrapper(TextFormatEnum.Uppercase)
        };

        public static List<CellOverrideSelectionTypeWrapper> CellOverrideSelectionTypes { get; } = new List<CellOverrideSelectionTypeWrapper>()
        {
            new CellOverrideSelectionTypeWrapper(CellOverrideSelectionType.AnyTextMatch, "Any Match"),
            new CellOverrideSelectionTypeWrapper(CellOverrideSelectionType.TextByColumn, "Match in column"),
            new CellOverrideSelectionTypeWrapper(CellOverrideSelectionType.TextByRow, "Match in row"),
            new CellOverrideSelectionTypeWrapper(CellOverrideSelectionType.TextByCell, "Match in cell")
        };
    }
}
