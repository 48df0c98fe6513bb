using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Generic;
using System.Linq;
using FENVALIN.Lib;
using AppServ = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Shared.Cad;
using FENVALIN.Controllers;
using FENVALIN.AQ8;
using FENVALIN.Data;
using FENVALIN.UI;
using FENVALIN.Validation;
using FENVALIN.Settings;
using System.Windows.Markup;
using System.Xml.Linq;

#nullable enable

#pragma warning disable CA1416
namespace FENVALIN.Commands
{
    public sealed partial class Commands : IExtensionApplication, IDisposable
    {
        /// <summary>
        /// Sets the project details for each unique combination of Project Id/Job Number per drawing. The drawing the
        /// user has currently selected is used first. If this is not successful, the first available drawing with a 
        /// project detail is selected to configure the drawing layers
        /// 
        /// It also updates any tag text that should now change as a result of drawing details changes.
        /// </summary>
        /// <param name="drawingDetails">project/job per drawing index</param>
        /// <param name="setCurrent">if set to <c>true</c> [set current].</param>
        public void SetDrawingDetails(List<DrawingDetails> drawingDetails, bool setCurrent)
        {
            // The return value is ignored here; the HasInitialized check below decides whether to
            // go on, so a failed or pending handshake stops the command there.
            CheckPluginHandshake();
            

            if (!Validation.Validation.Instance.HasInitialized)
            {
                // abject failure, can't come up or no license
                return;
            }

            
            BRANONODrawingData? dd = null;
            Document? doc = null;
            if (setCurrent)
            {
                doc = AppServ.DocumentManager.MdiActiveDocument;
                dd = BRANONODrawingDataController.Instance.GetDrawingDataByFileName(doc?.Name);
            }

            if (doc is null)
            {
                // the the actively selected document is "good" use that
                Document? adoc = AppServ.DocumentManager.MdiActiveDocument;
                BRANONODrawingData? activedd = BRANONODrawingDataController
                    .Instance
                    .GetDrawingDataByFileName(adoc?.Name);

                // The active drawing is used only if it is linked to a project and that project
                // appears in the incoming details. Otherwise the code falls through to the search
                // by project.
                if ((activedd?.BRANONOProjectId ?? Guid.Empty) != Guid.Empty &&
                    drawingDetails.Any((p) => p.ProjectId == activedd?.BRANONOProjectId))
                {
                    doc = adoc;
                    dd = activedd;
                }
            }

            // otherwise just find one for someone
            if (doc is null)
            {
                // Project ids are grouped and sorted by how often they occur, so the most common
                // project is tried first. For example, with ids A, B, A, the order is A then B.
                // Once a drawing is found, the rest of the loop does nothing.
                foreach (Guid g in drawingDetails
                    .Where(p => p.ProjectId.HasValue)
                    .Select(p => p.ProjectId!.Value)
                    .GroupBy(p => p)
                    .OrderByDescending(p => p.Count())
                    .Select(p => p.Key))
                {
                    if (doc is null)
                    {
                        dd = BRANONODrawingDataController
                            .Instance
                            .GetDrawingDataByProjectId(g);

                        // GetDrawing may return null for a project whose drawing is not open, so
                        // the next project id is tried.
                        doc = dd?.GetDrawing();
                    }
                }
            }

            // still no drawings? bail
            if (doc is not null &&
                dd is not null && 
                doc.__ValidDoc())
            {
                // The found drawing is activated before its tags are rewritten, so the user sees
                // the drawing being changed.
                AppServ.DocumentManager.MdiActiveDocument = doc;
                if (dd.BRANONOProjectId.HasValue)
                {
                    AQ8.ToAQ8IPC.GetInstance().RequestProjectName(dd.BRANONOProjectId.Value);
                }

                BRANONODrawingSettings? settings = BRANONODrawingDataController.SettingsData[dd.BRANONODrawingId];
                // This stores the new details and returns the block handles whose project data
                // changed. Only leaders on those blocks get new tag text.
                List<long>? changedBlockHandles = dd.SetDrawingDetails(drawingDetails);
                // this is a crazy linq, reduces the blocks into leader data, then gets the handles for the
                // leader data, then outputs the set as a list
                List<long>? leadersToUpdate = changedBlockHandles?.SelectMany((p) => dd.GetAllLeaderDataForBlock(p)).Select(p => p.Handle).Distinct().ToList();
                doc.LockAndDoTransaction(nameof(SetDrawingDetails),
                    (tr) =>
                    {
                        // update tags if needed
                        foreach (Int64 leaderHandle in leadersToUpdate!)
                        {
                            AQXMLeaderData ld = dd.GetMLeaderData(leaderHandle);
                            BRANONOProjectData pd = dd.GetProjectDataForLeader(ld.Handle);
                            // The tag text is built from the leader's own plan type, so each
                            // leader keeps its format after the project data changes.
                            string tagText = settings.PlanSettings[ld.LeaderPlanType].GenerateTagText(pd);
                            ObjectId oid = leaderHandle.ToObjectId(doc);
                            // A stored handle may no longer resolve to an object, for example
                            // after the leader was erased. Such entries are skipped rather than
                            // failing the transaction.
                            if (oid != ObjectId.Null)
                            {
                                MLeader? leader = tr.GetObject(oid, OpenMode.ForWrite) as MLeader;
                                if (leader is not null)
                                {
                                    leader.SetTagText(tagText, tr);
                                }
                            }
                        }
                        tr.Commit();
                        return true;
                    });
            }
        }

