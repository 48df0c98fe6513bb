/*
 * Responds to AutoCAD document and command events for the add-in. When a document is created it
 * gives the drawing a unique ID, loads or initializes its drawing data and settings, applies any
 * pending project and cloud link from the opening list, and queries the linked project. When a
 * document is destroyed it unregisters that document's handlers and drops its cached data. The
 * progress overlay held in pwow is shown when creation starts and is completed and cleared when
 * creation handling ends. A workspace change starts a two-stage Idle chain, and the hover tooltip
 * handler is detached while a command runs.
 */
using System;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using FENVALIN.Settings;
using FENVALIN.Serialization;
using FENVALIN.Lib;
using FENVALIN.Controllers;
using FENVALIN.UI;
using FENVALIN.AQ8;
using FENVALIN.Data;
using System.Text;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using FENVALIN.Validation;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DatabaseServices = Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Documents;
using static System.Windows.Clipboard;
using Shared.Cad;

namespace FENVALIN.Commands
{
  public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        #region Private Methods

        /// <summary>
        /// Returns the tooltip lines for one nested item, or an empty string when nid is null. A
        /// hidden item gets a "--" prefix and a " (ITEM NOT VISIBLE)" suffix on each line. For
        /// example, a visible item with LineItemNumber "12" and Model "X" yields "\tItem:\t12" and
        /// "\tModel:\tX".
        /// </summary>
        private string GetNestedItemToolTipText(BRANONONestedItemData nid, bool isVisible)
        {
            StringBuilder sb = new StringBuilder();

            if (nid != null)
            {
                BRANONOProjectData pd = nid.ProjectData;
                BRANONOBlockData bd = nid.BlockData;

                // The null-conditional guards a missing ProjectData, and whitespace-only values
                // are skipped just like null ones.
                if (!string.IsNullOrWhiteSpace(pd?.LineItemNumber))
                    sb.AppendLine($"{(isVisible ? "" : "--")}\tItem:\t{pd.LineItemNumber}{(isVisible ? "" : " (ITEM NOT VISIBLE)")}");

                if (!string.IsNullOrWhiteSpace(bd?.Manufacturer))
                    sb.AppendLine($"{(isVisible ? "" : "--")}\tMfr:\t{bd.Manufacturer}{(isVisible ? "" : " (ITEM NOT VISIBLE)")}");

                if (!string.IsNullOrWhiteSpace(bd?.Model))
                    sb.AppendLine($"{(isVisible ? "" : "--")}\tModel:\t{bd.Model}{(isVisible ? "" : " (ITEM NOT VISIBLE)")}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the hover text for one picked entity from its symbol, project and block data,
        /// skipping records marked deleted. It returns an empty string when all three are null or
        /// deleted, and Editor_PointMonitor relies on that to decide whether to append anything.
        /// </summary>
        private string GetToolTipText(BRANONOProjectData pd, BRANONOBlockData bd, BRANONOSymbolInsertData sd)
        {
            StringBuilder sb = new StringBuilder();

            if(pd != null || bd != null || sd != null)
            {
                // When sd is null, sd?.IsDeleted is null and negating it stays null, so ?? false
                // skips this block. The symbol lines are written only for a non-null, non-deleted
                // record, which makes the dereferences below safe.
                if (!sd?.IsDeleted ?? false)
                {
                    sb.AppendLine($"Symbol type: {sd.SymbolType}");
                    sb.AppendLine($"Symbol name: {sd.SymbolName}");
                    sb.AppendLine("");
                }

                // A null pd counts as deleted through ?? true, so pd.LineItemNumber is only
                // reached when pd exists. Here an empty check is used, while the nested tooltip
                // uses a whitespace check.
                if (!(pd?.IsDeleted ?? true) && !string.IsNullOrEmpty(pd.LineItemNumber))
                    sb.AppendLine(string.Format("LineNbr:\t{0}", pd.LineItemNumber));

                // Uses the same null-and-deleted pattern as the symbol check, so bd is non-null
                // inside this block.
                if (!bd?.IsDeleted ?? false)
                {
                    if (!string.IsNullOrEmpty(bd.Manufacturer))
                        sb.AppendLine(string.Format("Mfr:\t{0}", bd.Manufacturer));
                    if (!string.IsNullOrEmpty(bd.Model))
                        sb.AppendLine(string.Format("Model:\t{0}", bd.Model));
                    if (!string.IsNullOrEmpty(bd.Spec))
                        sb.AppendLine($"Spec: \t{bd.Spec}");
                }
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// Passes when the version stored in the drawing is less than or equal to the program's
        /// DRAWING_VERSION. For example, drawing version 5 against program version 4 fails, shows
        /// the message and logs both numbers. An invalid document returns false without any
        /// message.
        /// </summary>
        private bool CheckDrawingVersion(Document doc, DatabaseServices.Transaction tr)
        {
            bool success = false;
            if (doc.__ValidDoc())
            {
                var drawingVersion = doc.GetBRANONODrawingVersion(tr);
                success = (drawingVersion <= BRANONODrawingDataController.DRAWING_VERSION);
                if (!success)
                {
                    AQDMessageBox.Show("This drawing was opened with a later version of AQ Designer and is incompatible with the current version. Please update.", "Incompatible drawing");
                    DebugAQDLogging.Instance.Log($"HandleDocCreation: Incompatible drawing --> Drawing Version {drawingVersion} and Program Version {BRANONODrawingDataController.DRAWING_VERSION}");
                }
            }
            
            return success;
        }

        /// <summary>
        /// Creates the overlay only when none exists and only for named, writable drawings. For
        /// untitled or read-only drawings pwow stays null, so every pwow?. call during creation
        /// does nothing.
        /// </summary>
        private void DocumentManager_DocumentCreateStarted(object sender, DocumentCollectionEventArgs e)
        {
            if (pwow == null)
            {
                var doc = e?.Document;
                if (doc != null && !doc.IsReadOnly && doc.IsNamedDrawing)
                {
                    pwow = ProgressWaitingOverlayWindow.GetWaitingWindow("Initializing drawing", 150);
                    pwow.Show();
                    pwow.BringToForeground();
                }
            }
        }
        
        private void DocumentManager_DocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            Handle_DocumentToBeDestroyed(e.Document);
        }

        private void DocumentManager_DocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            Handle_DocumentCreated(e.Document);
        }
        
        /// <summary>
        /// Reacts only with a valid license, to a real change of WSCURRENT, while a document is
        /// active. It detaches itself and queues the Idle chain, so further workspace changes are
        /// ignored until AcApp_Idle1 reattaches it.
        /// </summary>
        private void AcApp_SystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense)
            {
                if (e.Changed)
                {
                    if (e.Name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase))
                    {
                        if (AcadApp.DocumentManager.MdiActiveDocument != null)
                        {
                            AcadApp.SystemVariableChanged -= new SystemVariableChangedEventHandler(AcApp_SystemVariableChanged);

                            AcadApp.Idle += AcApp_Idle;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First Idle stage. It unsubscribes itself so it runs only once, reloads the ribbons, and
        /// then schedules the second stage for a later Idle instead of running it right away.
        /// </summary>
        private void AcApp_Idle(object sender, EventArgs e)
        {
            AcadApp.Idle -= new EventHandler(AcApp_Idle);
            CUIRibbon.Instance.ReloadRibbons();
            AcadApp.Idle += new EventHandler(AcApp_Idle1);
        }

        /// <summary>
        /// Second Idle stage. It is also one-shot, checks link status, and reattaches the
        /// system-variable handler, which closes the cycle started in AcApp_SystemVariableChanged.
        /// </summary>
        private void AcApp_Idle1(object sender, EventArgs e)
        {
            AcadApp.Idle -= new EventHandler(AcApp_Idle1);
            CheckLinkStatus();
            AcadApp.SystemVariableChanged += new SystemVariableChangedEventHandler(AcApp_SystemVariableChanged);
        }
        
        /// <summary>
        /// Reads the drawing ID in an open/close transaction under the document lock and
        /// unregisters handlers with that same key. An empty Guid means the drawing never received
        /// an ID, so there is no cached entry to remove.
        /// </summary>
        private void Handle_DocumentToBeDestroyed(Document doc)
        {
            if (doc.__ValidDoc())
            {
                var drawingId = doc.LockAndDoOpenCloseTransaction($"DocumentToBeDestroyed: {doc.Name}", tr =>
                {
                    return doc.GetBRANONODrawingID(tr);
                });

                UnregisterDocEvents(doc, drawingId);

                if (drawingId != Guid.Empty)
                {
                    BRANONODrawingDataController.Instance.Remove(drawingId);
                }

                // Requires a non-blank document name and file name, a file that exists on disk,
                // and a .dwg extension compared case-insensitively, so unsaved drawings are
                // excluded.
                if (!string.IsNullOrWhiteSpace(doc.Name) && !string.IsNullOrWhiteSpace(doc.Database.Filename) 
                    && File.Exists(doc.Database.Filename) && doc.Database.Filename.ToLower().EndsWith(".dwg"))
                {
                    CreateBackupCopy(doc, false);
                }
            }
        }

        /// <summary>
        /// Handles a newly created or opened document. Partially opened drawings stop after a
        /// message, and the finally block still completes the overlay on that early return and on
        /// any exception.
        /// </summary>
        private void Handle_DocumentCreated(Document doc)
        {
            try
            {
                if (doc?.Database != null)
                {
                    if (doc.Database.IsPartiallyOpened)
                    {
                        AQDMessageBox.Show("This drawing is partially opened, so AQ Designer functionality will be unavailable.");
                        return;
                    }

                    // Records whether the drawing already carried an ID before this session. That
                    // decides whether Init loads existing data, whether layers are validated, and
                    // whether a load failure is reported.
                    var hasSettingsAlready = false;

                    // The existing ID must be read before GetOrCreateBRANONODrawingId runs, since
                    // that call can create one. Undo recording is turned off so the ID write does
                    // not land on the user's undo stack.
                    var key = doc.LockAndDoTransaction($"DocumentCreated: {doc.Name}", tr =>
                    {
                        doc.Database.DisableUndoRecording(true);

                        var guid = doc.GetBRANONODrawingID(tr);
                        hasSettingsAlready = (guid != Guid.Empty);
                        
                        var id = doc.GetOrCreateBRANONODrawingId(tr);
                        // Keeps replacing the ID until it is non-empty and not already held by the
                        // controller. If two open drawings carry the same stored ID, the second
                        // one gets a fresh Guid written into it.
                        while (id == Guid.Empty || BRANONODrawingDataController.Instance.HasKey(id))
                        {
                            id = Guid.NewGuid();
                            doc.SetBRANONODrawingID(id, tr);
                        }


                        tr.Commit();
                        doc.Database.DisableUndoRecording(false);

                        return id;
                    });

                    // The per-document events are registered with the final key before the data
                    // for that key is loaded.
                    RegisterDocEvents(doc, key);
                    
                    BRANONODrawingData dd = null;
                    BRANONODrawingSettings ds = null;

                    // An empty key leaves dd and ds null, so the ribbon is updated with null data
                    // and no project step runs.
                    if(key != Guid.Empty)
                    {
                        if (BRANONODrawingDataController.Instance.HasKey(key))
                        {
                            dd = BRANONODrawingDataController.DrawingData[key];
                            ds = BRANONODrawingDataController.SettingsData[key];
                        }

                        if (dd == null || ds == null)
                        {
                            dd = new BRANONODrawingData();
                            ds = new BRANONODrawingSettings();

                            var loadResult = doc.LockAndDoTransaction($"DocumentManager_DocumentCreated: {doc.Name}", tr =>
                            {
                                // Holds the default result when the version check fails. Item1 is
                                // the success flag checked after the transaction, so an
                                // incompatible drawing shows only the version message and not a
                                // second error.
                                var success = new Tuple<bool, bool>(true, true);
                                if (CheckDrawingVersion(doc, tr))
                                {
                                    doc.Database.DisableUndoRecording(true);

                                    if (hasSettingsAlready)
                                        pwow?.ProgressText("Loading settings and project data");
                                    success = BRANONODrawingDataController.Instance.Init(doc, key, hasSettingsAlready, dd, ds, tr, pwow);

                                    var layerPath = ds.LayerSettings.GetExisting3dLayer(doc, tr);
                                    // True only when the 3D layer exists, is a LayerTableRecord
                                    // that is not off, and at least one linked 3D block is flagged
                                    // visible. A null dictionary makes the comparison with true
                                    // fail, giving false.
                                    dd.Is3dLayerVisible = layerPath != ObjectId.Null && tr.GetObject(layerPath, OpenMode.ForRead) is LayerTableRecord ltr && !ltr.IsOff && dd.Linked3dBlocksDictionary?.ReadOnlyDictionary?.Any(p => p.Value?.Is3dBlockVisible ?? false) == true;

                                    try
                                    {
                                        // Can't do layer validity if our drawing is not already set up with our data
                                        if(hasSettingsAlready)
                                        {
                                            pwow?.ProgressText("Validating layers and settings");
                                            // Layers are mapped only when the validity check
                                            // passes. Exceptions from either step are logged and
                                            // swallowed, so pruning and the commit below still
                                            // run.
                                            if (CheckLayerValidity(ds, doc, tr, pwow, false))
                                            {
                                                MapLayers(doc, dd, ds, tr, null, null, null);
                                            }
                                        }
                                    }
                                    catch (System.Exception e)
                                    {
                                        DebugAQDLogging.Instance.Log($"HandleDocCreation: {e}");
                                    }

                                    if (hasSettingsAlready)
                                        pwow?.ProgressText("Validating project data");
                                    // Pruning runs for new and existing drawings alike; only the
                                    // progress text depends on hasSettingsAlready.
                                    doc.PruneObsoleteData(dd, tr);

                                    tr.Commit();
                                    doc.Database.DisableUndoRecording(false);
                                }
                                return success;
                            });

                            // The failure is reported only for drawings that already had settings.
                            // The overlay is pushed to the background so the message box is
                            // visible, then brought back to the front.
                            if (hasSettingsAlready && !loadResult.Item1)
                            {
                                pwow?.SetToBackground();
                                AQDMessageBox.Show("The drawing data will be set to default values.", "Error loading drawing data.", MessageBoxButton.OK, MessageBoxImage.Error);
                                pwow?.BringToForeground();
                            }
                        }
                    }

                    // prj stays null when no drawing data was obtained, which skips the project
                    // communication below.
                    var prj = dd?.BRANONOProjectId;

                    CUIRibbon.Instance.UpdateChangeableButtons(dd);

                    if (ToAQ8IPC.GetInstance().IsAq8Ready() == true)
                    {
                        // The opening list is keyed by document name and the entry is removed
                        // under the lock. A pending project or cloud link is therefore applied to
                        // only one created document.
                        lock (_opening_drawings_list_lock)
                        {
                            if (__opening_drawings_list.ContainsKey(doc.Name))
                            {
                                var odd = __opening_drawings_list[doc.Name];

                                __opening_drawings_list.Remove(doc.Name);

                                if (odd.ProjectID != Guid.Empty)
                                {
                                    // Writes the cloud and project IDs both into the drawing and
                                    // into the in-memory data, then saves the data in the same
                                    // transaction so the two stay consistent.
                                    doc.LockAndDoTransaction($"Handle_DocumentCreated (2) : {doc.Name}", tr =>
                                    {
                                        doc.Database.DisableUndoRecording(true);

                                        doc.SetBRANONOCloudID(odd.CloudDrawingID, tr);
                                        dd.BRANONOCloudId = odd.CloudDrawingID;

                                        doc.SetBRANONOProjectID(odd.ProjectID, tr);
                                        dd.BRANONOProjectId = odd.ProjectID;

                                        prj = odd.ProjectID;

                                        var success = dd.Save(doc, tr);

                                        tr.Commit();
                                        doc.Database.DisableUndoRecording(false);
                                        return success;
                                    });

                                    if (prj != null && (odd.CloudDrawingID == null || odd.CloudDrawingID != Guid.Empty))
                                    {
                                        // Waits on the project through the IPC instance before the
                                        // project-name request and the readiness check below.
                                        ToAQ8IPC.GetInstance().WaitForProjectToOpen((Guid)prj);
                                    }
                                }
                            }
                        }
                    }

                    // With a project ID, it requests the project name every time but fetches
                    // drawing details only when the project reports ready.
                    if (prj != null)
                    {
                        pwow?.ProgressText("Communicating with project");

                        var ipc = ToAQ8IPC.GetInstance();
                        ipc.RequestProjectName((Guid)prj);

                        if (ipc.IsProjectReady((Guid)prj))
                        {
                            DebugAQDLogging.Instance.Log("Handle_DocumentCreated: Begin Get Drawing Details");
                            GetDrawingDetails((Guid)prj, true);
                            DebugAQDLogging.Instance.Log("Handle_DocumentCreated: End Get Drawing Details");
                        }
                    }
                }
            }
            finally
            {
                // Clearing pwow here on every exit path lets the next DocumentCreateStarted create
                // a new overlay.
                pwow?.Complete();
                pwow = null;
            }
        }

        /// <summary>
        /// Subscribes to the event object for this document and key. The tooltip is attached only
        /// when no command is running, because while a command runs the command-ended handler
        /// attaches it.
        /// </summary>
        private void RegisterDocEvents(Document doc, Guid key)
        {
            if (doc.__ValidDoc())
            {
                var events = AQCadEvents.GetAQCadEvents(doc, key);
                events.NeedsSync += cadEvents_NeedsSync;
                events.DrawingItemsChanged += cadEvents_DrawingItemsChanged;
                events.DocumentSaved += cadEvents_DocumentSaved;

                if (string.IsNullOrWhiteSpace(doc.CommandInProgress))
                {
                    RegisterTooltip(doc);
                }
            }
        }

        /// <summary>
        /// Must be called with the same key used at registration so the same event object is found,
        /// and it removes exactly the handlers added there.
        /// </summary>
        private void UnregisterDocEvents(Document doc, Guid key)
        {
            if (doc.__ValidDoc())
            {
                var events = AQCadEvents.GetAQCadEvents(doc, key);
                events.NeedsSync -= cadEvents_NeedsSync;
                events.DrawingItemsChanged -= cadEvents_DrawingItemsChanged;
                events.DocumentSaved -= cadEvents_DocumentSaved;
                UnregisterTooltip(doc);
            }
        }

        /// <summary>
        /// Pairs with UnregisterTooltip. The command-started and command-ended handlers call the
        /// two in turn so that only one PointMonitor subscription is active after each command.
        /// </summary>
        private void RegisterTooltip(Document doc)
        {
            if (doc.__ValidDoc())
            {
                doc.Editor.PointMonitor += Editor_PointMonitor;
            }
        }

        private void UnregisterTooltip(Document doc)
        {
            if (doc.__ValidDoc())
            {
                doc.Editor.PointMonitor -= Editor_PointMonitor;
            }
        }

        private void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            DebugAQDLogging.Instance.Log($"DocumentActivated by: {sender} and {e?.Document?.Name ?? "NULLDOC"}");
        }
        
        /// <summary>
        /// Shows each output line as its own Run and adds a save prompt that defaults to No. On
        /// Yes, it writes the lines to the chosen .txt file and opens that file with its
        /// shell-associated program.
        /// </summary>
        public void ShowMessagesAndPromptForSave(IEnumerable<string> output)
        {
            var tmp = output.Select(p => new Run($"{p}{Environment.NewLine}")).ToList<Inline>();
            tmp.Add(new Run($" {Environment.NewLine} {Environment.NewLine} Save these results to a text file?"));
            if (AQDMessageBox.Show(tmp,
                    "Save results?", 
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    AddExtension = true,
                    CheckFileExists = false,
                    CheckPathExists = true,
                    DefaultExt = ".txt",
                    Filter = "Text Files|*.txt",
                    Title = "Save results as: "
                };

                if (saveDialog.ShowDialog() == true)
                {
                    File.WriteAllLines(saveDialog.FileName, output);
                    Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                }
            }
        }

        /// <summary>
        /// Zooms to the combined XY extents of every entity that can be resolved from its handle. A
        /// handle that fails to resolve or throws is skipped. The caller's transaction is committed
        /// here, and false is returned only when the zoom or the commit throws. For example,
        /// extents (0,0)-(10,5) and (20,-3)-(25,2) give the window (0,-3)-(25,5).
        /// </summary>
        private bool ZoomToHandlesList(Document doc, 
            DatabaseServices.Transaction tr,
            IEnumerable<long> handles)
        { 
            var result = true;
            var minx = double.MaxValue;
            var miny = double.MaxValue;
            var maxx = double.MinValue;
            var maxy = double.MinValue;
            
            try
            {
                foreach (var h in handles)
                {
                    try
                    {
                        var oid = h.ToObjectId(doc);

                        if (oid != ObjectId.Null)
                        {
                            var ent = tr.GetObject(oid, OpenMode.ForRead) as DatabaseServices.Entity;

                            if (ent != null)
                            {
                                var extents = ent.GeometricExtents;

                                var min = extents.MinPoint;
                                var max = extents.MaxPoint;

                                minx = Math.Min(minx, min.X);
                                maxx = Math.Max(maxx, max.X);
                                miny = Math.Min(miny, min.Y);
                                maxy = Math.Max(maxy, max.Y);
                            }
                        }
                    } 
                    catch
                    {

                    }
                }

                // Z is flattened to 0 because only the plan-view window is needed for the zoom.
                var exts3d = new Extents3d(new Point3d(minx, miny, 0), new Point3d(maxx, maxy, 0));
                var cv = doc.Editor.GetCurrentView();
                cv.Zoom(exts3d);
                doc.Editor.SetCurrentView(cv);
                doc.Editor.Regen();

                tr.Commit();
            }
            catch (System.Exception ex)
            {
                DebugAQDLogging.Instance.Log($"Exception on zoom: {ex}");
                result = false;
            }
            return result;
        }

        private void CreateBackupCopy(Document doc, bool opening)
        {
            if (doc.__ValidDoc())
            {
            }
        }

        #endregion // Private Methods

        #region Command Event Handlers

        /// <summary>
        /// After the first command that ends once the ribbon is loaded, it initializes the ribbon
        /// once. It looks up drawing data by file name, falls back to the ID from the command
        /// context, sets the flag, and hooks the WSCURRENT handler that drives the Idle chain. The
        /// tooltip is reattached after every command.
        /// </summary>
        private void cmdEvents_CommandEnded(object sender, ACadCommandEventArgs e)
        {
            if (__ribbonInitialized == false)
            {
                if (Autodesk.Windows.ComponentManager.Ribbon != null && Autodesk.Windows.ComponentManager.Ribbon.IsLoaded)
                {
                    CUIRibbon.Instance.Init();
                    var drawingData = BRANONODrawingDataController.Instance.GetDrawingDataByFileName(e.Document.Name);
                    if (drawingData == null)
                    {
                        var drawingId = GetDrawingIdFromCommandContext(e.Document, "ipc_LinkProject");
                        drawingData = BRANONODrawingDataController.DrawingData[drawingId];
                    }

                    __ribbonInitialized = true;
                    CUIRibbon.Instance.UpdateChangeableButtons(drawingData);
                    Application.SystemVariableChanged += new SystemVariableChangedEventHandler(AcApp_SystemVariableChanged);
                }
            }
            DebugAQDLogging.Instance.Log("Command ended: " + e.CommandName + " on " + e.Document?.Name);

            RegisterTooltip(e.Document);
        }

        private void cmdEvents_CommandStarted(object sender, ACadCommandEventArgs e)
        {
            DebugAQDLogging.Instance.Log("Command started: " + e.CommandName + " on " + e.Document?.Name);

            // Detaching the hover handler during a command keeps tooltip lookups from running
            // while the command is active; it is reattached when the command ends.
            UnregisterTooltip(e.Document);
        }

        /// <summary>
        /// Builds a hover tooltip for each picked entity in a drawing with loaded data. It resolves
        /// project data in this order: the symbol's linked project handle, then the entity's own
        /// handle, then a leader, then a linked 3D block's plan handle.
        /// </summary>
        private void Editor_PointMonitor(object sender, PointMonitorEventArgs e)
        {
            // PointMonitor also runs in block editor mode
            var blockEditor = Application.GetSystemVariable("BLOCKEDITOR");
            // BLOCKEDITOR comes back boxed as Int16, so the type test is needed before comparing
            // it with 1.
            if (blockEditor is Int16 && (Int16)blockEditor == 1) return; 

            var dd = BRANONODrawingDataController.Instance.GetDrawingDataByFileName((sender as Editor)?.Document?.Name);
            if (dd != null)
            {
                foreach (FullSubentityPath fsp in e.Context.GetPickedEntities())
                {
                    BRANONOProjectData pd = null;
                    // Uses the first ObjectId in the subentity path. When conversion gives null
                    // the handle is -1, and that handle is then used for every lookup below.
                    var handle = fsp.GetObjectIds().FirstOrDefault().ToHandle() ?? -1;
                    var sd = dd.GetInsertedSymbolData(handle);

                    if (sd != null)
                    {
                        if (sd.ProjectDataHandle.HasValue)
                        {
                            pd = dd.GetProjectData((long)sd.ProjectDataHandle);
                        }
                    }
                    
                    // This fallback runs only when the symbol has no project handle. If a symbol's
                    // handle points to missing project data, only the 3D-link lookup below can
                    // still fill pd.
                    if (sd?.ProjectDataHandle == null)
                        pd = dd.GetProjectData(handle) ?? dd.GetProjectDataForLeader(handle);

                    if (pd == null && dd.Linked3dBlocksDictionary.HasKey(handle))
                    {
                        pd = dd.GetProjectData(dd.Linked3dBlocksDictionary[handle].LinkedPlanHandle);
                    }

                    // Block data is keyed by the project data's handle, not by the picked entity's
                    // handle.
                    BRANONOBlockData bd = pd != null 
                                        ? dd.BlockDataDictionary.GetOrDefault(pd.Handle, null) 
                                        : null;

                    var tooltipText = GetToolTipText(pd, bd, sd);

                    var nbd = dd.NestedBlocksDictionary.GetOrDefault(handle, null);
                    
                    if(nbd != null && nbd.NestedProjectData.Any())
                    {
                        tooltipText += $"{Environment.NewLine}\tNESTED AQ ITEMS:{Environment.NewLine}";

                        // By default every nested item counts as visible. For a dynamic block
                        // whose visibility property has a value, the list is replaced with the
                        // UIDs of the first state whose name matches that value. If no state
                        // matches, every item stays visible.
                        var visibleNids = nbd.NestedProjectData.Select(p => p.BlockUid).ToList();
                        if(nbd.IsDynamic && dd.DynamicDataDictionary.HasKey(handle))
                        {
                            var dynProps = dd.DynamicDataDictionary[handle];

                            if(dynProps != null && dynProps.PropertyValues.ContainsKey(nbd.VisibilityStateProperty))
                            {
                                var dpv = dynProps.PropertyValues[nbd.VisibilityStateProperty];

                                if (dpv != null)
                                {
                                    var vis = nbd.VisibilityStates.Where(p => p.VisibilityStateName == dpv.CurrentValue);

                                    if(vis.Any())
                                    {
                                        visibleNids.Clear();
                                        visibleNids.AddRange(vis.First().VisibleProjectDataUids);
                                    }
                                }
                            }
                        }

                        foreach(var nid in nbd.NestedProjectData)
                        {
                            // Only nested items whose block data is a plan drawing are listed.
                            if(nid?.BlockData?.IsPlanDrawing == true)
                                tooltipText += GetNestedItemToolTipText(nid, visibleNids.Contains(nid.BlockUid));
                        }
                    }

                    // An empty string means nothing was resolved for this entity, so no tooltip
                    // text is added for it.
                    if (!string.IsNullOrEmpty(tooltipText))
                    {
                        e.AppendToolTipText(tooltipText);
                    }
                }
            }
        }

        #endregion // Command Event Handlers
    }
}
