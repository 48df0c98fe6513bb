/*
 * Adds and refreshes tags on a CAD drawing whose links to project data are kept in dictionaries of
 * drawing data keyed by entity handle. It inserts 3D blocks for floor and countertop plan blocks,
 * regenerates leader tag text, links user-placed leaders to project line items fetched over IPC,
 * and runs the auto-tagger for each plan type. Each working method writes its records to the
 * dictionaries, saves the drawing data into the same transaction and then commits that transaction
 * itself. Callers therefore must not commit or reuse the transaction afterwards. ApplyAdvancedTags
 * sets the doc, drawingData and modelspace fields before the tag-text callback reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using FENVALIN.AQ8;
using FENVALIN.Data;
using FENVALIN.Lib;
using FENVALIN.Settings;
using Shared.Cad;

namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        /// <summary>
        /// Returns how many 3D blocks were inserted, walking each sub line item drawing through the
        /// project data records under that sub line item. A record is skipped when it has no block
        /// data, is neither a CAD floor nor a CAD countertop, or already has 3D blocks. Each
        /// inserted block gets a link record, a cloned project data record and a cloned block data
        /// record, all keyed by the new handle.
        /// </summary>
        private static int Insert3dBlocksForProjectData(Document doc, BRANONODrawingData data, BRANONODrawingSettings settings, List<SubLineItem3dDrawing> itemDrawings, Transaction tr)
        {
            // The 3D layer is switched on so the inserted blocks are visible after the regen.
            var layer = tr.GetObject(settings.LayerSettings.Get3dLayer(doc, tr), OpenMode.ForWrite) as LayerTableRecord;
            layer.IsOff = false;

            var count = 0;
            // A null list is treated as empty, so the method still saves, regenerates and commits
            // with a count of 0.
            var drawings = itemDrawings ?? new List<SubLineItem3dDrawing>();
            var projectDataBySubLineItem = data.GetProjectDataBySubLineItemId(false);
            // A non-empty __handlesTo3dTag restricts the run to those handles; otherwise every
            // matching record is processed.
            var onlySelected = __handlesTo3dTag.Any();

            foreach (var drawing in drawings)
            {
                if (!projectDataBySubLineItem.ContainsKey(drawing.SubLineItem)) { continue; }

                foreach (var projectData in projectDataBySubLineItem[drawing.SubLineItem])
                {
                    if (onlySelected && !__handlesTo3dTag.Contains(projectData.Handle)) { continue; }

                    var handle = projectData.Handle;

                    if (!data.BlockDataDictionary.HasKey(handle)) { continue; }
                    if (!data.BlockDataDictionary[handle].DrawingType.IsIn(DrawingType.CadCountertop, DrawingType.CadFloor)) { continue; }
                    // A block that already has 3D blocks is skipped, so running the command again
                    // does not insert duplicates.
                    if (data.Get3dBlocksForBlock(handle, !onlySelected).Any()) { continue; }

                    // If the new object id yields no handle, -1 is used as the key.
                    var newHandle = CadUtil.Insert3dBlockForExisting(doc, data, layer.ObjectId, projectData, drawing, tr).ToHandle().GetValueOrDefault(-1L);

                    var link = new BRANONO3dBlockLink(newHandle)
                    {
                        BRANONODrawingId = data.BRANONODrawingId,
                        FileName = data.FileName,
                        Is3dBlockVisible = true,
                        LinkedPlanHandle = handle
                    };
                    data.Linked3dBlocksDictionary.SetValue(doc, newHandle, link, tr);

                    var newProjectData = new BRANONOProjectData();
                    // The clone keeps the line item details of the plan block, and only the handle
                    // is repointed to the new 3D entity.
                    newProjectData.Clone(projectData);
                    newProjectData.Handle = newHandle;
                    data.ProjectDataDictionary.SetValue(doc, newHandle, newProjectData, tr);

                    if (data.BlockDataDictionary.HasKey(projectData.Handle))
                    {
                        var blockData = new BRANONOBlockData();
                        blockData.Clone(data.BlockDataDictionary[projectData.Handle]);
                        // The copy starts with no auto-tagged leaders or symbols. Its type becomes
                        // Cad3D, so the floor and countertop filter above excludes it on later
                        // runs.
                        blockData.AutoTaggedLeaderTypes.Clear();
                        blockData.AutoTaggedSymbolTypes.Clear();
                        blockData.DrawingType = DrawingType.Cad3D;
                        blockData.Handle = newHandle;
                        data.BlockDataDictionary.SetValue(doc, newHandle, blockData, tr);
                    }

                    count++;
                }
            }

            // In a full run that inserted nothing, the 3D layer is marked hidden when no
            // undeleted, visible 3D link remains.
            if (count < 1 && !__handlesTo3dTag.Any())
            {
                if (!data.Linked3dBlocksDictionary.ReadOnlyDictionary.Values.Any(p => !p.IsDeleted && p.Is3dBlockVisible))
                {
                    data.Is3dLayerVisible = false;
                }
            }

            // The drawing data is saved before the commit so that its dictionary changes become
            // part of this transaction.
            data.Save(doc, tr, false);
            tr.TransactionManager.QueueForGraphicsFlush();
            doc.Editor.Regen();
            tr.Commit();

            // The waiting window is completed only after the commit and regen have finished.
            if (__3dWaitingWindow != null) { __3dWaitingWindow.Complete(); }

            return count;
        }

        private static IEnumerable<AQXMLeaderData> GetLeaderDataForBlock(BRANONODrawingData dd, long handle) => dd.GetAllLeaderDataForBlock(handle);

        /// <summary>
        /// A detail without a project id is compared as Guid.Empty. Reading .Value requires the
        /// active drawing to have a project id, because .Value on an empty nullable throws.
        /// </summary>
        private static bool IsForActiveProject(DrawingDetails details, BRANONODrawingData activedd) => (details.ProjectId ?? Guid.Empty) == activedd.BRANONOProjectId.Value;

        /// <summary>
        /// A false toggle state for the plan means its layer is off.
        /// </summary>
        private static bool IsLayerToggledOff(BRANONODrawingData dd, LeaderPlanTypes plan) => !dd.GetLayerToggleState(plan);

        /// <summary>
        /// Regenerates the text of each listed leader from its plan type's settings and its linked
        /// project data. Handles that resolve to no object, or to an object that is not an MLeader,
        /// are skipped. It commits the transaction and returns true in every case.
        /// </summary>
        private static bool UpdateLeaderTags(Document doc, BRANONODrawingData dd, BRANONODrawingSettings settings, List<long> leadersToUpdate, Transaction tr)
        {
            foreach (var leaderHandle in leadersToUpdate)
            {
                var leaderData = dd.GetMLeaderData(leaderHandle);
                var projectData = dd.GetProjectDataForLeader(leaderData.Handle);

                var tagText = settings.PlanSettings[leaderData.LeaderPlanType].GenerateTagText(projectData);
                var leaderObjectId = leaderHandle.ToObjectId(doc);

                if (leaderObjectId == ObjectId.Null) { continue; }

                var mleader = tr.GetObject(leaderObjectId, OpenMode.ForWrite) as MLeader;

                if (mleader != null) { mleader.SetTagText(tagText, tr); }
            }

            tr.Commit();

            return true;
        }

        /// <summary>
        /// Lets CustomMLeaderAdder handle placing the leader and passes it linkLeader, which
        /// receives the new leader's id. The result comes from AddMleader.
        /// </summary>
        private bool AddCustomTags(Document doc, Editor ed, BRANONODrawingData dd, BRANONODrawingSettings settings, LeaderPlanTypes tagType, Guid drawingId, BRANONOPlanSettings planSettings, Guid? projectId, ToAQ8IPC ipc, BRANONOPlanSettings plan, BRANONOAdvancedTagSettings advancedTagSettings, Transaction tr)
        {
            // Links one placed leader. It turns the plan layer on, gives the leader a UID mapped
            // to its handle, and resolves the tag text to a line item. It then records the leader
            // as a custom tag and can add a description MText. The transaction is committed inside
            // this callback, and the return is true only when project data was resolved.
            bool linkLeader(ObjectId mlId)
            {
                BRANONOProjectData projectData = null;
                dd.SetLayerToggleState(tagType, true);
                SetToggledLayerState(doc, settings, dd.PlanVisibility, tagType, tr);

                var category = string.Empty;
                var mleader = tr.GetObject(mlId, OpenMode.ForWrite) as MLeader;

                var leaderHandle = mleader.ObjectId.ToHandle().GetValueOrDefault(-1L);
                var uid = Guid.NewGuid();
                mleader.SetUID(uid, tr);
                dd.UidToHandleDataDictionary.SetValue(doc, uid, new BRANONOUidLinkData(uid, leaderHandle), tr);

                // Missing tag text becomes empty, and the plan settings extract the line item
                // number from the text.
                var tagText = mleader.GetTagText(tr) ?? "";
                tagText = planSettings.GetLineItemFromTagText(tagText);

                if (projectId.HasValue)
                {
                    // Only non-accessory items whose number equals the extracted text exactly
                    // count as matches.
                    var matches = ipc.GetLineItemDetails(projectId.Value)
                        .Where(p => !p.IsAccessory)
                        .Where(r => r.LineItemNumber == tagText)
                        .ToList();

                    // With no non-spare match, only a structural tag creates a custom line item
                    // with quantity 1. Spare items with that number are removed first. Other plan
                    // types just report the miss and leave projectData null.
                    if (!matches.Any(r => !r.IsSpare))
                    {
                        if (tagType == LeaderPlanTypes.Structural)
                        {
                            foreach (var spare in matches.Where(r => r.IsSpare).ToList())
                            {
                                ipc.RemoveLineItem(projectId.Value, spare.LineItemId);
                            }

                            ed.WriteMessage("\nNo line items with that number in the project. Adding custom item.");
                            ed.WriteMessage("\n");

                            var result = ed.GetString("What is the category?");
                            // A cancelled or failed prompt leaves the category null.
                            category = result.Status == PromptStatus.OK ? result.StringResult : null;

                            var added = ipc.AddCustomLineItem(projectId.Value, tagText, 1, category);
                            projectData = new BRANONOProjectData(mleader.ObjectId, projectId, added.LineItemId, added.SubLineItemId, added.LineItemNumber, false, true);
                        }
                        else
                        {
                            ed.WriteMessage("\nNo line items with that number in the project. ");
                        }
                    }
                    else if (matches.Where(r => !r.IsSpare).Skip(1).Any())
                    {
                        ed.WriteMessage("\nThere is more than one matching line item with that number in the project.");
                        projectData = null;
                    }
                    else
                    {
                        var match = matches.First(r => !r.IsSpare);
                        category = match.Category;
                        projectData = new BRANONOProjectData(mleader.ObjectId, projectId, match.LineItemId, match.SubLineItemId, match.LineItemNumber, false, true);
                    }
                }
                else
                {
                    // Without a project, the record carries only the tag text as its line item
                    // number.
                    projectData = new BRANONOProjectData(mleader.ObjectId, null, null, null, tagText, null, false);
                }

                // The leader data is stored even when no project data was found, so the leader
                // stays registered as a custom tag.
                var leaderData = new AQXMLeaderData(mleader)
                {
                    BRANONODrawingId = drawingId,
                    FileName = settings.FileName,
                    LeaderPlanType = tagType,
                    MLeaderId = Guid.NewGuid()
                };
                dd.CustomTagMLeaderDataDictionary.SetValue(doc, leaderData.Handle, leaderData, tr);

                // Text that still has content once the TAGNUMBER placeholder is removed is
                // regenerated from the plan's format.
                if (projectData != null && !string.IsNullOrWhiteSpace(tagText.Replace("TAGNUMBER", "")))
                {
                    tagText = plan.GenerateTagText(projectData);
                    mleader.SetTagText(tagText, tr);
                }

                if (projectData != null)
                {
                    // Text that is empty or only the placeholder is replaced by the line item
                    // number. For example, "TAGNUMBER" is empty after removal, so the tag shows
                    // the item's number.
                    if (string.IsNullOrWhiteSpace(tagText.Replace("TAGNUMBER", "")))
                    {
                        tagText = projectData.LineItemNumber;
                        mleader.SetTagText(tagText, tr);
                    }

                    dd.CustomTagProjectDataDictionary.SetValue(doc, leaderData.Handle, projectData, tr);

                    if (advancedTagSettings.IncludeDescription)
                    {
                        var description = string.Empty;
                        var blockData = dd.BlockDataDictionary.HasKey(projectData.Handle) ? dd.BlockDataDictionary[projectData.Handle] : null;
                        // The description is looked up by the block's product id, then by the sub
                        // line item id, then by Guid.Empty.
                        var productId = blockData?.ProductId ?? projectData.SubLineItemId ?? Guid.Empty;

                        if (dd.ProductDescriptionDictionary.HasKey(productId))
                        {
                            description = dd.ProductDescriptionDictionary[productId].DisplayDescription;
                        }

                        // When no product description exists, the category from the prompt or from
                        // the matched item is used.
                        if (string.IsNullOrWhiteSpace(description) && !string.IsNullOrWhiteSpace(category))
                        {
                            description = category;
                        }

                        if (!string.IsNullOrWhiteSpace(description))
                        {
                            var modelspace = doc.Database.GetModelSpace(tr, true);
                            var extents = mleader.GetContentGeomExtents();

                            // The text height is 15 times the leader text height, halved and
                            // unit-scaled. For example, a leader height of 4 with a factor of 1
                            // gives 15 × 4 / 2 = 30. The width follows the leader's content
                            // extents.
                            var descriptionText = new MText
                            {
                                TextHeight = 15d * mleader.TextHeight / 2d * UnitOfMeasurementConversionLib.GetConversionFactor(doc.Database.Insunits),
                                Width = GeometryUtils.Width(extents),
                                TextStyleId = mleader.TextStyleId,
                                Contents = description
                            };
                            descriptionText.LayerId = mleader.LayerId;
                            descriptionText.Attachment = AttachmentPoint.MiddleCenter;

                            mleader.SetDescriptionLocation(descriptionText);
                            modelspace.AppendEntity(descriptionText);
                            tr.AddNewlyCreatedDBObject(descriptionText, true);

                            var descriptionHandle = descriptionText.ObjectId.ToHandle();
                            // The leader-to-description link and the description's UID are
                            // recorded only when the new MText has a valid handle other than -1.
                            if (descriptionHandle.HasValue && descriptionHandle.Value != -1L)
                            {
                                var descriptionLink = new AQXMLeaderToDescriptionLinkData(leaderHandle)
                                {
                                    BRANONODrawingId = dd.BRANONODrawingId,
                                    FileName = dd.FileName,
                                    LinkedHandle = descriptionHandle.Value
                                };
                                dd.MLeaderToDescriptionLinkDictionary.SetValue(doc, leaderHandle, descriptionLink, tr);

                                var descriptionUid = Guid.NewGuid();
                                var uidLink = new BRANONOUidLinkData(descriptionHandle.Value)
                                {
                                    BRANONODrawingId = dd.BRANONODrawingId,
                                    FileName = dd.FileName,
                                    Uid = descriptionUid
                                };
                                dd.UidToHandleDataDictionary.SetValue(doc, descriptionUid, uidLink, tr);
                            }
                        }
                    }
                }

                dd.Save(doc, tr, false);
                tr.Commit();

                CheckLinkStatus();

                return projectData != null;
            }

            return new CustomMLeaderAdder(doc, planSettings, tr).AddMleader(tr, linkLeader);
        }

        /// <summary>
        /// Sets the visibility of each requested plan layer, then runs the auto-tagger for each
        /// visible plan other than Details. When tagSymbols is set, utility connections are
        /// processed first. Afterwards the drawing data is saved, the transaction is committed and
        /// the link status is checked, and the method returns true.
        /// </summary>
        private bool ApplyAdvancedTags(Document doc, BRANONODrawingData dd, BRANONODrawingSettings settings, LeaderPlanTypes[] tagTypes, bool tagSymbols, List<LineItemUtils> utils, LeaderPlanTypes[] symbolsToGet, bool isUntaggingAll, bool isTaggingAll, Transaction tr)
        {
            if (tagSymbols)
            {
                var connectionData = AutoTagger.GetNeededConnectionDetails(doc, dd, settings, utils, symbolsToGet, tr);
                dd.ProcessUtilityConnections(connectionData, doc, tr);
            }

            var advancedTagData = dd.AdvancedTagDataDictionary.ReadOnlyDictionary.Values.ToList();
            // The dictionary is marked changed so that the save at the end writes it.
            dd.AdvancedTagDataDictionary.MarkChanged();

            var wallLayerIds = settings.LayerSettings.GetWallLayerIds(doc, tr);
            // UpdateMtagText reads the drawing and model space of the work in hand
            this.doc = doc;
            this.drawingData = dd;
            this.modelspace = doc.Database.GetModelSpace(tr, true);

            var structuralLeaderName = settings.PlanSettings[LeaderPlanTypes.Structural].LeaderLayerName;
            // If the structural leader layer named in settings does not exist in the drawing, the
            // plan's default tag layer name is used instead. GetLayerId is also given a fallback
            // factory for the default leader layer.
            if (!doc.Database.GetLayers(tr).Any(p => p.Name == structuralLeaderName))
            {
                structuralLeaderName = settings.PlanSettings[LeaderPlanTypes.Structural].DefaultTagLayer;
            }

            // Yields the undeleted connection settings whose attribute matches the tag.
            IEnumerable<BRANONOConnectionSettings> getConnectionSettings(BRANONOPlanSettings setting, string tag) =>
                settings.ConnectionSettings.ReadOnlyDictionary.Values.Where(p => !p.IsDeleted && p.DoesAttributeMatch(tag));

            ObjectId getDefaultLeaderLayer() => CadUtil.GetDefaultStructureLeaderLayer(doc.Database, tr);

            foreach (var plan in tagTypes)
            {
                // Untag-all forces the plan hidden, and tag-all forces it visible. Otherwise the
                // current toggle flips: a plan that is on becomes hidden and is not tagged.
                var isVisible = !isUntaggingAll && (isTaggingAll || !dd.GetLayerToggleState(plan));
                dd.SetLayerToggleState(plan, isVisible);
                SetToggledLayerState(doc, settings, dd.PlanVisibility, plan, tr);

                // The Details plan has its visibility set but is never auto-tagged.
                if (!isVisible || plan == LeaderPlanTypes.Details) { continue; }

                dd.SetLayerToggleState(plan, true);
                settings.PlanSettings.MarkChanged();

                var tagSettings = settings.PlanSettings[plan];

                if (tagSettings == null) { continue; }

                // Elevation and side-view plans are tagged the same way as structural ones.
                var isStructuralPlan = plan.IsIn(LeaderPlanTypes.Structural, LeaderPlanTypes.Elevation, LeaderPlanTypes.SideView);
                var addDescription = tagSettings.AdvancedTagSettings?.IncludeDescription ?? false;

                var autoTagger = new AutoTagger(doc, tagSettings, dd, doc.GetLayerId(structuralLeaderName, tr, getDefaultLeaderLayer), wallLayerIds, tr);

                // Supplied utils replace the auto-tagger's own only when the list is non-empty.
                if (utils != null && utils.Any()) { autoTagger.LineItemUtils = utils; }

                autoTagger.AdvancedTagAQBlocks(isStructuralPlan, tagSettings.AdvancedTagSettings, advancedTagData, getConnectionSettings,
                    (mleader, transaction) => UpdateMtagText(mleader, transaction, tagSettings, addDescription), tr);
            }

            // Filtered layer visibility is applied when exactly one of tag-all and untag-all is
            // set. When both are set, every plan was hidden above and this step is skipped.
            if (isTaggingAll != isUntaggingAll)
            {
                SetAllFilteredLayersVisibility(doc, settings, dd.PlanVisibility, tr);
            }

            dd.Save(doc, tr, true);
            tr.Commit();

            CheckLinkStatus();

            return true;
        }
    }
}