        /// <summary>
        /// Links a block's project data to one line item of the project, and writes the matched ids
        /// back into pd. It returns null when no item matches, and pd is then left as it was.
        /// </summary>
        private LineItemDetails? MatchExistingItemToProjectItem(BRANONOProjectData pd, BRANONOBlockData bd, Guid projectId, List<LineItemDetails> projectItems)
        {
            // Match block to existing line item
            LineItemDetails? li = null;

            // The loop stops at the first item that sets li, so the order of projectItems decides
            // which item wins when several would match.
            for (int i = 0; i < projectItems.Count && li == null; i++)
            {
                // line item found
                if (projectItems[i].LineItemNumber == pd.LineItemNumber)
                {
                    // When the line number matches, a product match on a non-accessory entry is
                    // tried first.
                    if (pd.IsAccessory != true &&
                        projectItems[i].ProdPkey.HasValue &&
                        bd.ProductId == projectItems[i].ProdPkey.Value)
                    {
                        li = projectItems[i];
                        pd.ProjectId = projectId;
                        pd.IsAccessory = false;
                        pd.LineItemId = projectItems[i].LineItemId;
                        pd.SubLineItemId = projectItems[i].SubLineItemId;
                    }

                    // If that fails, a product match under the same line number is treated as an
                    // accessory of that line item.
                    if (li == null &&
                        projectItems[i].ProdPkey.HasValue &&
                        bd.ProductId == projectItems[i].ProdPkey!.Value)
                    {
                        li = projectItems[i];
                        // if it is Accessory
                        pd.IsAccessory = true;
                        pd.LineItemId = projectItems[i].LineItemId;
                        pd.SubLineItemId = projectItems[i].SubLineItemId;
                    }
                }
                else if (projectItems[i].SubLineItemId == pd.SubLineItemId)
                {
                    li = projectItems[i];
                    pd.ProjectId = projectId;
                    pd.IsAccessory = projectItems[i].IsAccessory;
                    pd.LineItemId = projectItems[i].LineItemId;
                    pd.SubLineItemId = projectItems[i].SubLineItemId;
                    pd.LineItemNumber = projectItems[i].LineItemNumber;
                }
            }
            return li;
        }

