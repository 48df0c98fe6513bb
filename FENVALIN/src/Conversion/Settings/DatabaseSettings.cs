/*
 * Holds a drawing's conversion settings, stored as XML in an Xrecord, and resolves the layer and
 * plan references those settings need against the open drawing. GetSettings deserializes the
 * record, then calls LoadObjectIds and then LoadLayerMapping, so a schedule layer found by
 * LoadObjectIds can be replaced by a single mapped layer from LoadLayerMapping. The ObjectId
 * fields and WallLayerIds start Null or empty and are filled only by those two loads. The leader
 * and tag properties are computed lookups over Plans and Tags that return null when nothing
 * matches. LoadLayerMapping also rewrites the static layer names, which every instance shares.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Conversion.Lib;
using FENVALIN.Lib;
using FENVALIN.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace FENVALIN.Conversion.Settings
{
    public class DatabaseSettings
    {
        /// <summary>
        /// Default layer names. LoadLayerMapping passes these by ref to MapLayer, so a mapped
        /// drawing replaces the name in the static field itself, for every instance and for later
        /// loads in the same process.
        /// </summary>
        private static string DETAIL_LAYER_NAME = "AQSL-Detail";
        private static string CLEARANCE_LAYER_NAME = "AQSL-Clearance";
        private static string CLEARANCE_E_LAYER_NAME = "AQSL-Clearance-E";
        private static string DOORS_DRAWERS_LAYER_NAME = "AQSL-Doors-Drawers";
        private static string HIDDEN_LAYER_NAME = "AQSL-Hidden";
        private static string HIDDEN_E_LAYER_NAME = "AQSL-Hidden-E";
        private static string WALL_LAYER_NAME = "AQSL-Wall";
        private static string SCHEDULE_LAYER_NAME = "AQSL-Schedule";
        /// <summary>
        /// The five per-type schedule names start out equal to the general schedule name and change
        /// only when MapLayer rewrites one of them.
        /// </summary>
        private static string ELECTRICAL_SCHEDULE_LAYER_NAME = "AQSL-Schedule";
        private static string PLUMBING_SCHEDULE_LAYER_NAME = "AQSL-Schedule";
        private static string CONDITIONS_SCHEDULE_LAYER_NAME = "AQSL-Schedule";
        private static string EQUIPMENT_SCHEDULE_LAYER_NAME = "AQSL-Schedule";
        private static string UTILITY_SCHEDULE_LAYER_NAME = "AQSL-Schedule";
        private static string OVERHEAD_LAYER_NAME = "AQSL-Overhead";
        private static string ELEVATION_LAYER_NAME = "AQSL-Elevation";

        /// <summary>
        /// Plan view Leader settings
        /// </summary>
        public ObservableCollection<PlanSettings> Plans { get; set; } = new ObservableCollection<PlanSettings>();

        /// <summary>
        /// Tag settings
        /// </summary>
        public ObservableCollection<TagSettings> Tags { get; set; } = new ObservableCollection<TagSettings>();

        /// <summary>
        /// Prefix electrical, plumbing and conditions schedules
        /// </summary>
        public bool PrefixSchedules { get; set; }

        /// <summary>
        /// Name of schedule that specifies the format of electrical schedules
        /// </summary>
        public string ElectricalScheduleSettingsName { get; set; } = "";

        /// <summary>
        /// Name of schedule that specifies the format of plumbing schedules
        /// </summary>
        public string PlumbingScheduleSettingsName { get; set; } = "";

        /// <summary>
        /// Name of schedule that specifies the format of conditions schedules
        /// </summary>
        public string ConditionsScheduleSettingsName { get; set; } = "";

        /// <summary>
        /// Name of schedule that specifies the format of utility schedules
        /// </summary>
        public string UtilityScheduleSettingsName { get; set; } = "";

        /// <summary>
        /// Name of schedule that specifies the format of equipment schedules
        /// </summary>
        public string EquipmentScheduleSettingsName { get; set; } = "";

        /// <summary>
        /// Place items without values in cells that do not support placeholders
        /// </summary>
        public bool DashInEmptyCells { get; set; }

        /// <summary>
        /// Names of layers that contain walls
        /// </summary>
        public List<string> WallLayerNames { get; set; } = new List<string>();

        /// <summary>
        /// Ids of layers that contain walls
        /// </summary>
        public List<ObjectId> WallLayerIds { get; private set; } = new List<ObjectId>();

        /// <summary>
        /// Tag electrical device indicators from back of countertop
        /// </summary>
        public bool TagFromBack { get; set; }

        /// <summary>
        /// Have wall layers in database been initialized?
        /// </summary>
        public bool WallLayersInitialized { get; set; }

        /// <summary>
        /// Tag sub-line items with asterisk
        /// </summary>
        public bool TagSublineItems { get; set; }

        /// <summary>
        /// When tagging subline items add this suffix
        /// </summary>
        public string SublineItemTagSuffix { get; set; } = "*";

        /// <summary>
        /// Tag elevations - Needed for flooring interface
        /// </summary>
        public bool TagElevations { get; set; } = true;

        /// <summary>
        /// Resolved layer ids. Each stays ObjectId.Null unless LoadObjectIds or LoadLayerMapping
        /// finds a matching record in the drawing, so callers must expect Null.
        /// </summary>
        public ObjectId ClearanceLayer = ObjectId.Null;
        public ObjectId Clearance_E_Layer = ObjectId.Null;
        public ObjectId DetailLayer = ObjectId.Null;
        public ObjectId DoorsDrawersLayer = ObjectId.Null;
        public ObjectId MappedWallLayer = ObjectId.Null;
        public ObjectId MappedScheduleLayer = ObjectId.Null;
        public ObjectId MappedElectricalScheduleLayer = ObjectId.Null;
        public ObjectId MappedPlumbingScheduleLayer = ObjectId.Null;
        public ObjectId MappedConditionsScheduleLayer = ObjectId.Null;
        public ObjectId MappedEquipmentScheduleLayer = ObjectId.Null;
        public ObjectId MappedUtilityScheduleLayer = ObjectId.Null;
        public ObjectId HiddenLayer = ObjectId.Null;
        public ObjectId Hidden_E_Layer = ObjectId.Null;
        public ObjectId OverheadLayer = ObjectId.Null;
        public ObjectId ElevationLayer = ObjectId.Null;

        /// <summary>
        /// Plan View settings for Structural items
        /// </summary>
        public PlanSettings StructureLeaderSettings
        {
            get
            {
                // Matches the plan by exact Name against STRUCTURE_PLAN_NAME.
                // DefaultIfEmpty(null).First() yields null when no plan has that name and the
                // first one when several do. The other leader properties follow the same rule with
                // their own names.
                PlanSettings setting = Plans.Where(r => r.Name == STRUCTURE_PLAN_NAME).DefaultIfEmpty(null).First();

                return setting;
            }
        }

        /// <summary>
        /// Plan View settings for Electrical items
        /// </summary>
        public PlanSettings ElectricalLeaderSettings
        {
            get
            {
                PlanSettings setting = Plans.Where(r => r.Name == ELECTRICAL_PLAN_NAME).DefaultIfEmpty(null).First();

                return setting;
            }
        }

        /// <summary>
        /// Plan View settings for Plumbing items
        /// </summary>
        public PlanSettings PlumbingMechanicalLeaderSettings
        {
            get
            {
                PlanSettings setting = Plans.Where(r => r.Name == PLUMBING_MECHANICAL_PLAN_NAME).DefaultIfEmpty(null).First();

                return setting;
            }
        }

        /// <summary>
        /// Plan View settings for Conditions items
        /// </summary>
        public PlanSettings ConditionsLeaderSettings
        {
            get
            {
                PlanSettings setting = Plans.Where(r => r.Name == CONDITIONS_PLAN_NAME).DefaultIfEmpty(null).First();

                return setting;
            }
        }

        /// <summary>
        /// Plan View settings for ELevations
        /// </summary>
        public PlanSettings ElevationLeaderSettings
        {
            get
            {
                PlanSettings setting = Plans.Where(p => p.Name == ELEVATION_PLAN_NAME).DefaultIfEmpty(null).First();
                return setting;
            }
        }


        /// <summary>
        /// Settings for tagging structural items
        /// </summary>
        public TagSettings StructuralTagSettings
        {
            get
            {
                // Tag settings are found by TagType rather than by name. As with the plan lookups,
                // no match gives null and duplicates give the first in Tags order.
                TagSettings setting = Tags.Where(p => p.TagType == LeaderPlanTypes.Structural).DefaultIfEmpty(null).First();
                return setting;
            }
        }

        /// <summary>
        /// Settings for tagging elevation items
        /// </summary>
        public TagSettings ElevationTagSettings
        {
            get
            {
                TagSettings setting = Tags.Where(p => p.TagType == LeaderPlanTypes.Elevation).DefaultIfEmpty(null).First();
                return setting;
            }
        }

        /// <summary>
        /// Settings for tagging electrical items
        /// </summary>
        public TagSettings ElectricalTagSettings
        {
            get
            {
                TagSettings setting = Tags.Where(p => p.TagType == LeaderPlanTypes.Electrical).DefaultIfEmpty(null).First();
                return setting;
            }
        }

        /// <summary>
        /// Settings for tagging plumbing items
        /// </summary>
        public TagSettings PlumbingTagSettings
        {
            get
            {
                TagSettings setting = Tags.Where(p => p.TagType == LeaderPlanTypes.PlumbingMechanical).DefaultIfEmpty(null).First();
                return setting;
            }
        }

        /// <summary>
        /// Settings for tagging conditions items
        /// </summary>
        public TagSettings ConditionsTagSettings
        {
            get
            {
                TagSettings setting = Tags.Where(p => p.TagType == LeaderPlanTypes.Conditions).DefaultIfEmpty(null).First();
                return setting;
            }
        }

        /// <summary>
        /// Project id
        /// </summary>
        public Guid? ProjectId { get; set; }

        /// <summary>
        /// Xrecord key whose ids feed the schedule layer fields in LoadObjectIds. The plan names
        /// below must equal PlanSettings.Name exactly, case included, for the leader properties to
        /// find them.
        /// </summary>
        const string DATABASE_SCHEDULE_LAYERS = "AQSL-DatabaseScheduleLayers";
        const string STRUCTURE_PLAN_NAME = "Plan View";
        const string ELECTRICAL_PLAN_NAME = "Electrical Plan";
        const string PLUMBING_MECHANICAL_PLAN_NAME = "Plumbing/Mechanical Plan";
        const string CONDITIONS_PLAN_NAME = "Conditions Plan";
        const string ELEVATION_PLAN_NAME = "Elevation Plan";
        /// <summary>
        /// Xrecord key holding the serialized settings XML read by GetSettings.
        /// </summary>
        const string DRAWING_SETTINGS_NAME = "AQSL-DrawingSettings";

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build the instance it fills in
        /// GetSettings.
        /// </summary>
        public DatabaseSettings()
        {
            return;
        }

        /// <summary>
        /// Load settings for specified database
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tr"></param>
        public static DatabaseSettings GetSettings(Document doc, Transaction tr)
        {
            // Reads the stored XML through the caller's transaction. A missing or blank record
            // skips everything below, and the method returns null, so callers must handle null.
            string xml = ConversionLib.GetXrecordText(doc.Database, DRAWING_SETTINGS_NAME, tr);

            DatabaseSettings dbss = null;
            if (!string.IsNullOrWhiteSpace(xml))
            {
                // The version-0 record names its connection and symbol items by their classes'
                // first names, ConnectionSettings and SymbolSettings.
                var overrides = new XmlAttributeOverrides();
                overrides.Add(typeof(PlanSettings), nameof(PlanSettings.Connections), new XmlAttributes { XmlArrayItems = { new XmlArrayItemAttribute("ConnectionSettings") } });
                overrides.Add(typeof(BRANONOConnectionSettings), nameof(BRANONOConnectionSettings.Symbols), new XmlAttributes { XmlArrayItems = { new XmlArrayItemAttribute("SymbolSettings") } });
                // The overrides change only the element names expected for the two item lists. A
                // malformed document makes Deserialize throw, and that exception propagates to the
                // caller.
                XmlSerializer serializer = new (typeof(DatabaseSettings), overrides);
                var textReader = new System.IO.StringReader(xml);

                dbss = serializer.Deserialize(textReader) as DatabaseSettings;
                // Order matters. LoadObjectIds runs its own locked transaction and sets the
                // schedule layers first; then LoadLayerMapping, using the caller's transaction,
                // may overwrite them with a single mapped layer. Both are skipped when the cast
                // yields null.
                dbss?.LoadObjectIds(doc);
                dbss?.LoadLayerMapping(doc, tr);

            }


            return dbss;

        }

        /// <summary>
        /// Load ObjectIds used by selected settings
        /// </summary>
        internal void LoadObjectIds(Document doc)
        {
            doc.LockAndDoTransaction("Conversion:" + nameof(DatabaseSettings) + "." + nameof(LoadObjectIds), 
                (Transaction tr) =>
                    {

                    // The general schedule layer is the first stored id, or Null when the record
                    // holds none.
                    var Ids = doc.GetObjectIds(DATABASE_SCHEDULE_LAYERS);
                    this.MappedScheduleLayer = Ids.DefaultIfEmpty(ObjectId.Null).First();
                    // Per-type schedule layers need at least five ids. With four or fewer they
                    // keep their current values, which are Null on a fresh instance. With five or
                    // more, the first id serves as both the general and the electrical schedule
                    // layer, and ids past the fifth are ignored.
                    if (Ids.Count() > 4)
                    {
                        this.MappedElectricalScheduleLayer = Ids.ElementAt(0);
                        this.MappedPlumbingScheduleLayer = Ids.ElementAt(1);
                        this.MappedConditionsScheduleLayer = Ids.ElementAt(2);
                        this.MappedEquipmentScheduleLayer = Ids.ElementAt(3);
                        this.MappedUtilityScheduleLayer = Ids.ElementAt(4);
                    }

                    // Each plan resolves its own layer pair from its XrecordPrefix record.
                    foreach (PlanSettings plan in this.Plans)
                    {
                        plan.LoadObjectIds(doc);
                    }

                    if (this.WallLayerNames != null)
                    {
                        // When WallLayersInitialized is true but the list is empty, the join below
                        // finds nothing, so ids come only from names present in the list.
                        if (this.WallLayersInitialized || this.WallLayerNames.Any())
                        {
                            var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                            var msLayerTableRecords = lt.OfType<ObjectId>().Select(r => tr.GetObject(r, OpenMode.ForRead) as LayerTableRecord);
                            // Inner join of every layer in the drawing with the saved names, by
                            // exact, case-sensitive Name. A name with no layer is dropped, and a
                            // name listed twice adds its layer id twice. Results are appended to
                            // whatever WallLayerIds already holds.
                            this.WallLayerIds.AddRange(msLayerTableRecords.Join(WallLayerNames, o => o.Name, i => i, (o, i) => o.ObjectId));
                        }
                    }

                    return true;
                }
                );

            return;
        }

        /// <summary>
        /// Each call pairs an Xrecord key with the id field and static name it may replace. Every
        /// pair is checked on its own, so a missing key leaves only its own layer unchanged.
        /// </summary>
        internal void LoadLayerMapping(Document doc, Transaction tr)
        {
            MapLayer("AQSL-Clearance-Layers", ref this.ClearanceLayer, ref CLEARANCE_LAYER_NAME);
            MapLayer("AQSL-Clearance-E-Layers", ref this.Clearance_E_Layer, ref CLEARANCE_E_LAYER_NAME);
            MapLayer("AQSL-Detail-Layers", ref this.DetailLayer, ref DETAIL_LAYER_NAME);
            MapLayer("AQSL-Doors-Drawers-Layers", ref this.DoorsDrawersLayer, ref DOORS_DRAWERS_LAYER_NAME);
            MapLayer("AQSL-Mapped-Wall-Layers", ref this.MappedWallLayer, ref WALL_LAYER_NAME);
            MapLayer("AQSL-Mapped-Schedule-Layers", ref this.MappedScheduleLayer, ref SCHEDULE_LAYER_NAME);
            MapLayer("AQSL-Mapped-Electrical-Schedule-Layers", ref this.MappedElectricalScheduleLayer, ref ELECTRICAL_SCHEDULE_LAYER_NAME);
            MapLayer("AQSL-Mapped-Plumbing-Schedule-Layers", ref this.MappedPlumbingScheduleLayer, ref PLUMBING_SCHEDULE_LAYER_NAME);
            MapLayer("AQSL-Mapped-Conditions-Schedule-Layers", ref this.MappedConditionsScheduleLayer, ref CONDITIONS_SCHEDULE_LAYER_NAME);
            MapLayer("AQSL-Mapped-Equipment-Schedule-Layers", ref this.MappedEquipmentScheduleLayer, ref EQUIPMENT_SCHEDULE_LAYER_NAME);
            MapLayer("AQSL-Mapped-Utility-Schedule-Layers", ref this.MappedUtilityScheduleLayer, ref UTILITY_SCHEDULE_LAYER_NAME);
            MapLayer("AQSL-Hidden-Layers", ref this.HiddenLayer, ref HIDDEN_LAYER_NAME);
            MapLayer("AQSL-Hidden-E-Layers", ref this.Hidden_E_Layer, ref HIDDEN_E_LAYER_NAME);
            MapLayer("AQSL-Overhead-Layers", ref this.OverheadLayer, ref OVERHEAD_LAYER_NAME);
            MapLayer("AQSL-Elevation-Layers", ref this.ElevationLayer, ref ELEVATION_LAYER_NAME);

            return;

            // Maps only when the key yields exactly one id: the field then takes that id, and the
            // static name takes that layer's name, or empty text when the object isn't a
            // LayerTableRecord. A null result, no ids or several ids leave both untouched, so
            // earlier values, such as the schedule layers from LoadObjectIds, are kept.
            void MapLayer(string layerKey, ref ObjectId layerId, ref string layerName)
            {
                var layerIds = doc.GetObjectIds(layerKey);
                if (layerIds is not null && layerIds.Count == 1)
                {
                    layerId = layerIds[0];
                    layerName = (tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord)?.Name ?? string.Empty;
                }
            }
        }

    }
}
