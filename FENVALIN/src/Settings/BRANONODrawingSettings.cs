/*
 * Keeps one drawing's settings for connections, symbols, plans, layers and schedules, and moves
 * them between the drawing, a compressed XML byte form and built-in defaults. Init is the entry
 * point. It hooks the database save event, then takes one of three paths: convert older stored
 * settings, upgrade the schedule settings, or load each collection directly. Afterwards it fills
 * in any plan type that is still missing and refreshes the symbols. When conversion yields
 * nothing, CreateDefaultSettings and CreatePlanAndSymbolSettings build the full default set inside
 * the caller's transaction. Save writes every collection back, and the remaining methods look up,
 * tidy or import schedule and symbol settings.
 */
using FENVALIN.Lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using FENVALIN.Serialization;
using FENVALIN.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;

using static FENVALIN.Conversion.Lib.ConversionLib;
using Shared.Cad;
using System.Windows;
using Autodesk.AutoCAD.GraphicsInterface;

namespace FENVALIN.Settings
{
    /// <summary>
    /// Groups the drawing's settings collections under one object; Clone replaces each collection
    /// property with the source's rather than merging entries, and GetBytes/FromBytes round-trip
    /// the whole object through XmlSerializer.
    /// </summary>
    public class BRANONODrawingSettings : ExportableBase
    {
        /// <summary>
        /// Entries are stored under the connection's Name when defaults are built;
        /// GetPlanTypeForSymbolConnectionType compares these keys case-insensitively against a
        /// requested name.
        /// </summary>
        public BRANONODictionary<string, BRANONOConnectionSettings> ConnectionSettings { get; set; } = 
            new BRANONODictionary<string, BRANONOConnectionSettings>("AQSL-AQXCONNECTIONSETTINGS");

        /// <summary>
        /// Symbols are stored under each symbol's Name; Init calls GetSymbol on every entry and
        /// then marks the dictionary changed.
        /// </summary>
        public BRANONODictionary<string, BRANONOSymbolSettings> SymbolSettings { get; set; } = 
            new BRANONODictionary<string, BRANONOSymbolSettings>("AQSL-AQXSYMBOLSETTINGS");

        /// <summary>
        /// Keyed by plan type; after Init runs, all six plan types have an entry, because any
        /// missing one is created with defaults.
        /// </summary>
        public BRANONODictionary<LeaderPlanTypes, BRANONOPlanSettings> PlanSettings { get; set; } = 
            new BRANONODictionary<LeaderPlanTypes, BRANONOPlanSettings>("AQSL-AQXPLANSETTINGS");

        /// <summary>
        /// Older-format schedule settings; GetScheduleSettings reads its file list, and Init and
        /// LoadScheduleSettingsFromAnotherDrawing convert loaded copies of this type into
        /// NewScheduleSettings.
        /// </summary>
        public BRANONOScheduleSettings ScheduleSettings { get; set; } = new();

        /// <summary>
        /// Supplies default layers, wall layer ids and the layer map returned by GetLayersToMap.
        /// </summary>
        public BRANONOLayerSettings LayerSettings { get; set; } = new();

        /// <summary>
        /// Advanced schedule settings; filled by conversion when the drawing needs a schedule
        /// upgrade, otherwise loaded directly, and tidied by CleanUpScheduleSettings.
        /// </summary>
        public BRANONOAdvancedScheduleSettings NewScheduleSettings { get; set; } = new BRANONOAdvancedScheduleSettings();

        /// <summary>
        ///     When a database begins saving make sure we update this drawing settings file name
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Database_BeginSave(object sender, DatabaseIOEventArgs e)
        {
            // Init subscribes this handler, so FileName follows the path the drawing is actually
            // being saved to.
            var fileName = e.FileName;
            // Only a .dwg target counts, compared case-insensitively. "Plan.DWG" updates FileName,
            // while a .dwt or .dxf save leaves it unchanged. Temporary saves that FileUtils marks
            // as to be ignored are skipped too.
            if (string.Equals(Path.GetExtension(fileName), ".dwg", StringComparison.OrdinalIgnoreCase) &&
                !FileUtils.Instance.IsTempSaveToIgnoreForRenaming(fileName))
            {
                FileName = fileName;
            }
        }

        /// <summary>
        /// Does nothing and reports success; defaults for this class are built by
        /// CreateDefaultSettings instead.
        /// </summary>
        protected override bool Defaults()
        {
            return true;
        }