        /// <summary>
        /// Validates the user session with AQ8 once and returns the stored result
        /// </summary>
        private static bool CheckPluginHandshake()
        {
            // The lock is held across the recursive call below. C# locks are re-entrant on the
            // same thread, so this does not deadlock, and concurrent callers wait for the first
            // validation to finish.
            lock (__handshakeComplete_lock)
            {
                bool isValid = false;
                // Once validation has produced a value, the IPC is not queried again for the rest
                // of the session.
                if (__isUserLoginValidated.HasValue)
                {
                    // if we've already validate or invalidated
                    // just return the stored value
                    isValid = __isUserLoginValidated.Value;
                }
                else if (ToAQ8IPC.GetInstance().IsAq8Open() &&
                    __sessionIDFromAQ8 == Guid.Empty)
                {
                    // if AQ8 is running, get the current SessionId for validation
                    try
                    {   // in the case of AQuote, we can get the sessionId
                        // from the parent EXE istead of waiting on a message
                        // this event seems to happen occassionally for some
                        // reason.
                        AQ8.ToAQ8IPC ipc = ToAQ8IPC.GetInstance();
                        Guid? id = ipc.GetSessionIdFromAQ8();
                        // while this should never return a null value
                        // with the new persistent IPC pipes
                        // guard it again just in case
                        if (id.HasValue && id.Value != Guid.Empty)
                        {
                            __sessionIDFromAQ8 = id.Value;
                            // The session id must be stored before activation is awaited. The
                            // recursive call relies on __isUserLoginValidated being set so that it
                            // takes the cached branch.
                            Validation.Validation.Instance.InitializeCadBySession(__sessionIDFromAQ8);

                            // wait for Validation/Launch Result
                            // throws if invalid user
                            __isUserLoginValidated =
                                Validation.Validation.Instance.WaitForActivation();

                            // call the check if any updates are required
                            RequiredUpdateCheck();

                            // try again, this time will be awesome
                            isValid = CheckPluginHandshake();
                        }
                    }
                    catch
                    {
                    }
                }
                return isValid;
            }
        }

        /// <summary>
        /// Posts the initialization command.
        /// </summary>
        /// <param name="act">The act.</param>
        private static void PostInitializationCommand(Action act)
        {
            // move to the UI thread specifically to prevent deadlocks because of a bad race condition
            AQ8.ToAQ8IPC.__syncControl.Dispatcher.Invoke(act);
        }

        #region Schedule Data Commands

        [CommandMethod("AQSL-GetElectricalSchedule")]
        public void GetElectricalSchedule()
        {
            __GetSchedule(ScheduleType.Electrical);
        }

        [CommandMethod("AQSL-GetPlumbingSchedule")]
        public void GetPlumbingSchedule()
        {
            __GetSchedule(ScheduleType.Plumbing);
        }

        [CommandMethod("AQSL-GetConditionsSchedule")]
        public void GetConditionsSchedule()
        {
            __GetSchedule(ScheduleType.Conditions);
        }

        [CommandMethod("AQSL-GetEquipmentSchedule")]
        public void GetEquipmentSchedule()
        {
            __GetSchedule(ScheduleType.Equipment);
        }

        [CommandMethod("AQSL-GetUtilitySchedule")]
        public void GetUtilitySchedule()
        {
            __GetSchedule(ScheduleType.Utility);
        }

        /// <summary>
        /// Shared body of the schedule commands. A request is sent only when the drawing is linked
        /// to a project and AQ8 has that project open.
        /// </summary>
        private void __GetSchedule(ScheduleType sched)
        {
            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return; 
            }

            Document doc = AppServ.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
                return;            

            // The text passed here only names the calling context; it does not select a drawing.
            Guid drawingId = GetDrawingIdFromCommandContext(doc, "GetSchedule");
            BRANONODrawingData? dd = BRANONODrawingDataController.DrawingData[drawingId];

            if (dd is null)
            {
                return;
            }

            if (dd.BRANONOProjectId.HasValue &&
                dd.BRANONOProjectId.Value != Guid.Empty)
            {
                AQ8.ToAQ8IPC ipc = AQ8.ToAQ8IPC.GetInstance();
                // If the project does not open in time, the command ends without a request and
                // without a message.
                if (ipc.WaitForProjectToOpen(dd.BRANONOProjectId.Value))
                {
                    ipc.RequestSchedule(dd.BRANONOProjectId.Value, sched);
                }
            }
        }

        #endregion Schedule Data Commands

        #region UI Tag Commands

        
        /// <summary>
        /// Returns true if any requested type is one of the symbol types, using a Join as a set
        /// intersection. An empty array gives false.
        /// </summary>
        private bool HasSymbolType(LeaderPlanTypes[] types)
        {
            return
                types
                .Join(__symbolTypes, 
                    a => a,
                    b => b,
                    (a, b) => b)
                .Any();
        }


