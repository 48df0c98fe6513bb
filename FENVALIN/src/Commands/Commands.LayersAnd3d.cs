/*
 * Carries out the tag, renumbering, layer-visibility and 3D-block commands of the partial Commands
 * class inside AutoCAD. Every command follows the same guard chain: the plugin handshake check,
 * the validation-initialized check, a valid active document, then lookups of drawing data (and
 * usually settings) by drawing id, where a null result ends the command quietly. Work runs inside
 * doc.LockAndDoTransaction, whose lambda returns a bool. The drawing data is saved, and the
 * transaction committed, inside that lambda. Renumbering chains itself through the command queue.
 * The 3D commands share the __handlesTo3dTag list and the __3dWaitingWindow field.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;

using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

using FENVALIN.Lib;
using FENVALIN.UI;


namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        /// <summary>
        /// Removes the tags and symbols recorded in the drawing data from the active drawing. The
        /// lambda's result r becomes the return value of LockAndDoTransaction, which this method
        /// discards.
        /// </summary>
        private void __ClearAllTags()
        {
            // Each command in this class runs the handshake check first, before reading the
            // validation state.
            CheckPluginHandshake();

            // When validation has not initialized, the command ends without any message or change.
            if (Validation.Validation.Instance.HasInitialized)
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;

                if (doc is not null && doc.__ValidDoc())
                {
                    var drawingId = GetDrawingIdFromCommandContext(doc, " __ClearAllTags");
                    // A null entry means no drawing data is held for this drawing id, so the
                    // command does nothing.
                    var dd = Controllers.BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd is not null)
                    {
                        doc.LockAndDoTransaction("_ClearAllTags", tr =>
                        {
                            // Undo recording is switched off for the delete and the commit, so the
                            // removal is not recorded as undo steps. It is switched back on before
                            // the lambda returns.
                            doc.Database.DisableUndoRecording(true);

                            var r = CadUtil.DeleteAllAQTagsAndSymbols(doc, dd, tr);
                            tr.Commit();

                            doc.Database.DisableUndoRecording(false);

                            return r;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Flips the tags of blocks the user picks. It needs both drawing data and settings for the
        /// drawing.
        /// </summary>
        private void __FlipTags()
        {
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized)
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;

                if (doc is not null && doc.__ValidDoc())
                {
                    var drawingId = GetDrawingIdFromCommandContext(doc, "__FlipTags");
                    var dd = Controllers.BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd is not null)
                    {
                        var settings = Controllers.BRANONODrawingDataController.SettingsData[drawingId];
                        if (settings is not null)
                        {
                            // The selection prompt runs before the document is locked. An empty
                            // selection skips the lock and transaction entirely.
                            var blocks = CadUtil.GetBlocksFromSelection(doc.Editor, true, "\nSelect item(s) to flip the tag(s)");

                            if (blocks.Any())
                            {
                                doc.LockAndDoTransaction("_FlipTags", tr =>
                                {
                                    CadUtil.FlipTags(doc, settings, dd, blocks, tr);
                                    tr.Commit();

                                    return true;
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts a renumbering run. Renumberer.Start reports whether more items remain, and the
        /// drawing data is saved in the same transaction before commit so the numbering state is
        /// stored with the drawing.
        /// </summary>
        private void __NewNum()
        {
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized)
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;

                if (doc is not null && doc.__ValidDoc())
                {
                    var drawingId = GetDrawingIdFromCommandContext(doc, "__NewNum");
                    var dd = Controllers.BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd is not null)
                    {
                        var settings = Controllers.BRANONODrawingDataController.SettingsData[drawingId];
                        if (settings is not null)
                        {
                            var keepNumbering = doc.LockAndDoTransaction("_NewNum", tr =>
                            {
                                var hasNext = Renumberer.Start(doc, settings, dd, tr);
                                dd.Save(doc, tr);
                                tr.Commit();

                                return hasNext;
                            });

                            // When more items remain, the next step is queued as its own command
                            // rather than run here. Each step therefore gets its own lock and
                            // transaction. The trailing space in the command string acts as Enter,
                            // which submits the command.
                            if (keepNumbering)
                            {
                                doc.SendStringToExecute("AQSL-NextNum ", false, false, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Continues a renumbering run one step at a time, requeuing itself for as long as
        /// Renumberer.Next returns true. Unlike Start, Next receives only the document and
        /// transaction, and no settings are looked up here.
        /// </summary>
        private void __NextNum()
        {
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized)
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;

                if (doc is not null && doc.__ValidDoc())
                {
                    var drawingId = GetDrawingIdFromCommandContext(doc, "__NewNum");
                    var dd = Controllers.BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd is not null)
                    {
                        var keepNumbering = doc.LockAndDoTransaction("_NextNum", tr =>
                        {
                            // Saving after each step keeps the drawing data in step with every
                            // committed numbering change.
                            var hasNext = Renumberer.Next(doc, tr);
                            dd.Save(doc, tr);
                            tr.Commit();

                            return hasNext;
                        });

                        if (keepNumbering)
                        {
                            doc.SendStringToExecute("AQSL-NextNum ", false, false, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns layers on or off for one tag type. GetToggledLayerState maps layer ids to a wanted
        /// visibility, based on the current toggle state for that type, and each valid layer's
        /// IsOff is set to the opposite of that value. The layers are opened for write in the
        /// caller's transaction, so nothing sticks until the caller commits.
        /// </summary>
        private void SetToggledLayerState(Document doc, Settings.BRANONODrawingSettings settings, Data.BRANONOPlanVisibilityState planStates, LeaderPlanTypes tagType, Transaction tr)
        {
            if (Validation.Validation.Instance.HasInitialized && doc.__ValidDoc())
            {
                var layerVisibility = CadUtil.GetToggledLayerState(doc, settings, tagType, planStates.GetToggleState(tagType), tr);
                
                // Ids that are not valid are skipped before any GetObject call.
                foreach (var layerId in layerVisibility.Keys.Where(r => r.IsValid))
                {
                    // Ids that do not open as a LayerTableRecord are ignored.
                    if (tr.GetObject(layerId, OpenMode.ForWrite) is LayerTableRecord ltr)
                    {
                        ltr.IsOff = !layerVisibility[layerId];
                    }
                }
            }
        }

        /// <summary>
        /// Applies SetToggledLayerState once for every tag type key in the visibility state, all
        /// within the one caller-supplied transaction.
        /// </summary>
        private void SetAllFilteredLayersVisibility(Document doc, Settings.BRANONODrawingSettings settings, Data.BRANONOPlanVisibilityState planStates, Transaction tr)
        {
            if (Validation.Validation.Instance.HasInitialized && doc.__ValidDoc())
            {
                foreach (var tagType in planStates.Dictionary.Keys)
                {
                    SetToggledLayerState(doc, settings, planStates, tagType, tr);
                }
            }
        }

        /// <summary>
        /// Passes straight through to CadUtil, with no validation or document guard, unlike the
        /// surrounding methods.
        /// </summary>
        public bool CheckLayerValidity(Settings.BRANONODrawingSettings settings, Document doc, Transaction tr, ProgressWaitingOverlayWindow pwow, bool fromImport = false)
        {            
            return CadUtil.CheckMappedLayerValidity(settings, doc, tr, pwow, fromImport);            
        }       

        /// <summary>
        /// Returns a new empty list when validation has not initialized or the document is not
        /// valid, so callers always get a non-null list.
        /// </summary>
        public List<ObjectId> MapLayers(Document doc, Data.BRANONODrawingData data, Settings.BRANONODrawingSettings settings, Transaction tr, Settings.BRANONODrawingSettings oldSettings, IEnumerable<ObjectId> inserted, List<ObjectId> addedDefaultLayers)
        {
            if (!Validation.Validation.Instance.HasInitialized || !doc.__ValidDoc())
                return Enumerable.Empty<ObjectId>().ToList();

            return CadUtil.ProcessLayerChanges(doc, data, settings, tr, oldSettings, inserted, addedDefaultLayers);
        }

        /// <summary>
        /// Get3d and GetSelected3d share __Get3d. Only the selected variant passes
        /// promptForSelection, which switches off the layer-hiding toggle and restricts the request
        /// to picked blocks.
        /// </summary>
        [CommandMethod("AQSL-Get3d")]
        public void Get3d()
        {
            __Get3d();
        }

        [CommandMethod("AQSL-GetSelected3d", CommandFlags.UsePickSet)]
        public void GetSelected3d()
        {
            __Get3d(true);
        }        

        /// <summary>
        /// UsePickSet lets blocks selected before the command starts feed the selection prompt.
        /// </summary>
        [CommandMethod("AQSL-Toggle3dBlocks", CommandFlags.UsePickSet)]
        public void Toggle3dBlocks()
        {
            __Toggle3dBlocks();
        }

        [CommandMethod("AQSL-SetZAxis")]
        public void SetZAxis()
        {
            __SetZAxis();
        }

        [CommandMethod("AQSL-ToggleAll3d")]
        public void ToggleAll3d()
        {
            __ToggleAll3dBlocks();
        }

        /// <summary>
        /// Hides the picked block references that have real height and records each one as hidden
        /// in Linked3dBlocksDictionary. It requires 3D to be enabled as well as validation to be
        /// initialized.
        /// </summary>
        private void __Toggle3dBlocks()
        {
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized && Validation.Validation.Instance.Enable3d)
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;

                if (doc is not null && doc.__ValidDoc())
                {
                    var drawingId = GetDrawingIdFromCommandContext(doc, "Toggle3dBlocks");
                    var dd = Controllers.BRANONODrawingDataController.DrawingData[drawingId];

                    if (dd is not null)
                    {
                        doc.LockAndDoTransaction("_Toggle3d", tr =>
                        {
                            // The selection prompt runs inside the locked transaction and is
                            // limited to BlockReference objects.
                            var ids = CadUtil.GetBlocksFromSelection(doc.Editor, true, "\nSelect 3d blocks to hide", "\nInvalid selection. Please select a block", true, [typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference)]);
                            foreach (var id in ids)
                            {
                                var handle = id.ToHandle();

                                // A handle that is null or -1 is skipped.
                                if (handle is not null && handle != -1)
                                {
                                    if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.BlockReference br)
                                    {
                                        // Height is the Z span of the geometric extents. For
                                        // example, extents from Z 0 to Z 2.5 give 2.5 and the
                                        // block is hidden. A flat block with both Z values 0 gives
                                        // 0 and is left alone, as is anything up to 0.001.
                                        var height = Math.Abs(br.GeometricExtents.MaxPoint.Z - br.GeometricExtents.MinPoint.Z);

                                        if (height > 0.001)
                                        {
                                            // An existing link entry is reused. Otherwise a new
                                            // one is made for this handle with LinkedPlanHandle
                                            // set to -1.
                                            var asset3dLink = dd.Linked3dBlocksDictionary.GetOrDefault((long)handle, new Data.BRANONO3dBlockLink((long)handle) { LinkedPlanHandle = -1 });

                                            asset3dLink.Is3dBlockVisible = false;
                                            CadUtil.ToggleVisibility(doc, (long)handle, false, tr);
                                            // The changed entry is written back through SetValue,
                                            // which takes the document and transaction.
                                            dd.Linked3dBlocksDictionary.SetValue(doc, (long)handle, asset3dLink, tr);

                                            // The flag is only ever set here, never cleared.
                                            // __ToggleAll3dBlocks relies on it to pick its
                                            // direction.
                                            dd.AreAny3dBlocksHidden = true;
                                        }
                                    }
                                }
                            }

                            dd.Save(doc, tr);
                            tr.Commit();

                            return dd.AreAny3dBlocksHidden;
                        });

                        // Link status is checked after the transaction has finished. The lambda's
                        // return value is not used.
                        CheckLinkStatus();
                    }
                }
            }
        }

        /// <summary>
        /// Toggles every linked 3D block at once, with the direction chosen by
        /// AreAny3dBlocksHidden. If any are hidden, every link marked invisible is shown again and
        /// the 3D layer is turned on. Otherwise, every valid, non-deleted visible link with more
        /// than 0.001 of Z height is hidden. Either way the drawing data is saved before commit.
        /// </summary>
        private void __ToggleAll3dBlocks()
        {
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized && Validation.Validation.Instance.Enable3d)
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;

                if (doc is not null && doc.__ValidDoc())
                {
                    var drawingId = GetDrawingIdFromCommandContext(doc, "ToggleAll3dBlocks");
                    var dd = Controllers.BRANONODrawingDataController.DrawingData[drawingId];
                    if (dd is not null)
                    {
                        var settings = Controllers.BRANONODrawingDataController.SettingsData[drawingId];
                        if (settings is not null)
                        {
                            doc.LockAndDoTransaction("_Toggle3d", tr =>
                            {
                                if (dd.AreAny3dBlocksHidden)
                                {
                                    // The flag is cleared up front because this branch shows every
                                    // hidden block.
                                    dd.AreAny3dBlocksHidden = false;

                                    // The matching links are copied into a list before the loop,
                                    // which then calls SetValue on the same dictionary.
                                    var linkedList = dd.Linked3dBlocksDictionary.ReadOnlyDictionary.Where(p => !p.Value.Is3dBlockVisible).Select(p => p.Value).ToList();
                                    foreach (var data in linkedList)
                                    {
                                        data.Is3dBlockVisible = true;
                                        CadUtil.ToggleVisibility(doc, data.Handle, true, tr);
                                        dd.Linked3dBlocksDictionary.SetValue(doc, data.Handle, data, tr);
                                    }

                                    // The 3D layer id comes from the layer settings. If the id
                                    // does not open as a layer record, only the flag below
                                    // changes.
                                    if (tr.GetObject(settings.LayerSettings.Get3dLayer(doc, tr), OpenMode.ForWrite) is LayerTableRecord ltr3d)
                                    {
                                        ltr3d.IsOff = false;
                                    }
                                    dd.Is3dLayerVisible = true;
                                }
                                else
                                {
                                    // Only links that are valid, not deleted and currently visible
                                    // are considered. If none has height, the flag stays false and
                                    // the next run takes this branch again.
                                    var visible3dBlockLinks = dd.Linked3dBlocksDictionary.ReadOnlyDictionary.Values.Where(p => p.IsValid && !p.IsDeleted && p.Is3dBlockVisible).ToList();
                                    foreach (var data in visible3dBlockLinks)
                                    {
                                        // The as cast yields null for objects that are not block
                                        // references, and those links are skipped.
                                        var br = tr.GetObject(data.Handle.ToObjectId(doc), OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockReference;

                                        if (br is not null)
                                        {
                                            var height = Math.Abs(br.GeometricExtents.MaxPoint.Z - br.GeometricExtents.MinPoint.Z);

                                            if (height > 0.001)
                                            {
                                                data.Is3dBlockVisible = false;
                                                CadUtil.ToggleVisibility(doc, data.Handle, false, tr);
                                                dd.Linked3dBlocksDictionary.SetValue(doc, data.Handle, data, tr);

                                                dd.AreAny3dBlocksHidden = true;
                                            }
                                        }
                                    }
                                }

                                dd.Save(doc, tr);
                                tr.Commit();

                                return dd.AreAny3dBlocksHidden;
                            });
                        }
                    }

                    // This runs whenever the document is valid, even if drawing data or settings
                    // were missing.
                    CheckLinkStatus();
                }
            }
        }

        /// <summary>
        /// Without selection, acts as a switch. When the 3D layer is visible, it only turns that
        /// layer off. Otherwise, and always in selection mode, it turns the layer on and re-shows
        /// existing linked 3D blocks for the picked plan blocks. It then asks the AQ8 IPC instance
        /// for 3D symbols for project tags that have a sub line item id but no live 3D block link.
        /// </summary>
        private void __Get3d(bool promptForSelection = false)
        {
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized && Validation.Validation.Instance.Enable3d)
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;

                if (doc is not null && doc.__ValidDoc())
                {
                    var drawingId = GetDrawingIdFromCommandContext(doc, "__Get3d");
                    var dd = Controllers.BRANONODrawingDataController.DrawingData[drawingId];
                    if (dd is not null)
                    {
                        var settings = Controllers.BRANONODrawingDataController.SettingsData[drawingId];
                        if (settings is not null)
                        {
                            // The shared handle list is emptied on every run so an earlier
                            // selection cannot narrow this one.
                            __handlesTo3dTag.Clear();

                            if (dd.Is3dLayerVisible && !promptForSelection)
                            {
                                // The flag is changed before the transaction and saved inside it.
                                // The lambda's false result is ignored.
                                dd.Is3dLayerVisible = false;

                                doc.LockAndDoTransaction("Toggle3dOff", tr =>
                                {
                                    if (tr.GetObject(settings.LayerSettings.Get3dLayer(doc, tr), OpenMode.ForWrite) is LayerTableRecord ltr3d)
                                    {
                                        ltr3d.IsOff = true;
                                    }

                                    dd.Save(doc, tr);
                                    tr.Commit();

                                    return false;
                                });
                            }
                            else
                            {
                                doc.LockAndDoTransaction("_Get3d", tr =>
                                {
                                    var result = true;

                                    // Without a project id nothing is requested. The transaction
                                    // still commits and result stays true.
                                    if (dd.BRANONOProjectId is not null && dd.BRANONOProjectId != Guid.Empty)
                                    {
                                        var projectId = dd.BRANONOProjectId.Value;

                                        if (promptForSelection)
                                        {
                                            var ids = CadUtil.GetBlocksFromSelection(doc.Editor, true, "\nSelect blocks to get 3d blocks for", "\nInvalid selection. Please select a block", true, [typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference)]);
                                            // An empty selection makes result false, which skips
                                            // all the work below.
                                            result = ids.Any();

                                            // Handles that convert to null become -1, and Distinct
                                            // drops repeated picks.
                                            __handlesTo3dTag.AddRange(ids.Select(p => p.ToHandle() ?? -1).Distinct());
                                        }

                                        if (result)
                                        {
                                            // Only tags tied to a sub line item qualify. In
                                            // selection mode the join narrows them to the picked
                                            // handles. In plain mode the list is empty, so every
                                            // qualifying tag is kept.
                                            var linkedToProjectTags = dd.ProjectDataDictionary.ReadOnlyDictionary.Values.Where(p => p.SubLineItemId is not null);
                                            if (__handlesTo3dTag.Any())
                                            {
                                                linkedToProjectTags = linkedToProjectTags.Join(__handlesTo3dTag, a => a.Handle, b => b, (a, b) => a);
                                            }

                                            // The LinkedPlanHandle of each link that is not
                                            // deleted. A null link counts as deleted because
                                            // p?.IsDeleted ?? true yields true.
                                            var linkedPlanAnd3dBlocks = dd.Linked3dBlocksDictionary.ReadOnlyDictionary.Values.Where(p => !(p?.IsDeleted ?? true)).Select(p => p.LinkedPlanHandle);
                                            var tagsWith3dBlock = linkedToProjectTags.Join(linkedPlanAnd3dBlocks, pd => pd.Handle, p => p, (a, b) => a);

                                            // The ids to request are those of qualifying tags that
                                            // no live link points at. For example, if picked tags
                                            // A, B and C all have sub line items and only B has a
                                            // linked 3D block, ids are requested for A and C.
                                            var subLineItemIds = linkedToProjectTags.Except(tagsWith3dBlock).Select(p => p.SubLineItemId.Value).ToList();
                                            foreach (var handleToTag in __handlesTo3dTag)
                                            {
                                                // Finds the first non-deleted link whose plan handle
                                                // is this picked handle. DefaultIfEmpty gives -1
                                                // when there is none, and that case is skipped.
                                                var linkedHandle = dd.Linked3dBlocksDictionary.ReadOnlyDictionary.Where(p => !p.Value.IsDeleted && p.Value.LinkedPlanHandle == handleToTag).Select(p => p.Key).DefaultIfEmpty(-1).First();
                                                if (linkedHandle != -1)
                                                {
                                                    if (tr.GetObject(linkedHandle.ToObjectId(doc), OpenMode.ForWrite) is Autodesk.AutoCAD.DatabaseServices.BlockReference br)
                                                    {
                                                        // The entity's Visible is set directly. The link's
                                                        // Is3dBlockVisible value is not touched here.
                                                        br.Visible = true;
                                                    }
                                                }
                                            }

                                            if (tr.GetObject(settings.LayerSettings.Get3dLayer(doc, tr), OpenMode.ForWrite) is LayerTableRecord ltr3d)
                                            {
                                                ltr3d.IsOff = false;
                                            }

                                            dd.Is3dLayerVisible = true;
                                            // Both dictionaries are marked changed before Save.
                                            dd.Linked3dBlocksDictionary.MarkChanged();
                                            dd.ProjectDataDictionary.MarkChanged();
                                            dd.Save(doc, tr);

                                            var ipc = AQ8.ToAQ8IPC.GetInstance();
                                            // A request is sent only when there are ids to ask for
                                            // and the project opens. The waiting window is kept in
                                            // a field and shown before the request is made.
                                            if (subLineItemIds.Any() && ipc.WaitForProjectToOpen(projectId))
                                            {
                                                __3dWaitingWindow = ProgressWaitingOverlayWindow.GetWaitingWindow("Getting 3d symbols", 200D);
                                                __3dWaitingWindow.Show();
                                                __3dWaitingWindow.BringToForeground();

                                                ipc.Request3d(projectId, subLineItemIds);
                                            }
                                            else
                                            { 
                                                // When nothing is requested, a regen makes the layer
                                                // and visibility changes show at once.
                                                doc.Editor.Regen();
                                            }
                                        }
                                    }

                                    // The commit happens on every path through the lambda,
                                    // including when there is no project id or the selection is
                                    // empty.
                                    tr.Commit();

                                    return result;
                                });
                            }
                        }
                    }

                    CheckLinkStatus();
                }
            }
        }
    }
}