        /// <summary>
        ///     This will utilize the information in the copy to clone this one.
        /// </summary>
        /// <param name="copy"></param>
        /// <returns></returns>
        public override bool Clone(DrawingDataBase copy)
        {
            // A null copy or a different DrawingDataBase subtype fails the pattern match, so false
            // is returned and this instance is left untouched.
            var returnValue = false;

            if (copy is BRANONODrawingSettings other)
            {
                // Base members are copied first; then each collection property is replaced by the
                // other's, so entries present here but absent in other are dropped.
                base.Clone(other);

                ConnectionSettings = other.ConnectionSettings;
                SymbolSettings = other.SymbolSettings;
                PlanSettings = other.PlanSettings;
                LayerSettings = other.LayerSettings;

                ScheduleSettings = other.ScheduleSettings;
                NewScheduleSettings = other.NewScheduleSettings;

                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Builds the full default setup for a new drawing: default layers and wall layer ids, six
        /// tag shapes, plans, connections and symbols, and fresh schedule settings. The result is
        /// only what LayerSettings.LoadDefaults returned, because the later steps run regardless of
        /// their outcome. A null doc changes nothing and returns false.
        /// </summary>
        public bool CreateDefaultSettings(Document doc, Transaction tr, string name, Guid drawingId)
        {
            var returnValue = false;

            if (doc is not null)
            {
                // Read once; each of the six tag shapes uses TagSizeInches._1 for a metric drawing
                // and _3 otherwise.
                var metric = doc.IsMetric();
                var db = doc.Database;
                // This return value becomes the method's result, so a failure in any later step is
                // not reflected in what the caller sees.
                returnValue = LayerSettings.LoadDefaults();
                LayerSettings.GetWallLayerIds(doc, tr);

                // create the default created tags
                db.GetNewTagCircle(tr, metric ? TagSizeInches._1 : TagSizeInches._3);
                db.GetNewTagHexagon(tr, metric ? TagSizeInches._1 : TagSizeInches._3);
                db.GetNewTagOval(tr, metric ? TagSizeInches._1 : TagSizeInches._3);
                db.GetNewTagRectangle(tr, metric ? TagSizeInches._1 : TagSizeInches._3);
                db.GetNewTagSquare(tr, metric ? TagSizeInches._1 : TagSizeInches._3);
                db.GetNewTagTriangle(tr, metric ? TagSizeInches._1 : TagSizeInches._3);

                // Plans, connections and symbols are written into their dictionaries through
                // SetValue, using the same document and transaction.
                CreatePlanAndSymbolSettings(name, drawingId, doc, tr);

                // Both schedule settings are replaced with new objects tied to the given drawing
                // id and name, and the older one gets an empty file list. Anything loaded into
                // them earlier is discarded.
                ScheduleSettings = new BRANONOScheduleSettings
                {
                    BRANONODrawingId = drawingId,
                    FileName = name,
                    SettingsList = new List<BRANONOScheduleFileSettings>(),
                };

                NewScheduleSettings = new BRANONOAdvancedScheduleSettings
                {
                    BRANONODrawingId = drawingId,
                    FileName = name
                };
            }
            return returnValue;
        }

        /// <summary>
        /// Registers six plans (Structural, Elevation, Electrical, PlumbingMechanical, Conditions
        /// and SideView), fifteen connections and sixteen symbols, each through SetValue with the
        /// caller's document and transaction. Plans are keyed by plan type, and connections and
        /// symbols by their Name. The electrical connection carries two symbols, and every other
        /// connection carries one.
        /// </summary>
        private void CreatePlanAndSymbolSettings(string name, Guid drawingId, Document doc, Transaction tr)
        {
            // -------------------------------
            // Plan Settings
            // -------------------------------

            // structural
            var metric = doc.IsMetric();
            // Structural is the only plan that sets LollipopTag to false here; the other plans
            // keep whatever the constructor gives.
            var structurePlan = new BRANONOPlanSettings("AQSL-AQXPLANSETTINGS", metric)
            {
                PlanType = LeaderPlanTypes.Structural,
                FileName = name,
                Name = "Plan Settings",
                LollipopTag = false,
                BRANONODrawingId = drawingId,
                AdvancedTagSettings = new BRANONOAdvancedTagSettings(LeaderPlanTypes.Structural)
            };
            // Layer names are filled in after the initializer, once PlanType and the metric flag
            // are set, from the plan's own DefaultLayer and DefaultTagLayer.
            structurePlan.LayerName = structurePlan.DefaultLayer();
            structurePlan.LeaderLayerName = structurePlan.DefaultTagLayer;

            PlanSettings.SetValue(doc, LeaderPlanTypes.Structural, structurePlan, tr);

            // elevation
            var elevationPlan = new BRANONOPlanSettings("AQSL-AQXELEVATIONSPLANSETTINGS", metric)
            {
                Name = "Elevation Settings",
                PlanType = LeaderPlanTypes.Elevation,
                FileName = name,
                BRANONODrawingId = drawingId,
                AdvancedTagSettings = new BRANONOAdvancedTagSettings(LeaderPlanTypes.Elevation)
            };
            elevationPlan.LayerName = elevationPlan.DefaultLayer();
            elevationPlan.LeaderLayerName = elevationPlan.DefaultTagLayer;
            PlanSettings.SetValue(doc, LeaderPlanTypes.Elevation, elevationPlan, tr);

            // electrical
            var electricalPlan = new BRANONOPlanSettings("AQSL-AQXELECTRICALPLANSETTINGS", metric)
            {
                Name = "Electrical Settings",
                TagPrefix = "E",
                PlanType = LeaderPlanTypes.Electrical,
                FileName = name,
                BRANONODrawingId = drawingId,
                AdvancedTagSettings = new BRANONOAdvancedTagSettings(LeaderPlanTypes.Electrical)
            };
            electricalPlan.LayerName = electricalPlan.DefaultLayer();
            electricalPlan.LeaderLayerName = electricalPlan.DefaultTagLayer;
            PlanSettings.SetValue(doc, LeaderPlanTypes.Electrical, electricalPlan, tr);

            // -------------------------------
            // Connection Settings
            // -------------------------------

            // electrical
            var electricalConnections = new BRANONOConnectionSettings("Electrical")
            {
                AllowSymbolsToBeAdded = true,
                AttributePrefix = "AQSL-E",
                ShowSymbolsConnectionTypes = true,
                BRANONODrawingId = drawingId,
                FileName = this.FileName,
                PlanType = LeaderPlanTypes.Electrical,
            };

            // The two electrical symbols differ only in name and ConnectionType. Their names are
            // locked against editing and their thumbnails are left null.
            // GetPlanTypeForSymbolConnectionType matches on ConnectionType, so "Direct" resolves
            // to the Electrical plan.
            var cordAndPlugSymbol = new BRANONOSymbolSettings("AQSL-EDR")
            {
                ConnectionType = "Cord & Plug",
                Thumbnail = null,
                IsNameEditable = false,
                LayerName = "AQSL-ElectricalTag",
            };
            var directSymbol = new BRANONOSymbolSettings("AQSL-EJB")
            {
                ConnectionType = "Direct",
                Thumbnail = null,
                IsNameEditable = false,
                LayerName = "AQSL-ElectricalTag",
            };

            // Each symbol is attached to its connection and also stored by name in SymbolSettings.
            // GetSymbolsForPlanType reads the connection's list, while Init refreshes the
            // SymbolSettings entries.
            electricalConnections.Symbols.Add(cordAndPlugSymbol);
            electricalConnections.Symbols.Add(directSymbol);

            // The connection is stored before its symbols; every later group follows the same
            // order: connection first, then its symbol.
            ConnectionSettings.SetValue(doc, electricalConnections.Name, electricalConnections, tr);
            SymbolSettings.SetValue(doc, cordAndPlugSymbol.Name, cordAndPlugSymbol, tr);
            SymbolSettings.SetValue(doc, directSymbol.Name, directSymbol, tr);

            // -------------------------------
            // Plan Settings
            // -------------------------------

            // plumbing
            var plumbingPlan = new BRANONOPlanSettings("AQSL-AQXPLUMBINGPLANSETTINGS", metric)
            {
                Name = "Plumbing Settings",
                TagPrefix = "P",
                PlanType = LeaderPlanTypes.PlumbingMechanical,
                FileName = name,
                BRANONODrawingId = drawingId,
                AdvancedTagSettings = new BRANONOAdvancedTagSettings(LeaderPlanTypes.PlumbingMechanical)
            };

            plumbingPlan.LayerName = plumbingPlan.DefaultLayer();
            plumbingPlan.LeaderLayerName = plumbingPlan.DefaultTagLayer;
            PlanSettings.SetValue(doc, LeaderPlanTypes.PlumbingMechanical, plumbingPlan, tr);


            // -------------------------------
            // Connection & Symbol Settings
            // -------------------------------
            // cold water
            var coldWaterSettings = new BRANONOSymbolSettings("AQSL-CW")
            {
                LayerName = "AQSL-PlumbingMechanicalTag"
            };

            // Cold water and hot water both pass "AQSL-CWHWDW" and "AQSL-CWHW" as the trailing
            // array, and direct waste passes only the first. The other plumbing and conditions
            // connections omit the array.
            var coldWaterConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Cold Water", "AQSL-CW", false, false, coldWaterSettings,
                new[] { "AQSL-CWHWDW", "AQSL-CWHW" });

            ConnectionSettings.SetValue(doc, coldWaterConnection.Name, coldWaterConnection, tr);
            SymbolSettings.SetValue(doc, coldWaterSettings.Name, coldWaterSettings, tr);

            // direct waste
            var directWasteSettings = new BRANONOSymbolSettings("AQSL-DW")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            // MoveToWall is switched off only for direct waste, indirect waste, exhaust and make
            // up air; every other connection keeps the constructor's value.
            var directWasteConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Direct Waste", "AQSL-DW", false, false, directWasteSettings, new[] { "AQSL-CWHWDW" })
            { MoveToWall = false };

            ConnectionSettings.SetValue(doc, directWasteConnection.Name, directWasteConnection, tr);
            SymbolSettings.SetValue(doc, directWasteSettings.Name, directWasteSettings, tr);

            // hot water
            var hotWaterSettings = new BRANONOSymbolSettings("AQSL-HW")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var hotWaterConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Hot Water", "AQSL-HW", false, false, hotWaterSettings,
                new[] { "AQSL-CWHWDW", "AQSL-CWHW" });

            ConnectionSettings.SetValue(doc, hotWaterConnection.Name, hotWaterConnection, tr);
            SymbolSettings.SetValue(doc, hotWaterSettings.Name, hotWaterSettings, tr);

            // hot indirect waste
            var indirectWasteSettings = new BRANONOSymbolSettings("AQSL-IW")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var indirectWasteConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Indirect Waste", "AQSL-IW", false, false, indirectWasteSettings)
            { MoveToWall = false };

            ConnectionSettings.SetValue(doc, indirectWasteConnection.Name, indirectWasteConnection, tr);
            SymbolSettings.SetValue(doc, indirectWasteSettings.Name, indirectWasteSettings, tr);

            // condenser water in
            var condenserWaterInSettings = new BRANONOSymbolSettings("AQSL-CONDWTRIN")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var condenserWaterInConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Filtered Water In", "AQSL-CONDWTRIN", false, false, condenserWaterInSettings);

            ConnectionSettings.SetValue(doc, condenserWaterInConnection.Name, condenserWaterInConnection, tr);
            SymbolSettings.SetValue(doc, condenserWaterInSettings.Name, condenserWaterInSettings, tr);

            // condenser water out
            var condenserWaterOutSettings = new BRANONOSymbolSettings("AQSL-CONDWTROUT")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var condenserWaterOutConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Filtered Water Out", "AQSL-CONDWTROUT", false, false, condenserWaterOutSettings);

            ConnectionSettings.SetValue(doc, condenserWaterOutConnection.Name, condenserWaterOutConnection, tr);
            SymbolSettings.SetValue(doc, condenserWaterOutSettings.Name, condenserWaterOutSettings, tr);

            // chilled water in
            var chilledWaterInSettings = new BRANONOSymbolSettings("AQSL-CHLWIN")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var chilledWaterInConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Chilled Water In", "AQSL-CHLWIN", false, false, chilledWaterInSettings);

            ConnectionSettings.SetValue(doc, chilledWaterInConnection.Name, chilledWaterInConnection, tr);
            SymbolSettings.SetValue(doc, chilledWaterInSettings.Name, chilledWaterInSettings, tr);

            // chilled water out
            var chilledWaterOutSettings = new BRANONOSymbolSettings("AQSL-CHLWOUT")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var chilledWaterOutConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Chilled Water Out", "AQSL-CHLWOUT", false, false, chilledWaterOutSettings);

            ConnectionSettings.SetValue(doc, chilledWaterOutConnection.Name, chilledWaterOutConnection, tr);
            SymbolSettings.SetValue(doc, chilledWaterOutSettings.Name, chilledWaterOutSettings, tr);

            // gas
            var gasSettings = new BRANONOSymbolSettings("AQSL-G")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var gasConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Gas", "AQSL-G", false, false, gasSettings);

            ConnectionSettings.SetValue(doc, gasConnection.Name, gasConnection, tr);
            SymbolSettings.SetValue(doc, gasSettings.Name, gasSettings, tr);

            // condensate return
            var condensateReturnSettings = new BRANONOSymbolSettings("AQSL-CR")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var condensateReturnConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Condensate Return", "AQSL-CR", false, false, condensateReturnSettings);

            ConnectionSettings.SetValue(doc, condensateReturnConnection.Name, condensateReturnConnection, tr);
            SymbolSettings.SetValue(doc, condensateReturnSettings.Name, condensateReturnSettings, tr);

            // steam supply
            var steamSupplySettings = new BRANONOSymbolSettings("AQSL-SS")
            {
                LayerName = "AQSL-PlumbingMechanicalTag",
            };
            var steamSupplyConnection = new BRANONOConnectionSettings(LeaderPlanTypes.PlumbingMechanical,
                "Steam Supply", "AQSL-SS", false, false, steamSupplySettings);

            ConnectionSettings.SetValue(doc, steamSupplyConnection.Name, steamSupplyConnection, tr);
            SymbolSettings.SetValue(doc, steamSupplySettings.Name, steamSupplySettings, tr);

            // -------------------------------
            // Plan Settings
            // -------------------------------

            // conditions
            var conditionsPlan = new BRANONOPlanSettings("AQSL-AQXCONDITIONSPLANSETTINGS", metric)
            {
                Name = "Conditions Settings",
                TagPrefix = "C",
                PlanType = LeaderPlanTypes.Conditions,
                FileName = name,
                BRANONODrawingId = drawingId,
                AdvancedTagSettings = new BRANONOAdvancedTagSettings(LeaderPlanTypes.Conditions)
            };
            conditionsPlan.LayerName = conditionsPlan.DefaultLayer();
            conditionsPlan.LeaderLayerName = conditionsPlan.DefaultTagLayer;
            PlanSettings.SetValue(doc, LeaderPlanTypes.Conditions, conditionsPlan, tr);

            // -------------------------------
            // Connection Settings
            // -------------------------------

            var compressedAirSettings = new BRANONOSymbolSettings("AQSL-CA")
            {
                LayerName = "AQSL-ConditionsTag",
            };

            // Every conditions symbol goes on "AQSL-ConditionsTag", just as every plumbing symbol
            // above goes on "AQSL-PlumbingMechanicalTag".
            var compressedAirConnection = new BRANONOConnectionSettings(LeaderPlanTypes.Conditions,
                "Compressed Air", "AQSL-CA", false, false, compressedAirSettings);

            ConnectionSettings.SetValue(doc, compressedAirConnection.Name, compressedAirConnection, tr);
            SymbolSettings.SetValue(doc, compressedAirSettings.Name, compressedAirSettings, tr);

            // exhaust
            var exhaustSettings = new BRANONOSymbolSettings("AQSL-EXH")
            {
                LayerName = "AQSL-ConditionsTag",
            };
            var exhaustConnection = new BRANONOConnectionSettings(LeaderPlanTypes.Conditions,
                "Exhaust", "AQSL-EX", false, false, exhaustSettings)
            { MoveToWall = false };

            ConnectionSettings.SetValue(doc, exhaustConnection.Name, exhaustConnection, tr);
            SymbolSettings.SetValue(doc, exhaustSettings.Name, exhaustSettings, tr);

            // makeup air
            var makeUpAirSettings = new BRANONOSymbolSettings("AQSL-MUA")
            {
                LayerName = "AQSL-ConditionsTag",
            };
            var makeUpAirConnection = new BRANONOConnectionSettings(LeaderPlanTypes.Conditions,
                "Make Up Air", "AQSL-MUA", false, false, makeUpAirSettings)
            { MoveToWall = false };

            ConnectionSettings.SetValue(doc, makeUpAirConnection.Name, makeUpAirConnection, tr);
            SymbolSettings.SetValue(doc, makeUpAirSettings.Name, makeUpAirSettings, tr);

            // -------------------------------
            // Plan Settings
            // -------------------------------

            var sideViewPlan = new BRANONOPlanSettings("AQSL-AQXSIDEVIEWPLANSETTINGS", metric)
            {
                Name = "Side View Settings",
                TagPrefix = "",
                PlanType = LeaderPlanTypes.SideView,
                FileName = name,
                BRANONODrawingId = drawingId
            };
            // Side view gets an empty TagPrefix, and unlike the other default plans its
            // initializer assigns no AdvancedTagSettings.
            sideViewPlan.LayerName = sideViewPlan.DefaultLayer();
            sideViewPlan.LeaderLayerName = sideViewPlan.DefaultTagLayer;
            PlanSettings.SetValue(doc, LeaderPlanTypes.SideView, sideViewPlan, tr);
        }

