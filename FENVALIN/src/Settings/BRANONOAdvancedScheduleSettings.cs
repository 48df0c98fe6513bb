/*
 * Keeps the advanced schedule table settings for a drawing, with one selected settings id for each
 * of the five schedule types, and hands out the entry that applies to a type. GetSettings looks up
 * the selected id through GetSettingsById and falls back to GetDefault, which finds or builds a
 * read-only default entry and adds it to AllSettings. Load and Save call ClearUnusedDefaults after
 * the base persistence, so defaults are rebuilt and stale selections reset. GetSubTableDataRows
 * sorts data rows into subtables: pinned rows go to their pinned tables, the rest go to the main
 * base table, and any excess spills into other tables or new clones.
 */
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Settings
{
    public class BRANONOAdvancedScheduleSettings : BRANONOSettingsBase
    {
        /// <summary>
        /// Each Selected...Id is compared with SettingsId of the entries in AllSettings; when it
        /// matches none, GetSettings returns the read-only default for that type instead.
        /// </summary>
        public Guid SelectedElectricalId { get; set; }
        public Guid SelectedConditionsId { get; set; }
        public Guid SelectedEquipmentId { get; set; }
        public Guid SelectedPlumbingId { get; set; }
        public Guid SelectedUtilityId { get; set; }

        /// <summary>
        /// Holds user entries and read-only defaults together; GetDefault adds defaults on demand,
        /// while ClearUnusedDefaults and Save strip them.
        /// </summary>
        public List<BRANONOAdvancedScheduleTypeSettings> AllSettings { get; set; }

        /// <summary>
        /// Starts with no entries and points every selection at the settings key from DEFAULT_KEYS
        /// (tableID false), not the base-table key.
        /// </summary>
        public BRANONOAdvancedScheduleSettings() : base("AQSL-AQXAQVANCEDSCHEDULESETTINGS")
        {
            AllSettings = new List<BRANONOAdvancedScheduleTypeSettings>();
            SelectedConditionsId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.CONDITIONS_SCHEDULE, false);
            SelectedElectricalId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.ELECTRICAL_SCHEDULE, false);
            SelectedEquipmentId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.EQUIPMENT_SCHEDULE, false);
            SelectedPlumbingId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.PLUMBING_SCHEDULE, false);
            SelectedUtilityId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.UTILITY_SCHEDULE, false);
        }

        public BRANONOAdvancedScheduleTypeSettings GetDefault(ScheduleType schedule, bool isMetric)
        {
            // Takes the first read-only default of this type, or null when there is none or
            // AllSettings is null. An existing default is returned whatever its metric setting, so
            // isMetric only matters when a new one is built.
            BRANONOAdvancedScheduleTypeSettings? result = AllSettings?.Where(p => p.ScheduleType == schedule && p.IsReadOnlyDefault).AsEnumerable().DefaultIfEmpty().First();
            if (result == null)
            {
                switch (schedule)
                {
                    case ScheduleType.CONDITIONS_SCHEDULE:
                    {
                        result = new BRANONOAdvancedScheduleTypeSettings(ScheduleType.CONDITIONS_SCHEDULE, true, isMetric);
                        break;
                    }
                    case ScheduleType.ELECTRICAL_SCHEDULE:
                    {
                        result = new BRANONOAdvancedScheduleTypeSettings(ScheduleType.ELECTRICAL_SCHEDULE, true, isMetric);
                        break;
                    }
                    case ScheduleType.EQUIPMENT_SCHEDULE:
                    {
                        result = new BRANONOAdvancedScheduleTypeSettings(ScheduleType.EQUIPMENT_SCHEDULE, true, isMetric);
                        break;
                    }
                    case ScheduleType.PLUMBING_SCHEDULE:
                    {
                        result = new BRANONOAdvancedScheduleTypeSettings(ScheduleType.PLUMBING_SCHEDULE, true, isMetric);
                        break;
                    }
                    case ScheduleType.UTILITY_SCHEDULE:
                    {
                        result = new BRANONOAdvancedScheduleTypeSettings(ScheduleType.UTILITY_SCHEDULE, true, isMetric);
                        break;
                    }
                }
                // A schedule value outside the five cases leaves result null, so nothing is added
                // and null is returned.
                if(result != null)
                {
                    // Storing the new default lets later calls find it in the lookup above instead
                    // of building another.
                    AllSettings.Add(result);
                }
            }
            return result;
        }

        public BRANONOAdvancedScheduleTypeSettings? GetSettingsById(Guid id)
        {
            // Returns the first entry with this SettingsId in list order, or null when none has
            // it.
            return AllSettings.Where(p => p.SettingsId == id).AsEnumerable().DefaultIfEmpty(null).First();
        }

        /// <summary>
        /// Picks the selected id for the type and resolves it; a value outside the five cases skips
        /// the lookup and goes straight to GetDefault.
        /// </summary>
        public BRANONOAdvancedScheduleTypeSettings? GetSettings(ScheduleType schedule, bool isMetric)
        {
            BRANONOAdvancedScheduleTypeSettings result = null;
            switch (schedule)
            {
                case ScheduleType.CONDITIONS_SCHEDULE:
                {
                    result = GetSettingsById(SelectedConditionsId);
                    break;
                }
                case ScheduleType.ELECTRICAL_SCHEDULE:
                {
                    result = GetSettingsById(SelectedElectricalId);
                    break;
                }
                case ScheduleType.EQUIPMENT_SCHEDULE:
                {
                    result = GetSettingsById(SelectedEquipmentId);
                    break;
                }
                case ScheduleType.PLUMBING_SCHEDULE:
                {
                    result = GetSettingsById(SelectedPlumbingId);
                    break;
                }
                case ScheduleType.UTILITY_SCHEDULE:
                {
                    result = GetSettingsById(SelectedUtilityId);
                    break;
                }
            }
            // Example: if SelectedPlumbingId names an entry that was deleted, the lookup gives
            // null and the plumbing default is returned, built and stored if needed.
            return result ?? GetDefault(schedule, isMetric);
        }

        public void ClearUnusedDefaults(bool isMetric)
        {
            // Every read-only default is dropped here and rebuilt below with the current isMetric.
            AllSettings.RemoveAll(p=>p.IsReadOnlyDefault);
            foreach (var settings in AllSettings)
            {
                // Uninitialized subtables are pruned only if at least one subtable is initialized,
                // so a list of only uninitialized subtables is kept whole.
                if (settings.SubtableSettings.Any(p => p.IsInitialized))
                {
                    settings.SubtableSettings.RemoveAll(p => !p.IsInitialized);
                }
                // Where several base tables remain, only the first in list order survives. For
                // example, base tables A, B and C leave just A.
                var baseTables = settings.SubtableSettings.Where(p => p.IsBaseTable).Select(p => p.SubtableId).ToList();
                if(baseTables.Count() > 1)
                {
                    var toKeep = baseTables.First();
                    settings.SubtableSettings.RemoveAll(p => p.IsBaseTable && p.SubtableId != toKeep);
                }
            }
            // Recreating the defaults before the checks below lets their entries count when each
            // selection is looked for.
            GetDefault(ScheduleType.CONDITIONS_SCHEDULE, isMetric);
            GetDefault(ScheduleType.ELECTRICAL_SCHEDULE, isMetric);
            GetDefault(ScheduleType.EQUIPMENT_SCHEDULE, isMetric);
            GetDefault(ScheduleType.PLUMBING_SCHEDULE, isMetric);
            GetDefault(ScheduleType.UTILITY_SCHEDULE, isMetric);
            // A selection whose id matches no remaining entry is reset to the settings key for its
            // type.
            if (!AllSettings.Any(p => p.SettingsId == SelectedConditionsId))
            {
                SelectedConditionsId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.CONDITIONS_SCHEDULE, false);
            }
            if (!AllSettings.Any(p => p.SettingsId == SelectedElectricalId))
            {
                SelectedElectricalId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.ELECTRICAL_SCHEDULE, false);
            }
            if (!AllSettings.Any(p => p.SettingsId == SelectedEquipmentId))
            {
                SelectedEquipmentId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.EQUIPMENT_SCHEDULE, false);
            }
            if (!AllSettings.Any(p => p.SettingsId == SelectedPlumbingId))
            {
                SelectedPlumbingId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.PLUMBING_SCHEDULE, false);
            }
            if (!AllSettings.Any(p => p.SettingsId == SelectedUtilityId))
            {
                SelectedUtilityId = DEFAULT_KEYS.Instance.GetKey(ScheduleType.UTILITY_SCHEDULE, false);
            }
        }

        /// <summary>
        /// Makes each subtable's ScheduleType match its parent entry, and returns true only if at
        /// least one value changed.
        /// </summary>
        public bool FixSubtableScheduleTypes()
        {
            bool result = false;
            foreach (var schedule in AllSettings)
            {
                var type = schedule.ScheduleType;
                foreach (var sub in schedule.SubtableSettings)
                {
                    if(sub.ScheduleType != type)
                    {
                        sub.ScheduleType = type;
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a map from subtable id to its rows, each tagged true when it was placed by a
        /// pin. It may add subtables to settings.SubtableSettings when the main table overflows.
        /// </summary>
        public Dictionary<Guid, List<Tuple<bool, string[]>>> GetSubTableDataRows(BRANONODrawingData data, BRANONOAdvancedScheduleTypeSettings settings, string[] columnHeaders, string[][] values)
        {
            var retval = new Dictionary<Guid, List<Tuple<bool, string[]>>>();
            //guard against missing subtable settings
            if(!settings.SubtableSettings.Any())
            {
                settings.CreateDefaultBaseTable();
            }
            // The main table is the first base table in PriorityOrder order, or the first subtable
            // of any kind when none is a base table.
            var allSubtableSettings = settings.SubtableSettings.PriorityOrder().ToList();
            BRANONOAdvancedScheduleSubtableSettings? mainTableSettings = null;
            foreach (var subTable in allSubtableSettings)
            {
                if (mainTableSettings == null && subTable.IsBaseTable)
                {
                    mainTableSettings = subTable;
                }
                retval.Add(subTable.SubtableId, new List<Tuple<bool, string[]>>());
            }

            if (mainTableSettings == null)
            {
                mainTableSettings = allSubtableSettings.First();
            }
            var maxRows = mainTableSettings.Selection.GetMaxRows;
            var isPinned = false;
            // Pinning is considered only when there are at least two subtables; with one, every
            // row goes to the main table.
            var canPin = allSubtableSettings.Count() > 1;
            foreach (var row in values)
            {
                isPinned = false;
                if (canPin)
                {
                    // A row can match several non-deleted pinned entries and is then added to each
                    // of their lists.
                    var pinned = data.PinnedRowDataDictionary.ReadOnlyDictionary
                         .Where(p => !p.Value.IsDeleted)
                         .Where(p => p.Value.Rows.Any(q => q.IsMatch(columnHeaders, row))).ToList();
                    if (pinned.Any())
                    {
                        foreach (var p in pinned)
                        {
                            // A pinned key that is not one of the subtables still gets its own
                            // list in the result.
                            if (!retval.ContainsKey(p.Key))
                            {
                                retval.Add(p.Key, new List<Tuple<bool, string[]>>());
                            }
                            retval[p.Key].Add(new Tuple<bool, string[]>(true, row));
                        }
                        isPinned = true;
                    }
                }
                if (!isPinned)
                {
                    retval[mainTableSettings.SubtableId].Add(new Tuple<bool, string[]>(false, row));
                }
            }
            // Unpinned rows beyond the limit are moved out, and pinned rows in the main list come
            // first. Example: maxRows 10 with 13 rows, 2 of them pinned, gives max 8, so the list
            // becomes 2 pinned plus 8 unpinned and 3 move. With 12 pinned rows, max is 0 and every
            // unpinned row moves.
            if (retval[mainTableSettings.SubtableId].Count > maxRows)
            {
                var mainRows = retval[mainTableSettings.SubtableId];
                var pinnedRows = mainRows.Where(p => p.Item1).ToList();
                var pinnedCount = pinnedRows.Count();
                var max = Math.Max(maxRows - pinnedCount, 0);
                var keep = mainRows.Where(p => !p.Item1).Take(max);
                var extra = mainRows.Where(p => !p.Item1).Skip(max).ToList();
                pinnedRows.AddRange(keep);
                retval[mainTableSettings.SubtableId] = pinnedRows;
                //Move extra rows to overflow table.
                foreach (var e in extra)
                {
                    // Target tables are checked again for each row, so a table that fills up stops
                    // taking rows.
                    retval[GetCloneToOverFlow()].Add(e);
                }
            }
            return retval;

            // The clone gets a priority one above the current highest. It is added to the
            // settings, the local order list and the result, so later extra rows find it in
            // GetCloneToOverFlow's loop.
            BRANONOAdvancedScheduleSubtableSettings CreateNewOverFlow()
            {
                var nextPriority = allSubtableSettings.Max(p => p.Priority) + 1;
                var newTable = mainTableSettings.CreateCloneTable(nextPriority);
                settings.SubtableSettings.Add(newTable);
                allSubtableSettings.Add(newTable);
                retval.Add(newTable.SubtableId, new List<Tuple<bool, string[]>>());
                return newTable;
            }

            // Returns the first subtable in priority order that has room, and creates a new clone
            // only when none does.
            Guid GetCloneToOverFlow()
            {
                Guid toKeep = Guid.Empty;
                for (int i = 0; toKeep == Guid.Empty && i < allSubtableSettings.Count; i++)
                {
                    var item = allSubtableSettings[i];
                    toKeep = TableHasRoom(item) ? item.SubtableId : Guid.Empty;
                }
                if(toKeep == Guid.Empty)
                {
                    toKeep = CreateNewOverFlow().SubtableId;
                }
                return toKeep;
            }

            bool TableHasRoom(BRANONOAdvancedScheduleSubtableSettings subTable)
            {
                // The main table and pinned-only tables have capacity 0, so they never receive
                // overflow. A table missing from the result counts as full because of the
                // int.MaxValue count.
                var capacity = subTable.SubtableId != mainTableSettings.SubtableId && !subTable.PinnedRowsOnly ? subTable.Selection.GetMaxRows : 0;
                var current = retval.ContainsKey(subTable.SubtableId) ? retval[subTable.SubtableId].Count() : int.MaxValue;
                return capacity > current;
            }
        }

        /// <summary>
        /// Copies every field only when copy is the same type and returns false otherwise.
        /// AllSettings is assigned by reference, so both objects then share one list.
        /// </summary>
        public override bool Clone(DrawingDataBase copy)
        {
            bool result = false;
            if (copy is BRANONOAdvancedScheduleSettings settings)
            {
                base.Clone(settings);
                BRANONODrawingId = settings.BRANONODrawingId;
                FileName = settings.FileName;
                AllSettings = settings.AllSettings;
                SelectedConditionsId = settings.SelectedConditionsId;
                SelectedElectricalId = settings.SelectedElectricalId;
                SelectedEquipmentId = settings.SelectedEquipmentId;
                SelectedPlumbingId = settings.SelectedPlumbingId;
                SelectedUtilityId = settings.SelectedUtilityId;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Resets to a freshly built instance: no entries, and selections on the default settings
        /// keys.
        /// </summary>
        protected override bool Defaults()
        {
            return Clone(new BRANONOAdvancedScheduleSettings());
        }

        public override bool Load(Document doc, Transaction tr)
        {
            var retval = base.Load(doc, tr);
            // Cleanup runs whatever base.Load returned, and that result is passed back unchanged.
            ClearUnusedDefaults(doc.IsMetric());
            return retval;
        }

        public override bool Save(Document doc, Transaction tr, Guid drawingId, bool forceUpdate)
        {
            // Defaults are removed before base.Save and rebuilt right after by
            // ClearUnusedDefaults.
            AllSettings.RemoveAll(p => p.IsReadOnlyDefault);
            var retval = base.Save(doc, tr, drawingId, forceUpdate);
            ClearUnusedDefaults(doc.IsMetric());
            return retval;
        }
    }
}
