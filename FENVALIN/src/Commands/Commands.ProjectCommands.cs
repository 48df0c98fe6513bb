/*
 * Command bodies of the partial Commands class link blocks and drawings in the active AutoCAD
 * document with project items held by another process, which is reached through ToAQ8IPC. Most
 * commands pass the same gates in order: the plugin handshake, an initialized Validation instance,
 * and a valid active document. They then look up the per-drawing BRANONODrawingData using the id
 * from the command context. Changes to that data run inside LockAndDoTransaction lambdas that
 * commit before returning, while block positions are read in open-close transactions. Requests go
 * to the other process only after it confirms the project is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using System.Runtime.InteropServices;


using FENVALIN.UI;
using FENVALIN.Data;
using FENVALIN.AQ8;
using FENVALIN.Controllers;
using Response = FENVALIN.AQ8.Response;
using FENVALIN.Lib;
using System.Windows;

using FENVALIN.Validation;

namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {

        private void __UnlinkBlockFromLineItem()
        {
            // The handshake runs before the initialization check, so a failed handshake presumably
            // leaves HasInitialized false and the command does nothing.
            CheckPluginHandshake();
            if (Validation.Validation.Instance.HasInitialized)
            {
                Document doc = AcAp.DocumentManager.MdiActiveDocument;

                if (doc != null && doc.__ValidDoc())
                {
                    Guid drawingId = GetDrawingIdFromCommandContext(doc, "_UnlinkBlockFromLineItem");

                    // Per-drawing data is shared state kept by the controller and keyed by drawing
                    // id; a null result means the drawing has no plugin data, and the command
                    // stops silently.
                    BRANONODrawingData dd = BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd != null )
                    {
                        // Only BlockReference objects are accepted here, and only the first
                        // selected block is used below, so extra selections are ignored.
                        List<ObjectId> blocks = CadUtil.GetBlocksFromSelection(doc.Editor, true, "\nSelect block to unlink from an FenviVia item", "\nInvalid selection. Please select a block", false, new[] { typeof(BlockReference) });

                        if (blocks.Any())
                        {
                            ObjectId oid = blocks.First();

                            doc.LockAndDoTransaction(  "_UnlinkBlockFromLineItem",(tr) =>{

                                // The tags and symbols linked to the block are deleted inside the
                                // same transaction that removes its key, so both changes commit
                                // together.
                                bool status = CadUtil.DeleteAQTagsAndSymbols(doc, dd, new[] { oid }.ToList(), tr);

                                // A block whose ObjectId yields no handle falls back to key -1.
                                dd.RemoveKey(oid.ToHandle() ?? -1);

                                tr.Commit();
                             
                                // The returned status comes from the delete call; the caller does
                                // not inspect it.
                                return  status ;
                               });

                            // Project details are reloaded only when the drawing carries a project
                            // id, so the item list reflects the removed link.
                            if (dd.BRANONOProjectId is Guid projectId)
                            {
                                GetDrawingDetails(projectId, true);
                            }

                        }

                    }
                    
                }
            }
        }

       

        
        
        private void __AddItemsFromAQ8()
        {
            CheckPluginHandshake();
            if (Validation.Validation.Instance.HasInitialized)
            {
                Document doc = AcAp.DocumentManager.MdiActiveDocument;

                if (doc != null && doc.__ValidDoc())
                {
                    // The context name passed here is the same string used by the unlink command.
                    Guid drawingId = GetDrawingIdFromCommandContext(doc, "_UnlinkBlockFromLineItem");

                    BRANONODrawingData dd = BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd != null)
                    {
                        if (dd.BRANONOProjectId is Guid projectId)
                        {
                            // An empty Guid is treated the same as no project link, and the
                            // request is skipped.
                            if (projectId != Guid.Empty)
                            {
                                ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

                                // The request for missing drawings is sent only if the other
                                // process reports the project open; otherwise nothing happens and
                                // no message is shown.
                                if (ipc.WaitForProjectToOpen(projectId))
                                {
                                    ipc.RequestMissingDrawings(projectId);

                                }
                            }
                        }
                    }

                }

            }
        }
        /// <summary>
        /// Gets list of elevations for a line item
        /// </summary>
         
        private void __GetElevations()
        {
            CheckPluginHandshake();
            if (Validation.Validation.Instance.HasInitialized)
            {
                Document doc = AcAp.DocumentManager.MdiActiveDocument;

                if (doc != null && doc.__ValidDoc())
                {
                    // GetElevations collects the sub line item ids of the selected plan-drawing
                    // blocks, orders them into rows by position, and requests elevations for them
                    // in that order.
                    Guid drawingId = GetDrawingIdFromCommandContext(doc, "GetElevations");

                    BRANONODrawingData dd = BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd != null)
                    {
                        if (dd.BRANONOProjectId is Guid projectId)
                        {
                            if (projectId != Guid.Empty)
                            {
                                List<Guid> uids = new List<Guid>();

                                List<ObjectId> blocks;


                                // No type filter is given, so any selected block is returned; the
                                // result may be null, which the next check treats as an empty
                                // selection.
                                blocks = CadUtil.GetBlocksFromSelection(doc.Editor, true, "\nSelect item(s) to get elevations for", "", true, null);
                                if (blocks?.Any() ?? false)
                                {

                                    List<(Guid subLineItemId, Point3d position)> posList = doc.LockAndDoOpenCloseTransaction( "GetElevations", (tr) =>
                                    {
                                        List<(Guid subLineItemId, Point3d position)> posList = new List<(Guid subLineItemId, Point3d position)>();

                                        foreach (ObjectId bid in blocks)
                                        {
                                            // Blocks without project data, without a sub line item
                                            // id, or whose block data is missing or not marked as
                                            // a plan drawing are skipped, so posList holds only
                                            // qualifying items.
                                            BRANONOProjectData pd = dd.GetProjectData(bid.ToHandle() ?? -1);

                                            if (pd != null)
                                            {
                                                if(pd.SubLineItemId.HasValue)
                                                {
                                                    BRANONOBlockData bd = dd.BlockDataDictionary.GetOrDefault(pd.Handle, null);
                                                   
                                                    if(bd !=null && bd.IsPlanDrawing)
                                                    {
                                                        // Only the insertion position of each block is read,
                                                        // which is why an open-close transaction is enough
                                                        // here.
                                                        var br = tr.GetObject(bid, OpenMode.ForRead) as BlockReference;

                                                        posList.Add((pd.SubLineItemId.Value, br.Position));
                                                    }
                                                }
                                            }

                                        }
                                        return posList;
                                    } );

                                    if (posList.Any())
                                    {

                                        // The points are sorted top to bottom by floored Y, then
                                        // left to right by floored X. For example, points at (5.7,
                                        // 100.2) and (2.0, 100.9) both floor to Y 100 and are
                                        // ordered by X, giving 2 then 5.
                                        List <(Guid subLineItemId, Point3d position) > orderedList = posList.OrderByDescending(p => Math.Floor(p.position.Y)).ThenBy(p => Math.Floor(p.position.X)).ToList();

                                        List<(Guid subLineItemId, Point3d position)> currentPoints = new List<(Guid subLineItemId, Point3d position)>();

                                        foreach( (Guid subLineItemId, Point3d position) pt in orderedList)
                                        {

                                            if(currentPoints.Any())
                                            {
                                                // A new row starts when the next point's Y lies
                                                // more than 10 drawing units below the last point
                                                // added to the current row. Example: Y values 100,
                                                // 95, 88 and 80 form one row, since each lies within
                                                // 10 of the point before it (80 + 10 < 88 is false);
                                                // a next point at Y 77 or lower starts a new row.
                                                if (pt.position.Y + 10 < currentPoints.Last().position.Y)
                                                {

                                                    // The finished row is flushed in ascending exact X
                                                    // order. Items at slightly different heights in one
                                                    // row therefore still come out left to right,
                                                    // whatever their order in the Y sort.
                                                    uids.AddRange(currentPoints.OrderBy(p => p.position.X).Select(p => p.subLineItemId));
                                                    currentPoints.Clear();
                                                }
                                            }
                                            currentPoints.Add(pt);

                                        }

                                        // The last row is never closed by a larger Y gap inside
                                        // the loop, so it is flushed here.
                                        uids.AddRange(currentPoints.OrderBy(p => p.position.X).Select(p => p.subLineItemId));
                                    } 
                                }

                                // If no qualifying block was selected, uids stays empty and
                                // nothing is sent to the other process.
                                if (uids.Any())
                                {
                                    ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

                                    if (ipc.WaitForProjectToOpen(projectId))
                                    {
                                        // The order of uids is the row-by-row, left-to-right
                                        // reading order built above, and it is passed to the
                                        // request as is.
                                        ipc.RequestElevations(projectId, uids ); 

                                    }
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Gets list of sides for a line item - typically used for an elevation
        /// </summary>

        private void __GetSideViews()
        {
            CheckPluginHandshake();
            if (Validation.Validation.Instance.HasInitialized)
            {
                Document doc = AcAp.DocumentManager.MdiActiveDocument;

                if (doc != null && doc.__ValidDoc())
                {
                    Guid drawingId = GetDrawingIdFromCommandContext(doc, "GetSideviews");

                    BRANONODrawingData dd = BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd != null)
                    {
                        if (dd.BRANONOProjectId is Guid projectId)
                        {
                            if (projectId != Guid.Empty)
                            {
                                List<Guid> uids = new List<Guid>();

                                List<ObjectId> blocks;

                                // Side views use the same selection and filtering as elevations:
                                // project data with a sub line item id and plan-drawing block
                                // data.
                                blocks = CadUtil.GetBlocksFromSelection(doc.Editor, true, "\nSelect item(s) to get side views for", "", true, null);
                                if (blocks?.Any() ?? false)
                                {

                                    List<(Guid subLineItemId, Point3d position)> posList = doc.LockAndDoOpenCloseTransaction( "GetSideViews", (tr) =>
                                    {
                                        List<(Guid subLineItemId, Point3d position)> posList = new List<(Guid subLineItemId, Point3d position)>();

                                        foreach (ObjectId bid in blocks)
                                        {
                                            BRANONOProjectData pd = dd.GetProjectData(bid.ToHandle() ?? -1);

                                            if (pd != null)
                                            {
                                                if (pd.SubLineItemId.HasValue)
                                                {
                                                    BRANONOBlockData bd = dd.BlockDataDictionary.GetOrDefault(pd.Handle, null);

                                                    if (bd != null && bd.IsPlanDrawing)
                                                    {
                                                        var br = tr.GetObject(bid, OpenMode.ForRead) as BlockReference;

                                                        posList.Add((pd.SubLineItemId.Value, br.Position));
                                                    }
                                                }
                                            }

                                        }

                                        return posList;
                                        
                                    } );

                                    if (posList.Any())
                                    {

                                        // Unlike elevations, there is no row grouping here: ids
                                        // follow strict floored-Y descending, then floored-X
                                        // ascending order. For example, Y values 100.4 and 99.8
                                        // floor to 100 and 99 and fall into different positions
                                        // regardless of X.
                                        uids.AddRange(posList.OrderByDescending(p => Math.Floor(p.position.Y)).ThenBy(p => Math.Floor(p.position.X)).Select(p => p.subLineItemId));
                                    }
                                }

                                if (uids.Any())
                                {
                                    ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

                                    if (ipc.WaitForProjectToOpen(projectId))
                                    {
                                        // Side views are requested only after the other process
                                        // confirms the project is open.
                                        ipc.RequestSideViews(projectId, uids);

                                    }
                                }
                            }
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Sets the cloud id on the doc to mark that it has been attached or updated
        /// </summary>

        private void __AttachDrawingToProject()
        {
            CheckPluginHandshake();
            if (Validation.Validation.Instance.HasInitialized)
            {
               
                Document doc = AcAp.DocumentManager.MdiActiveDocument;

                if (doc != null && doc.__ValidDoc())
                {
                    // An unnamed drawing continues only if the message box returns Yes; a named
                    // drawing skips the box.
                    if (doc.IsNamedDrawing || AQDMessageBox.Show("This drawing has not yet been saved and given a name, so it can not be attached to the drawing.", "Unnamed drawing") == MessageBoxResult.Yes)
                    {

                        Guid drawingId = GetDrawingIdFromCommandContext(doc, "_AttachDrawingToProject");

                        BRANONODrawingData dd = BRANONODrawingDataController.DrawingData[drawingId];

                        if (dd != null)
                        {
                            // The pattern match both reads the project id and rejects a missing or
                            // empty id, so projectId is definitely assigned after this check.
                            if (!(dd.BRANONOProjectId is Guid projectId && projectId != Guid.Empty))
                            {
                                AQDMessageBox.Show("This drawing is not linked to a project, so it can not be attached to it. Please link the project and drawing to enable this.", "Unlinked Drawing");
                                return;
                            }
                            ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

                            // This checks whether the project is already open without waiting,
                            // unlike the other commands, and shows a message when it is not.
                            if (ipc.IsProjectOpen(projectId))
                            {
                                // An empty cloud id is treated as unset, so a drawing is given a
                                // cloud id the first time it is attached. Later attaches keep the
                                // existing id and only save a new copy.
                                Guid? cloudId = dd.BRANONOCloudId == Guid.Empty ? null : dd.BRANONOCloudId;
                                if (cloudId == null)
                                {
                                    // The new cloud id is stored and the drawing data saved in one
                                    // committed transaction before the copy is written, so the
                                    // saved copy carries the id.
                                    cloudId = doc.LockAndDoTransaction("CloudId", tr =>
                                    {
                                        Guid newCloudId = Guid.NewGuid();
                                        dd.SetCloudId(doc, newCloudId, tr);
                                        dd.Save(doc, tr, false);
                                        tr.Commit();
                                        return newCloudId;
                                    });
                                }
                                // SaveCopy returns a file name string, which is used only for the
                                // log entry that records the project and cloud ids.
                                var fileNameString = doc.SaveCopy();

                                DebugAQDLogging.Instance.Log($"Attached {fileNameString} to Project ID {projectId} with cloud ID {cloudId}" );

                                
                            }
                            else
                            {
                                AQDMessageBox.Show("The drawing can only be attached or updated when the project is open.", "Project not open");
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// unlinks all custom tags and blocks

        /// sets the sub item id to null which will remove it from the CAD drawing 
        /// if the project is open

        /// removes the drawing ID which is used to auto update the drawing.
        /// </summary>

        private void __UnlinkActiveDrawingFromProject(bool prompt)
        {
            CheckPluginHandshake();
            if (Validation.Validation.Instance.HasInitialized)
            {

                Document doc = AcAp.DocumentManager.MdiActiveDocument;

                if (doc != null && doc.__ValidDoc())
                {
                    Guid drawingId = GetDrawingIdFromCommandContext(doc, "UnlinkActiveDrawing");

                    BRANONODrawingData dd = BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd != null)
                    {
                        // A missing project id counts as empty, so an unlinked drawing is
                        // processed without asking.
                        Guid currentLinkStatus = dd.BRANONOProjectId ?? Guid.Empty;
                        // The confirmation is shown only when prompt is true and the drawing is
                        // linked. Cancelling skips the transaction, but the link status check
                        // below still runs.
                        if ( !prompt || currentLinkStatus == Guid.Empty ||  MessageBoxResult.OK == AQDMessageBox.Show("Are you sure you want to unlink drawing from project?", "Unlink project", MessageBoxButton.OKCancel))
                        {
                            doc.LockAndDoTransaction("UnlinkActiveDrawingFromProject", tr =>
                            {

                                // Entries from both the item and custom tag dictionaries are
                                // changed in memory and gathered first, then written back in a
                                // separate loop. This way no update runs while the key collections
                                // are being enumerated.
                                List<BRANONOProjectData> tags = new List<BRANONOProjectData>();

                                foreach (long itemHandle in dd.ProjectDataDictionary.ReadOnlyDictionary.Keys)
                                {
                                    BRANONOProjectData ipd = dd.ProjectDataDictionary[itemHandle];
                                    ipd.ProjectId = null;
                                    ipd.IsLinked = false;
                                    tags.Add(ipd);
                                }

                                foreach (long itemHandle in dd.CustomTagProjectDataDictionary.ReadOnlyDictionary.Keys)
                                {
                                    BRANONOProjectData ipd = dd.CustomTagProjectDataDictionary[itemHandle];
                                    ipd.ProjectId = null;
                                    ipd.IsLinked = false;
                                    tags.Add(ipd);

                                }

                                foreach (BRANONOProjectData ipd in tags)
                                {
                                    // Each entry is written back to the dictionary that holds it.
                                    dd.UpdateProjectData(doc, ipd, tr);
                                }
                                // The drawing data is saved before the project id is cleared and
                                // the cloud id is set to empty. All three steps share the
                                // transaction and only take effect at the commit.
                                dd.Save(doc, tr, false);
                                dd.SetProjectId(doc, null, tr);
                                dd.SetCloudId(doc, Guid.Empty, tr);
                                tr.Commit();
                                return true;
                              });
                        }
                        // The link status is checked after every path through this block,
                        // including a cancelled prompt.
                        CheckLinkStatus();

                    }
                }
            }
        }
        /// <summary>
        /// Lists the missing items that have not been linked. To ensure that the items can be properly appended to the project when it is next linked / attached to the drawing 
        /// </summary>
         
        private void __ListMissingItems()
        {
            // The IPC instance decides whether the missing-items report includes status from the
            // other process, and one of two listing routines runs accordingly. This command skips
            // the handshake and document checks the other commands perform.
            if (ToAQ8IPC.GetInstance().GetDetailsIncludeStatusInAQ())
            {
                __ListMissingItems_Status();
            }
            else
            {
                __ListMissingItems_NoStatus();
            }

        }


    }
}
