/*
 * Holds one drawing's options-window state. Init must run first: it stores the document,
 * transaction, settings and data, takes a byte snapshot of the settings, and builds the binding
 * lists. Most of those lists hold getter and setter lambdas over the live settings objects, so a
 * bound edit changes the settings in place and nothing is copied back. Commit and Revert move
 * between the live settings and the snapshot, and MergeLayers reads the snapshot for the old layer
 * names. Init, Revert, MergeLayers and CheckForWallLayers rebuild the lists afterwards so the
 * bindings show current values.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using FENVALIN.UI.ScheduleSettings;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.UI
{
    /// <summary>
    /// What the options window edits for one drawing: its settings and data, the lists the plan and
    /// misc tabs bind, and the schedule settings controller. Edits go into the settings object
    /// itself; Commit saves it into the drawing and Revert restores the copy taken at Init.
    /// </summary>
    public class SettingsEditController
    {
        /// <summary>
        /// Pairs of description and pattern separated by '|'; the dialog selects the first pair,
        /// *.settings, by default.
        /// </summary>
        const string SETTINGS_FILE_FILTER = "Settings Files(*.settings)|*.settings|All Files(*.*)|*.*";

        /// <summary>
        /// Set at Init and again after every Commit. Revert loads it back into DrawingSettings, and
        /// MergeLayers loads it into a separate object to learn the layer names in use before the
        /// edits.
        /// </summary>
        byte[] __originalSettings;

        public Document Doc { get; private set; }
        /// <summary>
        /// The caller's transaction. Every database read and write here goes through it, and this
        /// class neither commits nor disposes it.
        /// </summary>
        public Transaction Tr { get; private set; }
        public Guid BRANONODrawingId { get; private set; }
        public BRANONODrawingSettings DrawingSettings { get; private set; }
        public BRANONODrawingData DrawingData { get; private set; }
        public NewScheduleSettingsController AdvancedScheduleController { get; private set; }

        /// <summary>
        /// Guid.Empty until Init has supplied data.
        /// </summary>
        public Guid BRANONOProjectId => DrawingData?.BRANONOProjectId ?? Guid.Empty;

        /// <summary>
        /// The tag descriptions tab is shown while some plan adds descriptions to its tags.
        /// </summary>
        public bool ShowTagDescriptionTab => DrawingSettings?.PlanSettings.ToList().Any(p => p.AdvancedTagSettings?.IncludeDescription == true) == true;

        /// <summary>
        /// Every layer in the drawing, as read through Tr on each refresh.
        /// </summary>
        public IEnumerable<LayerSelectionWrapper> AllLayers { get; private set; }
        public List<LayerSelectionDatasource> PlanLayers { get; private set; }
        public List<LayerSelectionDatasource> ElectricalLayers { get; private set; }
        public List<LayerSelectionDatasource> PlumbingLayers { get; private set; }
        public List<LayerSelectionDatasource> ConditionsLayers { get; private set; }
        public List<LayerSelectionDatasource> ElevationLayers { get; private set; }
        public List<LayerSelectionDatasource> SideViewLayers { get; private set; }
        public IEnumerable MiscellaneousLayers { get; private set; }
        public IEnumerable WallLayers { get; private set; }
        public List<TagSizeWrapper> TagSizes { get; private set; }
        /// <summary>
        /// One list per plan in the settings, with one wrapper per TagSymbolType. Each wrapper
        /// reads and writes that plan's SymbolType, so setting one wrapper's IsSelected makes the
        /// others in its list read false.
        /// </summary>
        public Dictionary<LeaderPlanTypes, List<TagSymbolWrapper>> TagSymbols { get; private set; }

        public List<BRANONOConnectionSettings> ElectricalConnections { get; private set; }
        public List<BRANONOConnectionSettings> PlumbingConnections { get; private set; }
        public List<BRANONOConnectionSettings> ConditionsConnections { get; private set; }
        /// <summary>
        /// Keyed by symbol name across all connections. Each entry writes one symbol's LayerName,
        /// so a name used by two connections has two entries.
        /// </summary>
        public Dictionary<string, List<LayerSelectionDatasource>> SymbolLayers { get; private set; }

        /// <summary>
        /// Symbols given a new DWG in this session, with its path; Commit registers them.
        /// </summary>
        public Dictionary<BRANONOSymbolSettings, string> UnsavedSymbols { get; } = new Dictionary<BRANONOSymbolSettings, string>();

        /// <summary>
        /// ShowTagDescriptionTab is computed on each read and raises no change notification. Code
        /// that flips an IncludeDescription flag calls OnTagDescriptionCheckChanged so listeners
        /// re-read it.
        /// </summary>
        public event EventHandler TagDescriptionCheckChanged;

        public void OnTagDescriptionCheckChanged()
        {
            TagDescriptionCheckChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// toggleMarks marks the keyed settings collections changed, so the next save writes them
        /// all.
        /// </summary>
        public void Init(Document doc, Guid drawingId, BRANONODrawingSettings settings, BRANONODrawingData data, Transaction tr, bool toggleMarks)
        {
            Doc = doc;
            BRANONODrawingId = drawingId;
            DrawingSettings = settings;
            DrawingData = data;
            Tr = tr;
            // The snapshot is taken before MarkChanged and the refreshes, from the settings
            // exactly as passed in.
            __originalSettings = settings.Bytes();
            // Drops symbol paths picked for an earlier drawing so Commit cannot register them
            // here.
            UnsavedSymbols.Clear();
            if (toggleMarks)
            {
                MarkChanged();
            }
            RefreshLayers();
            RefreshSymbolSettings();
            // Created last because it is handed this controller after the lists exist. Each Init
            // replaces the previous one.
            AdvancedScheduleController = new NewScheduleSettingsController(this);
        }

        public void SetProjectId(Guid projectId)
        {
            DrawingData.BRANONOProjectId = projectId;
            // Before Init, or while no settings control exists, only the project id on the data
            // changes.
            AdvancedScheduleController?.__settingsControl?.ToggleProjectStatus();
        }

        public void Commit()
        {
            // Symbols deleted after a DWG was chosen are skipped. The clear below discards them
            // along with the rest.
            foreach (var symbol in UnsavedSymbols.Keys.Where(p => !p.IsDeleted))
            {
                DrawingSettings.SymbolSettings.SetValue(Doc, symbol.Name, symbol, Tr);
            }
            UnsavedSymbols.Clear();
            DrawingSettings.Save(Doc, Tr, true);
            // Re-snapshot so a later Revert or MergeLayers starts from what was just saved, not
            // from the state at Init.
            __originalSettings = DrawingSettings.Bytes();
        }

        public void Revert(bool toggleMarks)
        {
            // Loads into the same object, so holders of DrawingSettings keep a valid reference.
            // The lists are rebuilt below so they read the reloaded values.
            DrawingSettings.Load(__originalSettings);
            UnsavedSymbols.Clear();
            if (toggleMarks)
            {
                MarkChanged();
            }
            RefreshLayers();
            RefreshSymbolSettings();
        }

        /// <summary>
        /// Reads settings exported from another drawing into this drawing's settings.
        /// </summary>
        public bool Import()
        {
            var ofd = new OpenFileDialog { Title = "Import Settings", Filter = SETTINGS_FILE_FILTER, Multiselect = false };
            // Short-circuit: DrawingSettings.Import runs only after a file is chosen. Returns
            // false on cancel or on a failed import.
            if (ofd.ShowDialog() == true && DrawingSettings.Import(ofd.FileName))
            {
                // The imported file carries the id and name of the drawing it came from; this
                // drawing's id and name replace them.
                DrawingSettings.BRANONODrawingId = BRANONODrawingId;
                DrawingSettings.FileName = Doc.Name;
                return true;
            }
            return false;
        }

        public bool Export()
        {
            var sfd = new SaveFileDialog { Title = "Export Settings", Filter = SETTINGS_FILE_FILTER };
            // False when the dialog is cancelled or the export fails.
            return sfd.ShowDialog() == true && DrawingSettings.Export(sfd.FileName);
        }

        public string GetDWGFile(bool allowTemplates)
        {
            var ofd = new OpenFileDialog
            {
                Title = "Select Drawing",
                Filter = allowTemplates ? "Drawing Files(*.dwg)|*.dwg|Template Files(*.dwt)|*.dwt" : "Drawing Files(*.dwg)|*.dwg",
                Multiselect = false
            };
            // Null when the user cancels.
            return ofd.ShowDialog() == true ? ofd.FileName : null;
        }

        /// <summary>
        /// Moves the drawing's entities from the layers named at Init to the layers named now, and
        /// erases the AQSL layers that are left unused.
        /// </summary>
        public void MergeLayers()
        {
            // A separate object keeps the current DrawingSettings untouched while supplying the
            // pre-edit layer names.
            var oldSettings = new BRANONODrawingSettings();
            oldSettings.Load(__originalSettings);
            foreach (var id in CadUtil.ProcessLayerChanges(Doc, DrawingData, DrawingSettings, Tr, oldSettings, null, null))
            {
                // Each returned id is opened for write and erased. An id that throws is skipped
                // and the loop goes on with the rest.
                try
                {
                    Tr.GetObject(id, OpenMode.ForWrite).Erase();
                }
                catch
                {
                }
            }
            // The set of layers in the drawing changed, so AllLayers and the other lists are
            // rebuilt.
            RefreshLayers();
        }

        /// <summary>
        /// Forgets the wall layers found before and searches the drawing's layers again.
        /// </summary>
        public void CheckForWallLayers()
        {
            var layerSettings = DrawingSettings.LayerSettings;
            layerSettings.WallLayerNames.Clear();
            layerSettings.WallLayersInitialized = false;
            layerSettings.GetWallLayerIds(Doc, Tr);
            // Rebuilds WallLayers from the names the search just stored.
            RefreshLayers();
        }

        public void RefreshSymbolSettings()
        {
            // Each list is a snapshot of membership: a connection added or removed later shows
            // only after the next call.
            ElectricalConnections = GetConnections(LeaderPlanTypes.Electrical);
            PlumbingConnections = GetConnections(LeaderPlanTypes.PlumbingMechanical);
            ConditionsConnections = GetConnections(LeaderPlanTypes.Conditions);
            // Example: connections A and B each hold a non-deleted symbol "X"; the result has key
            // "X" with two datasources, the first for A's symbol and the second for B's.
            SymbolLayers = DrawingSettings.ConnectionSettings.ToList()
                .SelectMany(p => p.Symbols)
                .Where(p => !p.IsDeleted)
                .GroupBy(p => p.Name)
                .ToDictionary(p => p.Key, p => p.Select(s => new LayerSelectionDatasource(() => s.LayerName, v => s.LayerName = v)).ToList());
        }

        void RefreshLayers()
        {
            // Chooses inch or metric text for the tag size wrappers.
            var isMetric = Doc.IsMetric();
            AllLayers = Doc.Database.GetLayers(Tr).Select(p => new LayerSelectionWrapper(p.Name)).ToList();
            PlanLayers = GetPlanLayers(LeaderPlanTypes.Structural);
            ElectricalLayers = GetPlanLayers(LeaderPlanTypes.Electrical);
            PlumbingLayers = GetPlanLayers(LeaderPlanTypes.PlumbingMechanical);
            ConditionsLayers = GetPlanLayers(LeaderPlanTypes.Conditions);
            ElevationLayers = GetPlanLayers(LeaderPlanTypes.Elevation);
            SideViewLayers = GetPlanLayers(LeaderPlanTypes.SideView);
            // Enum.GetValues returns one entry per named member, so two names for one value would
            // appear twice; Distinct keeps one.
            TagSizes = Enum.GetValues<TagSizeInches>().Distinct().Select(p => new TagSizeWrapper(p, isMetric)).ToList();
            TagSymbols = DrawingSettings.PlanSettings.ReadOnlyDictionary.ToDictionary(p => p.Key,
                p => Enum.GetValues<TagSymbolType>().Select(s => new TagSymbolWrapper(p.Value, s)).ToList());

            // The lambdas capture l, so every entry reads and writes this LayerSettings object's
            // fields directly.
            var l = DrawingSettings.LayerSettings;
            MiscellaneousLayers = new List<LayerSelectionDatasource>
            {
                new LayerSelectionDatasource(() => l.DETAIL_LAYER_NAME, v => l.DETAIL_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.CLEARANCE_LAYER_NAME, v => l.CLEARANCE_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.CLEARANCE_E_LAYER_NAME, v => l.CLEARANCE_E_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.DOORS_DRAWERS_LAYER_NAME, v => l.DOORS_DRAWERS_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.HIDDEN_LAYER_NAME, v => l.HIDDEN_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.HIDDEN_E_LAYER_NAME, v => l.HIDDEN_E_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.OVERHEAD_LAYER_NAME, v => l.OVERHEAD_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.WALL_LAYER_NAME, v => l.WALL_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.THREE_D_BLOCKS_LAYER_NAME, v => l.THREE_D_BLOCKS_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.ELECTRICAL_SCHEDULE_LAYER_NAME, v => l.ELECTRICAL_SCHEDULE_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.PLUMBING_SCHEDULE_LAYER_NAME, v => l.PLUMBING_SCHEDULE_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.CONDITIONS_SCHEDULE_LAYER_NAME, v => l.CONDITIONS_SCHEDULE_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.EQUIPMENT_SCHEDULE_LAYER_NAME, v => l.EQUIPMENT_SCHEDULE_LAYER_NAME = v),
                new LayerSelectionDatasource(() => l.UTILITY_SCHEDULE_LAYER_NAME, v => l.UTILITY_SCHEDULE_LAYER_NAME = v),
            };
            // Built from names only; unlike the datasources above, these wrappers hold no setter
            // into the settings.
            WallLayers = l.WallLayerNames.Select(p => new LayerSelectionWrapper(p)).ToList();
        }

        List<LayerSelectionDatasource> GetPlanLayers(LeaderPlanTypes plan)
        {
            // The first entry is the plan's own layer, the second its leader layer.
            var planSettings = DrawingSettings.PlanSettings[plan];
            return new List<LayerSelectionDatasource>
            {
                new LayerSelectionDatasource(() => planSettings.LayerName, v => planSettings.LayerName = v),
                new LayerSelectionDatasource(() => planSettings.LeaderLayerName, v => planSettings.LeaderLayerName = v),
            };
        }

        List<BRANONOConnectionSettings> GetConnections(LeaderPlanTypes plan)
        {
            // Filtered from a copied list, so the result is independent of later changes to the
            // collection's membership.
            return DrawingSettings.ConnectionSettings.ToList().Where(p => p.PlanType == plan).ToList();
        }

        void MarkChanged()
        {
            // Only these three collections are marked. LayerSettings is not.
            DrawingSettings.ConnectionSettings.MarkChanged();
            DrawingSettings.SymbolSettings.MarkChanged();
            DrawingSettings.PlanSettings.MarkChanged();
        }
    }
}
