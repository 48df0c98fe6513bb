/*
 * Keeps the project's line items and the CAD drawing in step: it reacts to drawing edits, saves
 * and requests from the ToAQ8IPC channel, and it links blocks to line items. Drawing-change events
 * update quantities or remove line items over IPC, then trigger a project sync or a
 * drawing-details refresh. Save events upload a copy of the drawing and save the project. Most IPC
 * handlers marshal their work onto the dispatcher of ToAQ8IPC.__syncControl before they touch
 * documents or show dialogs. The two dialog-based link handlers read the shared blockIdToLink
 * field and unsubscribe themselves each time they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using FENVALIN.AQ8;
using FENVALIN.Controllers;
using FENVALIN.Lib;
using FENVALIN.Serialization;
using FENVALIN.UI;
using FENVALIN.Validation;
using Shared.Cad;
using FENVALIN.Data;
using Autodesk.AutoCAD.Colors;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.AutoCAD.EditorInput;
using FENVALIN.Commands;

namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        /// <summary>
        /// Runs the item changes in a fixed order: renumbered items first, then removed items, then
        /// added items, then one refresh. The removed pass edits the sequence of added items that
        /// the added pass then reads.
        /// </summary>
        private void cadEvents_DrawingItemsChanged(object sender, AQCadDrawingItemChangeEventArgs e)
        {
            // Every handler in this class that makes this check returns before doing any work when
            // there is no valid license.
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                return;
            }

            var doc = AcApp.DocumentManager.MdiActiveDocument;

            if (doc == null || !doc.__ValidDoc())
            {
                return;
            }

            // Later steps need the project id as a non-null Guid, because it is cast to Guid and
            // passed to every IPC call.
            if (e?.Data?.BRANONOProjectId == null || e.Data.BRANONOProjectId == Guid.Empty)
            {
                // If we don't have a valid project ID, we can't do anything
                return;
            }

            try
            {
                var id = (Guid)e.Data.BRANONOProjectId;
                var d = e.Data;
                // Current per-sub-line-item counts from the drawing, looked up by SubLineItemId;
                // the removed and added passes use them to set quantities.
                var drawingCounts = d.GetDrawingCount();

                var needsPmReload = false;

                var ipc = ToAQ8IPC.GetInstance();
                // A null reply from IPC becomes an empty list, so the lookups below find nothing
                // and make no IPC calls.
                var pmsOnProject = ipc.GetLineItemDetails(id) ?? new List<LineItemDetails>();
                // Each handle becomes its project data, or the data of its nested project. Only
                // AQ-managed entries are kept, and Distinct stops the same entry from being
                // handled twice. These sequences are deferred and are evaluated when the loops
                // enumerate them.
                var added = e.AddedHandles.Select(p => d.GetProjectOrNestedProjectData(p)).Where(p => p.IsAQManaged()).Distinct();
                var removed = e.RemovedHandles.Select(p => d.GetProjectOrNestedProjectData(p)).Where(p => p.IsAQManaged()).Distinct();
                var renumbered = e.RenumberedHandles.Select(p => d.GetProjectOrNestedProjectData(p)).Where(p => p.IsAQManaged()).Distinct();

                foreach (var renumber in renumbered)
                {
                    // DefaultIfEmpty(null).First() gives the first line item with a matching
                    // SubLineItemId, or null when none matches. Reading .Value on an entry with no
                    // SubLineItemId throws, and the outer catch then ends the whole handler.
                    var lid = pmsOnProject.Where(r => r.SubLineItemId == renumber.SubLineItemId.Value).DefaultIfEmpty(null).First();

                    if (lid != null)
                    {
                        // A renumber changes a line item on the IPC side, so the refresh at the
                        // end takes the __SyncProject path with a reload.
                        needsPmReload = true;
                        lid.LineItemNumber = renumber.LineItemNumber; // If this gets unlinked, it will get removed with a remove on the main line item
                        ipc.UpdateLineItem(lid);

                        // Spare items that now share the new line item number but belong to
                        // another line item are removed. For example, if item 7 is renumbered to
                        // 12 and a spare already holds number 12 under a different LineItemId,
                        // that spare is removed.
                        var removeItems = pmsOnProject.Where(r => (r.IsSpare) && (r.LineItemNumber == renumber.LineItemNumber) && (r.LineItemId != renumber.LineItemId.Value))
                                                      .ToList();

                        foreach (var removeItem in removeItems)
                        {
                            ipc.RemoveLineItem(id, removeItem.LineItemId);
                        }
                    }
                }

                foreach (var remove in removed)
                {
                    var pm = pmsOnProject.Where(p => p.SubLineItemId == remove.SubLineItemId.Value)
                        .DefaultIfEmpty(null)
                        .First();

                    if (pm != null)
                    {
                        // The count that remains in the drawing decides whether the line item is
                        // shrunk or deleted. For example, 3 blocks left sets Quantity to 3, and a
                        // count of 0 removes the line item.
                        var remainingCount = drawingCounts.GetOrDefault(pm.SubLineItemId);

                        // Drops any added entry with the same handle as this removed one, so the
                        // added pass does not update it again. The filter is deferred, and each
                        // iteration's remove variable is captured by the lambda.
                        added = added.Where(p => p.Handle != remove.Handle);

                        if (remainingCount > 0)
                        {
                            pm.Quantity = remainingCount;
                            ipc.UpdateLineItem(pm);
                        }
                        else
                        {
                            // Unlike the spare removal in the renumber pass, this call passes the
                            // SubLineItemId rather than the LineItemId.
                            ipc.RemoveLineItem(id, pm.SubLineItemId);
                        }
                    }
                }

                foreach (var add in added)
                {
                    var pm = pmsOnProject.Where(p => p.SubLineItemId == add.SubLineItemId.Value).DefaultIfEmpty(null).First();

                    if (pm != null)
                    {
                        var drawingCount = drawingCounts.GetOrDefault(pm.SubLineItemId);

                        // An add only ever raises the stored quantity. With a stored Quantity of
                        // 5, a drawing count of 4 leaves it alone and a count of 6 sets it to 6.
                        if (drawingCount >= pm.Quantity)
                        {
                            pm.Quantity = drawingCount;
                            ipc.UpdateLineItem(pm);
                        }
                    }
                }

                // A full project sync runs when a renumber touched a line item or the event asked
                // for one. Otherwise only the drawing details for this project are refreshed.
                if (needsPmReload || e.NeedsSync)
                {
                    __SyncProject(needsPmReload);
                }
                else
                {
                    GetDrawingDetails(id, true);
                }
            }
            catch
            {
            }
        }

        private void cadEvents_DocumentSaved(object sender, AQCadDrawingSavedEventArgs e)
        {
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                return;
            }

            var doc = e.Document;

            if (doc == null || !doc.__ValidDoc())
            {
                return;
            }

            try
            {
                // The drawing id comes from the saved document. Guid.Empty means the document has
                // no tracked drawing data, so nothing is uploaded or saved.
                var id = GetDrawingIdFromCommandContext(doc, "cadEvents_DocumentSaved");

                if (id == Guid.Empty)
                {
                    return;
                }
                var ipc = ToAQ8IPC.GetInstance();
                var cadEvents = AQCadEvents.GetAQCadEvents(doc, id);

                var dd = BRANONODrawingDataController.DrawingData[id];

                Guid projID = dd.BRANONOProjectId ?? Guid.Empty;

                // The handler does nothing unless the project is open on the IPC side.
                if (projID == Guid.Empty || !(ipc.IsProjectOpen(projID)))
                {
                    return;
                }

                Guid? bloblink = dd.BRANONOCloudId;

                // When the reattach check fails, the handler returns only if the cloud id is set
                // to Guid.Empty. A null id is replaced by a new Guid before the comparison, so it
                // falls through.
                if (!Validation.Validation.Instance.CheckReattachDrawingToProject())
                {
                    if ((bloblink ?? Guid.NewGuid()) == Guid.Empty)
                    {
                        return;
                    }
                }

                // Only the file name part of the document path is sent. The uploaded content comes
                // from the temporary copy made below.
                FileInfo fileInfo = new(e.Document.Name);

                if (bloblink.HasValue && bloblink != Guid.Empty)
                {
                    AttachDrawingRequest drawingInfo = new();

                    // The finally block below re-subscribes the handler even when the copy or the
                    // attach throws, so later saves are still handled.
                    cadEvents.DocumentSaved -= cadEvents_DocumentSaved; // Stop looping while a potential message box pops up

                    try
                    {
                        // SaveCopy runs inside a locked document transaction, and its return value
                        // is used as the local path of the file sent to the project.
                        var tempFileName = doc.LockAndDoTransaction("cadEvents_DocumentSaved", (tr) =>
                        {
                            var s = doc.SaveCopy();

                            tr.Commit();

                            return s;
                        });

                        DebugAQDLogging.Instance.Log($"Document saved to {tempFileName}");

                        drawingInfo.DrawingInfo = new ProjectDrawingInfo
                        {
                            Bloblink = bloblink,
                            FileName = fileInfo.Name,
                            LocalFilePath = tempFileName,
                            ProjectID = projID
                        };
                        // The request carries the IPC channel's own Guid together with the drawing
                        // info.
                        drawingInfo.IPCGuid = ipc.IPCGuid;
                        DebugAQDLogging.Instance.Log("Begin attach drawing");
                        ipc.AttachDrawingToProject(drawingInfo);
                        DebugAQDLogging.Instance.Log("End attach drawing");
                    }
                    finally
                    {
                        cadEvents.DocumentSaved += cadEvents_DocumentSaved;
                    }
                }

                // The project is saved whenever the checks above passed, whether or not a drawing
                // was attached.
                ipc.SaveProject(projID);
            }
            catch (System.Exception)
            {

            }
        }

        private void cadEvents_NeedsSync(object sender, EventArgs e)
        {
            __SyncProject(false);
        }

        /// <summary>
        /// Handles the full line-item list sent back for a pending link. It differs from
        /// ipc_GetLineItemsForLink in also stamping the block with a new UID.
        /// </summary>
        private void ipc_GetFullLineItemsForLink(object sender, GetFullLineItemDetailsEventArgs e)
        {
            ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
            {
                // The handler removes itself on its first call, so each link request is answered
                // once and must be re-subscribed before the next request.
                ToAQ8IPC.GetInstance().GetFullLineItemsForLink -= ipc_GetFullLineItemsForLink;

                // blockIdToLink is a field holding the block waiting to be linked. ObjectId.Null
                // means no link is pending, and the reply is then ignored.
                if (blockIdToLink != ObjectId.Null)
                {
                    try
                    {
                        var doc = AcApp.DocumentManager.MdiActiveDocument;

                        if (doc == null || doc.Database == null || doc.Database.IsPartiallyOpened)
                        {
                            return;
                        }

                        ToAQ8IPC.GetInstance();
                        // A block with no handle becomes -1. That key is still used for the
                        // removal and the new dictionary entries below.
                        var selectedHandle = blockIdToLink.ToHandle() ?? -1;

                        var id = GetDrawingIdFromCommandContext(doc, "ipc_GetFullLineItemsForLink");

                        if (id == Guid.Empty)
                        {
                            return;
                        }

                        var dd = BRANONODrawingDataController.DrawingData[id];

                        _ = dd.BRANONOProjectId;

                        LineItemLinkDialog dialog = new(e.Items);

                        // The result of ShowDialog is cast straight to bool, so a null dialog
                        // result would throw here and the catch would end the handler.
                        if ((bool)dialog.ShowDialog())
                        {
                            var selected = dialog.FullSelected;

                            if (selected != null)
                            {
                                doc.LockAndDoTransaction("ipc_GetLineItemsForLink", (tr) =>
                                {
                                    // The block's existing tags, symbols and stored data are
                                    // cleared first, so the new link replaces them instead of
                                    // mixing with them.
                                    doc.DeleteAQTagsAndSymbols(dd, new List<ObjectId> { blockIdToLink }, tr); // Delete any AQ tags and symbols
                                    dd.RemoveKey(selectedHandle); // Clear out the old data

                                    // The block and project records are rebuilt from the chosen
                                    // line item. The final true argument is the same one the other
                                    // link paths pass.
                                    var bd = new BRANONOBlockData(blockIdToLink, DrawingType.CadFloor, selected.ProdPkey, selected.Model, selected.Manufacturer, selected.Spec);
                                    // I want to store all BRANONO Project data (projId, itemid, SubItemId)
                                    var pd = new BRANONOProjectData(blockIdToLink, selected.ProjectId, selected.LineItemId, selected.SubLineItemId, selected.LineItemNumber, selected.IsAccessory, true);

                                    dd.BlockDataDictionary.SetValue(doc, selectedHandle, bd, tr);
                                    dd.ProjectDataDictionary.SetValue(doc, selectedHandle, pd, tr);

                                    var br = tr.GetObject(blockIdToLink, OpenMode.ForRead) as BlockReference;

                                    // Dynamic properties and the UID can only be read and set when
                                    // the object really is a BlockReference.
                                    if (br != null)
                                    {

                                        var dynDatum = new BRANONODynamicPropertiesData(blockIdToLink, br.GetNonAutodeskDynamicProps(tr));

                                        dd.DynamicDataDictionary.SetValue(doc, selectedHandle, dynDatum, tr);

                                        // Mark this block as have been linked before
                                        var uid = Guid.NewGuid();
                                        // The UID is stored both in the handle lookup dictionary
                                        // and on the block itself, so the link can be found again
                                        // from either side.
                                        dd.UidToHandleDataDictionary.SetValue(doc, uid, new BRANONOUidLinkData(uid, selectedHandle), tr);
                                        tr.GetObject(blockIdToLink, OpenMode.ForWrite).SetUID(uid, tr);
                                    }

                                    // The drawing data is saved inside the same transaction before
                                    // the commit, so the dictionary changes are written together
                                    // with the block edits.
                                    dd.Save(doc, tr, false);


                                    tr.Commit();

                                    return true;
                                });

                                // No need for the whole popup about recounting, just do it and update
                                if (selected.ProjectId is not null)
                                {
                                    // Posts the drawing details for validation straight away
                                    // instead of asking the user about a recount.
                                    PostDrawingDetailsForValidation(selected.ProjectId!.Value, true);
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
            });
        }

        private void ipc_GetLineItemsForLink(object sender, GetLineItemsForLinkEventArgs e)
        {
            ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
            {
                // This handler also runs once per subscription, like ipc_GetFullLineItemsForLink.
                ToAQ8IPC.GetInstance().GetLineItemsForLink -= ipc_GetLineItemsForLink;

                if (blockIdToLink != ObjectId.Null)
                {
                    var doc = AcApp.DocumentManager.MdiActiveDocument;

                    if (doc == null || !doc.__ValidDoc())
                    {
                        return;
                    }

                    var id = GetDrawingIdFromCommandContext(doc, "ipc_GetLineItemsForLink");

                    if (id != Guid.Empty)
                    {
                        try
                        {
                            ToAQ8IPC.GetInstance();
                            // Uses the same -1 fallback for a missing handle as the full-details
                            // handler.
                            var selectedHandle = blockIdToLink.ToHandle() ?? -1;
                            var dd = BRANONODrawingDataController.DrawingData[id];

                            _ = dd.BRANONOProjectId;

                            LineItemLinkDialog dialog = new(e.Items);

                            if ((bool)dialog.ShowDialog())
                            {
                                var selected = dialog.Selected;

                                if (selected != null)
                                {
                                    // Performs the same replace-and-store sequence as
                                    // ipc_GetFullLineItemsForLink, except that no UID is assigned
                                    // to the block.
                                    doc.LockAndDoTransaction("ipc_GetLineItemsForLink", (tr) =>
                                    {
                                        doc.DeleteAQTagsAndSymbols(dd, new List<ObjectId> { blockIdToLink }, tr); // Delete any AQ tags and symbols
                                        dd.RemoveKey(selectedHandle); // Clear out the old data

                                        var bd = new BRANONOBlockData(blockIdToLink, DrawingType.CadFloor, selected.ProdPkey, selected.Model, selected.Manufacturer, selected.Spec);
                                        // I want to store all BRANONO Project data (projId, itemid, SubItemId)
                                        var pd = new BRANONOProjectData(blockIdToLink, selected.ProjectId, selected.LineItemId, selected.SubLineItemId, selected.LineItemNumber, selected.IsAccessory, true);

                                        dd.BlockDataDictionary.SetValue(doc, selectedHandle, bd, tr);
                                        dd.ProjectDataDictionary.SetValue(doc, selectedHandle, pd, tr);

                                        var br = tr.GetObject(blockIdToLink, OpenMode.ForRead) as BlockReference;

                                        if (br != null)
                                        {
                                            var dynDatum = new BRANONODynamicPropertiesData(blockIdToLink, br.GetNonAutodeskDynamicProps(tr));

                                            dd.DynamicDataDictionary.SetValue(doc, selectedHandle, dynDatum, tr);
                                        }

                                        dd.Save(doc, tr, false);

                                        tr.Commit();

                                        return true;
                                    });

                                    // No need for the whole popup about recounting, just do it and update
                                    if (selected.ProjectId is not null)
                                    {
                                        PostDrawingDetailsForValidation(selected.ProjectId.Value, true);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Links a line item pushed over IPC to a block that the user picks at the command line,
        /// instead of one chosen beforehand.
        /// </summary>
        private void ipc_LinkLineItemToBlock(object sender, AddDrawingEventArgs e)
        {
            ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;

                if (doc != null && doc.__ValidDoc() && e.Message != null)
                {
                    var id = GetDrawingIdFromCommandContext(doc, "ipc_GetLineItemsForLink");

                    if (id != Guid.Empty)
                    {
                        var dd = BRANONODrawingDataController.DrawingData[id];

                        var itemText = $"Item {e.Message.LineItemNumber}: {e.Message.Manufacturer} {e.Message.Model}";

                        // The prompt text names the item number, manufacturer and model, so the
                        // user knows which item the chosen block will be linked to.
                        var peo = new PromptEntityOptions($"\nSelect block to link to the selected item ({itemText})");

                        peo.SetRejectMessage("\nInvalid selection. FenviVia items can only be linked to a block on an unlocked layer");
                        // With exact matching, the pick accepts only BlockReference objects, and
                        // locked layers are refused. Because of this, the as-cast below gets a
                        // block for any accepted pick.
                        peo.AddAllowedClass(typeof(BlockReference), true);
                        peo.AllowObjectOnLockedLayer = false;

                        var psr = AcApp.DocumentManager.MdiActiveDocument.Editor.GetEntity(peo);

                        if (psr is not null && psr.Status == PromptStatus.OK)
                        {
                            var oid = psr.ObjectId;

                            if (oid != ObjectId.Null)
                            {
                                // A missing handle becomes -1, and that value is also the key for
                                // the old-data lookup on the next lines.
                                var handle = oid.ToHandle() ?? -1;

                                var bd = new BRANONOBlockData(oid, DrawingType.CadFloor, e.Message.ProdPkey, e.Message.Model, e.Message.Manufacturer, e.Message.Spec) { BRANONODrawingId = id };
                                var pd = new BRANONOProjectData(oid, e.Message.ProjectId, e.Message.LineItemId, e.Message.SubLineItemId, e.Message.LineItemNumber, e.Message.IsAccessory, true) { BRANONODrawingId = id };
                                // The existing project data is read before the transaction starts,
                                // and it decides whether earlier link artefacts need deleting.
                                var oldPd = dd.GetProjectData(handle);

                                doc.LockAndDoTransaction("ipc_GetLineItemsForLink", (tr) =>
                                {
                                    var br = tr.GetObject(psr.ObjectId, OpenMode.ForWrite) as BlockReference;

                                    if (oldPd is not null)
                                    {
                                        // We only want to delete AQDetails if we had previously linked this block
                                        doc.DeleteAQTagsAndSymbols(dd, new List<ObjectId> { oid }, tr);
                                    }

                                    dd.BlockDataDictionary.SetValue(doc, handle, bd, tr);
                                    dd.ProjectDataDictionary.SetValue(doc, handle, pd, tr);

                                    var dynDatum = new BRANONODynamicPropertiesData(oid, br.GetNonAutodeskDynamicProps(tr));

                                    dd.DynamicDataDictionary.SetValue(doc, handle, dynDatum, tr);

                                    dd.Save(doc, tr, false);

                                    tr.Commit();

                                    return true;
                                });

                                // No need for the whole popup about recounting, just do it and update
                                if (e.Message.ProjectId is not null)
                                {
                                    // Unlike the dialog-based link handlers, this one refreshes
                                    // the drawing details instead of posting them for validation.
                                    GetDrawingDetails((Guid)e.Message.ProjectId, true);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Queues an update request only when the license check fails. The 200 ms sleep on a pool
        /// thread delays the call without blocking the event's caller.
        /// </summary>
        private void ipc_RequestAQ8Update(object sender, EventArgs e)
        {
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                ThreadPool.QueueUserWorkItem(s =>
                {
                    Thread.Sleep(200);
                    ToAQ8IPC.GetInstance().UpdateAQ8();
                });
            }
        }

        private void ipc_ProjectOpened(object sender, ProjectsEventArgs e)
        {
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                return;
            }

            if (e.Succeded)
            {
                // The ids are collected on the calling thread before dispatching: a project is
                // kept only when drawing data is already loaded for it.
                List<Guid> projectsToCheck = new();

                foreach (var projId in e.ProjectIds)
                {
                    if (BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(projId) is not null)
                    {
                        projectsToCheck.Add(projId);
                    }
                }

                // Details are fetched on the dispatcher, and only while a document is active.
                ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
                {
                    if (AcApp.DocumentManager.MdiActiveDocument is not null)
                    {
                        foreach (var projId in projectsToCheck)
                        {
                            GetDrawingDetails(projId, false);
                        }
                    }
                });
            }
        }

        private void ipc_SetDrawingDetails(object sender, SetDrawingDetailsEventArgs e)
        {
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                return;
            }

            ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
            {
                // Groups entries by drawing file name with every "--!ELEVATION!--" marker removed.
                // For example, "Plan.dwg--!ELEVATION!--" and "Plan.dwg" both fall under
                // "Plan.dwg", so a drawing and its elevation entries are applied together.
                foreach (var drawingGroup in e.DrawingDetails.GroupBy(r => r.DrawingFileName.Replace("--!ELEVATION!--", "")))
                {
                    // Each group is queued as its own dispatcher item, so the groups run one after
                    // another once this outer item has finished.
                    ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
                    {
                        SetDrawingDetails(drawingGroup.ToList(), e.SetCurrentDrawingDetails);
                    });
                }
            });
        }

        private void ipc_RequestDrawingDetails(object sender, RequestDrawingDetailsEventArgs e)
        {
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                return;
            }

            ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
            {
                if (AcApp.DocumentManager.MdiActiveDocument is not null)
                {
                    // The request's flag is passed through unchanged as the second argument of
                    // GetDrawingDetails.
                    GetDrawingDetails(e.ProjectId, e.GetCurrentDrawingDetails);
                }
            });
        }

        private void ipc_AddDrawing(object sender, AddDrawingEventArgs e)
        {
            if (!Validation.Validation.Instance.HasValidLicense)
            {
                return;
            }

            ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
            {
                var request = e.Message;

                // Requests that are invalid or have no project id are dropped without a failure
                // confirmation. Only the checks below send one.
                if (request.IsValid && request.ProjectId is not null)
                {
                    // The drawing of the request's project, else the active one, as ipc_DrawNewSchedule.
                    var doc = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(request.ProjectId.Value)?.GetDrawing() ?? AcApp.DocumentManager.MdiActiveDocument;
                    // A null document gives Guid.Empty as the id.
                    var id = doc != null ? GetDrawingIdFromCommandContext(doc, "ipc_AddDrawing") : Guid.Empty;
                    var dd = BRANONODrawingDataController.DrawingData[id];
                    var settings = BRANONODrawingDataController.SettingsData[id];

                    // Missing drawing data, missing settings or a source file that does not exist
                    // sends a failure confirmation and stops before anything is inserted.
                    if (dd == null || settings == null || !File.Exists(request.FilePath))
                    {
                        SendFailureConfirmation(e);
                        return;
                    }

                    // Both records start with ObjectId.Null because no block exists yet when they
                    // are built. The drawing type is converted from the request's converted
                    // drawing type.
                    var bd = new BRANONOBlockData(ObjectId.Null, request.ConvertedDrawingType.GetDrawingTypeFromAQConvertedDrawingType(), request.ProdPkey, request.Model, request.Manufacturer, request.Spec);
                    var pd = new BRANONOProjectData(ObjectId.Null, request.ProjectId, request.LineItemId, request.SubLineItemId, request.LineItemNumber, request.IsAccessory, true);

                    doc.LockAndDoTransaction("ipc_AddDrawing", (tr) =>
                    {
                        // The insert is told to send its own confirmation, and the drawing data is
                        // saved in the same transaction before the commit.
                        InsertDrawing(doc, dd, settings, request.FilePath, bd, pd, sendConfirmation: true, tr);

                        dd.Save(doc, tr, false);

                        tr.Commit();
                    });
                }
            });
        }
    }
}
