using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using FENVALIN.AQ8;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using FENVALIN.UI;
using FENVALIN.Validation;
using Shared.Cad;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;

using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using static System.Collections.Specialized.BitVector32;

namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {

        // Track handshake state to prevent multiple simultaneous handshakes
        private static readonly object __handshakeComplete_lock = new object();

        private static readonly object __parentProcess_lock = new object();
        private static readonly object __projectDrawingList_lock = new object();
        private static readonly object _opening_drawings_list_lock = new object();

        public static object __mutex_lock = new object();

        private static bool __KILL_PROGRAM = false;

        private static bool __hasDisplayedDemo = false;

        private static bool __validHost = false;
        private static bool __handshakeComplete = false;
        private static System.Guid __sessionIDFromAQ8 = System.Guid.Empty;

        private static bool? __isUserLoginValidated = null;

        private static System.Threading.Timer __reset_handshakeTimer = null;
        public static DispatcherTimer __updateTimer;

        private static bool __suppressNewProject = false;

        public static System.Threading.Mutex __onlyOneInstanceMutex = null;

        private static readonly ConcurrentQueue<Action> __postValidationActions = new ConcurrentQueue<Action>();

        private static readonly Dictionary<string, OpenDrawingData> __opening_drawings_list = new Dictionary<string, OpenDrawingData>();

        private void HandleActiveDocument()
        {
            foreach (Document doc in AcadApp.Application.DocumentManager)
            {
                // The null-coalescing to true means a missing document or database is skipped the
                // same way as a partially opened one.
                if (doc?.Database?.IsPartiallyOpened ?? true) continue;
                if (doc.Editor == null) continue;
                if (!doc.IsActive) continue;
                if (doc.IsReadOnly) continue;

                Handle_DocumentCreated(doc);
            }
        }

        private void InitTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The init timer stops only once IPC reports it is initialized. Until then, each
                // tick retries, and the handshake check runs on every tick either way.
                if (FENVALIN.AQ8.ToAQ8IPC.GetInstance().IsInitialized)
                {
                    _initTimer?.Stop();
                    FENVALIN.AQ8.ToAQ8IPC.GetInstance().UpdateAQ8();
                }
                CheckPluginHandshake();
            }
            catch (System.Exception ex)
            {
                DebugAQDLogging.Instance.Log($"Error during delayed update check: {ex}");
            }
        }

        [CommandMethod("_SetZAxis")]
        private void __SetZAxis()
        {
            Document doc;
            BRANONODrawingData dd;

            // The handshake is checked before the 3D validation flags are read.
            CheckPluginHandshake();
            if (Validation.Validation.Instance.HasInitialized && Validation.Validation.Instance.Enable3d)
            {
                doc = AcadApp.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!CadXRecordExtensions.__ValidDoc(doc)) return;
                Guid drawingId = GetDrawingIdFromCommandContext(doc, "__Get3d");




                dd = BRANONODrawingDataController.DrawingData[drawingId];
                var sd = BRANONODrawingDataController.SettingsData[drawingId];

                // Both lookups must succeed before any block is read.
                if (dd == null) return;
                if (sd == null) return;

                var blockHandles = dd.Get3dBlockHandlesForZAxisEdit();

                // A null or empty handle list ends the command before the document is locked.
                if (blockHandles?.Any() is not true) return;

                doc.LockAndDoTransaction("_SetZAxis", (tr) =>
                {
                    var entries = new List<Tuple<long, BRANONOProjectData, BRANONOBlockData, BlockReference>>();
                    foreach (var blockHandle in blockHandles)
                    {
                        // A handle must have both block data and project data, otherwise it cannot
                        // be shown in the edit dialog.
                        if (!dd.BlockDataDictionary.HasKey(blockHandle) || !dd.ProjectDataDictionary.HasKey(blockHandle)) continue;

                        BRANONOProjectData projectData = dd.GetProjectData(blockHandle);
                        BRANONOBlockData blockData = dd.BlockDataDictionary[blockHandle];
                        ObjectId blockId = blockHandle.ToObjectId(doc);
                        // The handle may no longer resolve in this drawing, for example after its
                        // entity was erased.
                        if (blockId == ObjectId.Null) continue;

                        var blockRef = tr.GetObject(blockId, OpenMode.ForRead) as BlockReference;
                        if (blockRef == null) continue;

                        entries.Add(new Tuple<long, BRANONOProjectData, BRANONOBlockData, BlockReference>(blockHandle, projectData, blockData, blockRef));
                    }

                    Dictionary<long, double> changes = null;

                    // The dialog is shown while the document lock and transaction are held. The
                    // block references in the entries are opened only for read.
                    var editWindow = new ZAxisEditWindow(entries);
                    if (editWindow.ShowDialog() == true)
                    {
                        // Results are keyed by block handle, and each value is the new Z elevation
                        // for that block.
                        changes = editWindow.Results.ToDictionary(p => p.Key, v => v.Value);
                    }

                    if (changes != null && changes.Any())
                    {
                        foreach (var change in changes)
                        {
                            ObjectId id = change.Key.ToObjectId(doc);
                            if (id == ObjectId.Null) continue;

                            var blockRef = tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
                            // Only the elevation changes, and X and Y are kept. For example, a
                            // block at (10, 20, 0) given 3.5 moves to (10, 20, 3.5).
                            blockRef.Position = new Point3d(blockRef.Position.X, blockRef.Position.Y, change.Value);
                        }
                        // Commit happens only when at least one change came back. A cancelled
                        // dialog or empty results leave the transaction uncommitted, so nothing is
                        // written.
                        tr.Commit();
                    }

                    // The return value reports whether any elevation was changed.
                    return changes != null && changes.Any();
                });
            }
        }

        private List<BRANONONestedItemData> __nestedProjectData = new();

        public ObjectId blockIdToLink = ObjectId.Null;

        private static FENVALIN.UI.ProgressWaitingOverlayWindow __3dWaitingWindow;

        static List<long> __handlesTo3dTag = [];

        static readonly LeaderPlanTypes[] __symbolTypes =
        [
            LeaderPlanTypes.Conditions,
            LeaderPlanTypes.Electrical,
            LeaderPlanTypes.PlumbingMechanical,
        ];

        public static readonly LeaderPlanTypes[] ALL_TAG_TYPES =
        [
            LeaderPlanTypes.Structural,
            LeaderPlanTypes.Elevation,
            LeaderPlanTypes.Electrical,
            LeaderPlanTypes.PlumbingMechanical,
            LeaderPlanTypes.Conditions,
            LeaderPlanTypes.Details,
            LeaderPlanTypes.SideView,
        ];


        /// <summary>
        /// The drawing is found by the request's project id. A request for a project with no open,
        /// valid drawing does nothing.
        /// </summary>
        private void ipc_ZoomToSelectedItems(object sender, ZoomToSelectedItemsEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense && e?.Request?.SelectedItems?.Any() == true)
            {
                ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
                {
                    var data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.Request.ProjectId);
                    if (data == null) return;

                    var doc = data.GetDrawing();

                    if (doc == null) return;
                    if (!CadXRecordExtensions.__ValidDoc(doc)) return;

                    doc.LockAndDoTransaction("ipc_ZoomToSelectedItems", (tr) =>
                    {
                        // Distinct means each selected sub line item is looked up once, even if it was
                        // picked several times.
                        List<Guid> selectedSubLineItemIds = e.Request.SelectedItems.Select(p => p.SubLineItemId).Distinct().ToList();
                        // Project data without a SubLineItemId cannot match a selection, so it is dropped
                        // before grouping.
                        var allProjectData = data.GetAllProjectData()
                            .Where(p => p.SubLineItemId != null)
                            .GroupBy(p => p.SubLineItemId.Value);

                        var handlesToZoom = new List<long>();
                        foreach (var item in selectedSubLineItemIds)
                        {
                            var projectDataSet = allProjectData.Where(p => p.Key == item);
                            // Selected ids with no matching project data in this drawing are ignored.
                            if (!projectDataSet.Any()) continue;
                            foreach (var projectData in projectDataSet.SelectMany(p => p))
                            {
                                handlesToZoom.Add(projectData.Handle);
                                // The leaders linked to each block are zoomed along with the block itself.
                                // The list may repeat a handle when two items share a leader.
                                handlesToZoom.AddRange(data.GetLinkedBlocksOrLeaders(projectData.Handle, BlockLeaderLinkType.BlockHandleToLeaders));
                            }
                        }

                        return this.ZoomToHandlesList(doc, tr, handlesToZoom);
                    });
                });
            }
        }

        private void ipc_Get3dReply(object? sender, Get3dReplyEventArgs e)
        {
            // Without a license or 3D access, the waiting window is still completed so it does not
            // stay open.
            if (!Validation.Validation.Instance.HasValidLicense || !Validation.Validation.Instance.Enable3d)
            {
                __3dWaitingWindow?.Complete();
                return;
            }

            ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
            {
                var data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.Reply.ProjectId);
                var doc = data?.GetDrawing();
                // A reply for a drawing that is not open, or is only partially opened, skips the
                // refresh and the link check.
                if (doc != null && doc.Database != null && !doc.Database.IsPartiallyOpened)
                {
                    var settings = BRANONODrawingDataController.SettingsData[data.BRANONODrawingId];

                    doc.LockAndDoTransaction("ipc_Get3dReply", (tr) =>
                    {
                        var reply = e.Reply;
                        DebugAQDLogging.Instance.Log($"|Get3dReply| Received reply!");
#if OTHER_VERSION // left out of the build: a 3D refresh from another version (README)

                        DebugAQDLogging.Instance.Log("|Get3dReply| Refreshing Aerialist for AutoCAD...");

                        // When the settings or their ZAxisSetting are missing, the view falls back to
                        // -10.
                        var view = settings?.ZAxisSetting?.ZAxisViewToQuery??-10;

                        // send the data back
                        AQ8.ToAQ8IPC.GetInstance().Refresh3d(doc,
                                reply.ProjectId,
                                reply.RevitModelFilenameWithPath,
                                view);

                        // Validation runs inside the same locked transaction as the refresh request.
                        ThreeDServices3DViewModel.Instance.Validate();

                        // The drawing id is taken off the pending 3D request list once its reply has
                        // been handled.
                        if (Request3dCommand_Data.Instance.ProjectIds.Contains(data.BRANONODrawingId))
                            Request3dCommand_Data.Instance.ProjectIds.Remove(data.BRANONODrawingId);

                        return 0;
#else
                        // the 3D drawings sent back for the requested sub line items are inserted
                        return Insert3dBlocksForProjectData(doc, data, settings, reply.Drawings, tr);
#endif
                    });

                    // This runs after LockAndDoTransaction has returned, so the link check happens
                    // outside the document lock taken for the reply.
                    CheckLinkStatus();
                }

                // This runs whether or not the drawing was found, so the 3D waiting overlay is
                // completed even when the reply matches no open drawing.
                if (__3dWaitingWindow != null)
                {
                    __3dWaitingWindow.Complete();
                }
            });
        }
    }
}
