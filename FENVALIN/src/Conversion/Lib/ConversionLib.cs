/*
 * Migrates older drawings' settings and data into the current settings objects. ConvertDocSettings
 * first builds defaults, then overlays the old record's plans, connections, symbols, tags, layer
 * names and schedule choices. It ends by calling ConvertFromV1ToV2, so the advanced schedule
 * settings are derived from the V1 list it has just filled. GetXrecordText reads a dictionary
 * record's text, and ConvertDocData carries over the old project id. All reads go through the
 * caller's transaction, which must stay open for every call.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Conversion.Settings;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FENVALIN.Conversion.Lib
{
    /// <summary>
    /// Brings drawings of older versions to the current data and settings. A version-0 drawing
    /// kept its settings as XML text in the AQSL-DrawingSettings record, with its schedule
    /// layouts in the schedule settings file; a version-1 drawing kept V1 schedule settings.
    /// </summary>
    public static class ConversionLib
    {
        /// <summary>
        /// The text held by a Named Objects Dictionary record, or null when there is none.
        /// </summary>
        public static string GetXrecordText(Database db, string key, Transaction tr)
        {
            var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            // A drawing with no Named Objects Dictionary, or no entry under the key, yields null
            // rather than an empty string.
            if (nod == null || !nod.Contains(key))
                return null;

            // An entry that is not an Xrecord, or an Xrecord with no data, also yields null.
            var data = (tr.GetObject(nod.GetAt(key), OpenMode.ForRead) as Xrecord)?.Data;
            if (data == null)
                return null;

            var text = new StringBuilder();
            // Only string values are joined, in stored order; other typed values are skipped, so a
            // record holding "ab", 5, "cd" gives "abcd".
            foreach (TypedValue tv in data)
            {
                if (tv.Value is string s)
                    text.Append(s);
            }
            return text.ToString();
        }

        /// <summary>
        /// Converts the settings of a version-0 drawing: the defaults, overlaid with what the old
        /// record held. Returns false when the drawing has no old settings, as a new drawing.
        /// </summary>
        public static bool ConvertDocSettings(BRANONODrawingSettings settings, Document doc, Transaction tr, Guid drawingId)
        {
            // With no old settings this returns before CreateDefaultSettings, so the passed
            // settings are left untouched.
            var old = DatabaseSettings.GetSettings(doc, tr);
            if (old == null)
                return false;

            // Defaults are created first so that every old value missing below falls back to a
            // default through the ?? operators.
            settings.CreateDefaultSettings(doc, tr, settings.FileName, drawingId);

            // A null id gives null, and so does an id that does not open as a layer, which lets
            // each ?? keep the default layer name.
            string layerName(ObjectId id) => id.IsNull ? null : (tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord)?.Name;

            foreach (var oldPlan in old.Plans)
            {
                // A plan type with no entry in the new settings is skipped, and so are that plan's
                // connections and symbols.
                var plan = settings.PlanSettings[oldPlan.LeaderPlanType];
                if (plan == null)
                    continue;

                plan.TagPrefix = oldPlan.TagPrefix ?? plan.TagPrefix;
                plan.MLeaderStyleName = oldPlan.MLeaderStyleName;
                plan.LayerName = layerName(oldPlan.LayerId) ?? plan.LayerName;
                plan.LeaderLayerName = layerName(oldPlan.MLeaderLayerId) ?? plan.LeaderLayerName;
                // These three flags were drawing-wide in the old record and are copied into every
                // plan.
                plan.TagFromBack = old.TagFromBack;
                plan.TagSublineItems = old.TagSublineItems;
                plan.SublineItemTagSuffix = old.SublineItemTagSuffix;
                // Only the elevation plan takes its Tag flag from the old TagElevations value.
                if (plan.PlanType == LeaderPlanTypes.Elevation)
                    plan.Tag = old.TagElevations;

                foreach (var connection in oldPlan.Connections)
                {
                    // Each connection is stamped with its plan type, drawing id and file name
                    // before it is stored under its name.
                    connection.PlanType = oldPlan.LeaderPlanType;
                    connection.BRANONODrawingId = drawingId;
                    connection.FileName = settings.FileName;
                    settings.ConnectionSettings.SetValue(doc, connection.Name, connection, tr);
                    foreach (var symbol in connection.Symbols)
                    {
                        settings.SymbolSettings.SetValue(doc, symbol.Name, symbol, tr);
                    }
                }
            }

            // Tag shapes were kept apart from plans in the old record and are matched to plans by
            // their type.
            foreach (var tag in old.Tags)
            {
                var plan = settings.PlanSettings[tag.TagType];
                if (plan != null)
                {
                    plan.SymbolType = tag.SymbolType;
                    plan.LollipopTag = tag.LollipopTag;
                }
            }

            var layers = settings.LayerSettings;
            // The list is copied so the new settings do not share the old record's list, and a
            // missing list becomes empty.
            layers.WallLayerNames = new List<string>(old.WallLayerNames ?? new List<string>());
            layers.WallLayersInitialized = old.WallLayersInitialized;
            layers.DETAIL_LAYER_NAME = layerName(old.DetailLayer) ?? layers.DETAIL_LAYER_NAME;
            layers.CLEARANCE_LAYER_NAME = layerName(old.ClearanceLayer) ?? layers.CLEARANCE_LAYER_NAME;
            layers.CLEARANCE_E_LAYER_NAME = layerName(old.Clearance_E_Layer) ?? layers.CLEARANCE_E_LAYER_NAME;
            layers.DOORS_DRAWERS_LAYER_NAME = layerName(old.DoorsDrawersLayer) ?? layers.DOORS_DRAWERS_LAYER_NAME;
            layers.HIDDEN_LAYER_NAME = layerName(old.HiddenLayer) ?? layers.HIDDEN_LAYER_NAME;
            layers.HIDDEN_E_LAYER_NAME = layerName(old.Hidden_E_Layer) ?? layers.HIDDEN_E_LAYER_NAME;
            layers.WALL_LAYER_NAME = layerName(old.MappedWallLayer) ?? layers.WALL_LAYER_NAME;
            layers.OVERHEAD_LAYER_NAME = layerName(old.OverheadLayer) ?? layers.OVERHEAD_LAYER_NAME;
            layers.ELECTRICAL_SCHEDULE_LAYER_NAME = layerName(old.MappedElectricalScheduleLayer) ?? layers.ELECTRICAL_SCHEDULE_LAYER_NAME;
            layers.PLUMBING_SCHEDULE_LAYER_NAME = layerName(old.MappedPlumbingScheduleLayer) ?? layers.PLUMBING_SCHEDULE_LAYER_NAME;
            layers.CONDITIONS_SCHEDULE_LAYER_NAME = layerName(old.MappedConditionsScheduleLayer) ?? layers.CONDITIONS_SCHEDULE_LAYER_NAME;
            layers.EQUIPMENT_SCHEDULE_LAYER_NAME = layerName(old.MappedEquipmentScheduleLayer) ?? layers.EQUIPMENT_SCHEDULE_LAYER_NAME;
            layers.UTILITY_SCHEDULE_LAYER_NAME = layerName(old.MappedUtilityScheduleLayer) ?? layers.UTILITY_SCHEDULE_LAYER_NAME;

            // The schedule layouts came from the schedule settings file; the drawing named the
            // one used for each schedule type.
            var file = new ScheduleSettingsController().LoadSchedules();
            // Only the selected layout names are stored here; they are matched to layouts by name
            // in ConvertFromV1ToV2.
            var schedules = settings.ScheduleSettings;
            schedules.ElectricalScheduleFile = old.ElectricalScheduleSettingsName;
            schedules.PlumbingScheduleFile = old.PlumbingScheduleSettingsName;
            schedules.ConditionsScheduleFile = old.ConditionsScheduleSettingsName;
            schedules.EquipmentScheduleFile = old.EquipmentScheduleSettingsName;
            schedules.UtilityScheduleFile = old.UtilityScheduleSettingsName;
            // Every layout of all five schedule types is added, not only the selected ones, in the
            // order electrical, plumbing, conditions, equipment, utility.
            foreach (var layout in file.ElectricalSchedules.Concat(file.PlumbingSchedules).Concat(file.ConditionsSchedules).Concat(file.EquipmentSchedules).Concat(file.UtilitySchedules))
            {
                schedules.SettingsList.Add(new BRANONOScheduleFileSettings(layout.Name)
                {
                    BRANONODrawingId = drawingId,
                    FileName = settings.FileName,
                    Schedule = layout.Schedule,
                    TitleOverride = layout.TitleOverride,
                    RepeatItemNumberColumn = layout.RepeatItemNumberColumn,
                    PrefixSchedules = old.PrefixSchedules,
                    DashInEmptyCells = old.DashInEmptyCells,
                    ColumnSettings = layout.Columns.Select(c => new BRANONOScheduleColumnSettings
                    {
                        ColumnHeaderName = c.ColumnHeaderName,
                        ColumnHeaderOverride = c.ColumnHeaderOverride,
                        Capitalize = c.Capitalize,
                        HeaderAlignment = c.Header.HeaderAlignment,
                        HeaderRotation = c.Header.Rotation,
                        TextAlignment = c.TextAlignment
                    }).ToList()
                });
            }
            // This must run after SettingsList and the five selected names are filled, since the
            // conversion reads both.
            settings.NewScheduleSettings = schedules.ConvertFromV1ToV2(doc, tr);

            return true;
        }

        /// <summary>
        /// Converts the data of a version-0 drawing, which kept only its project id, with its old
        /// settings. A new drawing keeps its empty data.
        /// </summary>
        public static bool ConvertDocData(BRANONODrawingData data, Document doc, Transaction tr, Guid drawingId)
        {
            // Without old settings, the project id is set to null and the call still reports
            // success.
            data.BRANONOProjectId = DatabaseSettings.GetSettings(doc, tr)?.ProjectId;
            return true;
        }

        /// <summary>
        /// Turns V1 schedule settings into advanced (V2) ones: one schedule with one base table
        /// per V1 layout, its columns carrying the header, override, case, alignment and
        /// rotation. The layout selected for a schedule type becomes the selected one.
        /// </summary>
        public static BRANONOAdvancedScheduleSettings ConvertFromV1ToV2(this BRANONOScheduleSettings v1, Document doc, Transaction tr)
        {
            // The unit choice is read once and passed to every schedule, subtable and cell setting
            // built below.
            var metric = doc.IsMetric();
            var v2 = new BRANONOAdvancedScheduleSettings
            {
                BRANONODrawingId = v1.BRANONODrawingId,
                FileName = v1.FileName
            };

            // Left and Right map to their middle-row cell alignments, and any other value is
            // centred.
            CellAlignment alignment(HorizontalAlignment a) => a switch
            {
                HorizontalAlignment.Left => CellAlignment.MiddleLeft,
                HorizontalAlignment.Right => CellAlignment.MiddleRight,
                _ => CellAlignment.MiddleCenter
            };

            // A null list gives settings with no schedule types and no selected ids.
            foreach (var layout in v1.SettingsList ?? new List<BRANONOScheduleFileSettings>())
            {
                var type = new BRANONOAdvancedScheduleTypeSettings(layout.Schedule, false, metric)
                {
                    Name = layout.Name,
                    BRANONODrawingId = v1.BRANONODrawingId,
                    FileName = v1.FileName
                };

                // Each V1 layout becomes one schedule type holding a single base table that
                // carries the layout's flags.
                var table = new BRANONOAdvancedScheduleSubtableSettings(metric)
                {
                    ScheduleType = layout.Schedule,
                    IsBaseTable = true,
                    RepeatItemNumberColumn = layout.RepeatItemNumberColumn,
                    PrefixSchedules = layout.PrefixSchedules,
                    DashInEmptyCells = layout.DashInEmptyCells
                };
                // A missing title override is stored as an empty string, not null.
                table.StyleSettings.TitleRowStyle.TitleOverride = layout.TitleOverride ?? string.Empty;

                // Columns are numbered in layout order from 0, counted in a byte.
                byte index = 0;
                foreach (var column in layout.ColumnSettings)
                {
                    // The header shows the override unless it is null or whitespace. For example,
                    // a column "Qty" with override "  " shows "Qty", while AQHeaderText always
                    // keeps the original name. Capitalize sets uppercase on both header and data
                    // cells, and only the header takes the rotation.
                    table.StyleSettings.ColumnSettings.Add(new BRANONOAdvancedScheduleColumnSettings
                    {
                        IsMetric = metric,
                        ColumnIndex = index++,
                        AQHeaderText = column.ColumnHeaderName,
                        HeaderText = string.IsNullOrWhiteSpace(column.ColumnHeaderOverride) ? column.ColumnHeaderName : column.ColumnHeaderOverride,
                        GroupHeaderText = "",
                        HeaderDisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings(metric)
                        {
                            TextAlign = alignment(column.HeaderAlignment),
                            TextRotation = column.HeaderRotation,
                            TextFormatting = column.Capitalize ? TextFormatEnum.Uppercase : TextFormatEnum.None
                        },
                        DataDisplaySettings = new BRANONOAdvancedScheduleCellDisplaySettings(metric)
                        {
                            TextAlign = alignment(column.TextAlignment),
                            TextFormatting = column.Capitalize ? TextFormatEnum.Uppercase : TextFormatEnum.None
                        }
                    });
                }

                type.SubtableSettings.Add(table);
                v2.AllSettings.Add(type);

                // The names are compared ignoring case, so a layout "Kitchen" is selected by
                // "KITCHEN".
                bool isSelected(string name) => string.Equals(layout.Name, name, StringComparison.OrdinalIgnoreCase);
                // A layout whose name is not the one selected for its type matches no case and
                // sets no id. If two layouts of a type share the selected name, the later one's id
                // is kept.
                switch (layout.Schedule)
                {
                    case ScheduleType.Electrical when isSelected(v1.ElectricalScheduleFile):
                        v2.SelectedElectricalId = type.SettingsId;
                        break;
                    case ScheduleType.Plumbing when isSelected(v1.PlumbingScheduleFile):
                        v2.SelectedPlumbingId = type.SettingsId;
                        break;
                    case ScheduleType.Conditions when isSelected(v1.ConditionsScheduleFile):
                        v2.SelectedConditionsId = type.SettingsId;
                        break;
                    case ScheduleType.Equipment when isSelected(v1.EquipmentScheduleFile):
                        v2.SelectedEquipmentId = type.SettingsId;
                        break;
                    case ScheduleType.Utility when isSelected(v1.UtilityScheduleFile):
                        v2.SelectedUtilityId = type.SettingsId;
                        break;
                }
            }

            return v2;
        }
    }
}
