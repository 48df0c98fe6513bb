/*
 * Holds the layer names a drawing uses for details, clearances, doors and drawers, hidden and
 * overhead items, walls, schedules and 3D blocks, each with an "AQSL-" default, plus a list of
 * wall layer names found in the drawing. Clone copies every value from another instance, and
 * Defaults (through LoadDefaults) resets them. The remaining methods work on the drawing's layer
 * table inside a Transaction the caller supplies. They find wall layers, create missing default
 * layers with a fixed description and color, and resolve the layer for a schedule type or for 3D
 * blocks. The wall name list is filled on the first GetWallLayerIds call and emptied by Defaults.
 */
using FENVALIN.Lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Shared.Cad;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Settings
{
    /// <summary>
    /// Layer-name settings that are stored under a fixed key, with methods that create or look up
    /// the matching layers in a drawing.
    /// </summary>
    public class BRANONOLayerSettings : BRANONOSettingsBase
    {
        #region Properties


        /// <summary>
        /// Each default here is repeated in Defaults, in the switch tables of the two
        /// layer-creating methods, in GetLayersToMap and in AddAllDefaultLayersForSettings, so
        /// changing one default means changing every copy.
        /// </summary>
        public string DETAIL_LAYER_NAME { get; set; } = "AQSL-Detail";


        public string CLEARANCE_LAYER_NAME { get; set; } = "AQSL-Clearance";

        public string CLEARANCE_E_LAYER_NAME { get; set; } = "AQSL-Clearance-E";

        public string DOORS_DRAWERS_LAYER_NAME { get; set; } = "AQSL-Doors-Drawers";

        public string HIDDEN_LAYER_NAME { get; set; } = "AQSL-Hidden";

        public string HIDDEN_E_LAYER_NAME { get; set; } = "AQSL-Hidden-E";

        /// <summary>
        /// GetWallLayerIds treats a layer as a wall layer if its name equals this value, even when
        /// the name does not contain "wall".
        /// </summary>
        public string WALL_LAYER_NAME { get; set; } = "AQSL-Wall";

        /// <summary>
        /// Boolean Value designating if the wall layers collection is properly initialized
        /// </summary>
        public bool WallLayersInitialized { get; set; }

        /// <summary>
        /// The collection of wall layer names.
        /// </summary>
        public List<string> WallLayerNames { get; set; } = new List<string>();

        /// <summary>
        /// GetScheduleLayer picks one of these five names by ScheduleType, and any unlisted type
        /// falls back to the equipment name.
        /// </summary>
        public string ELECTRICAL_SCHEDULE_LAYER_NAME { get; set; } = "AQSL-ElectricalSchedule";

        public string PLUMBING_SCHEDULE_LAYER_NAME { get; set; } = "AQSL-PlumbingSchedule";

        public string CONDITIONS_SCHEDULE_LAYER_NAME { get; set; } = "AQSL-ConditionsSchedule";
        public string EQUIPMENT_SCHEDULE_LAYER_NAME { get; set; } = "AQSL-EquipmentSchedule";
        public string UTILITY_SCHEDULE_LAYER_NAME { get; set; } = "AQSL-UtilitySchedule";

        public string OVERHEAD_LAYER_NAME { get; set; } = "AQSL-Overhead";

        /// <summary>
        /// Get3dLayer resolves this name and creates "AQSL-3D-Blocks" when it is missing, while
        /// GetExisting3dLayer only looks it up.
        /// </summary>
        public string THREE_D_BLOCKS_LAYER_NAME { get; set; } = "AQSL-3D-Blocks";

        #endregion

        #region Constructor

        /// <summary>
        /// Every instance passes the same key to the base constructor.
        /// </summary>
        public BRANONOLayerSettings() : base("AQSL-AQXLAYERSETTINGS")
        {

        }


        #endregion

        #region Methods

        /// <summary>
        /// Returns false and changes nothing when toCopy is null or of another type, because the
        /// pattern match fails in both cases. Otherwise base values are copied first, then every
        /// property of this class.
        /// </summary>
        public override bool Clone(FENVALIN.Serialization.DrawingDataBase toCopy)
        {
            bool rv = false;
            if (toCopy is BRANONOLayerSettings branoNoLayerSettings)
            {
                base.Clone(branoNoLayerSettings);
                CLEARANCE_E_LAYER_NAME = branoNoLayerSettings.CLEARANCE_E_LAYER_NAME;
                CLEARANCE_LAYER_NAME = branoNoLayerSettings.CLEARANCE_LAYER_NAME;
                CONDITIONS_SCHEDULE_LAYER_NAME = branoNoLayerSettings.CONDITIONS_SCHEDULE_LAYER_NAME;
                DETAIL_LAYER_NAME = branoNoLayerSettings.DETAIL_LAYER_NAME;
                DOORS_DRAWERS_LAYER_NAME = branoNoLayerSettings.DOORS_DRAWERS_LAYER_NAME;
                ELECTRICAL_SCHEDULE_LAYER_NAME = branoNoLayerSettings.ELECTRICAL_SCHEDULE_LAYER_NAME;
                EQUIPMENT_SCHEDULE_LAYER_NAME = branoNoLayerSettings.EQUIPMENT_SCHEDULE_LAYER_NAME;
                HIDDEN_E_LAYER_NAME = branoNoLayerSettings.HIDDEN_E_LAYER_NAME;
                HIDDEN_LAYER_NAME = branoNoLayerSettings.HIDDEN_LAYER_NAME;
                OVERHEAD_LAYER_NAME = branoNoLayerSettings.OVERHEAD_LAYER_NAME;
                PLUMBING_SCHEDULE_LAYER_NAME = branoNoLayerSettings.PLUMBING_SCHEDULE_LAYER_NAME;
                UTILITY_SCHEDULE_LAYER_NAME = branoNoLayerSettings.UTILITY_SCHEDULE_LAYER_NAME;
                WALL_LAYER_NAME = branoNoLayerSettings.WALL_LAYER_NAME;
                // A new list is built so the two instances do not share one list, since
                // GetWallLayerIds appends to it.
                WallLayerNames = new List<string>(branoNoLayerSettings.WallLayerNames);
                WallLayersInitialized = branoNoLayerSettings.WallLayersInitialized;
                THREE_D_BLOCKS_LAYER_NAME = branoNoLayerSettings.THREE_D_BLOCKS_LAYER_NAME;
                rv = true;
            }
            return rv;
        }

        /// <summary>
        /// Public entry point for the protected Defaults. It always returns true.
        /// </summary>
        public bool LoadDefaults()
        {
            return Defaults();

        }

        /// <summary>
        /// Besides restoring the default names, this empties the wall layer list and clears the
        /// flag, so the next GetWallLayerIds call scans the drawing again.
        /// </summary>
        protected override bool Defaults()
        {
            DETAIL_LAYER_NAME = "AQSL-Detail";
            CLEARANCE_LAYER_NAME = "AQSL-Clearance";
            CLEARANCE_E_LAYER_NAME = "AQSL-Clearance-E";
            DOORS_DRAWERS_LAYER_NAME = "AQSL-Doors-Drawers";
            HIDDEN_LAYER_NAME = "AQSL-Hidden";
            HIDDEN_E_LAYER_NAME = "AQSL-Hidden-E";
            WALL_LAYER_NAME = "AQSL-Wall";
            ELECTRICAL_SCHEDULE_LAYER_NAME = "AQSL-ElectricalSchedule";
            PLUMBING_SCHEDULE_LAYER_NAME = "AQSL-PlumbingSchedule";
            CONDITIONS_SCHEDULE_LAYER_NAME = "AQSL-ConditionsSchedule";
            EQUIPMENT_SCHEDULE_LAYER_NAME = "AQSL-EquipmentSchedule";
            UTILITY_SCHEDULE_LAYER_NAME = "AQSL-UtilitySchedule";
            OVERHEAD_LAYER_NAME = "AQSL-Overhead";
            THREE_D_BLOCKS_LAYER_NAME = "AQSL-3D-Blocks";
            // The list is replaced rather than cleared, so a list that another object still
            // references keeps its contents.
            WallLayerNames = new List<string>();
            WallLayersInitialized = false;
            return true;
        }
        /// <summary>
        /// Gets the collection of wall layer object ids discovered via probing layer names.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tr"></param>
        /// <returns></returns>
        public List<ObjectId> GetWallLayerIds(Document doc, Transaction tr)
        {
            var wallLayerIds = new List<ObjectId>();
            // The layers come from the document's database within the caller's transaction, and
            // each item supplies a Name and an ObjectId.
            var layers = CadGeometryAndEntityExtensions.GetLayers(doc.Database, tr);
            // The stored list is used whenever the flag is set or the list holds any name. Wall
            // layer discovery only sets the list, so when no layer matched, the list stays empty
            // and every call scans again.
            if ((WallLayersInitialized) || WallLayerNames.Any())
            {
                //If we've gone through this routine before, WallLayerNames, will not be empty. Once we discover wall layer names once, if there are wall layers to add, it will be the case that your wall layers have been initialized.
                //We can just grab thse directly from layer table
                wallLayerIds.AddRange(layers.Join(WallLayerNames, a => a.Name, b => b, (a, b) => a.ObjectId));
            }
            else
            {
                //Things are not initialized, so we need to search for wall layers in the database.
                var wallLayers = layers.Where(p => p.Name.IndexOf("wall", System.StringComparison.OrdinalIgnoreCase) >= 0 || p.Name == WALL_LAYER_NAME || p.Name == "AQSL-Wall");
                // The wall-layer query is deferred and runs twice, once here and once on the next
                // line. Example: with layers "A-WALL-EXT", "AQSL-Wall" and "Doors", the first two
                // match ("wall" is searched case-insensitively), both names are appended and both
                // ids are returned.
                WallLayerNames.AddRange(wallLayers.Select(p => p.Name));
                wallLayerIds.AddRange(wallLayers.Select(p => p.ObjectId));
            }
            return wallLayerIds;
        }

        /// <summary>
        /// Tries to create each named layer and collects only the non-null ids. Names that already
        /// exist or have no known default therefore add nothing, and the result lists just the
        /// layers created by this call.
        /// </summary>
        private List<ObjectId> AddDefaultLayerForSettings(Document doc, Transaction tr, LayerTable lt, params string[] layers)
        {
            List<ObjectId> rv = new List<ObjectId>();
            foreach (var l in layers)
            {
                var id = this.GetAddedDefaultLayerForSettings(doc, tr, lt, l);
                if (id != ObjectId.Null)
                {
                    rv.Add(id);
                }
            }
            return rv;
        }
        public List<ObjectId> AddAllDefaultLayersForSettings(Document doc, Transaction tr)
        {
            // Passes the fixed default names, not the current property values, so a renamed
            // setting's layer is not created here. All 14 names have a case in the switch of
            // GetAddedDefaultLayerForSettings.
            return AddDefaultLayerForSettings(doc, tr, tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead) as LayerTable, "AQSL-Clearance-E", "AQSL-Clearance", "AQSL-ConditionsSchedule", "AQSL-Detail", "AQSL-Doors-Drawers", "AQSL-ElectricalSchedule", "AQSL-EquipmentSchedule", "AQSL-Hidden-E", "AQSL-Hidden", "AQSL-Overhead", "AQSL-PlumbingSchedule", "AQSL-3D-Blocks", "AQSL-UtilitySchedule", "AQSL-Wall");
        }
        /// <summary>
        /// Returns ObjectId.Null when layerName is null, already in the table, or has no case
        /// below. Otherwise it creates the layer with the case's description and color and returns
        /// the new id.
        /// </summary>
        public ObjectId GetAddedDefaultLayerForSettings(Document doc, Transaction tr, LayerTable lt, string layerName)
        {
            ObjectId rv = ObjectId.Null;
            // The null check comes first so that lt.Has is never called with null.
            if (layerName is not null && !lt.Has(layerName))
            {
                string desc = string.Empty;
                short color = -1;
                // Matching is exact and case-sensitive, and paired names share values. For
                // example, "AQSL-Hidden-E" gets description "Hidden" and color 5, the same as
                // "AQSL-Hidden".
                switch (layerName)
                {
                    case "AQSL-Clearance-E":
                    case "AQSL-Clearance":
                        desc = "Clearance";
                        color = 1;
                        break;

                    case "AQSL-ConditionsSchedule":
                        desc = "Conditions Schedule";
                        color = 2;
                        break;
                    case "AQSL-Detail":
                        desc = "Detail";
                        color = 6;
                        break;
                    case "AQSL-Doors-Drawers":
                        desc = "Doors-Drawers";
                        color = 8;
                        break;
                    case "AQSL-ElectricalSchedule":
                        desc = "Electrical Schedule";
                        color = 3;
                        break;
                    case "AQSL-EquipmentSchedule":
                        desc = "Equipment Schedule";
                        color = 254;
                        break;
                    case "AQSL-Hidden":
                    case "AQSL-Hidden-E":
                        desc = "Hidden";
                        color = 5;
                        break;
                    case "AQSL-Overhead":
                        desc = "Overhead Items";
                        color = 150;
                        break;
                    case "AQSL-PlumbingSchedule":
                        desc = "Plumbing and Mechanical Schedule";
                        color = 4;
                        break;
                    case "AQSL-UtilitySchedule":
                        desc = "Utility Schedule";
                        color = 254;
                        break;
                    case "AQSL-Wall":
                        desc = "Wall";
                        color = 201;
                        break;
                    case "AQSL-3D-Blocks":
                        desc = "3D Blocks";
                        color = 110;
                        break;
                }
                //Layer names without a known default are not created automatically.
                if (color != -1)
                {
                    rv = Lib.CadUtil.CreateLayerTableRecord(doc.Database, tr, layerName, desc, color);
                }

            }
            return rv;
        }
        /// <summary>
        /// If layerName exists, its id is returned. Otherwise the layer named defaultLayerName, not
        /// layerName, is created. Example: THREE_D_BLOCKS_LAYER_NAME is "MyBlocks" and missing, so
        /// "AQSL-3D-Blocks" is created with color 110. Whether defaultLayerName already exists is
        /// not checked here and is left to CreateLayerTableRecord. An unknown defaultLayerName
        /// returns ObjectId.Null.
        /// </summary>
        public ObjectId GetLayerOrCreateDefault(Document doc, string layerName, string defaultLayerName, Transaction tr)
        {
            ObjectId rv = ObjectId.Null;
            var lt = tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layerName is not null && lt.Has(layerName))
            {
                rv = lt[layerName];
            }
            else
            {
                string desc = string.Empty;
                short color = -1;
                // This table repeats the one in GetAddedDefaultLayerForSettings and must stay in
                // step with it.
                switch (defaultLayerName)
                {
                    case "AQSL-Clearance-E":
                    case "AQSL-Clearance":
                        desc = "Clearance";
                        color = 1;
                        break;

                    case "AQSL-ConditionsSchedule":
                        desc = "Conditions Schedule";
                        color = 2;
                        break;
                    case "AQSL-Detail":
                        desc = "Detail";
                        color = 6;
                        break;
                    case "AQSL-Doors-Drawers":
                        desc = "Doors-Drawers";
                        color = 8;
                        break;
                    case "AQSL-ElectricalSchedule":
                        desc = "Electrical Schedule";
                        color = 3;
                        break;
                    case "AQSL-EquipmentSchedule":
                        desc = "Equipment Schedule";
                        color = 254;
                        break;
                    case "AQSL-Hidden":
                    case "AQSL-Hidden-E":
                        desc = "Hidden";
                        color = 5;
                        break;
                    case "AQSL-Overhead":
                        desc = "Overhead Items";
                        color = 150;
                        break;
                    case "AQSL-PlumbingSchedule":
                        desc = "Plumbing and Mechanical Schedule";
                        color = 4;
                        break;
                    case "AQSL-UtilitySchedule":
                        desc = "Utility Schedule";
                        color = 254;
                        break;
                    case "AQSL-Wall":
                        desc = "Wall";
                        color = 201;
                        break;
                    case "AQSL-3D-Blocks":
                        desc = "3D Blocks";
                        color = 110;
                        break;
                }
                //Layer names without a known default are not created automatically.
                if (color != -1)
                {
                    rv = Lib.CadUtil.CreateLayerTableRecord(doc.Database, tr, defaultLayerName, desc, color);
                }

            }
            return rv;
        }
        /// <summary>
        /// Builds a new dictionary on each call, with 14 entries keyed by default name and holding
        /// the current setting. An unchanged setting maps a name to itself.
        /// </summary>
        public Dictionary<string, string> GetLayersToMap()
        {
            return new Dictionary<string, string>() {
                    { "AQSL-Clearance-E", CLEARANCE_E_LAYER_NAME },
                    { "AQSL-Clearance", CLEARANCE_LAYER_NAME },
                    { "AQSL-ConditionsSchedule", CONDITIONS_SCHEDULE_LAYER_NAME },
                    { "AQSL-Detail", DETAIL_LAYER_NAME },
                    { "AQSL-Doors-Drawers", DOORS_DRAWERS_LAYER_NAME },
                    { "AQSL-ElectricalSchedule", ELECTRICAL_SCHEDULE_LAYER_NAME },
                    { "AQSL-EquipmentSchedule", EQUIPMENT_SCHEDULE_LAYER_NAME },
                    { "AQSL-Hidden-E", HIDDEN_E_LAYER_NAME },
                    { "AQSL-Hidden", HIDDEN_LAYER_NAME },
                    { "AQSL-Overhead", OVERHEAD_LAYER_NAME },
                    { "AQSL-PlumbingSchedule", PLUMBING_SCHEDULE_LAYER_NAME },
                    { "AQSL-3D-Blocks", THREE_D_BLOCKS_LAYER_NAME },
                    { "AQSL-UtilitySchedule", UTILITY_SCHEDULE_LAYER_NAME },
                    { "AQSL-Wall", WALL_LAYER_NAME }
        };
        }

        #region "Schedules"
        /// <summary>
        /// Conditions, Electrical, PlumbingMechanical and Utility have their own layers, and every
        /// other ScheduleType returns the equipment layer.
        /// </summary>
        public string GetScheduleLayer(ScheduleType scheduleType)
        {
            switch (scheduleType)
            {
                case ScheduleType.Conditions:
                    return CONDITIONS_SCHEDULE_LAYER_NAME;
                case ScheduleType.Electrical:
                    return ELECTRICAL_SCHEDULE_LAYER_NAME;
                case ScheduleType.PlumbingMechanical:
                    return PLUMBING_SCHEDULE_LAYER_NAME;
                case ScheduleType.Utility:
                    return UTILITY_SCHEDULE_LAYER_NAME;
                default:
                    return EQUIPMENT_SCHEDULE_LAYER_NAME;
            }
        }
        /// <summary>
        /// Mirrors GetScheduleLayer case for case, so both methods return the current and default
        /// names of the same schedule kind.
        /// </summary>
        public string GetDefaultScheduleLayer(ScheduleType scheduleType)
        {
            switch (scheduleType)
            {
                case ScheduleType.Conditions:
                    return "AQSL-ConditionsSchedule";
                case ScheduleType.Electrical:
                    return "AQSL-ElectricalSchedule";
                case ScheduleType.PlumbingMechanical:
                    return "AQSL-PlumbingSchedule";
                case ScheduleType.Utility:
                    return "AQSL-UtilitySchedule";
                default:
                    return "AQSL-EquipmentSchedule";
            }
        }
        #endregion
        #region "3D Blocks"
        /// <summary>
        /// Same literal as the THREE_D_BLOCKS_LAYER_NAME default and the one Get3dLayer creates.
        /// </summary>
        public string GetDefault3dBlocksLayer()
        {
            return "AQSL-3D-Blocks";
        }
        public ObjectId Get3dLayer(Document doc, Transaction tr)
        {
            // May add a layer to the drawing, so the transaction must allow writes when the
            // configured layer is missing.
            return GetLayerOrCreateDefault(doc, THREE_D_BLOCKS_LAYER_NAME, "AQSL-3D-Blocks", tr);
        }
        /// <summary>
        /// Never creates anything, and returns ObjectId.Null when the configured name is null or
        /// absent from the layer table.
        /// </summary>
        public ObjectId GetExisting3dLayer(Document doc, Transaction tr)
        {
            var rv = ObjectId.Null;
            var lt = tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (THREE_D_BLOCKS_LAYER_NAME is not null && lt.Has(THREE_D_BLOCKS_LAYER_NAME))
            {
                rv = lt[THREE_D_BLOCKS_LAYER_NAME];
            }
            return rv;
        }

        #endregion

        #endregion
    }
}
