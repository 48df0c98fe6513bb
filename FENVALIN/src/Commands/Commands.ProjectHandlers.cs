using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using FENVALIN.AQ8;
using FENVALIN.Controllers;
using FENVALIN.Data;
using FENVALIN.Settings;
using FENVALIN.UI;
using FENVALIN.Validation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Markup;
using FENVALIN.Lib;
using static FENVALIN.AQ8.ToAQ8IPC;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Shared.Cad;


namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        private void ipc_OpenDrawing(object sender, OpenDrawingEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense)
            {
                // The handler only queues the work. Everything that touches documents runs later
                // on the dispatcher of __syncControl, and the IPC call returns at once.
                ToAQ8IPC.__syncControl.Dispatcher.BeginInvoke(() =>
                {
                    if (e.Request != null && e.Request.DrawingData != null && Application.DocumentManager != null)
                    {
                        var odd = e.Request.DrawingData;
                        var docs = Application.DocumentManager.OfType<Document>().Where(p => p.__ValidDoc()).ToList();
                        // With no document open, the request is recorded under its file path
                        // before the drawing is opened or created. A repeated request for the same
                        // path replaces the earlier entry.
                        if (Application.DocumentManager.Count < 1)
                        {
                            lock (_opening_drawings_list_lock)
                            {
                                if (__opening_drawings_list.ContainsKey(odd.FilePath))
                                    __opening_drawings_list[odd.FilePath] = odd;
                                else
                                    __opening_drawings_list.Add(odd.FilePath, odd);
                            }

                            // A path that is blank or points to no existing file produces a new
                            // empty drawing instead.
                            if (!string.IsNullOrWhiteSpace(odd.FilePath) && File.Exists(odd.FilePath))
                                Application.DocumentManager.Open(odd.FilePath, false);
                            else
                                Application.DocumentManager.Add(string.Empty);
                        }
                        else
                        {
                            // Drawings already open are matched by full path, ignoring case. If a
                            // match is found, nothing is done.
                            bool isOpen = docs.Any(p => p.Name?.Equals(odd.FilePath, StringComparison.OrdinalIgnoreCase) == true);

                            if (!isOpen)
                            {
                                // A missing cloud id is replaced with a new random Guid, which
                                // cannot match any stored cloud id, so the lookup can only miss.
                                var drawingData = BRANONODrawingDataController.Instance.GetDrawingDataByCloudId(odd.CloudDrawingID ?? Guid.NewGuid());
                                // This second check catches a drawing that is open under the file
                                // name stored for its cloud id, even when the requested path
                                // differs.
                                var isDrawingFileNameOpen = docs.Any(p => p.Name?.Equals(drawingData?.FileName, StringComparison.OrdinalIgnoreCase) == true);

                                if (!isDrawingFileNameOpen)
                                {
                                    // A blank path creates an empty drawing and records nothing,
                                    // because the list is keyed by path.
                                    if (string.IsNullOrWhiteSpace(odd.FilePath))
                                    {
                                        Application.DocumentManager.Add(string.Empty);
                                        return;
                                    }

                                    lock (_opening_drawings_list_lock)
                                    {
                                        if (__opening_drawings_list.ContainsKey(odd.FilePath))
                                            __opening_drawings_list[odd.FilePath] = odd;
                                        else
                                            __opening_drawings_list.Add(odd.FilePath, odd);
                                    }

                                    if (!string.IsNullOrWhiteSpace(odd.FilePath) && File.Exists(odd.FilePath))
                                        Application.DocumentManager.Open(odd.FilePath, false);
                                    else
                                        Application.DocumentManager.Add(string.Empty);
                                }
                            }
                        }
                    }

                });
            }
        }

        private void ipc_ActivateDrawing(object sender, ActivateDrawingEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense)
            {
                __syncControl.Dispatcher.BeginInvoke(() =>
                {
                    BRANONODrawingData drawingData = null;

                    try
                    {
                        // Cloud ids and project ids are looked up in different ways. Any exception
                        // from the lookup is treated the same as a drawing that was not found.
                        drawingData = e.Request.drawingIdType switch
                        {
                            DrawingIdType.Cloud =>
                                BRANONODrawingDataController.Instance.GetDrawingDataByCloudId(e.Request.drawingId),
                            _ =>
                                BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.Request.drawingId)
                        };
                    }
                    catch { }

                    if (drawingData != null)
                    {
                        // Project-id requests reset IsInitialized before the drawing is fetched;
                        // cloud-id requests keep the current state.
                        if (e.Request.drawingIdType != DrawingIdType.Cloud)
                            drawingData.IsInitialized = false;

                        drawingData.GetDrawing(true);
                    }
                    else
                    {
                        // When no data is found, a new empty drawing is opened instead.
                        Application.DocumentManager.Add(string.Empty);
                    }
                });
            }
        }

        private void ipc_ZoomToSchedule(object sender, ZoomToScheduleEventArgs e)
        {
            // An empty project id is ignored, as is a request without a valid license.
            if (Validation.Validation.Instance.HasValidLicense && e != null && e.ProjectId != Guid.Empty)
            {
                // find drawing by prj id
                var data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.ProjectId);
                // When no data is found, the settings are looked up with Guid.Empty; the null
                // checks below reject that case.
                var settings = BRANONODrawingDataController.SettingsData[data?.BRANONODrawingId ?? Guid.Empty];
                // Falls back to the active document when the project has no drawing.
                var doc = data?.GetDrawing() ?? Application.DocumentManager.MdiActiveDocument;

                // The lookups run on the calling thread. Only the selection and zoom are queued to
                // the dispatcher.
                if (data != null && settings != null && doc != null && doc.__ValidDoc())
                {
                    __syncControl.Dispatcher.BeginInvoke(() =>
                    {
                        doc.LockAndDoTransaction("ipc_ZoomToSchedule", delegate (Transaction tr)
                        {
#if OTHER_VERSION // left out of the build: a schedule view model from another version (README)
                            var schedulesPaneView = ScheduleTablesView.Instance;
                            ObjectId? scheduleTableId = null;
                            ScheduleView schedule = null;

                            try
                            {
                                // A missing schedule entry throws into the catch. scheduleTableId
                                // is still null at that point, so nothing is selected or zoomed.
                                var scheduleData = data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle];
                                var view = scheduleData.GetView();

                                if (view != null)
                                    schedule = schedulesPaneView.GetAdditionalView(view);

                                scheduleTableId = schedule?.ViewModel?.TableId;

                                using (var blockIdsForFilter = new ObjectIdCollection() { scheduleData.GetBlock().ObjectId })
                                {
                                    var visibleBlockIds = schedule?.DataViewModel?.GetVisibleBlockIds(blockIdsForFilter);

                                    // An empty array clears the implied selection when no visible
                                    // blocks are found.
                                    doc.Editor.SetImpliedSelection(visibleBlockIds?.ToArray() ?? new ObjectId[] { });
                                }

                                // When nothing in the schedule is selected but its table is known,
                                // the table itself is selected and zoomed to.
                                if (!(schedule?.DataViewModel?.SelectedIds?.Count() > 0) && scheduleTableId.HasValue)
                                {
                                    doc.Editor.SetImpliedSelection(new ObjectId[] { scheduleTableId.Value });
                                    doc.Editor.Zoom(new ZoomWindow(0.7));
                                    doc.Editor.Zoom(new ZoomScaled(1));
                                }
                                else
                                    doc.Editor.Zoom(new ZoomWindow(0.7));
                            }
                            catch
                            {
                                if (scheduleTableId.HasValue)
                                {
                                    doc.Editor.SetImpliedSelection(new ObjectId[] { scheduleTableId.Value });
                                    doc.Editor.Zoom(new ZoomWindow(0.7));
                                    doc.Editor.Zoom(new ZoomScaled(1));
                                }
                            }

                            // The transaction is committed even after the catch, since only
                            // selection and view state change here.
                            tr.Commit();
#else
                            // the schedule tables of this version are those the drawing data records
                            ZoomToHandlesList(doc, tr, data.AdvancedScheduleDataDictionary.ReadOnlyDictionary.Where(p => !p.Value.IsDeleted).Select(p => p.Key));
#endif
                        });
                    });
                }
            }
        }

        private void ipc_DrawNewSchedule(object sender, DrawScheduleEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense)
            {
                if (e?.ScheduleData != null)
                {
                    var data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.ScheduleData.ProjectId);
                    var settings = BRANONODrawingDataController.SettingsData[data?.BRANONODrawingId ?? Guid.Empty];
                    var doc = data?.GetDrawing() ?? Application.DocumentManager.MdiActiveDocument;

                    if (data != null && settings != null && doc.__ValidDoc())
                    {
                        __syncControl.Dispatcher.BeginInvoke(() =>
                        {
#if OTHER_VERSION // left out of the build: a schedule view model from another version (README)
                            settings.ScheduleType = (ScheduleTypes)e.ScheduleData.ScheduleType;
                            var schedulesPaneView = ScheduleTablesView.Instance;
                            var viewHandle = data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].View;
                            var scheduledData = data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].GetView();
                            ScheduleView schedule = null;

                            if (scheduledData != null)
                                schedule = schedulesPaneView.GetAdditionalView(scheduledData);
                            if (e.ScheduleData == null && schedule != null)
                            {
                                doc.LockAndDoTransaction("ipc_DrawNewSchedule-Remove", delegate (Transaction tr)
                                {
                                    schedulesPaneView.ScheduleViewDictionary.Remove(schedule.ViewModel.TableId);
                                    data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].Remove(doc, tr);
                                    tr.Commit();
                                });
                            }
                            else
                            {
                                doc.LockAndDoTransaction("ipc_DrawNewSchedule-Shared", delegate (Transaction tr)
                                {
                                    try
                                    {
                                        (data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].View as ScheduleView)?.ViewModel?.Scheduler?.UpdateForeignKeySingle(doc, tr);

                                        // Only modes 0 and 1 are kept. Any value of 2 or more maps
                                        // to 0, and so does a null ScheduleData or ScheduleMode,
                                        // because the comparison is then false. For example, mode
                                        // 3 becomes 0.
                                        settings.LineItemSortingStyle = (LineItemSortingStyle)(e?.ScheduleData?.ScheduleMode < 2 ? e.ScheduleData.ScheduleMode : 0);
                                        settings.LabelFontName = e.ScheduleData.FontFamilyName;
                                        settings.HideFireRatingLabel = e.ScheduleData.FireRatingHideMode;
                                        settings.ToggleByAssemblyView = false;

                                        BRANONOBlockData blockData = null;

                                        // Resolves the block data once and caches it. The
                                        // BlockDataId handle is tried first, and CopiedBlockDataId
                                        // is used when that handle does not resolve to an object
                                        // in this drawing.
                                        BRANONOBlockData GetBlockData()
                                        {
                                            if (blockData != null)
                                                return blockData;
                                            else
                                            {
                                                var blockId = new Handle(data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].BlockDataId).ToObjectId(data.GetDrawing().Database);
                                                if (blockId == ObjectId.Null)
                                                    blockId = new Handle(data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].CopiedBlockDataId).ToObjectId(data.GetDrawing().Database);

                                                return (blockData = data.BlockDataDictionary.GetOrDefault(blockId.Handle.Value));
                                            }
                                        }

                                        // isDialog is passed by value, so AddScheduleView always
                                        // receives true here.
                                        bool isDialog = true;

                                        void setDetails()
                                        {
                                            var blockData = GetBlockData();
                                            var schedulerWrapper = new ScheduleTypeSetting();
                                            schedulerWrapper.StartingOrderNumber = e.ScheduleData.LineItemSortOrder;
                                            // These casts throw when a nullable field is null.
                                            // setDetails is only called inside an empty catch, so
                                            // one missing field stops the remaining settings and
                                            // the defaults are left as they were.
                                            schedulerWrapper.ShowQuantityPerBlock = (bool)e?.ScheduleData?.ShowQtyPerBlock;
                                            schedulerWrapper.ShowArchitectNumber = (bool)e?.ScheduleData?.AssignArchitectDesignationNumbers;
                                            schedulerWrapper.ShowHusheryRating = (bool)e?.ScheduleData?.ShowHusheryRating;
                                            schedulerWrapper.ShowTaggedCustomTags = (bool)e?.ScheduleData?.ShowTagsOnSchedule;
                                            schedulerWrapper.ShowDescription = (bool)e?.ScheduleData?.ShowDescription;
                                            schedulerWrapper.CombineLikeBlocks = (bool)e?.ScheduleData?.CombineLikeBlockDescriptions;
                                            schedulerWrapper.DescriptionMode = (BRANONOScheduleDescriptionMode)(int)e?.ScheduleData?.ScheduleDescriptionMode;
                                            // A sort order of -1 or higher means ascending; for
                                            // example, -2 gives descending.
                                            schedulerWrapper.AlphaSortAsc = e.ScheduleData.LineItemSortOrder >= -1;
                                            schedulerWrapper.AttributeModeString = e?.ScheduleData?.CustomAttribute;
                                            schedulerWrapper.ShowAssembly = e?.ScheduleData?.ShowAssemblyDescription ?? false;
                                            schedulerWrapper.Level = (int)e?.ScheduleData?.ParentLevel;
                                            schedulerWrapper.ShowConnectionName = (bool)e?.ScheduleData?.ShowConnectionName;
                                            // Connection grouping is applied only when the
                                            // resolved block is a connection.
                                            schedulerWrapper.ShowConnectionGrouping = blockData?.IsConnection == true && (e?.ScheduleData?.ShowConnectionGrouping ?? false);
                                            schedulerWrapper.ShowCustomTag = (CustomTag)e?.ScheduleData?.CustomTag;
                                            schedulerWrapper.ShowHushTestData = (bool)e?.ScheduleData?.ShowHushProductTestNumbers;
                                            schedulerWrapper.ShowLLILsorPrice = (bool)e?.ScheduleData?.ShowLLILsorPrice;
                                            schedulerWrapper.ItemDescriptionFontSize = (double)e?.ScheduleData?.ItemDescriptionFontSize;
                                            schedulerWrapper.AttributeDataWrappers = e?.ScheduleData?.AttributeDataWrappers ?? null;

                                            settings.ScheduleTypeSettings.SetDefault(schedulerWrapper);
                                        }

                                        // Removes the existing view and resets
                                        // BillOfMaterialsHandle to 0 before saving, so every later
                                        // dictionary lookup in this transaction uses key 0.
                                        // Failures here, such as having no existing schedule, are
                                        // ignored and the new view is still built.
                                        try
                                        {
                                            schedulesPaneView.ScheduleViewDictionary.Remove(schedule.ViewModel.TableId);
                                            settings.BillOfMaterialsHandle = default(long);
                                            data.Save(doc, tr);
                                            data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].BlockDataId = 0;
                                        }
                                        catch { }


                                        // The sorting style selects which scheduler view model is
                                        // built. The inner switch on viewHandle has only a discard
                                        // arm, so it does not change the result.
                                        var (view, clonedData) = settings.LineItemSortingStyle switch
                                        {
                                            LineItemSortingStyle.SortByLevels =>
                                                viewHandle switch
                                                {
                                                    _ =>
                                                        (schedulesPaneView.AddScheduleView<ScheduleView, ScheduleViewModel, LevelSchedulerVM>((data, settings) =>
                                                        {
                                                            // The view data is committed only if it was not
                                                            // erased, and a null return reports failure to
                                                            // AddScheduleView. Failures in setDetails do not
                                                            // stop the commit.
                                                            var _data = data.BeginTransaction<ScheduleViewModel>();

                                                            try
                                                            {
                                                                setDetails();
                                                            }
                                                            catch { }

                                                            try
                                                            {
                                                                if (!_data.IsErased)
                                                                    data.EndTransaction(_data);
                                                                else
                                                                    return null;
                                                            }
                                                            catch
                                                            {
                                                                return null;
                                                            }

                                                            return _data;
                                                        }, true, isDialog), true)
                                                }
                                    ,
                                            LineItemSortingStyle.SortByFieldNumber =>
                                                 viewHandle switch
                                                 {
                                                     _ =>
                                                         (schedulesPaneView.AddScheduleView<ScheduleView, ScheduleViewModel, FieldNumberSchedulerVM>((data, settings) =>
                                                         {
                                                             var _data = data.BeginTransaction<ScheduleViewModel>();

                                                             try
                                                             {
                                                                 setDetails();
                                                             }
                                                             catch { }

                                                             try
                                                             {
                                                                 if (!_data.IsErased)
                                                                     data.EndTransaction(_data);
                                                                 else
                                                                     return null;
                                                             }
                                                             catch
                                                             {
                                                                 return null;
                                                             }
                                                             return _data;
                                                         }, true, isDialog), true)
                                                 }
                                     ,
                                            _ =>
                                                viewHandle switch
                                                {
                                                    _ =>
                                                        (schedulesPaneView.AddScheduleView<ScheduleView, ScheduleViewModel, AlphaScheduler>((data, settings) =>
                                                        {
                                                            var _data = data.BeginTransaction<ScheduleViewModel>();

                                                            try
                                                            {
                                                                setDetails();
                                                            }
                                                            catch { }

                                                            try
                                                            {
                                                                if (!_data.IsErased)
                                                                    data.EndTransaction(_data);
                                                                else
                                                                    return null;
                                                            }
                                                            catch
                                                            {
                                                                return null;
                                                            }

                                                            return _data;
                                                        }, true, isDialog), true)
                                                }
                                        };

                                        isDialog = false;
                                        // If no view was built, clone is null. BlockDataId then
                                        // becomes 0 and the view is stored under ObjectId.Null.
                                        var clone = view?.CloneView(doc, data, clonedData, tr);

                                        // Constructing a Handle from a long and reading Value back
                                        // returns the same number, so this stores the clone
                                        // block's raw handle.
                                        data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].BlockDataId = new Handle(clone?.DataViewModel?.Block?.ObjectId.Handle.Value ?? 0).Value;
                                        schedulesPaneView.ScheduleViewDictionary[clone?.ViewModel?.TableId ?? ObjectId.Null] = clone;


                                        if (data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle] != null)
                                            data.BRANONOScheduleDetails.DetailsDictionary[settings.BillOfMaterialsHandle].View = clone?.ViewModel?.TableId ?? default;

                                        clone?.DataViewModel?.Attach(clone?.ViewModel?.TableId ?? ObjectId.Null, clone?.DataViewModel?.Block?.Id ?? ObjectId.Null, doc, data, tr);
                                        tr.Commit();
                                    }
                                    catch
                                    {
                                        tr.Abort();
                                    }
                                });
                            }

                            // These refreshes run whether the schedule was drawn, removed or
                            // aborted.
                            SchedulesAvailable.Instance.Refresh();
                            ScheduleLabelSetting.Instance.Refresh(doc);
