/*
 * Wraps a schedule type's settings for the UI and keeps a parallel list of subtable wrappers in
 * step with the settings' own subtable list. The constructor wraps every existing subtable, and
 * AddSubtableSettings and RemoveSubtableSettings then change both lists together. CurrentSubtable
 * tracks the chosen subtable by its id rather than by reference, falling back to priority order
 * when that id is no longer present. SetHeights and SetCaps push one style choice onto every
 * subtable, through the wrappers and again through the raw settings.
 */
using FENVALIN.Settings;
using FENVALIN.UI.ScheduleSettings;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.UI
{
    public class AdvancedScheduleTypeSettingsWrapper : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleTypeSettings>
    {
        /// <summary>
        /// Id of the chosen subtable; Guid.Empty means nothing has been chosen yet. The
        /// CurrentSubtable getter may overwrite it when the stored id is missing from the list.
        /// </summary>
        private Guid __selectedSubtable { get; set; } = Guid.Empty;
        public ScheduleType ScheduleType => Settings.ScheduleType;
        public Guid SettingsId => Settings.SettingsId;
        public bool IsInitialized => Settings.IsInitialized;
        public bool IsReadOnlyDefault => Settings.IsReadOnlyDefault;
        public string Name
        {
            get => Settings.Name;
            set
            {
                Settings.Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }


        /// <summary>
        /// Built in the constructor from the settings list in the same order; assigning a new list
        /// through SubtableSettings does not change Settings.SubtableSettings.
        /// </summary>
        private List<AdvancedScheduleSubtableSettingsWrapper> __subtableSettings;
        public List<AdvancedScheduleSubtableSettingsWrapper> SubtableSettings
        {
            get
            {
                return __subtableSettings;
            }
            set
            {
                __subtableSettings = value;
                OnPropertyChanged(nameof(SubtableSettings));
            }
        }

        public void AddSubtableSettings(BRANONOAdvancedScheduleSubtableSettings subtableSetting)
        {
            Settings.SubtableSettings.Add(subtableSetting);
            // The new settings object is added to the underlying list and also wrapped, so both
            // collections grow together.
            __subtableSettings.Add(new AdvancedScheduleSubtableSettingsWrapper(subtableSetting));
            OnPropertyChanged(nameof(SubtableSettings));
        }

        public void RemoveSubtableSettings(AdvancedScheduleSubtableSettingsWrapper wrapper)
        {
            // The raw list is searched for the wrapped settings object, not the wrapper itself; on
            // the local list, List.Remove with a wrapper it does not hold returns false and
            // changes nothing.
            Settings.SubtableSettings.Remove(wrapper.Settings);
            __subtableSettings.Remove(wrapper);
            OnPropertyChanged(nameof(SubtableSettings));
        }

        public IEnumerable<AdvancedScheduleSubtableSettingsWrapper> PriorityOrder()
        {
            // The base table sorts with key -1, ahead of subtables whose Priority is 0 or more; a
            // base table with Priority 3 and subtables with 2 and 1 give base, 1, 2. OrderBy is
            // stable, so equal keys keep list order, and a null list yields an empty sequence.
            return 
                __subtableSettings
                ?.OrderBy(p => p.IsBaseTable ? -1 : p.Priority)
                ?? Enumerable.Empty<AdvancedScheduleSubtableSettingsWrapper>();
        }

        public void SetHeights(TextSizeWrapper heights)
        {
            // Text heights are written through each wrapper's style settings and then again onto
            // the raw settings below, which reach group headers as GroupHeaderSettings rather than
            // GroupHeaderStyle.
            foreach (var subtable in SubtableSettings)
            {
                subtable.StyleSettings.TitleRowStyle.DisplaySettings.TextHeight = heights.Title;
                subtable.StyleSettings.GroupHeaderStyle.DisplaySettings.TextHeight = heights.Group;
                subtable.StyleSettings.ColumnSettings.ForEach(col =>
                {
                    col.HeaderDisplaySettings.TextHeight = heights.Column;
                    col.DataDisplaySettings.TextHeight = heights.Data;
                });
            }
            foreach (var subtable in Settings.SubtableSettings)
            {
                subtable.StyleSettings.TitleRowStyle.DisplaySettings.TextHeight = heights.Title;
                subtable.StyleSettings.GroupHeaderSettings.DisplaySettings.TextHeight = heights.Group;
                subtable.StyleSettings.ColumnSettings.ForEach(col =>
                {
                    col.DataDisplaySettings.TextHeight = heights.Data;
                    col.HeaderDisplaySettings.TextHeight = heights.Column;
                });
            }
            OnPropertyChanged("");
        }

        public void SetCaps()
        {
            // Wrappers take the shared enum wrapper object for Uppercase, while the raw settings
            // below take the enum value itself.
            var caps = EnumWrapperLists.GetWrapper(TextFormatEnum.Uppercase);
            foreach (var subtable in SubtableSettings)
            {
                subtable.StyleSettings.TitleRowStyle.DisplaySettings.TextFormat = caps;
                subtable.StyleSettings.GroupHeaderStyle.DisplaySettings.TextFormat = caps;
                subtable.StyleSettings.ColumnSettings.ForEach(col =>
                {
                    col.DataDisplaySettings.TextFormat = caps;
                    col.HeaderDisplaySettings.TextFormat = caps;
                });
            }
            foreach (var subtable in Settings.SubtableSettings)
            {
                subtable.StyleSettings.TitleRowStyle.DisplaySettings.TextFormatting = TextFormatEnum.Uppercase;
                subtable.StyleSettings.GroupHeaderSettings.DisplaySettings.TextFormatting = TextFormatEnum.Uppercase;
                subtable.StyleSettings.ColumnSettings.ForEach(col =>
                {
                    col.DataDisplaySettings.TextFormatting = TextFormatEnum.Uppercase;
                    col.HeaderDisplaySettings.TextFormatting = TextFormatEnum.Uppercase;
                });
            }
            OnPropertyChanged("");
        }

        public AdvancedScheduleSubtableSettingsWrapper CurrentSubtable
        {
            get
            {
                AdvancedScheduleSubtableSettingsWrapper retVal = null;
                // A stored id that matches no wrapper falls back to the first subtable in priority
                // order and remembers its id; with an empty list the result is null and the old id
                // stays.
                if (__selectedSubtable != Guid.Empty)
                {
                    var looped = SubtableSettings.Where(p => p.SubTableId == __selectedSubtable);
                    if(looped.Any())
                    {
                        retVal = looped.First();
                    }
                    else if (SubtableSettings.Any())
                    {
                        retVal = PriorityOrder().First();
                        __selectedSubtable = retVal.SubTableId;
                    }
                }
                else
                {
                    // With no choice yet this takes the first wrapper in list order, not priority
                    // order, and returns null when the list is empty.
                    retVal = SubtableSettings.FirstOrDefault();
                }
                return retVal;
            }
            set
            {
                // Assigning null clears the choice, so the next read takes the first wrapper in
                // list order.
                __selectedSubtable = value?.SubTableId ?? Guid.Empty;
                OnPropertyChanged(nameof(CurrentSubtable));
            }
        }

        public AdvancedScheduleTypeSettingsWrapper(BRANONOAdvancedScheduleTypeSettings settings)
            : base(settings)
        {
            __subtableSettings = new List<AdvancedScheduleSubtableSettingsWrapper>();
            __subtableSettings.AddRange(settings.SubtableSettings.Select(p => new AdvancedScheduleSubtableSettingsWrapper(p)));
            OnPropertyChanged("");
        }
    }
}