        [CommandMethod("AQSL-AddTag")]
        public void AddTag()
        {
            _AddTag(LeaderPlanTypes.Structural);
        }

        [CommandMethod("AQSL-AddElevationTag")]
        public void AddElevationTag()
        {
            _AddTag(LeaderPlanTypes.Elevation);
        }

        [CommandMethod("AQSL-AddConditionsTag")]
        public void AddConditionsTag()
        {
            _AddTag(LeaderPlanTypes.Conditions);
        }

        [CommandMethod("AQSL-AddElectricalTag")]
        public void AddElectricalTag()
        {
            _AddTag(LeaderPlanTypes.Electrical);
        }

        [CommandMethod("AQSL-AddPlumbingTag")]
        public void AddPlumbingTag()
        {
            _AddTag(LeaderPlanTypes.PlumbingMechanical);
        }

        [CommandMethod("AQSL-AddSideViewTag")]
        public void AddSideViewTag()
        {
            _AddTag(LeaderPlanTypes.SideView);
        }

        [CommandMethod("AQSL-ClearBlockTags", CommandFlags.UsePickSet)]
        public void ClearBlockTags()
        {
            __ClearBlockTags();
        }

        [CommandMethod("AQSL-ClearTags")]
        public void ClearTags()
        {
            // Clearing every tag cannot be selected piecemeal, so the user must confirm with OK
            // first. Cancel does nothing.
            if (AQDMessageBox.Show(
                    "This will delete all tags. Are you sure?",
                    "Delete Tags?",
                    System.Windows.MessageBoxButton.OKCancel)
                        == System.Windows.MessageBoxResult.OK)
            {
                __ClearAllTags();
            }
        }

        [CommandMethod("AQSL-FlipTags", CommandFlags.UsePickSet)]
        public void FlipTags()
        {
            __FlipTags();

        }

        [CommandMethod("AQSL-AutoTag")]
        public void AutoTag()
        {
            __AutoTag(tagTypes: LeaderPlanTypes.Structural);
        }

        [CommandMethod("AQSL-AutoTagElevation")]
        public void AutoTagElevation()
        {
            __AutoTag(tagTypes: LeaderPlanTypes.Elevation);
        }

        [CommandMethod("AQSL-AutoTagElectrical")]
        public void AutoTagElectrical()
        {
            __AutoTag(tagTypes: LeaderPlanTypes.Electrical);
        }

        [CommandMethod("AQSL-AutoTagPlumbingMechanical")]
        public void AutoTagPlumbingMechanical()
        {
            __AutoTag(tagTypes: LeaderPlanTypes.PlumbingMechanical);
        }

        [CommandMethod("AQSL-AutoTagConditions")]
        public void AutoTagConditions()
        {
            __AutoTag(tagTypes: LeaderPlanTypes.Conditions);
        }

        [CommandMethod("AQSL-AutoTagSideView")]
        public void AutoTagSideView()
        {
            __AutoTag(tagTypes: LeaderPlanTypes.SideView);
        }

        [CommandMethod("AQSL-AutoTagAll")]
        public void AutoTagAll()
        {
            __AutoTag(tagTypes: ALL_TAG_TYPES);
        }

        [CommandMethod("AQSL-ToggleDetails")]
        public void ToggleDetails()
        {
            __ToggleDetails();
        }

        [CommandMethod("AQSL-NewNum")]
        public void NewNum()
        {
            __NewNum();
        }

        [CommandMethod("AQSL-NextNum")]
        public void NextNum()
        {
            __NextNum();
        }

        [CommandMethod("AQSL-InsertTags")]
        public void InsertTags()
        {
            __InsertTags();
        }

