/*
 * Handles three interactive jobs on a drawing. The first labels a multileader with tag text and
 * can add an MText description that is linked back to it in the drawing data. The second shows the
 * settings dialog and, when it is saved, remaps and cleans up layers. The third moves picked
 * entities into a new block, opens it in the block editor and, once BCLOSE ends, records uid
 * links, dynamic properties and visibility states for the nested block. Every method reads the
 * per-document fields below, so they must point at the drawing being worked on, and
 * CreateNestedBlock also needs __nestedProjectData filled in beforehand.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.ComponentModel;
using System.Dynamic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Drawing;
using System.Xml.Xsl;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

using Shared.Cad;

using FENVALIN.AQ8;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using FENVALIN.UI;

namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        // What the methods of this part read of the work in hand; the command or handler that
        // hands work to them sets these first.
        private Document doc;
        /// <summary>
        /// Key under which saved settings are stored in BRANONODrawingDataController.SettingsData
        /// when the options dialog is accepted.
        /// </summary>
        private Guid drawingId;
        private BRANONODrawingData drawingData;
        private BRANONODrawingSettings settings;
        /// <summary>
        /// Serialized settings from before editing; DisplayOptions loads them into a
        /// BRANONODrawingSettings as the baseline that MapLayers maps from.
        /// </summary>
        private byte[] oldSettings;
        /// <summary>
        /// Record that new description MText objects are appended to.
        /// </summary>
        private BlockTableRecord modelspace;
        /// <summary>
        /// Fallback source for a description when the product description dictionary has no entry
        /// for the key.
        /// </summary>
        private List<LineItemStatusDetails> details;
        private AQCadEvents aqCadEvents;
        /// <summary>
        /// Its LinkProject event gets this.ipc_LinkProject attached by DisplayOptions.
        /// </summary>
        private ToAQ8IPC ipc;

        /// <summary>
        /// Sets the leader's tag text from the project data linked to its handle. When
        /// addDescription is set, it also builds an MText description, appends it, and stores two
        /// links: leader handle to description handle, and a new uid to the description handle. It
        /// returns quietly if the leader has no usable handle or no project data.
        /// </summary>
        public void UpdateMtagText(MLeader ml, Transaction t, BRANONOPlanSettings tagSettings, bool addDescription)
        {
            ObjectId objId = ml.ObjectId;
            // ToHandle yields a nullable long, and -1 marks an object without a usable handle.
            if (objId.ToHandle() == null || objId.ToHandle() == -1)
            {
                return;
            }

            long handle = (long)objId.ToHandle();
            if (handle == -1)
            {
                return;
            }

            BRANONOProjectData projectData = this.drawingData.GetProjectDataForLeader(handle);
            if (projectData == null)
            {
                return;
            }

            // The tag text is written even when no description follows.
            ml.SetTagText(tagSettings.GenerateTagText(projectData), t);

            if (addDescription)
            {
                string description = string.Empty;

                // The lookup key defaults to the sub line item, or Guid.Empty when there is none.
                Guid descriptionKey = projectData.SubLineItemId ?? Guid.Empty;

                // Block data is looked up by the project data's own Handle, not by the leader's
                // handle.
                BRANONOBlockData blockData = this.drawingData.BlockDataDictionary.HasKey(projectData.Handle) ? this.drawingData.BlockDataDictionary[projectData.Handle] : null;
                // A product id on the block data takes precedence over the sub line item id as the
                // description key.
                if (blockData != null && blockData.ProductId != null)
                {
                    descriptionKey = blockData.ProductId.Value;
                }

                if (this.drawingData.ProductDescriptionDictionary.HasKey(descriptionKey))
                {
                    description = this.drawingData.ProductDescriptionDictionary[descriptionKey].DisplayDescription;
                }
                else
                {
                    // Fallback matches the key against either SubLineItemId or ProdPkey. The
                    // Category of the first match becomes the description, and with no match the
                    // description stays empty and nothing is created.
                    IEnumerable<LineItemStatusDetails> matchingDetails = this.details.Where(p => p.SubLineItemId == descriptionKey || (p.ProdPkey != null && p.ProdPkey.Value == descriptionKey));
                    if (matchingDetails.Any())
                    {
                        description = matchingDetails.First().Category;
                    }
                }

                if (!string.IsNullOrWhiteSpace(description))
                {
                    Extents3d extents = ml.GetContentGeomExtents();
                    // This is 2.5 times the leader text height in drawing units, and it is tripled
                    // again below. For example, a height of 2 with a factor of 1 gives 5 here and
                    // a final MText height of 15.
                    double scaledTextHeight = ml.TextHeight / 2.0 * 5.0 * UnitOfMeasurementConversionLib.GetConversionFactor(this.doc.Database.Insunits);

                    // Width is taken from the leader content extents so the description wraps to
                    // the width of the tag.
                    MText descriptionText = new MText() 
                    { 
                        TextHeight = scaledTextHeight * 3.0,
                        Width = extents.Width(),
                        TextStyleId = ml.TextStyleId, 
                        Contents = description
                    };

                    descriptionText.LayerId = ml.LayerId;
                    descriptionText.Attachment = AttachmentPoint.MiddleCenter; 

                    // The location is set before the text is appended to model space.
                    ml.SetDescriptionLocation(descriptionText);
   
                    this.modelspace.AppendEntity(descriptionText);
                    // Registers the new MText with the transaction so it is committed or discarded
                    // with it.
                    t.AddNewlyCreatedDBObject(descriptionText, true);

                    // A handle is only available once the text has been appended to the database.
                    objId = descriptionText.ObjectId;
                    if (objId.ToHandle() == null || objId.ToHandle() == -1)
                    {
                        return;
                    }

                    long descHandle = (long)objId.ToHandle();
                    if (descHandle == -1)
                    {
                        return;
                    }
 
                    // Keyed by the leader handle, pointing at the description handle, so the
                    // description can be found from its leader.
                    AQXMLeaderToDescriptionLinkData descriptionLink = new AQXMLeaderToDescriptionLinkData(handle)
                    {
                        BRANONODrawingId = this.drawingData.BRANONODrawingId,
                        FileName = this.drawingData.FileName,
                        LinkedHandle = descHandle,
                    };
                    this.drawingData.MLeaderToDescriptionLinkDictionary.SetValue(this.doc, handle, descriptionLink, t);

                    // Each description gets a fresh uid mapped to its handle.
                    Guid uid = Guid.NewGuid();
                    BRANONOUidLinkData link = new BRANONOUidLinkData(descHandle)
                    {
                        BRANONODrawingId = this.drawingData.BRANONODrawingId,
                        FileName = this.drawingData.FileName,
                        Uid = uid,
                    };

                    this.drawingData.UidToHandleDataDictionary.SetValue(this.doc, uid, link, t);
                }
            }
        }

        /// <summary>
        /// Returns true only when the dialog returned true. The drawing version is checked first in
        /// a short open-close transaction. If it is not current, only the LinkProject handler is
        /// attached and false is returned. Otherwise the dialog runs inside a locked transaction,
        /// and tr.Commit is reached only on the save path.
        /// </summary>
        public bool DisplayOptions()
        {
            bool isCurrentVersion;
            using (this.doc.LockDocument())
            using (OpenCloseTransaction octr = this.doc.TransactionManager.StartOpenCloseTransaction())
            {
                isCurrentVersion = this.CheckDrawingVersion(this.doc, octr);
            }

            if (!isCurrentVersion)
            {
                // The handler is attached on this early return as well as after the dialog.
                this.ipc.LinkProject += this.ipc_LinkProject;
                return false;
            }

            Boolean? result = this.doc.LockAndDoTransaction<Boolean?>(
                "display options",
                (tr) =>
                {
                    Boolean? savedValue = null;

                    OptionsWindow opw = null;
                    try
                    {
                        // Layers added for the current settings; combined with layersToMap later
                        // and passed to MapLayers.
                        List<ObjectId> loadedLayerIds = settings.LayerSettings.AddAllDefaultLayersForSettings(this.doc, tr);

                        List<ObjectId> layersToMap = BRANONOPlanSettings.GetAddedLayersForSettings(this.doc.Database, tr);

                        this.settings.GetLayersToMap();
                        opw = new OptionsWindow(this.doc, tr, this.drawingData, this.settings);
                        // Sizes the dialog to 90% of the main window with a 5% margin on each
                        // side. For example, a 1600x900 window at (100,50) gives a 1440x810 dialog
                        // at Left 180, Top 95.
                        System.Windows.Size size = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.DeviceIndependentSize;
                        if (size.IsEmpty == false)
                        {
                            opw.Width = size.Width * 0.9;
                            opw.Height = size.Height * 0.9;
                            System.Windows.Point pt = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.DeviceIndependentLocation;
                            opw.WindowStartupLocation = WindowStartupLocation.Manual;
                            opw.Top = pt.Y + (size.Height * 0.05);
                            opw.Left = pt.X + (size.Width * 0.05);
                        }
                        else
                        {
                            opw.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        }

                        // Blocks until the dialog closes; the result is null, false or true.
                        savedValue = opw.ShowDialog();

                        // Cleanup failures are only logged, so they do not stop saved settings
                        // from being applied.
                        try
                        {
                            opw.ToggleLinkProject(false);
                            // The temporary default table style is erased whether or not the
                            // dialog was saved.
                            ObjectId delId = ScheduleStyleCreation.GetTempDefaultTableStyle(tr, this.doc.Database);
                            tr.GetObject(delId, OpenMode.ForWrite).Erase();
                        }
                        catch (System.Exception ex)
                        {
                            DebugAQDLogging.Instance.Log($"OptionsWindow inner: {ex}");
                        }

                        if (savedValue.GetValueOrDefault() == true)
                        {
                            BRANONODrawingSettings newSettings = opw.DrawingSettings;
                            
                            BRANONODrawingDataController.SettingsData[this.drawingId] = newSettings;

                            // Rebuilds the pre-edit settings from the stored bytes so MapLayers
                            // can compare old with new.
                            BRANONODrawingSettings oldSettings = new BRANONODrawingSettings();
                            oldSettings.Load(this.oldSettings);

                            loadedLayerIds.AddRange(layersToMap);
                            // MapLayers returns layer ids to remove. Each erase is tried on its
                            // own, so one failure does not stop the rest.
                            List<ObjectId> layers = MapLayers(this.doc, this.drawingData, newSettings, tr, oldSettings, null, loadedLayerIds);
                            foreach (var id in layers)
                            {
                                try
                                {
                                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                                }
                                catch
                                {
                                }
                            }

                            if (newSettings != null)
                            {
                                // The dialog's Imported flag is passed on to the validity check.
                                CheckLayerValidity(newSettings, this.doc, tr, null, opw?.Imported == true);
                            }

                            // Unmatched symbols are refreshed and the editor regenerated before
                            // the commit, all within this transaction.
                            this.drawingData.UpdateUnmatchedSymbols(this.doc, tr);
                            this.doc.Editor.Regen();
                            tr.Commit();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any failure while building, showing or applying the dialog is logged and
                        // shown to the user, and is not rethrown.
                        string msg = $"Unable to load the settings editor for the current drawing.{Environment.NewLine}{Environment.NewLine}Error:{Environment.NewLine}{ex}";
                        DebugAQDLogging.Instance.Log(msg);
                        AQDMessageBox.Show("Error displaying settings", msg);
                    }
                    finally
                    {
                        try
                        {
                            // Closing is posted through the dialog's dispatcher. opw is null if
                            // construction failed, hence the null checks.
                            opw?.Dispatcher?.BeginInvokeAction(() =>
                            {
                                opw?.Close();
                            });
                        }
                        catch (System.Exception ex)
                        {
                            DebugAQDLogging.Instance.Log($"OptionsCloseWindowException: {ex}");
                        }
                        finally
                        {
                            opw = null;
                        }
                    }

                    ipc.LinkProject += this.ipc_LinkProject;
                    return savedValue;
                });

            // A null or false result both count as not saved.
            return result == true;
        }

        /// <summary>
        /// Returns false at once when no nested project data is pending. It first syncs, then moves
        /// the picked entities that are synced and resolvable into a new block definition and
        /// inserts one reference to it. Next it attaches a CommandEnded handler and queues -BEDIT
        /// on the block. The return value only says whether the block was found and the editor
        /// queued; the nested data is recorded later, when BCLOSE ends.
        /// </summary>
        public bool CreateNestedBlock(string blockName, List<ObjectId> picked)
        {
            // This local doc is the active document and hides the field. The first transaction
            // below runs on this.doc, while the handler and BEDIT use this local.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            BRANONODrawingData dd = this.drawingData;

            if (this.__nestedProjectData == null || this.__nestedProjectData.Count() == 0)
            {
                return false;
            }


            List<ObjectId> blocks = new List<ObjectId>();


            // Syncing first means the unsynced list read next reflects the state after the sync.
            this.__SyncProject(false);

            // Ids without a handle become -1.
            List<long> pickedHandles = picked.Select(p => p.ToHandle() ?? -1).ToList();
            List<long> unsyncedHandles = this.drawingData.GetUnsyncedProjectDataHandles();

            // Picked entities that are still unsynced, or whose handle no longer resolves to an
            // ObjectId, are left out of the block.
            foreach (long handle in pickedHandles)
            {
                if (unsyncedHandles.Contains(handle))
                {
                    continue;
                }

                var id = this.drawingData.ObjectIdOfHandle(handle);
                if (id == null)
                {
                    continue;
                }

                blocks.Add(id.Value);
            }



            BRANONONestedItemData getNestedItemData(long p)
            {
                return new BRANONONestedItemData()
                {
                    BlockUid = dd.GetUidByHandle(p),
                    ProjectData = dd.GetProjectData(p),
                    BlockData = dd.BlockDataDictionary.HasKey(p) ? dd.BlockDataDictionary[p] : null
                };
            }

            BlockTableRecord btr = null;
            ObjectId addedBlockTableRecordID = ObjectId.Null;
            ObjectId addedBlockReferenceId = ObjectId.Null;
            Guid blockDefinitionId = Guid.NewGuid();

            this.doc.LockAndDoTransaction("CreateNestedBlock", (tr) =>
            {
                ObjectIdCollection blocksToAdd = new ObjectIdCollection(blocks.ToArray());

                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);

                ObjectId layerZero = db.LayerZero;

                btr = new BlockTableRecord
                {
                    Name = blockName,
                    Units = doc.Database.Insunits
                };
                addedBlockTableRecordID = bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                // Moves the collected entities from their current owner into the new block record.
                btr.AssumeOwnershipOf(blocksToAdd);

                // Tags the definition with the new id that the v2 uid link and the nested block
                // data also carry.
                btr.SetNestedBlockDefinitionId(blockDefinitionId, tr);

                IEnumerable<Entity> entities = btr.GetEntities(tr);
                // Starts at MaxValue so the first extents always replace it. The chosen point is
                // the smallest X among the entities' minimum points, with ties broken by smaller
                // Y; for minimum points (5,2), (3,7) and (3,1) it becomes (3,1).
                Point3d position = new Point3d(double.MaxValue, double.MaxValue, 0.0);

                foreach (var item in entities)
                {
                    try
                    {
                        // Reading GeometricExtents can throw for some entities; such entities are
                        // logged and do not affect the chosen point.
                        var extents = item?.GeometricExtents;
                        if (extents != null)
                        {
                            var extentMins = extents.Value.MinPoint;
                            if (extentMins.X < position.X || (extentMins.X == position.X && extentMins.Y < position.Y))
                            {
                                position = item.GeometricExtents.MinPoint;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        FENVALIN.Lib.DebugAQDLogging.Instance.Log($"CreateBlock GeometricExtents error: {ex}");
                    }
                }


                // Shifts every entity by minus the chosen point so that point lands on the block
                // origin. With (3,1) chosen, an entity at (10,4) moves to (7,1).
                foreach (var item in entities)
                {
                    item.UpgradeOpen();
                    item.TransformBy(Matrix3d.Displacement(new Vector3d(-position.X, -position.Y, 0.0)));
                    item.DowngradeOpen();
                }

                // Inserting at the chosen point puts the content back where it was in model space.
                BlockReference newBlockReference = new BlockReference(position, addedBlockTableRecordID);

                btr.Origin = new Point3d(0, 0, 0);

                newBlockReference.LayerId = layerZero;

                addedBlockReferenceId = db.GetModelSpace(tr, true).AppendEntity(newBlockReference);
                tr.AddNewlyCreatedDBObject(newBlockReference, true);

                tr.Commit();
                return true;
            });

            // Runs after every command ends but acts only on BCLOSE, and detaches itself first so
            // it runs once.
            void onCommandEnded(object s, CommandEventArgs ea)
            {
                if (string.Equals("bclose", ea.GlobalCommandName, StringComparison.OrdinalIgnoreCase))
                {
                    doc.CommandEnded -= onCommandEnded;

                    // Built inside the transaction from the pending nested data; it must be read
                    // before that list is cleared at the end of this handler.
                    BRANONONestedBlockData nbd = null;

                    doc.LockAndDoTransaction<bool>("setup dynamic", (tr) =>
                    {
                        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        // Reopens the definition by name for write, replacing the btr captured in
                        // the first transaction.
                        btr = tr.GetObject(bt[blockName], OpenMode.ForWrite) as BlockTableRecord;
                        // IsDynamicBlock is read after the block editor session, when the
                        // definition may have gained dynamic properties.
                        nbd = new BRANONONestedBlockData(blockDefinitionId, this.__nestedProjectData, btr.IsDynamicBlock);

                        var addedBlockReference = tr.GetObject(addedBlockReferenceId, OpenMode.ForWrite) as BlockReference;

                        long handle = addedBlockReference.Handle.Value;

                        Guid uid = Guid.NewGuid();
                        // The reference gets a new uid, stored both on the reference and in the
                        // uid-to-handle dictionary.
                        BRANONOUidLinkData link = new BRANONOUidLinkData(uid, handle);
                        dd.UidToHandleDataDictionary.SetValue(doc, uid, link, tr);
                        addedBlockReference.SetUID(uid, tr);
                        // The v2 link also carries blockDefinitionId, tying this reference to the
                        // definition it was created with.
                        var v2link = new AQXV2UidLinkData()
                        {
                            BRANONODrawingId = this.drawingData.BRANONODrawingId,
                            BlockDefinitionId = blockDefinitionId,
                            FileName = this.drawingData.FileName,
                            Handle = handle,
                            Uid = uid,
                        };

                        dd.V2UidDataDictionary.SetValue(doc, uid, v2link, tr);

                        if (btr.IsDynamicBlock)
                        {
                            var dynDict = new BRANONODynamicPropertiesData(addedBlockReferenceId, addedBlockReference.GetNonAutodeskDynamicProps(tr));

                            this.drawingData.DynamicDataDictionary.SetValue(doc, handle, dynDict, tr);

                            // Only nested references whose uid matches a pending nested project
                            // data entry are considered.
                            var nested = from a in addedBlockReference.GetNestedBlocks(tr)
                                         join b in this.__nestedProjectData on a.GetUID(tr) equals b.BlockUid
                                         select a;

                            // This is a deferred query, so the Visible filter inside the loop
                            // re-reads each nested block after the state has been switched.
                            var visibilityStateData = nested
                                .Select(p => new { Key = p.GetUID(tr), Value = p })
                                .Where(p => p.Key != Guid.Empty && p.Value != null);

                            foreach (DynamicBlockReferenceProperty item in addedBlockReference.DynamicBlockReferencePropertyCollection)
                            {

                                if (item.PropertyTypeCode == 5)
                                {
                                    string origState = $"{item.Value}";

                                    nbd.VisibilityStateProperty = item.PropertyName;

                                    var values = item.GetAllowedValues();
                                    // The property name is recorded even when there are one or no
                                    // allowed states, but no states are added then.
                                    if (values == null || values.Length <= 1)
                                    {
                                        continue;
                                    }

                                    foreach (var visState in item.GetAllowedValues())
                                    {
                                        BRANONOVisibilityProjectStateData vsd = new BRANONOVisibilityProjectStateData();
                                        // Switches the reference to each state in turn and records
                                        // the uids of the nested blocks visible in it. The
                                        // original value is restored afterwards in its string
                                        // form.
                                        item.Value = visState;
                                        vsd.VisibilityStateName = $"{visState}";
                                        vsd.VisibleProjectDataUids = new List<Guid>(visibilityStateData.Where(p => p.Value.Visible).Select(p => p.Key));

                                        nbd.VisibilityStates.Add(vsd);
                                    }

                                    item.Value = origState;

                                }
                            }
                        }


                        // Nested block data is keyed by the handle of the inserted reference.
                        dd.NestedBlocksDictionary.SetValue(doc, addedBlockReferenceId.Handle.Value, nbd, tr);

                        dd.Save(doc, tr, false);

                        tr.Commit();

                        return true;
                    });


                    // Done after the transaction because nbd was built from this list; the project
                    // is then synced again and the creating-block flag cleared.
                    this.__nestedProjectData.Clear();

                    this.__SyncProject(false);

                    this.aqCadEvents.IsCreatingBlock = false;
                }
            }

            // Attached before BEDIT is queued so the handler is in place when BCLOSE ends the
            // session.
            doc.CommandEnded += onCommandEnded;

            // IsCreatingBlock stays true until the BCLOSE handler clears it. The block table
            // indexer throws if the name is missing, and that is reported through the catch below.
            return this.aqCadEvents.LockAndDoTransaction("BELVIVEL BEDIT", (tr) =>
            {
                this.aqCadEvents.IsCreatingBlock = true;
                ObjectId id = ObjectId.Null;

                try
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                    id = bt[blockName];
                    // Queues the command-line form of BEDIT with the block name; it runs after the
                    // current code returns, not inline.
                    doc.SendStringToExecute($"-BEDIT\n{blockName}\n", echoCommand: false, activate: false, wrapUpInactiveDoc: false);
                }
                catch (System.Exception ex)
                {
                    string msg = $"Failed to launch nested block editor for current selection.{Environment.NewLine}{Environment.NewLine}{ex}";
                    AQDMessageBox.Show("Failed to launch nested block editor", msg);
                    DebugAQDLogging.Instance.Log($"{msg}");

                }

                return id != ObjectId.Null;
            });
        }

        /// <summary>
        /// Asks for the name of a new block until a valid, unused name is given. Returns an empty
        /// string when the prompt is cancelled.
        /// </summary>
        private string BlockNameScreen(Database db, Transaction tr, string defaultName)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            string value = string.Empty;

            // Ask for a name
            PromptStringOptions pStrOpts = new PromptStringOptions("\nEnter block name: ");
            // Allow spaces in names
            pStrOpts.AllowSpaces = true;
            // With UseDefaultValue set, an empty reply gives defaultName.
            pStrOpts.DefaultValue = defaultName;
            pStrOpts.UseDefaultValue = true;

            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            bool done = false;
            // Repeats until the prompt is cancelled or a valid, unused, non-blank name is given; a
            // name consisting only of whitespace keeps the loop going.
            while (false == done && string.IsNullOrWhiteSpace(value))
            {
                PromptResult pStrRes = ed.GetString(pStrOpts);
                if (pStrRes.Status != PromptStatus.OK)
                {
                    done = true;
                }
                else
                {
                    try
                    {
                        value = pStrRes.StringResult ?? "";
                        // Throws for an invalid name, which lands in the catch; the false argument
                        // disallows a vertical bar.
                        SymbolUtilityServices.ValidateSymbolName(value, false);
                        // A name already in the block table is rejected and the prompt shown
                        // again.
                        if (bt.Has(value))
                        {
                            ed.WriteMessage("\nThere is already a block with the selected name (" + value + ") in this drawing.");
                            value = string.Empty;
                        }
                    }
                    catch
                    {
                        ed.WriteMessage("\nInvalid block name: " + value);
                        value = string.Empty;
                    }
                }
            }

            return value;
        }
    }
}