#else
                            // the schedule tables of this version are drawn by DynamicScheduleGen
                            doc.LockAndDoTransaction("ipc_DrawNewSchedule", tr => new DrawScheduleRequest { e = e, settings = settings, doc = doc, data = data }.Draw(tr));
#endif
                            CheckLinkStatus();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// One schedule request, as the schedule builder (Draw, Commands.ScheduleRequest) works on it.
        /// </summary>
        private sealed partial class DrawScheduleRequest
        {
            internal DrawScheduleEventArgs e;
            internal BRANONODrawingSettings settings;
            internal Document doc;
            internal BRANONODrawingData data;
        }

        private void ipc_UnlinkProject(object sender, UnlinkProjectEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense)
            {
                __syncControl.Dispatcher.BeginInvoke(() =>
                {
                    __UnlinkActiveDrawingFromProject(false);
                });
            }
        }

        private void ipc_LinkProject(object sender, LinkProjectEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense)
            {
                __syncControl.Dispatcher.BeginInvoke(() =>
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;

                    if (doc.__ValidDoc())
                    {
                        // Data is found by file name first, and by the id taken from the command
                        // context otherwise.
                        BRANONODrawingData data = BRANONODrawingDataController.Instance.GetDrawingDataByFileName(doc.Name) ?? BRANONODrawingDataController.DrawingData[GetDrawingIdFromCommandContext(doc, nameof(ipc_LinkProject))];
                        if (data != null)
                        {
                            var settings = BRANONODrawingDataController.SettingsData[data.BRANONODrawingId];
                            // Each block takes a line item from firstChoiceItems until that item
                            // has been matched Quantity times, and then the item moves to
                            // secondChoiceItems. With Quantity 2, the second matching block moves
                            // the item, and a third block can only match it through the
                            // second-choice check below.
                            var firstChoiceItems = new List<LineItemDetails>(e.LineItemDetails);
                            var secondChoiceItems = new List<LineItemDetails>();
                            var lineItemQtyTracker = new Dictionary<Guid, int>();
                            var subLineItemQtyTracker = new Dictionary<Guid, int>();
                            List<long> handlesToCheck = new List<long>();

                            doc.ExecuteCommandSubstitute(() =>
                            {
                                doc.LockAndDoTransaction("ipc_LinkProject", delegate (Transaction tr)
                                {
                                    data.BRANONOProjectId = e.ProjectId;
                                    data.BRANONOCloudId = null;
                                    // Handles can appear in more than one of these dictionaries.
                                    // Distinct makes sure each one is visited and counted only
                                    // once.
                                    handlesToCheck.AddRange(data.ProjectDataDictionary.ReadOnlyDictionary.Keys);
                                    handlesToCheck.AddRange(data.CustomTagProjectDataDictionary.ReadOnlyDictionary.Keys);
                                    handlesToCheck.AddRange(data.BlockDataDictionary.ReadOnlyDictionary.Keys);
                                    handlesToCheck = handlesToCheck.Distinct().ToList();

                                    foreach (var handle in handlesToCheck)
                                    {
                                        BRANONOProjectData projData = data.GetProjectData(handle);
                                        if (projData != null)
                                        {
                                            projData.ProjectId = e.ProjectId;
                                            projData.IsLinked = true;

                                            BRANONOBlockData blockData = data.BlockDataDictionary.GetOrDefault(handle);
                                            // Only blocks that have a product id and a line item
                                            // number take part in matching. Every other project
                                            // data entry keeps the new project id and stays
                                            // linked.
                                            if (blockData?.ProductId is Guid && !String.IsNullOrWhiteSpace(projData.LineItemNumber))
                                            {
                                                var item = MatchExistingItemToProjectItem(projData, blockData, e.ProjectId, firstChoiceItems);
                                                if (item != null)
                                                {
                                                    // Accessories are counted per SubLineItemId and
                                                    // other items per LineItemId, so both kinds share
                                                    // one list but have separate quantity counters.
                                                    if (projData.IsAccessory != true)
                                                    {
                                                        if (!lineItemQtyTracker.ContainsKey(item.LineItemId))
                                                            lineItemQtyTracker.Add(item.LineItemId, 0);

                                                        lineItemQtyTracker[item.LineItemId]++;

                                                        if (lineItemQtyTracker[item.LineItemId] >= item.Quantity)
                                                        {
                                                            firstChoiceItems.Remove(item);
                                                            secondChoiceItems.Add(item);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (!subLineItemQtyTracker.ContainsKey(item.SubLineItemId))
                                                            subLineItemQtyTracker.Add(item.SubLineItemId, 0);

                                                        subLineItemQtyTracker[item.SubLineItemId]++;

                                                        if (subLineItemQtyTracker[item.SubLineItemId] >= item.Quantity)
                                                        {
                                                            firstChoiceItems.Remove(item);
                                                            secondChoiceItems.Add(item);
                                                        }
                                                    }

                                                    data.UpdateProjectData(doc, projData, tr);
                                                }
                                                else if (MatchExistingItemToProjectItem(projData, blockData, e.ProjectId, secondChoiceItems) == null)
                                                {
                                                    projData.IsLinked = false;
                                                    data.UpdateProjectData(doc, projData, tr);
                                                }
                                            }
                                        }
                                    }

                                    // Joining the dictionary with itself on its key yields each
                                    // entry once. The outer side is a ToList snapshot, and Join
                                    // buffers the inner side when enumeration starts, so SetValue
                                    // inside the loop does not change the sequence being
                                    // enumerated.
                                    foreach (var pair in data.NestedBlocksDictionary.ReadOnlyDictionary.ToList().Select(a => a).Join(data.NestedBlocksDictionary.ReadOnlyDictionary, a => a.Key, b => b.Key, (a, b) => b))
                                    {
                                        var key = pair.Key;
                                        var value = pair.Value;

                                        foreach (var nestedItem in value.NestedProjectData)
                                        {
                                            var projData = nestedItem.ProjectData;

                                            if (projData != null)
                                            {
                                                projData.ProjectId = e.ProjectId;
                                                projData.IsLinked = true;
                                                var blockData = nestedItem.BlockData;

                                                if (blockData != null && !String.IsNullOrWhiteSpace(projData.LineItemNumber))
                                                {
                                                    var item = MatchExistingItemToProjectItem(projData, blockData, e.ProjectId, firstChoiceItems);

                                                    if (item != null)
                                                    {
                                                        if (projData.IsAccessory != true)
                                                        {
                                                            if (!lineItemQtyTracker.ContainsKey(item.LineItemId))
                                                                lineItemQtyTracker.Add(item.LineItemId, 0);

                                                            lineItemQtyTracker[item.LineItemId]++;

                                                            // Nested non-accessory blocks advance the sub line
                                                            // item counter as well as the line item counter, but
                                                            // only the line item count decides whether the item
                                                            // moves to second choice.
                                                            if (!subLineItemQtyTracker.ContainsKey(item.SubLineItemId))
                                                                subLineItemQtyTracker.Add(item.SubLineItemId, 0);

                                                            subLineItemQtyTracker[item.SubLineItemId]++;

                                                            if (lineItemQtyTracker[item.LineItemId] >= item.Quantity)
                                                            {
                                                                firstChoiceItems.Remove(item);
                                                                secondChoiceItems.Add(item);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (!subLineItemQtyTracker.ContainsKey(item.SubLineItemId))
                                                                subLineItemQtyTracker.Add(item.SubLineItemId, 0);

                                                            subLineItemQtyTracker[item.SubLineItemId]++;

                                                            if (subLineItemQtyTracker[item.SubLineItemId] >= item.Quantity)
                                                            {
                                                                firstChoiceItems.Remove(item);
                                                                secondChoiceItems.Add(item);
                                                            }
                                                        }
                                                    }
                                                    else if (MatchExistingItemToProjectItem(projData, blockData, e.ProjectId, secondChoiceItems) == null)
                                                    {
                                                        // Changes to nested project data are not written one
                                                        // by one. They are persisted together through
                                                        // SetValue on the owning nested entry below.
                                                        projData.IsLinked = false;
                                                    }
                                                }
                                            }
                                        }

                                        data.NestedBlocksDictionary.SetValue(doc, key, value, tr);
                                    }

                                    data.Save(doc, tr, true);

                                    CadUtil.SetTagsToProjectData(doc, data, settings, tr);

                                    tr.Commit();

                                    return true;
                                });

                                // The project name request and the validation post are sent only
                                // after the transaction has ended, and only when a project id is
                                // set.
                                if (data.BRANONOProjectId != null)
                                {
                                    var ipc = ToAQ8IPC.GetInstance();
                                    ipc.RequestProjectName(e.ProjectId);
                                    ipc.PostDrawingDetailsForValidation(data.BRANONOProjectId.Value, data.GetDrawingDetails());
                                }

                                CheckLinkStatus();
                            });
                        }
                    }
                });
            }
        }

        private void ipc_LinkCloudMedia(object sender, LinkCloudMediaEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense && e?.Request?.DrawingInfo != null)
            {
                __syncControl.Dispatcher.BeginInvoke(() =>
                {
                    BRANONODrawingData data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.Request.DrawingInfo.ProjectID);

                    if (data != null)
                    {
                        // A missing previous cloud id counts as Guid.Empty, so a copy is saved
                        // only when the id actually changes.
                        var cloudId = data.BRANONOCloudId ?? Guid.Empty;
                        data.BRANONOCloudId = e.Request.DrawingInfo.Bloblink;

                        var doc = data.GetDrawing();
                        if (doc != null)
                        {
                            doc.LockAndDoTransaction("LinkCloudMedia", delegate (Transaction tr)
                            {
                                doc.SetBRANONOCloudID(e.Request.DrawingInfo.Bloblink, tr);
                                var result = data.Save(doc, tr, false);
                                tr.Commit();
                                return result;
                            });

                            // SaveCopy runs after the transaction has committed the new cloud id
                            // into the drawing.
                            if (cloudId != e.Request.DrawingInfo.Bloblink)
                                doc.SaveCopy();
                        }

                        CheckLinkStatus();
                    }
                });
            }
        }

        private void ipc_GetProjectName(object sender, ProjectNameEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense)
            {
                var prjId = e?.ProjectInfo?.ProjectId;
                if (prjId.HasValue && prjId.Value != Guid.Empty)
                {
                    __syncControl.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            var docs = Application.DocumentManager.OfType<Document>().Where(p => p.__ValidDoc());
                            foreach (var doc in docs)
                            {
                                var data = BRANONODrawingDataController.Instance.GetDrawingDataByFileName(doc.Name);
                                // Only drawings linked to this project whose stored name differs
                                // from the new name are updated.
                                if (data != null && data?.BRANONOProjectId == prjId && data.BRANONOProjectName != e.ProjectInfo.ProjectName)
                                {
                                    doc.LockAndDoTransaction("ipc_GetProjectName", delegate (Transaction tr)
                                    {
                                        // Undo recording is switched off, so the rename does not
                                        // appear as a user undo step. It is switched back on after
                                        // the commit.
                                        doc.Database.DisableUndoRecording(true);
                                        data.BRANONOProjectName = e.ProjectInfo.ProjectName;
                                        data.Save(doc, tr, false);
                                        tr.Commit();
                                        doc.Database.DisableUndoRecording(false);
                                        return true;
                                    });

                                    // The link status is refreshed once for each drawing that was
                                    // renamed.
                                    CheckLinkStatus();
                                }
                            }
                        }
                        catch { }
                    });
                }
            }
        }

        private void ipc_SaveDrawing(object sender, ProjectEventArgs e)
        {

        }