        /// <summary>
        /// Public entry to the serialized, compressed form produced by GetBytes.
        /// </summary>
        public byte[] Bytes()
        {
            return GetBytes();
        }

        /// <summary>
        /// Public entry to FromBytes; null or empty input returns false and leaves the settings as
        /// they were.
        /// </summary>
        public bool Load(byte[] bytes)
        {
            return FromBytes(bytes);
        }

        /// <summary>
        /// XmlSerializer is built for GetType(), so the runtime type and all its public read/write
        /// properties are written. The XML text is then compressed to bytes by
        /// AQSerializationInterface.
        /// </summary>
        protected override byte[] GetBytes()
        {
            var returnValue = string.Empty;

            using (var writer = new StringWriter())
            {
                var serializer = new XmlSerializer(GetType());
                serializer.Serialize(writer, this);
                returnValue = writer.ToString();
            }
            return AQSerializationInterface.Instance.CompressStringToBytes(returnValue);
        }

        /// <summary>
        /// Null or empty bytes, or a blank decompressed string, return false without changes.
        /// Otherwise the deserialized object is applied through Clone, and Clone's result is
        /// returned. Exceptions from Deserialize reach the caller.
        /// </summary>
        protected override bool FromBytes(byte[] bytes)
        {
            var returnValue = false;
            if (bytes is not null && bytes.Any())
            {
                var decompressed = AQSerializationInterface.Instance.DeserializeBytes(bytes);

                if (!string.IsNullOrWhiteSpace(decompressed))
                {
                    var stringReader = new StringReader(decompressed);
                    var serializer = new XmlSerializer(GetType());
                    // An object that is not a BRANONODrawingSettings leaves returnValue false.
                    if (serializer.Deserialize(stringReader) is BRANONODrawingSettings settings)
                    {
                        returnValue = Clone(settings);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Writes all six collections within the caller's transaction. With forceUpdate, the three
        /// dictionaries are first marked changed, and the same flag is also passed to every Save.
        /// </summary>
        public bool Save(Document doc, Transaction tr, bool forceUpdate)
        {
            bool returnValue;

            if (forceUpdate)
            {
                ConnectionSettings.MarkChanged();
                SymbolSettings.MarkChanged();
                PlanSettings.MarkChanged();
            }

            // The single & evaluates every Save even after one returns false. For example, if
            // SymbolSettings.Save fails, PlanSettings through NewScheduleSettings still save, and
            // the result is false. It is true only when all six succeed.
            returnValue = ConnectionSettings.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & SymbolSettings.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & PlanSettings.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & LayerSettings.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & ScheduleSettings.Save(doc, tr, BRANONODrawingId, forceUpdate)
                & NewScheduleSettings.Save(doc, tr, BRANONODrawingId, forceUpdate);

            return returnValue;
        }

        /// <summary>
        /// Loads the drawing settings, converting or creating defaults where needed, and fills in any missing plan settings
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="drawingId"></param>
        /// <param name="hasSettingsAlready"></param>
        /// <param name="tr"></param>
        /// <returns>whether the settings loaded, and any messages for the user</returns>
        public Tuple<bool, List<string>> Init(Document doc, Guid drawingId, bool hasSettingsAlready, Transaction tr)
        {
            // Collects messages for the user; it can be non-empty even when the returned flag is
            // true.
            var list = new List<string>();
            // Each Init call adds one more BeginSave subscription for this instance.
            doc.Database.BeginSave += Database_BeginSave;
            // FileName starts as the document name; Database_BeginSave later replaces it with real
            // .dwg save paths.
            FileName = doc.Name;
            BRANONODrawingId = drawingId;

            var returnValue = false;
            try
            {
                // Three paths: convert older stored settings, upgrade only the schedule settings,
                // or load everything as it is.
                if (doc.NeedsConversion(tr))
                {
                    // A false result here, as for a drawing with nothing stored, falls back to
                    // building the full default set.
                    returnValue = ConvertDocSettings(this, doc, tr, drawingId);
                    // this could be a new doc
                    if (returnValue is false)
                    {
                        returnValue = CreateDefaultSettings(doc, tr, FileName, BRANONODrawingId);
                        // The warning is added only when the caller says settings existed, so a
                        // brand-new drawing gets defaults silently.
                        if (hasSettingsAlready)
                        {
                            list.Add("Unable to load drawing settings; all values were set to defaults");
                        }
                    }
                }
                else if(doc.NeedsScheduleUpgrade(tr))
                {
                    // The single & runs every Load even after an earlier one fails; the result is
                    // true only if all of them succeed.
                    returnValue = ConnectionSettings.Load(doc, tr) &
                              LayerSettings.Load(doc, tr) &
                              SymbolSettings.Load(doc, tr) &
                              PlanSettings.Load(doc, tr) &
                              ScheduleSettings.Load(doc, tr);

                    // A separate older-format object is loaded, and its conversion becomes
                    // NewScheduleSettings. Its Load result also counts toward returnValue.
                    var oldScheduleSettings = new BRANONOScheduleSettings();
                    returnValue &= oldScheduleSettings.Load(doc, tr);

                    if (oldScheduleSettings != null)
                    {
                        NewScheduleSettings = oldScheduleSettings.ConvertFromV1ToV2(doc, tr);
                    }
                }
                else
                {
                    // No conversion is needed here: each collection loads directly, with the same
                    // all-must-succeed rule.
                    returnValue = ConnectionSettings.Load(doc, tr) &
                              LayerSettings.Load(doc, tr) &
                              SymbolSettings.Load(doc, tr) &
                              PlanSettings.Load(doc, tr) &
                              ScheduleSettings.Load(doc, tr);

                    // An exception while loading the advanced schedule settings is swallowed.
                    // returnValue keeps the earlier Load results, and NewScheduleSettings keeps
                    // whatever state it already had.
                    try
                    {
                        returnValue &= NewScheduleSettings.Load(doc, tr);
                    }
                    catch
                    {
                        //continue
                    }
                }
            }
            catch
            {
                // Any other exception marks the load as failed, but Init still goes on to fill in
                // missing plans and refresh the symbols below.
                returnValue = false;
            }

            // Records which plan types had to be created, in check order: Conditions, Electrical,
            // PlumbingMechanical, Structural, Elevation, SideView.
            var newPlans = new List<LeaderPlanTypes>();

            // make sure at least one of each plan setting exists
            if (!PlanSettings.HasKey(LeaderPlanTypes.Conditions))
            {
                // Unlike CreatePlanAndSymbolSettings, these fallback plans take their layer names
                // from the database's default layer helpers and assign no AdvancedTagSettings or
                // TagPrefix. The exception is SideView, which gets an empty prefix and its own
                // default layers.
                newPlans.Add(LeaderPlanTypes.Conditions);
                var conditionsPlan = new BRANONOPlanSettings("AQSL-AQXCONDITIONSPLANSETTINGS", doc.IsMetric())
                {
                    Name = "Conditions Settings",
                    PlanType = LeaderPlanTypes.Conditions,
                    LayerName = doc.Database.GetDefaultConditionsLayer(tr).GetLayerName(tr),
                    LeaderLayerName = doc.Database.GetDefaultConditionsLeaderLayer(tr).GetLayerName(tr),
                    FileName = FileName,
                    BRANONODrawingId = drawingId
                };

                PlanSettings.SetValue(doc, LeaderPlanTypes.Conditions, conditionsPlan, tr);
            }

            if (!PlanSettings.HasKey(LeaderPlanTypes.Electrical))
            {
                newPlans.Add(LeaderPlanTypes.Electrical);
                var electricalPlan = new BRANONOPlanSettings("AQSL-AQXELECTRICALPLANSETTINGS", doc.IsMetric())
                {
                    Name = "Electrical Settings",
                    PlanType = LeaderPlanTypes.Electrical,
                    LayerName = doc.Database.GetDefaultElectricalLayer(tr).GetLayerName(tr),
                    LeaderLayerName = doc.Database.GetDefaultElectricalLeaderLayer(tr).GetLayerName(tr),
                    FileName = FileName,
                    BRANONODrawingId = drawingId
                };

                PlanSettings.SetValue(doc, LeaderPlanTypes.Electrical, electricalPlan, tr);
            }

            if (!PlanSettings.HasKey(LeaderPlanTypes.PlumbingMechanical))
            {
                newPlans.Add(LeaderPlanTypes.PlumbingMechanical);
                var plumbingPlan = new BRANONOPlanSettings("AQSL-AQXPLUMBINGPLANSETTINGS", doc.IsMetric())
                {
                    Name = "Plumbing Settings",
                    PlanType = LeaderPlanTypes.PlumbingMechanical,
                    LayerName = doc.Database.GetDefaultPlumbingMechanicalLayer(tr).GetLayerName(tr),
                    LeaderLayerName = doc.Database.GetDefaultPlumbingMechanicalLeaderLayer(tr).GetLayerName(tr),
                    FileName = FileName,
                    BRANONODrawingId = drawingId
                };

                PlanSettings.SetValue(doc, LeaderPlanTypes.PlumbingMechanical, plumbingPlan, tr);
            }

            if (!PlanSettings.HasKey(LeaderPlanTypes.Structural))
            {
                newPlans.Add(LeaderPlanTypes.Structural);
                var structuralPlan = new BRANONOPlanSettings("AQSL-AQXSTRUCTURALPLANSETTINGS", doc.IsMetric())
                {
                    Name = "Plan Settings",
                    PlanType = LeaderPlanTypes.Structural,
                    LayerName = doc.Database.GetDefaultStructureLayer(tr).GetLayerName(tr),
                    LeaderLayerName = doc.Database.GetDefaultStructureLeaderLayer(tr).GetLayerName(tr),
                    FileName = FileName,
                    BRANONODrawingId = drawingId
                };

                PlanSettings.SetValue(doc, LeaderPlanTypes.Structural, structuralPlan, tr);
            }

            if (!PlanSettings.HasKey(LeaderPlanTypes.Elevation))
            {
                newPlans.Add(LeaderPlanTypes.Elevation);
                var elevationPlan = new BRANONOPlanSettings("AQSL-AQXELEVATIONSPLANSETTINGS", doc.IsMetric())
                {
                    Name = "Elevation Settings",
                    PlanType = LeaderPlanTypes.Elevation,
                    LayerName = doc.Database.GetDefaultElevationLayer(tr).GetLayerName(tr),
                    LeaderLayerName = doc.Database.GetDefaultElevationLeaderLayer(tr).GetLayerName(tr),
                    FileName = FileName,
                    BRANONODrawingId = drawingId
                };

                PlanSettings.SetValue(doc, LeaderPlanTypes.Elevation, elevationPlan, tr);
            }

            if (!PlanSettings.HasKey(LeaderPlanTypes.SideView))
            {
                newPlans.Add(LeaderPlanTypes.SideView);
                var sideViewPlan = new BRANONOPlanSettings("AQSL-AQXSIDEVIEWPLANSETTINGS", doc.IsMetric())
                {
                    Name = "Side View Settings",
                    TagPrefix = "",
                    PlanType = LeaderPlanTypes.SideView,
                    FileName = FileName,
                    BRANONODrawingId = drawingId
                };
                // Side view takes its layers from the plan's own defaults rather than from the
                // database helpers, as in CreatePlanAndSymbolSettings.
                sideViewPlan.LayerName = sideViewPlan.DefaultLayer();
                sideViewPlan.LeaderLayerName = sideViewPlan.DefaultTagLayer;
                PlanSettings.SetValue(doc, LeaderPlanTypes.SideView, sideViewPlan, tr);
            }

            // Forces each plan's AdvancedTagSettings.PlanType to match its dictionary key,
            // whatever value was loaded or constructed.
            foreach (var plan in PlanSettings.ReadOnlyDictionary)
            {
                plan.Value.AdvancedTagSettings.PlanType = plan.Key;
            }

            // Marked changed on every Init, so the next Save treats the plans as changed even when
            // nothing was added.
            PlanSettings.MarkChanged();

            // The advanced schedule settings are tidied on every Init, using the drawing's metric
            // flag.
            NewScheduleSettings.ClearUnusedDefaults(doc.IsMetric());
            NewScheduleSettings.FixSubtableScheduleTypes();

            // GetSymbol's return value is discarded, so the call is made only for its effect on
            // the symbol or drawing within this transaction.
            foreach (var symbol in SymbolSettings.ReadOnlyDictionary)
            {
                symbol.Value.GetSymbol(doc, tr);
            }
                // Like the plans, the symbols are marked changed unconditionally after being
                // refreshed.
                SymbolSettings.MarkChanged();

            if (newPlans.Any())
            {
                // For example, a drawing holding only Structural and Electrical plans would list
                // the display names for Conditions, PlumbingMechanical, Elevation and SideView, in
                // that order, joined by commas.
                list.Add("The following plan settings were missing and set to default values: " + string.Join(",", newPlans.Select(p => p.GetDisplayName())));
            }
            // The flag reports load success only; plans added as defaults do not turn it false.
            return new Tuple<bool, List<string>>(returnValue, list);
        }

        public BRANONOTextStyleRecord GetDefaultTextStyle(Document doc, Transaction tr)
        {
            // Wraps whatever ScheduleStyleCreation.CreateDefaultTextStyle returns for this
            // database in a record, which CleanUpScheduleSettings uses as a fallback.
            return new BRANONOTextStyleRecord(ScheduleStyleCreation.CreateDefaultTextStyle(tr, doc.Database), tr, doc);
        }

        public void CleanUpScheduleSettings(Document doc, Transaction tr)
        {
            // Computed once and reused for every schedule and subtable.
            var currentTextStyle = GetDefaultTextStyle(doc, tr);

            foreach (var schedule in NewScheduleSettings.AllSettings)
            {
                // Read-only default schedules are skipped entirely; all fixes below apply only to
                // editable ones.
                if (!schedule.IsReadOnlyDefault)
                {
                    var metric = doc.IsMetric();
                    // The metric scale is 25 and the imperial scale is 1. A missing title row
                    // height therefore becomes 24 × 25 = 600 in a metric drawing or 24 in an
                    // imperial one, and a missing title text height becomes 150 or 6. The other
                    // heights default to 100.0 or 4.5.
                    var scale = metric ? 25 : 1;
                    var defaultTextHeight = metric ? 100.0 : 4.5;
                    foreach (var subtable in schedule.SubtableSettings)
                    {
                        // Looked up across the whole schedule, not just this subtable, and
                        // repeated for each subtable. Styles filled into earlier subtables can
                        // therefore be picked up by later ones.
                        var textRecords = GetTextStyleRecords(schedule);
                        // Each default prefers the schedule's own style for that row kind, then
                        // the drawing default, then the other row kinds. For example, the title
                        // takes Item1, then currentTextStyle, then Item2, then Item3.
                        var defaultTitleStyle = textRecords?.Item1 ?? currentTextStyle ?? textRecords?.Item2 ?? textRecords?.Item3;
                        var defaultHeaderStyle = textRecords?.Item2 ?? currentTextStyle ?? textRecords?.Item3 ?? textRecords?.Item1;
                        var defaultDataStyle = textRecords?.Item3 ?? currentTextStyle ?? textRecords?.Item2 ?? textRecords?.Item1;

                        var styles = subtable.StyleSettings;
                        var titleStyle = styles.TitleRowStyle;
                        var headerStyle = styles.GroupHeaderSettings;
                        // A TextStyleHandle of -1 marks an unset style, and only unset styles are
                        // overwritten.
                        if (titleStyle.DisplaySettings.TextStyle.TextStyleHandle == -1)
                            UpdateTextStyle(titleStyle.DisplaySettings.TextStyle, defaultTitleStyle);
                        if (headerStyle.DisplaySettings.TextStyle.TextStyleHandle == -1)
                            UpdateTextStyle(headerStyle.DisplaySettings.TextStyle, defaultHeaderStyle);

                        // Title heights are replaced when zero or negative, whereas column text
                        // heights further down are replaced only when exactly 0.
                        if (titleStyle.RowHeight <= 0)
                            titleStyle.RowHeight = 24 * scale;
                        if (titleStyle.DisplaySettings.TextHeight <= 0)
                            titleStyle.DisplaySettings.TextHeight = 6 * scale;
                        // The title checks for ColorMethod.ByLayer, while the header and columns
                        // check UseLayerColor; each case is replaced with no color.
                        if (titleStyle.DisplaySettings.FillColor.ColorMethod == ColorMethod.ByLayer)
                            titleStyle.DisplaySettings.FillColor.FromACColor(CadUtil.ColorNone);

                        if (headerStyle.DisplaySettings.TextHeight <= 0)
                            headerStyle.DisplaySettings.TextHeight = defaultTextHeight;
                        if (headerStyle.DisplaySettings.FillColor.UseLayerColor)
                            headerStyle.DisplaySettings.FillColor.FromACColor(CadUtil.ColorNone);

                        // Columns whose HeaderText and AQHeaderText are both blank or whitespace
                        // are dropped, as are overrides whose selector TextMatch is blank.
                        styles.ColumnSettings = styles
                            .ColumnSettings
                            .Where(p => !string.IsNullOrWhiteSpace(p.HeaderText) || !string.IsNullOrWhiteSpace(p.AQHeaderText))
                            .ToList();

                        styles.OverrideSettings = styles
                            .OverrideSettings
                            .Where(p => !string.IsNullOrWhiteSpace(p.Selector.TextMatch))
                            .ToList();

                        // Runs after the filtering, so only the kept columns receive default
                        // styles, heights and fill colors.
                        styles.ColumnSettings.ForEach(p =>
                        {
                            if (p.HeaderDisplaySettings.TextStyle.TextStyleHandle == -1)
                                UpdateTextStyle(p.HeaderDisplaySettings.TextStyle, defaultHeaderStyle);
                            if (p.DataDisplaySettings.TextStyle.TextStyleHandle == -1)
                                UpdateTextStyle(p.DataDisplaySettings.TextStyle, defaultDataStyle);
                            if (p.HeaderDisplaySettings.TextHeight == 0)
                                p.HeaderDisplaySettings.TextHeight = defaultTextHeight;
                            if (p.DataDisplaySettings.TextHeight == 0)
                                p.DataDisplaySettings.TextHeight = defaultTextHeight;
                            if (p.HeaderDisplaySettings.FillColor.UseLayerColor)
                                p.HeaderDisplaySettings.FillColor.FromACColor(CadUtil.ColorNone);
                            if (p.DataDisplaySettings.FillColor.UseLayerColor)
                                p.DataDisplaySettings.FillColor.FromACColor(CadUtil.ColorNone);
                        });
                    }
                }
            }
        }

        public void UpdateTextStyle(BRANONOTextStyleRecord original, BRANONOTextStyleRecord valid)
        {
            // A null valid leaves original unchanged, so its handle stays -1 and it still counts
            // as unset.
            if (valid != null)
            {
                original.Annotative = valid.Annotative;
                original.FontFlagBits = valid.FontFlagBits;
                // Builds a new FontDescriptor from valid's fields instead of assigning valid's
                // FontInfo.
                original.FontInfo = new FontDescriptor(valid.FontInfo.TypeFace, valid.FontInfo.Bold, valid.FontInfo.Italic, valid.FontInfo.CharacterSet, valid.FontInfo.PitchAndFamily);
                original.FontObliquingAngle = valid.FontObliquingAngle;
                original.TextStyleHandle = valid.TextStyleHandle;
                original.TextStyleName = valid.TextStyleName;
            }
        }

        /// <summary>
        /// Scans the subtables in order for the first set title style, the first column header
        /// style and the first column data style. It stops once all three are found, and any style
        /// not found stays null in the returned tuple.
        /// </summary>
        public Tuple<BRANONOTextStyleRecord, BRANONOTextStyleRecord, BRANONOTextStyleRecord> GetTextStyleRecords(BRANONOAdvancedScheduleTypeSettings settings)
        {
            BRANONOTextStyleRecord titleStyle = null;
            BRANONOTextStyleRecord headerStyle = null;
            BRANONOTextStyleRecord dataStyle = null;

            foreach (var subtable in settings.SubtableSettings)
            {
                var styles = subtable.StyleSettings;

                if (titleStyle == null)
                {
                    // A null display or text style is treated as a -1 handle, meaning unset.
                    if ((styles.TitleRowStyle.DisplaySettings?.TextStyle?.TextStyleHandle ?? -1) != -1)
                        titleStyle = styles.TitleRowStyle.DisplaySettings.TextStyle;
                }

                if (headerStyle == null)
                {
                    var validHeader = styles.ColumnSettings.Where(p => p.HeaderDisplaySettings.TextStyle.TextStyleHandle != -1);
                    if (validHeader.Any())
                        headerStyle = validHeader.First().HeaderDisplaySettings.TextStyle;
                }

                if (dataStyle == null)
                {
                    var validData = styles.ColumnSettings.Where(p => p.DataDisplaySettings.TextStyle.TextStyleHandle != -1);
                    if (validData.Any())
                        dataStyle = validData.First().DataDisplaySettings.TextStyle;
                }

                if (titleStyle != null && headerStyle != null && dataStyle != null)
                { break; }
            }

            return new Tuple<BRANONOTextStyleRecord, BRANONOTextStyleRecord, BRANONOTextStyleRecord>(titleStyle, headerStyle, dataStyle);
        }

        public Dictionary<string, string> GetLayersToMap()
        {
            // Copies the map into a new Dictionary, so changes the caller makes don't alter the
            // one LayerSettings returned.
            return new Dictionary<string, string>(LayerSettings.GetLayersToMap());
        }

        public List<string> GetPlanAndTagLayers()
        {
            // Two names per plan, the layer then the leader layer, so six plans give twelve
            // entries; duplicates and nulls are kept.
            return PlanSettings.ReadOnlyDictionary.SelectMany(p => new List<string> { p.Value.LayerName, p.Value.LeaderLayerName }).ToList();
        }

        public BRANONOScheduleFileSettings GetScheduleSettings(ScheduleType sched)
        {
            // Schedule types without a case keep an empty lookup name.
            var lookupName = string.Empty;
            switch (sched)
            {
                case ScheduleType.Conditions:
                    lookupName = ScheduleSettings.ConditionsScheduleFile;
                    break;
                case ScheduleType.Electrical:
                    lookupName = ScheduleSettings.ElectricalScheduleFile;
                    break;
                case ScheduleType.Equipment:
                    lookupName = ScheduleSettings.EquipmentScheduleFile;
                    break;
                case ScheduleType.Plumbing:
                    lookupName = ScheduleSettings.PlumbingScheduleFile;
                    break;
                case ScheduleType.Utility:
                    lookupName = ScheduleSettings.UtilityScheduleFile;
                    break;
                default:
                    break;
            }

            // Matches both the schedule type and the configured file name, ignoring case. With no
            // match, a new empty settings object is returned rather than null.
            return ScheduleSettings.SettingsList.Where(p => p.Schedule == sched && string.Equals(p.Name, lookupName, StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty(new BRANONOScheduleFileSettings()).First();
        }

        public LeaderPlanTypes GetPlanTypeForSymbolConnectionType(string name)
        {
            // Matches a connection key or any of its symbols' ConnectionType, ignoring case; the
            // first match in dictionary order wins. For example, "cord & plug" gives Electrical,
            // and a name that matches nothing gives Structural.
            return ConnectionSettings
                    .ReadOnlyDictionary
                    .Where(p=>string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase) || p.Value.Symbols.Any(q => string.Equals(q.ConnectionType, name, StringComparison.OrdinalIgnoreCase)))
                    .Select(p => p.Value.PlanType)
                    .DefaultIfEmpty(LeaderPlanTypes.Structural)
                    .First();
        }

        public List<BRANONOSymbolSettings> GetSymbolsForPlanType(LeaderPlanTypes plan, bool includeDeleted)
        {
            // Returns the symbols held on the matching connections, not the SymbolSettings
            // entries. Connections marked deleted are skipped unless includeDeleted is set.
            return ConnectionSettings
                     .ReadOnlyDictionary
                     .Where(p => p.Value.PlanType == plan && (includeDeleted || !p.Value.IsDeleted))
                     .SelectMany(p => p.Value.Symbols)
                     .ToList();
        }

        public bool LoadScheduleSettingsFromAnotherDrawing(Document doc)
        {
            var returnValue = false;

            // Lets the user pick a .dwg or .dwt file; only one file can be selected.
            var ofd = new OpenFileDialog
            {
                Title = "Select File To Open",
                Filter = "Drawing Files(*.dwg)|*.dwg|Template Files(*.dwt)|*.dwt",
                FilterIndex = 0,
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, so a Cancel (false) skips the import while true
            // or null proceeds.
            if (ofd.ShowDialog() != false)
            {
                var selectedFileName = ofd.FileName;
                // The second argument opens the chosen drawing read-only; it is closed at the end
                // without saving.
                var oldDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(selectedFileName, true);
                // The outer transaction runs on the source drawing, and its result is whether the
                // settings were imported into this drawing.
                returnValue = oldDoc.LockAndDoTransaction("LoadScheduleFromOldFile", (tr) =>
                {
                    var imported = false;
                    var oldScheduleSettings = new BRANONOScheduleSettings();
                    var success = oldScheduleSettings.Load(oldDoc, tr);
                    // An empty file list counts as failure and shows a message, even if Load
                    // itself succeeded.
                    if (!oldScheduleSettings.SettingsList.Any())
                    {
                        success = false;
                        AQDMessageBox.Show($"No schedule settings found in file.");
                    }

                    if (success)
                    {
                        // This instance's older-format ScheduleSettings is also reloaded from the
                        // source drawing before the converted copy is built.
                        ScheduleSettings.Load(oldDoc, tr);
                        var newSettings = oldScheduleSettings.ConvertFromV1ToV2(oldDoc, tr);

                        // A second lock and transaction run on the target document while the
                        // source's are still open. The converted schedules are appended to the
                        // existing ones rather than replacing them, and the five selected ids are
                        // overwritten.
                        imported = doc.LockAndDoTransaction("InsertIntoNewFile", (tr2) =>
                        {
                            foreach (var setting in newSettings.AllSettings)
                            {
                                NewScheduleSettings.AllSettings.Add(setting);
                            }

                            NewScheduleSettings.SelectedConditionsId = newSettings.SelectedConditionsId;
                            NewScheduleSettings.SelectedElectricalId = newSettings.SelectedElectricalId;
                            NewScheduleSettings.SelectedEquipmentId = newSettings.SelectedEquipmentId;
                            NewScheduleSettings.SelectedPlumbingId = newSettings.SelectedPlumbingId;
                            NewScheduleSettings.SelectedUtilityId = newSettings.SelectedUtilityId;

                            // Forced save of the advanced schedule settings only; its result is
                            // returned after the commit.
                            var temp = NewScheduleSettings.Save(doc, tr2, BRANONODrawingId, true);
                            tr2.Commit();
                            return temp;
                        });
                    }

                    return imported;
                });
                // The source drawing is discarded after both transactions, whatever the import
                // result.
                oldDoc.CloseAndDiscard();
            }

            return returnValue;
        }
    }
}
