/*
 * Keeps each drawing's stored per-block project data in step with the line items served by the
 * ToAQ8IPC instance, lists changed dynamic block properties, builds placeholder outline drawings
 * and inserts block drawings while recording their data. Every method here first calls
 * CheckPluginHandshake and returns early until Validation has initialized. __SyncProject fetches
 * line item details, matches every stored project data record to one detail inside a locked
 * transaction, saves the data, and then posts drawing details back. InsertDrawing inserts a block
 * and records its block, project, dynamic and uid data under the new handle, but only when it
 * lands in model space. Drawing data and settings come from BRANONODrawingDataController, keyed by
 * drawing id or project id.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using FENVALIN.AQ8;
using Shared.Cad;
using FENVALIN.Data;
using FENVALIN.Settings;
using FENVALIN.Lib;
using FENVALIN.UI;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using FENVALIN.Controllers;
using FENVALIN.Validation;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        #region Commands

        /// <summary>
        /// Links the active drawing's project data records to the project's line items and rewrites
        /// tags from them. It returns quietly if there is no valid document, no drawing data or
        /// settings, no non-empty project id, or the project does not open. suppressDialog skips
        /// the progress overlay.
        /// </summary>
        void __SyncProject(bool suppressDialog)
        {
            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
            {
                return;
            }

            // The drawing id picks this drawing's entries in both controller dictionaries below.
            var drawingId = GetDrawingIdFromCommandContext(doc, "__SyncProject");
            var ipc = ToAQ8IPC.GetInstance();
            var dd = BRANONODrawingDataController.DrawingData[drawingId];
            if (dd == null)
            {
                return;
            }

            var settings = BRANONODrawingDataController.SettingsData[drawingId];
            if (settings == null)
            {
                return;
            }

            // Needs a project id that is present and not Guid.Empty; an unassigned drawing has
            // nothing to sync against.
            if (dd.BRANONOProjectId is not { } projectId || projectId == Guid.Empty)
            {
                return;
            }

            if (!ipc.WaitForProjectToOpen(projectId))
            {
                return;
            }

            // Stays null when the dialog is suppressed, which is why later calls on it use ?. .
            ProgressWaitingOverlayWindow pwow = null;
            if (!suppressDialog)
            {
                pwow = ProgressWaitingOverlayWindow.GetWaitingWindow("Updating drawing data", 1000);
                pwow.Show();
                pwow.BringToForeground();
            }

            try
            {
                // Fetched once before the transaction and searched again for every record in the
                // loop.
                var itemDetails = ipc.GetLineItemStatusDetails(projectId);
                doc.LockAndDoTransaction("_SyncProject", tr =>
                {
                    // Keyed by handle, so a record reached twice is written only once, with its
                    // last values.
                    var projectDataToUpdate = new Dictionary<long, BRANONOProjectData>();
                    /// the key is the product id, the value is the number of block counts
                    var blockCounts = new Dictionary<Guid, int>();
                    // Obsolete entries are pruned first so the list read next holds only current
                    // records.
                    doc.PruneObsoleteData(dd, tr);

                    List<BRANONOProjectData> projectDataList = dd.GetAllProjectData();

                    LineItemStatusDetails match = null;

                    // Candidates are searched in tiers, stopping at the first tier with any hit:
                    // same product id, then same sub line item id, then same line item number but
                    // only for records without block data, then same line item number for any
                    // record. A record with no hit is marked unlinked and is not added to the
                    // update set.
                    foreach (var pd in projectDataList)
                    {
                        match = null;
                        pwow?.BringToForeground();
                        var bd = dd.BlockDataDictionary[pd.Handle];
                        pd.ProjectId = projectId;
                        IEnumerable<LineItemStatusDetails> matches;
                        // With no block data the key is Guid.Empty, so the product tier can match
                        // only details whose ProdPkey is also Guid.Empty.
                        var prodKey = bd?.ProductId ?? Guid.Empty;
                        if (itemDetails.Where(p => p.ProdPkey.HasValue && p.ProdPkey.Value == prodKey) is
                            var prodMatches && prodMatches.Any())
                        {
                            matches = prodMatches;
                        }
                        else if (pd.SubLineItemId is {} && itemDetails.Where(p => p.SubLineItemId == pd.SubLineItemId.Value) is
                                     { } subMatches && subMatches.Any())
                        {
                            matches = subMatches;
                        }
                        else if (itemDetails.Where(p => p.LineItemNumber == pd.LineItemNumber && bd == null) is
                                 { } lineMatches && lineMatches.Any())
                        {
                            matches = lineMatches;
                        }
                        /// sometimes we get a pd with a lineitemnumber but no product id. I suspect
                        /// this comes from designer download if the designer lays more than one product
                        /// of the same kind on a page, because that makes them into one drawing but two
                        /// products. This should happen with warnings off, but it can probably happen in
                        /// other ways in the future.
                        else if (itemDetails.Where(p => p.LineItemNumber == pd.LineItemNumber) is
                                 { } numberMatches && numberMatches.Any())
                        {
                            matches = numberMatches;
                        }
                        else
                        {
                            pd.IsLinked = false;
                            continue;
                        }

                        // Narrows several candidates to one: a single candidate, else the single
                        // one with the same sub line item id, else the single one with the same
                        // line item number, else one picked in turn per product key.
                        if (matches.Count() == 1)
                        {
                            match = matches.First();
                        }
                        /// if we have more tha 1 match, but only 1 where the SubLineItemId matches
                        else if (matches.Where(p => p.SubLineItemId == pd.SubLineItemId.GetValueOrDefault()).Count() == 1)
                        {
                            match = matches.Where(p => p.SubLineItemId == pd.SubLineItemId.GetValueOrDefault()).First();
                        }
                        else
                        {
                            /// if we have 1 match than has a matching lineitemnumber, use that
                            var linNumMatches = matches.Where(p => p.LineItemNumber == pd.LineItemNumber);
                            if (linNumMatches.Count() == 1)
                            {
                                match = linNumMatches.First();
                            }
                            /// otherwise, select the next match by ordering
                            else if (blockCounts.ContainsKey(prodKey))
                            {
                                // The stored count is the index for this record, taken before the
                                // increment. With three candidates that share a product and are
                                // not told apart otherwise, the first record takes index 0 and
                                // stores 1, the second takes 1, the third 2, and a fourth takes
                                // Last because 3 is not below 3.
                                var count = blockCounts[prodKey];
                                blockCounts[prodKey]++;
                                if (matches.Count() > count)
                                {
                                    match = matches.ElementAt(count);
                                }
                                else
                                {
                                    match = matches.Last();
                                }
                            }
                            else
                            {
                                match = matches.First();
                                blockCounts.Add(prodKey, 1);
                            }
                        }

                        if (match == null) continue;
                        // Copies the matched detail's identity onto the record, overwriting the
                        // line item number and sub line item id that were used to find it.
                        pd.IsLinked = true;
                        pd.IsAccessory = match.IsAccessory;
                        pd.LineItemId = match.LineItemId;
                        pd.LineItemNumber = match.LineItemNumber;
                        pd.SubLineItemId = match.SubLineItemId;
                        projectDataToUpdate[pd.Handle] = pd;

                    }

                    // Updates are written only after all matching is done, so matching reads the
                    // data as it stood before this sync.
                    foreach (var entry in projectDataToUpdate)
                    {
                        dd.UpdateProjectData(doc, entry.Value, tr);
                    }

                    // Data is saved before tags are set from it, and the commit comes last; the
                    // lambda then returns true.
                    dd.Save(doc, tr, true);
                    doc.SetTagsToProjectData(dd, settings, tr);
                    tr.Commit();
                    return true;
                });

                // Posted after the transaction, so it runs only when the transaction code did not
                // throw.
                ipc.PostDrawingDetailsForValidation(projectId, dd.GetDrawingDetails());
            }
            catch (System.Exception ex)
            {
                // Errors are logged and swallowed, so the overlay below is still completed.
                DebugAQDLogging.Instance.Log($"Sync Project: {ex}");
            }

            pwow?.Complete();
        }

        /// <summary>
        /// For each dynamic property record with changes, lists the block's description, one line
        /// per changed property and a blank separator. If nothing is listed, including when there
        /// is no drawing data, it shows "No changes detected." instead, then hands the lines to
        /// ShowMessagesAndPromptForSave.
        /// </summary>
        [CommandMethod("__ShowDynamicChanges", CommandFlags.Session | CommandFlags.NoUndoMarker)]
        void __ShowDynamicChanges()
        {
            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
            {
                return;
            }

            var drawingId = GetDrawingIdFromCommandContext(doc, "__ShowDynamicChanges");
            var messagesToDisplay = new List<string>();
            var dd = BRANONODrawingDataController.DrawingData[drawingId];
            if (dd != null)
            {
                var ddData = dd.DynamicDataDictionary.ToList();
                if (ddData != null)
                {
                    var messages = new Dictionary<BRANONODynamicPropertiesData, List<string>>();
                    // Grouped per record so each block's changed properties appear together under
                    // one description.
                    foreach (var data in ddData.Where(p => p.HasChanges))
                    {
                        if (!messages.ContainsKey(data))
                        {
                            messages.Add(data, new List<string>());
                        }

                        foreach (var prop in data.PropertyValues.Where(p => p.Value.IsChanged))
                        {
                            // A changed width would read, for example, "Width : 36 to 48".
                            messages[data].Add($"{prop.Value.PropertyName} : {prop.Value.InitialValue} to {prop.Value.CurrentValue}");
                        }
                    }

                    foreach (var message in messages)
                    {
                        var handle = message.Key.Handle;
                        messagesToDisplay.Add(dd.GetBlockProjectDataDescription(handle));
                        messagesToDisplay.AddRange(message.Value);
                        messagesToDisplay.Add("");
                    }
                }
            }

            if (!messagesToDisplay.Any())
            {
                messagesToDisplay.Add("No changes detected.");
            }

            ShowMessagesAndPromptForSave(messagesToDisplay);
        }

        /// <summary>
        /// Draws the boundary lines for an elevation place holder
        /// </summary>
        private static void DrawElevationPlaceHolder(double width, double height, string filePath, bool isUK = false)
        {
            // The active document is only checked here; all geometry goes into a separate new
            // database written to filePath.
            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
            {
                return;
            }

            // A fresh database with default contents, in millimetres for UK and inches otherwise,
            // so the sizes passed in are taken in those units.
            using var db = new Database(true, true)
            {
                Insunits = isUK ? UnitsValue.Millimeters : UnitsValue.Inches
            };

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var model = db.GetModelSpace(tr, true);

                // Four lines trace a closed rectangle from the origin, width along X and height
                // along Y.
                var l = new Line(new Point3d(0, 0, 0), new Point3d(width, 0, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                l = new Line(new Point3d(width, 0, 0), new Point3d(width, height, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                l = new Line(new Point3d(width, height, 0), new Point3d(0, height, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                l = new Line(new Point3d(0, height, 0), new Point3d(0, 0, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                // A fifth line runs parallel to the top edge, 25 mm or 1 inch above it; for width
                // 48 and height 30 in inches it spans (0,31) to (48,31).
                var offset = isUK ? 25 : 1;
                l = new Line(new Point3d(0, height + offset, 0), new Point3d(width, height + offset, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                tr.Commit();
            }

            // Saved after the transaction has committed and been disposed, in the version chosen
            // by CadUtil.GetDwgVersion.
            db.SaveAs(filePath, CadUtil.GetDwgVersion());

        }

        /// <summary>
        /// Draws the boundary lines for a place holder
        /// </summary>
        private static void DrawPlaceHolder(double width, double depth, string filePath, bool isUK = false)
        {
            // Builds the plan-view counterpart of the elevation placeholder and saves it to
            // filePath the same way.
            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
            {
                return;
            }

            using var db = new Database(true, true)
            {
                Insunits = isUK ? UnitsValue.Millimeters : UnitsValue.Inches
            };

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var model = db.GetModelSpace(tr, true);

                // Depth runs along X and width along Y, so for depth 30 and width 24 the rectangle
                // spans (0,0) to (30,24).
                var l = new Line(new Point3d(0, 0, 0), new Point3d(depth, 0, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                l = new Line(new Point3d(depth, 0, 0), new Point3d(depth, width, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                l = new Line(new Point3d(depth, width, 0), new Point3d(0, width, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                l = new Line(new Point3d(0, width, 0), new Point3d(0, 0, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                // The extra line lies beside the far depth edge, at x = 31 for that example in
                // inches or depth + 25 in millimetres.
                var offset = isUK ? 25 : 1;
                l = new Line(new Point3d(depth + offset, 0, 0), new Point3d(depth + offset, width, 0));
                model.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);

                tr.Commit();
            }

            db.SaveAs(filePath, CadUtil.GetDwgVersion());

        }

        /// <summary>
        /// Inserts the block drawing at dwgPath and returns its ObjectId, or ObjectId.Null when
        /// validation fails, the document is invalid, the handle is null or an exception is thrown.
        /// Tracking data and the confirmation depend on where the block landed.
        /// </summary>
        private ObjectId InsertDrawing(Document doc, BRANONODrawingData data, BRANONODrawingSettings settings, string dwgPath, BRANONOBlockData bd, BRANONOProjectData pd, bool sendConfirmation, Transaction tr)
        {
            ObjectId insertedId = ObjectId.Null;
            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return ObjectId.Null;
            }


            if (!doc.__ValidDoc())
            {
                return ObjectId.Null;
            }

            try
            {
                // The model is passed under two keys; width and depth are added only when
                // positive, and a null nullable value fails the comparison.
                var dynamicProps = new Dictionary<string, object>()
                {
                    { "ModelNumber", bd.Model },
                    { "Model", bd.Model }
                };

                if (bd.Width > 0)
                {
                    dynamicProps.Add("Width", bd.Width.Value);
                }

                if (bd.Depth > 0)
                {
                    dynamicProps.Add("Depth", bd.Depth.Value);
                }

                // the order here is important. we check if BRANONOProjectId is null first,
                // so we dont end up changing it comparing a null with a null.
                var branonoProjectId = data.BRANONOProjectId;
                // The drawing adopts the record's project id only when it has none yet, and that
                // choice is persisted.
                if (pd != null)
                {
                    if (pd.ProjectId != null && branonoProjectId == null)
                    {
                        branonoProjectId = pd.ProjectId;
                        data.SetProjectId(doc, branonoProjectId, tr);
                    }
                }

                // A record from another project loses its project, line item and sub line item
                // ids, so it is not linked here; for example a drawing on project A inserting a
                // record from project B. The line item number is kept.
                if (pd != null)
                {
                    if (branonoProjectId != pd.ProjectId)
                    {
                        pd.ProjectId = null;
                        pd.LineItemId = null;
                        pd.SubLineItemId = null;
                    }
                }

                CheckLinkStatus();

                var name = bd.Manufacturer + " " + bd.Model + "...";
                doc.Editor.WriteMessage($"{Environment.NewLine}Inserting {bd.Manufacturer} {bd.Model}...");

                // Elevation blocks go on the elevation layer, 3D blocks on the 3D layer and all
                // others on the structural layer; side views are reassigned just below.
                var layer = bd.DrawingType == DrawingType.CadElevation ? settings.PlanSettings[LeaderPlanTypes.Elevation].LayerName :
                    bd.DrawingType == DrawingType.Cad3D ? settings.LayerSettings.THREE_D_BLOCKS_LAYER_NAME :
                    settings.PlanSettings[LeaderPlanTypes.Structural].LayerName;

                // Only a delegate, so the chosen default-layer lookup runs only if GetLayerId
                // invokes it.
                Func<ObjectId> defaultLayer;
                if (bd.DrawingType == DrawingType.CadSide)
                {
                    defaultLayer = () => doc.Database.GetDefaultSideViewLayer(tr);
                    layer = settings.PlanSettings[LeaderPlanTypes.SideView].LayerName;
                }
                else if (bd.DrawingType == DrawingType.CadElevation)
                {
                    defaultLayer = () => doc.Database.GetDefaultElevationLayer(tr);
                }
                else if (bd.DrawingType == DrawingType.Cad3D)
                {
                    defaultLayer = () => settings.LayerSettings.GetLayerOrCreateDefault(doc, "AQSL-3D-Blocks", "AQSL-3D-Blocks", tr);
                }
                else
                {
                    defaultLayer = () => doc.Database.GetDefaultStructureLayer(tr);
                }

                // The block name is the file name with its extension.
                var insertId = doc.InsertBlock(dwgPath, Path.GetFileName(dwgPath), doc.GetLayerId(layer, tr, defaultLayer), dynamicProps, name, tr);

                var model = doc.Database.GetModelSpace(tr);
                var dbObj = tr.GetObject(insertId, OpenMode.ForWrite);
                var br = dbObj as BlockReference;
                // True only for a block reference whose owner is model space.
                var modelspace = br != null && br.BlockId == model.ObjectId;

                var insertedInBlockEditor = false;
                var blockEditor = AcadApp.GetSystemVariable("BLOCKEDITOR");
                // BLOCKEDITOR is read as a short; 1 means the insert happened inside the block
                // editor.
                if (blockEditor is short blockEditorValue && blockEditorValue == 1)
                {
                    insertedInBlockEditor = true;
                    AQDMessageBox.Show("The block was inserted inside the block editor, so it will not be linked to the project or tracked for quantity validation.");
                }
                else if (!modelspace)
                {
                    AQDMessageBox.Show("The block was inserted outside of modelspace, so it will not be linked to the project or tracked for quantity validation.");
                }

                // The returned id is set from the handle alone, even when the block is outside
                // model space and goes untracked.
                var handle = insertId.ToHandle();
                if (handle != null)
                {
                    insertedId = insertId;
                }

                var ipc = ToAQ8IPC.GetInstance();

                // Data is recorded only for a model-space insert outside the block editor: block
                // and project data under the new handle, dynamic data merging the block's own
                // properties with the requested values as strings, and a new uid linked to the
                // handle and stamped on the object.
                if (handle != null && !insertedInBlockEditor && modelspace)
                {
                    bd.Handle = handle.Value;
                    if (pd != null)
                    {
                        pd.Handle = handle.Value;
                        data.ProjectDataDictionary.SetValue(doc, pd.Handle, pd, tr);
                    }
                    data.BlockDataDictionary.SetValue(doc, bd.Handle, bd, tr);

                    var dynProps = insertId.GetNonAutodeskDynamicProps(tr);
                    foreach (var prop in dynamicProps)
                    {
                        dynProps[prop.Key] = $"{prop.Value}";
                    }
                    var dynamicData = new BRANONODynamicPropertiesData(insertId, dynProps);
                    data.DynamicDataDictionary.SetValue(doc, handle.Value, dynamicData, tr);
                    var uid = Guid.NewGuid();
                    data.UidToHandleDataDictionary.SetValue(doc, uid, new BRANONOUidLinkData(uid, handle.Value), tr);
                    dbObj.SetUID(uid, tr);

                    if (sendConfirmation)
                    {
                        var dac = new DrawingAddedConfirmation()
                        {
                            ProdPkey = bd.ProductId
                        };

                        if (pd != null)
                        {
                            dac.ProjectId = pd.ProjectId;
                            dac.LineItemId = pd.LineItemId;
                            dac.SubLineItemId = pd.SubLineItemId;
                            dac.LineItemNumber = pd.LineItemNumber;
                            dac.IsAccessory = pd.IsAccessory;
                        }

                        ipc.SendDrawingAddedConfirmation(dac);
                    }
                }
                else if (sendConfirmation)
                {
                    var dac = new DrawingAddedConfirmation()
                    {
                        ProdPkey = bd.ProductId
                    };

                    if (pd != null)
                    {
                        dac.ProjectId = pd.ProjectId;
                        dac.LineItemId = pd.LineItemId;
                        dac.SubLineItemId = pd.SubLineItemId;
                        dac.LineItemNumber = "$&$FAILURE$&$";
                        dac.IsAccessory = pd.IsAccessory;
                    }

                    ipc.SendDrawingAddedConfirmation(dac);
                }

                // The source file is deleted only when its path contains the DWGsToInsert folder,
                // compared case-insensitively; failures to delete are ignored.
                if (dwgPath.IndexOf(FileUtils.Instance.GetFolderPath(FoldersForAQDS.DWGsToInsert), StringComparison.OrdinalIgnoreCase) > -1)
                {
                    try
                    {
                        File.Delete(dwgPath);
                    }
                    catch
                    {
                        // whatever
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Any error is logged and the returned id reset to null, even if the insert itself
                // had succeeded.
                DebugAQDLogging.Instance.Log($"InsertDrawing: {ex}");
                insertedId = ObjectId.Null;
            }

            return insertedId;
        }

        /// <summary>
        /// Finds the drawing data that belongs to projectId, requests the project name and replies
        /// with that drawing's details, then rechecks link status. It does nothing when no drawing
        /// carries that project.
        /// </summary>
        public void GetDrawingDetails(Guid projectId, bool useCurrent)
        {
            CheckPluginHandshake();
            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            var data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(projectId);
            if (data == null)
            {
                return;
            }

            var ipc = ToAQ8IPC.GetInstance();
            ipc.RequestProjectName(projectId);
            ipc.ReplyDrawingDetails(projectId, data.GetDrawingDetails());
            CheckLinkStatus();
        }

        /// <summary>
        /// Same lookup as GetDrawingDetails, but posts the details for validation instead of
        /// replying.
        /// </summary>
        public void PostDrawingDetailsForValidation(Guid projectId, bool useCurrent)
        {
            CheckPluginHandshake();
            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            var data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(projectId);
            if (data == null)
            {
                return;
            }

            var ipc = ToAQ8IPC.GetInstance();
            ipc.RequestProjectName(projectId);
            ipc.PostDrawingDetailsForValidation(projectId, data.GetDrawingDetails());
            CheckLinkStatus();
        }
        #endregion
    }
}