#if OTHER_VERSION // left out of the build: ipc_ZoomToSelectedItems and ipc_Get3dReply stand once, in Commands.StateAnd3dReply; these bodies are from another version (README)
        private void ipc_ZoomToSelectedItems(object sender, ZoomToSelectedItemsEventArgs e)
        {
            if (Validation.Validation.Instance.HasValidLicense && e?.Request?.SelectedItems?.Any() == true)
            {
                __syncControl.Dispatcher.BeginInvoke(() =>
                {
                    var sentItemIds = e.Request.SelectedItems.Select(a => a.ModelEntityId);
                    if (!sentItemIds.Any())
                        return;

                    // The target drawing comes from the selected project, not from the active
                    // document.
                    var data = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.Request.SelectedProjectId);
                    var doc = data?.GetDrawing();
                    if (doc != null)
                    {
                        doc.LockAndDoTransaction("ipc_ZoomToSelectedItems", delegate (Transaction tr)
                        {
                            var bt = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                            var bldgBtr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                            // Each Contains call enumerates the whole block table record, so the
                            // cost grows with the number of sent ids times the number of entities.
                            var existingIds = sentItemIds.Where(p => bldgBtr.Cast<ObjectId>().Contains(p));
                            var missingIds = sentItemIds.Where(p => !bldgBtr.Cast<ObjectId>().Contains(p));
                            var blockData = data.BlockDataDictionary.ReadOnlyDictionary;
                            // Stored handles are turned into object ids, and only blocks whose ids
                            // were among the sent items are kept.
                            var blockIds = blockData.Keys.Where(p => existingIds.Contains(new Handle(p).ToObjectId(doc.Database))).Select(p => new Handle(p).ToObjectId(doc.Database));
                            tr.TransactionManager.QueueForGraphicsFlush();

                            foreach (var blockId in blockIds)
                            {
                                var blockRef = tr.GetEnt(blockId, OpenMode.ForRead) as BlockReference;
                                var blockSize = blockRef.Bounds?.GetAABBSize();
                                // Only the first block that has bounds is highlighted and zoomed;
                                // the break below ends the loop.
                                if (blockSize.HasValue)
                                {
                                    blockRef.Highlight();
                                    doc.Editor.PostCommandPrompt();
                                    // The transaction count is recorded before the zoom. The
                                    // follow-up on command end runs only if transactions occurred
                                    // after this point.
                                    var transactionCounter = doc.TransactionCounter();

                                    // The zoom window is built from the block's minimum point and
                                    // twice its size.
                                    doc.ExecuteCommandSubstitute(() => doc.Editor.Zoom(
                                        new Extents3d(
                                            blockRef.Bounds.Value.MinPoint.ToP(X: -1, Y: -1),
                                            blockRef.Bounds.Value.MinPoint.ToP(Y: blockSize.Value.Y * 2, X: blockSize.Value.X * 2))));

                                    doc.RunOnCommandEndedOnce(delegate
                                    {
                                        if (doc.TransactionCounter().TransactionDelta(transactionCounter) > 0)
                                        {
                                            doc.LockAndDoTransaction("ipc_ZoomToSelectedItems+Zoomed", delegate (Transaction new_tr)
                                            {
                                                var new_blockRef = new_tr.GetEnt(blockId, OpenMode.ForRead) as BlockReference;

                                                using (var transientBlockRef = new BlockReference(new_blockRef.Position, new_blockRef.BlockTableRecord))
                                                {
                                                    new_blockRef.ApplyToEntityAbove(transientBlockRef);

                                                    var ents = new DBObjectCollection().With(col => new_blockRef.Explode().ForEach(p => col.Add(p)));
                                                    ents.ForEach(p => p.Highlight());
                                                    ents.Fence(doc);

                                                    // The exploded entities are disposed inside a
                                                    // transaction continued from the outer one.
                                                    return tr.ContinueOuter(delegate (Transaction inner_tr)
                                                    {
                                                        ents.Dispose();
                                                        inner_tr.Commit();
                                                    });
                                                }
                                            });
                                        }
                                    });

                                    break;
                                }
                            }

                            tr.Commit();
                            return tr;
                        });
                    }
                });
            }
        }

        private void ipc_Get3dReply(object sender, Get3dReplyEventArgs e)
        {
            // Without a license or 3D access, the waiting window is still completed so it does not
            // stay open.
            if (!Validation.Validation.Instance.HasValidLicense || !Validation.Validation.Instance.Enable3d)
            {
                __3dWaitingWindow?.Complete();
            }
            else
            {
                __syncControl.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        var doc = Application.DocumentManager.MdiActiveDocument;
                        var drawingData = BRANONODrawingDataController.Instance.GetDrawingDataByProjectId(e.DrawingInfo.ProjectID);
                        // The rename command is queued and runs after this handler, not right
                        // away.
                        doc.SendStringToExecute($"3dsrename{Environment.NewLine}all{Environment.NewLine}{Environment.NewLine}", false, false, false);

                        if (__3dWaitingWindow != null)
                        {
                            __3dWaitingWindow.ProgressChanged(33, "Loading Blocks");

                            if (!String.IsNullOrWhiteSpace(e.Base64Zip))
                            {
                                __3dWaitingWindow.ProgressChanged(67, "Loading Views");
                                Application.SetSystemVariable("CDATE", DateTime.Now.ToOADate());

                                // The blocks folder sits at the root of the drive that holds the
                                // drawing.
                                var blocksFolder = $"{Path.GetPathRoot(doc.Name)}AQ_CAD_Blocks";
                                var savedViewFilePath = Path.Combine(
                                    blocksFolder,
                                    $"{e.DrawingInfo.ProjectName}",
                                    $"{e.DrawingInfo.DragonDrop}",
                                    $"{doc.Name.Split('\\').Last().Split('.').First().Trim()}.sv$");

                                // Both paths are normalized before comparing, so ".." segments in
                                // the project name or the DragonDrop value cannot place the file
                                // outside the blocks folder. The appended separator stops a
                                // sibling folder that merely shares the prefix from passing the
                                // check.
                                var blocksFolderFullPath = Path.GetFullPath(blocksFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                if (!Path.GetFullPath(savedViewFilePath).StartsWith(blocksFolderFullPath, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidOperationException("The saved view path is outside the blocks folder.");

                                Directory.CreateDirectory(new FileInfo(savedViewFilePath).Directory.FullName);
                                // Invalid base64 throws a FormatException here, and the outer
                                // catch then cancels the waiting window.
                                File.WriteAllBytes(savedViewFilePath, Convert.FromBase64String(e.Base64Zip));

                                doc.SendStringToExecute($"vscurrent{Environment.NewLine}3{Environment.NewLine}Save{Environment.NewLine}{savedViewFilePath.QuoteString()}{Environment.NewLine}", false, false, false);

                                // Windows messages are pumped while waiting so the queued commands
                                // can run. The send has a two-second deadline and a 250 ms step.
                                var vpctrlTask = doc.SendStringAsyncronised($"3dorbit{Environment.NewLine}un{Environment.NewLine}", DateTime.Now.AddSeconds(2), 250);
                                while (!vpctrlTask.IsCompleted)
                                    System.Windows.Forms.Application.DoEvents();

                                System.Threading.Thread.Sleep(1000);

                                // Waits until no document lock is held before searching for the
                                // viewport window.
                                while (__inDocLock)
                                    System.Windows.Forms.Application.DoEvents();

                                bool threeDViewExist = false;

                                // The viewport control window is identified by its window class
                                // name, read into a 128-character buffer.
                                foreach (var window in CadUtil.GedChildWindows)
                                {
                                    StringBuilder buffer = new StringBuilder(128);
                                    GetClassName(window.Handle, buffer, 128);
                                    if (buffer.ToString().Equals("vpcontrol", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Places the window just to the right of the application
                                        // bar and below its height.
                                        window.Left = AQ8ApplicationBar.__Instance.Right;
                                        window.Top = AQ8ApplicationBar.__Instance.Top + AQ8ApplicationBar.__appBarHeight;
                                        window.Opacity = 1;

                                        System.Threading.Thread.Sleep(250);
                                        doc.MouseMove(34, new System.Drawing.Point(AQ8ApplicationBar.__Instance.Right + 10, AQ8ApplicationBar.__Instance.Top + AQ8ApplicationBar.__appBarHeight + 10));
                                        System.Threading.Thread.Sleep(250);
                                        FileInfo viewFile = null;
                                        doc.SendStringToExecute($"vscurrent{Environment.NewLine}3{Environment.NewLine}" + $"\"{savedViewFilePath}\"{Environment.NewLine}", false, false, false);
                                        try
                                        {
                                            viewFile = new FileInfo(savedViewFilePath);
                                        }
                                        catch { }

                                        // The view file is deleted once the next command has
                                        // ended, but only in this branch.
                                        if (viewFile != null && viewFile.Exists)
                                            doc.RunOnCommandEndedOnce(delegate
                                            {
                                                try { viewFile.Delete(); }
                                                catch { }
                                            });


                                        threeDViewExist = true;
                                    }
                                }

                                // If no viewport control window was found, the first child window
                                // is activated and the load is retried after two seconds. The view
                                // file is kept in that case.
                                if (!threeDViewExist)
                                {
                                    CadUtil.GedChildWindows.FirstOrDefault()?.ForceActivate();
                                    System.Threading.Thread.Sleep(2000);
                                    doc.SendStringToExecute($"vscurrent{Environment.NewLine}3{Environment.NewLine}" + $"\"{savedViewFilePath}\"{Environment.NewLine}", false, false, false);
                                }

                                // The 3D button update is queued again so it runs after the
                                // commands sent above.
                                if (drawingData != null)
                                    __syncControl.Dispatcher.BeginInvoke(() =>
                                    {
                                        Instance.Update3DButton(doc, drawingData);
                                    });

                                __3dWaitingWindow.Complete();
                            }
                            else
                            {
                                if (MessageBox.Show($"Building does not contain 3D data. Please check the 3D drawings and upload from AQ8.{Environment.NewLine}{Environment.NewLine}Continue?", "Building has no 3D data", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    Process.Start(new ProcessStartInfo($"{Endpoints.AppBaseUrl}projects/{drawingData.BRANONOProjectId}") { UseShellExecute = true });
                                }

                                // When there is no 3D data, the window is cancelled whichever
                                // answer the user gives.
                                __3dWaitingWindow.Cancel();
                            }
                        }
                    }
                    catch
                    {
                        // Clearing the field after a failure makes later replies skip the progress
                        // steps.
                        __3dWaitingWindow?.Cancel();
                        __3dWaitingWindow = null;
                    }
                });
            }
        }

#endif

        private void ipc_GetAQDSessionInfo(object sender, AQDSessionInfoEventArgs e)
        {
            // The session info is stored straight away on the calling thread. Only the message box
            // is sent to the dispatcher.
            Validation.Validation.Instance.SetSessionInfo(e.SessionInfo);

            // The message is shown only when the plug-in is inactive and HasNotifiedPluginInactive
            // is false. The wording depends on whether an older plug-in subscription is active.
            if (!Validation.Validation.Instance.PluginActive && !Validation.Validation.Instance.HasNotifiedPluginInactive)
            {
                string plugStatus =
                    Validation.Validation.Instance.OldPluginActive ?
                    "Your subscription to the AQ Cad plugin does not include this version."
                    : "Unable to validate subscription for the AQ Cad plugin.";
                Validation.Validation.Instance.HasNotifiedPluginInactive = true;

                __syncControl.Dispatcher.BeginInvoke(() =>
                {
                    _ = AQDMessageBox.Show(plugStatus, "Subscription Error");
                });
            }
        }

        public void Dispose()
        {

        }

        #region [ Commands ]
        [CommandMethod("AQSL-LinkBlockToLineItem", CommandFlags.UsePickSet)]
        public void LinkBlockToLineItem()
        {
            __LinkBlockToLineItem();
        }

        [CommandMethod("AQSL-UnlinkBlockFromLineItem", CommandFlags.UsePickSet)]
        public void UnlinkBlockFromLineItem()
        {
            __UnlinkBlockFromLineItem();
        }

        [CommandMethod("AQSL-UnlinkDrawingFromProject")]
        public void UnlinkActiveDrawingFromProject()
        {
            __UnlinkActiveDrawingFromProject(true);
        }

        [CommandMethod("AQSL-AttachDrawingToProject")]
        public void AttachDrawingToProject()
        {
            __AttachDrawingToProject();
        }

        [CommandMethod("AQSL-ListMissingItems")]
        public void ListMissingItems()
        {
            __ListMissingItems();
        }

        [CommandMethod("AQSL-SyncProject")]
        public void SyncProject()
        {
            __SyncProject(false);
        }

        [CommandMethod("AQSL-ShowDynamicChanges")]
        public void ShowDynamicChanges()
        {
            __ShowDynamicChanges();
        }

        [CommandMethod("AQSL-GetMissingAQItems")]
        public void AddItemsFromAQ8()
        {
            __AddItemsFromAQ8();
        }

        [CommandMethod("AQSL-GetElevations", CommandFlags.UsePickSet)]
        public void GetElevations()
        {
            __GetElevations();
        }

        [CommandMethod("AQSL-GetSideView", CommandFlags.UsePickSet)]
        public void GetSideView()
        {
            __GetSideViews();
        }

        #endregion

        #region [ Methods ]
        private void __LinkBlockToLineItem()
        {
            // The handshake check runs before HasInitialized is tested.
            CheckPluginHandshake();

            if (Validation.Validation.Instance.HasInitialized)
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null && doc.__ValidDoc())
                {
                    var id = GetDrawingIdFromCommandContext(doc, "_LinkBlockToLineItem");
                    var drawingData = BRANONODrawingDataController.DrawingData[id];
                    // Linking needs a drawing that is already attached to a non-empty project.
                    if (drawingData != null && drawingData.BRANONOProjectId is Guid projectId && projectId != Guid.Empty)
                    {
                        var ids = CadUtil.GetBlocksFromSelection(doc.Editor, true, "\nSelect block to link to an FenviVia item", "\nInvalid selection. Please select a block", false, Enumerable.Repeat(typeof(BlockReference), 1));

                        if (ids.Any())
                        {
                            // Only the first selected block is linked. The reply handler is
                            // subscribed before the request is sent, so a fast reply is not
                            // missed.
                            blockIdToLink = ids.First();
                            var ipc = ToAQ8IPC.GetInstance();
                            ipc.GetFullLineItemsForLink += ipc_GetFullLineItemsForLink;
                            ipc.RequestFullLineItemsToLink(projectId);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