        /// <summary>
        /// Re-tags the plan types currently visible in the drawing. It is gated on Enable3d as well
        /// as initialization.
        /// </summary>
        private void __InsertTags()
        {
            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            if (!Validation.Validation.Instance.Enable3d)
            {
                return;
            }

            Document doc = AppServ.DocumentManager.MdiActiveDocument;

            if (doc == null || !doc.__ValidDoc())
                return;

            Guid drawingId = GetDrawingIdFromCommandContext(doc, nameof(__InsertTags));
            BRANONODrawingData? dd = BRANONODrawingDataController.DrawingData[drawingId];
            BRANONODrawingSettings? settings = BRANONODrawingDataController.SettingsData[drawingId];

            if (dd == null || settings == null)
            {
                return;
            }

            List<LeaderPlanTypes> active = dd.PlanVisibility.GetActive();

            // forceStatus is passed positionally here, so the active types fill the params array.
            // The force makes __AutoTag tag all of them, query AQ8 and include Structural symbols.
            __AutoTag(forceStatus: true, active.ToArray());
        }

        /// <summary>
        /// Add an MLeader Tag to the drawing of the specified type
        /// </summary>
        private void _AddTag(LeaderPlanTypes tagType)
        {


            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return; 
            }

            Document doc = AppServ.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
                return;

            Guid drawingId = GetDrawingIdFromCommandContext(doc, "__AddTag");
            BRANONODrawingData? dd = BRANONODrawingDataController.DrawingData[drawingId];
            if (dd is null)
                return;

            BRANONODrawingSettings? settings = BRANONODrawingDataController.SettingsData[drawingId];

            if (settings is null)
            { 
                return; 
            }

            BRANONOPlanSettings plan = settings.PlanSettings[tagType];

            Guid? projectId = dd.BRANONOProjectId;
            Editor ed = doc.Editor;

            BRANONOPlanSettings planSettings = settings.PlanSettings[tagType];
            // When a plan has no advanced settings, defaults for the tag type are used so that the
            // alignment and flip below still have values.
            BRANONOAdvancedTagSettings advancedTagSettings = planSettings?.AdvancedTagSettings ?? new BRANONOAdvancedTagSettings(tagType);

            ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

            if (!projectId.HasValue || ipc.WaitForProjectToOpen(projectId.Value))
            {
                doc.LockAndDoTransaction(nameof(_AddTag),
                    (tr) =>
                    {
#if OTHER_VERSION // left out of the build: a leader builder from another version (README)
                        // The regens redraw the view between prompts so that the pick points are
                        // taken against the current display.
                        ed.Regen();
                        // Prompt for first point
                        var first = new PromptPointOptions("\nPick leader start");
                        var r1 = ed.GetPoint(first);
                        // Escape or a bad pick aborts the transaction, so a half-built leader is
                        // never committed.
                        if (r1.Status != PromptStatus.OK) { tr.Abort(); return false; }
                        ed.Regen();
                        // Prompt for second point
                        var second = new PromptPointOptions("\nPick leader second point")
                        {
                            UseBasePoint = true,
                            BasePoint = r1.Value
                        };
                        ed.Regen();
                        var r2 = ed.GetPoint(second);
                        if (r2.Status != PromptStatus.OK) { tr.Abort(); return false; }

                        // Elevation and side view tags always use the short form passed to the
                        // attachment override below.
                        bool isElevationTag = tagType == LeaderPlanTypes.Elevation || tagType == LeaderPlanTypes.SideView;

                        MLeader leader = new MLeader();

                        leader.ApplyPlanSettingStyle(settings, tagType, tr);

                        // scope the mleader to the sheet and ensure its visibility within the model
                        leader.SetupAQLayerAssociation(tagType, doc, dd);

                        leader.BottomRightToLeader = advancedTagSettings.AlignBottomRightToLeader;
                        leader.Flip(advancedTagSettings.FlipTag, ed);
                        // set text size
                        if (planSettings?.AdvancedTagSettings?.TextSize > 0)
                        {
                            leader.SetTextSize(planSettings!.AdvancedTagSettings.TextSize);
                        }

                        // Set Leader Start Point
                        leader.SetLeaderStart(0, r1.Value);

                        // if the short tag is enabled, we need two leader indices to set the two leader start points
                        if (leader.HasSchedule())
                        {
                            // A leader with a schedule has two leader lines, and both must start
                            // at the same picked point.
                            leader.SetLeaderStart(1, r1.Value);
                        }

                        // add elbow leg
                        if (r1.Value.Y > r2.Value.Y &&
                            !leader.BottomRightToLeader && // elevation tags and left side structural tags always have elbow left
                            !leader.HasSchedule())
                        {
                            leader.EnableAttachmentDirectionAndTextOverride(
                                AttachmentDirection.Left,
                                advancedTagSettings.AlignBottomRightToLeader ? TextAttachmentType.TopOfTopLine : TextAttachmentType.BottomOfBottomLine,
                                isElevationTag || (settings.ForcedShortTag && (!ShiftHeldDown() && !OptHeldDown())));
                        }
                        else if (r1.Value.Y < r2.Value.Y &&
                                (leader.BottomRightToLeader || // elevation tags and left side structural tags always have elbow left
                                leader.HasSchedule()))
                        {
                            leader.EnableAttachmentDirectionAndTextOverride(
                                AttachmentDirection.Right,
                                advancedTagSettings.AlignBottomRightToLeader ? TextAttachmentType.TopOfTopLine : TextAttachmentType.BottomOfBottomLine,
                                isElevationTag || (settings.ForcedShortTag && (!ShiftHeldDown() && !OptHeldDown())));
                        }
                        else
                        {
                            leader.EnableAttachmentDirectionAndTextOverride((r1.Value.X < r2.Value.X ?
                                AttachmentDirection.Right : AttachmentDirection.Left),
                                advancedTagSettings.AlignBottomRightToLeader ? TextAttachmentType.TopOfTopLine : TextAttachmentType.BottomOfBottomLine,
                                isElevationTag || (settings.ForcedShortTag && (!ShiftHeldDown() && !OptHeldDown())));
                        }


                        // recompute leader because of elbow
                        leader.RecomputeLine(false);

                        // Add the leader to the model space based on the settings
                        leader.AutoAssociateTag(doc, dd, tr, planSettings!);

                        tr.Commit();
                        return true;
#else
                        // the custom tag of this version: the leader is placed, then linked to its line item
                        return AddCustomTags(doc, ed, dd, settings, tagType, drawingId, planSettings!, projectId, ipc, plan, advancedTagSettings, tr);
#endif
                    });
            }
        }

        /// <summary>
        /// Adds or updates tags of the specified types to the drawing
        /// </summary>
        /// <param name="forceStatus">if true, always update tags even if the status is positive</param>
        /// <param name="tagTypes">List of tags to synchronize</param>
        private void __AutoTag(bool forceStatus = false, params LeaderPlanTypes[] tagTypes)
        {
            CheckPluginHandshake();
            
            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            Document doc = AppServ.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
                return;

            Guid drawingId = GetDrawingIdFromCommandContext(doc, nameof(__AutoTag));
            BRANONODrawingData? dd = BRANONODrawingDataController.DrawingData[drawingId];
            if (dd == null)
                return;

            BRANONODrawingSettings? settings = BRANONODrawingDataController.SettingsData[drawingId];

            if (settings is null)
            {
                return;
            }

            ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

            List<LineItemStatusDetails>? details = new List<LineItemStatusDetails>();
            List<LineItemUtils>? utils = new List<LineItemUtils>();

            // Without forcing, Structural alone does not trigger a symbol query; only other symbol
            // types do.
            bool tagSymbols = forceStatus ? HasSymbolType(tagTypes) : HasSymbolType(tagTypes.Where((p) => p != LeaderPlanTypes.Structural).ToArray());
            LeaderPlanTypes[] symbolsToGet = tagTypes.Join(__symbolTypes, (a) => a, (b) => b, (a, b) => a).ToArray();

            // Passing more than two types, as AutoTagAll does, acts as a toggle: tags are added
            // while the all-layer toggle is off and removed while it is on. Forcing always tags
            // and never untags.
            bool isTaggingAll = forceStatus ||
                (tagTypes.Length > 2 && dd.PlanVisibility?.AllLayerToggle != true);
            bool isUntaggingAll = !forceStatus &&
                (tagTypes.Length > 2 && dd.PlanVisibility?.AllLayerToggle == true);

            // Details alone needs no line item data, so it skips the AQ8 query and runs offline.
            bool requiresQuery = forceStatus || tagTypes.Any((p) => p != LeaderPlanTypes.Details);


            if (requiresQuery)
            {
                if (dd.BRANONOProjectId != null)
                {   // if there are any tags to query setup, do in each type
                    if (ipc.WaitForProjectToOpen(dd.BRANONOProjectId.Value))
                    {
                        details = ipc.GetLineItemStatusDetails(dd.BRANONOProjectId.Value);

                        if (tagSymbols)
                        {
                            utils = ipc.GetLineItemUtils(dd.BRANONOProjectId.Value);
                        }

                        // Clearing the flag here marks the query as done. If it is still set
                        // below, the data could not be fetched and the command stops.
                        requiresQuery = false;
                    }
                }

                if (requiresQuery)
                {
                    return;
                }
            }

            // When no symbols were requested, the empty utils list is passed deliberately so the
            // tagging step sees no entries rather than null.
            doc.LockAndDoTransaction("_AdvancedAutoTag",
                (tr) =>
                {
                    // the tagging step reads the status details for tag descriptions; it commits
                    this.details = details;
                    return ApplyAdvancedTags(
                        doc,
                        dd,
                        settings,
                        tagTypes,
                        tagSymbols,
                        utils,
                        symbolsToGet,
                        isUntaggingAll,
                        isTaggingAll,
                        tr);
                });
        }

        private void __ToggleDetails()
        {
            CheckPluginHandshake();
            
            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }
            Document doc = AppServ.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
                return;

            Guid drawingId = GetDrawingIdFromCommandContext(doc, nameof(__ToggleDetails));
            BRANONODrawingData? dd = BRANONODrawingDataController.DrawingData[drawingId];

            if (dd is null)
            {
                return;
            }

            BRANONODrawingSettings? settings = BRANONODrawingDataController.SettingsData[drawingId];

            if (settings is null)
            {
                return;
            }

            doc.LockAndDoTransaction("_ToggleAllAQLayers",
                (tr) =>
                {
                    // toggle the state of the states on the model
                    dd.PlanVisibility
                        .SetToggleState(
                            LeaderPlanTypes.Details,
                            !dd.PlanVisibility.GetToggleState(LeaderPlanTypes.Details));

                    SetToggledLayerState(doc,
                        settings!,
                        dd.PlanVisibility,
                        LeaderPlanTypes.Details,
                        tr);

                    SetAllFilteredLayersVisibility(
                        doc,
                        settings,
                        dd.PlanVisibility,
                        tr);
                    tr.Commit();
                    // The link status is checked after the commit, so it reflects the changed
                    // layers.
                    CheckLinkStatus();
                    return true;
                });
        }

        private void __ClearBlockTags()
        {
            CheckPluginHandshake();

            if (!Validation.Validation.Instance.HasInitialized)
            {
                return;
            }

            Document doc = AppServ.DocumentManager.MdiActiveDocument;
            if (doc == null || !doc.__ValidDoc())
                return;

            Guid drawingId = GetDrawingIdFromCommandContext(doc, $" {nameof(__ClearBlockTags)}");
            BRANONODrawingData? dd = BRANONODrawingDataController.DrawingData[drawingId];
            if (dd is null)
            {
                return;
            }

            Editor ed = doc.Editor;
            // Leaders can be picked as well as blocks. The pick set is honoured because the
            // command is registered with UsePickSet.
            List<ObjectId> blocks =
                CadUtil.GetBlocksFromSelection(ed, true, "\nSelect blocks or leaders to clear tags and symbols for");

            // An empty selection opens no transaction at all.
            if (blocks.Any())
            {
                doc.LockAndDoTransaction(" __ClearBlockTags",
                    (tr) =>
                    {
                        // clear tags and symbols
                        doc.Database.DisableUndoRecording(true);

                        bool ret = CadUtil.DeleteAQTagsAndSymbols(doc, dd!, blocks, tr);

                        tr.Commit();
                        doc.Database.DisableUndoRecording(false);
                        // The transaction commits even when the delete reports false; the false
                        // value is only passed back to the caller.
                        return ret;
                    });
            }
        }

        #endregion UI Tag Commands
    }
}
#pragma warning restore CA1416
