/*
 * Event argument types carry item, leader, save and batch-change data to handlers. A static helper
 * runs an action by sending a marker command and running the action when that marker's command
 * ends, then sending a completion marker. A request that arrives while an action runs waits for
 * that completion marker, and later requests replace the waiting one. A per-document tracker
 * listens to database and command events and gathers handles of block references that are added,
 * erased or unerased, and of project items behind changed structural leaders. At each command end
 * it hands over a deduplicated batch, or signals NeedsSync after undo or redo; locks guard the
 * shared static and list state.
 */
using FENVALIN.Data;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;


namespace FENVALIN.Lib
{
    public class AQCadItemEventArgs : EventArgs
    {
        public Autodesk.AutoCAD.DatabaseServices.Database Database { get; }
        public ObjectId BlockReferenceId { get; }
        public string CommandName { get; }

        public AQCadItemEventArgs(string commandName, Autodesk.AutoCAD.DatabaseServices.Database db, ObjectId brId)
        {
            this.CommandName = commandName;
            this.Database = db;
            this.BlockReferenceId = brId;
        }
    }

    public class AQCadItemAddedEventArgs : AQCadItemEventArgs
    {
        public BRANONOBlockData BlockData { get; }
        public BRANONOProjectData ProjectData { get; }

        public AQCadItemAddedEventArgs(string commandName, Autodesk.AutoCAD.DatabaseServices.Database db, ObjectId brId, BRANONOBlockData bd, BRANONOProjectData pd) : base(commandName, db, brId)
        {
            this.BlockData = bd;
            this.ProjectData = pd;
        }
    }
    public class AQCadAddingItemsEventArgs : AQCadItemAddedEventArgs
    {
        /// <summary>
        /// Copies every value from an added-item argument, so an added event can become an adding
        /// event without rebuilding it.
        /// </summary>
        public AQCadAddingItemsEventArgs(AQCadItemAddedEventArgs e) : this(e.CommandName, e.Database, e.BlockReferenceId, e.BlockData, e.ProjectData) { }
        public AQCadAddingItemsEventArgs(string commandName, Autodesk.AutoCAD.DatabaseServices.Database db, ObjectId brId, BRANONOBlockData bd, BRANONOProjectData pd) : base(commandName, db, brId, bd, pd)
        { }
    }
    public class AQCadItemRenumberedEventArgs : AQCadItemEventArgs
    {
        public BRANONOProjectData ProjectData { get; }
        public AQCadItemRenumberedEventArgs(string commandName, Autodesk.AutoCAD.DatabaseServices.Database db, ObjectId brId, BRANONOProjectData pd) : base(commandName, db, brId)
        {
            this.ProjectData = pd;
        }
    }
    public class AQCadItemRemovedEventArgs : AQCadItemEventArgs
    {
        public BRANONOBlockData BlockData { get; }
        public BRANONOProjectData ProjectData { get; }

        /// <summary>
        /// Removed items have no live block reference, so BlockReferenceId is always ObjectId.Null.
        /// </summary>
        public AQCadItemRemovedEventArgs(string commandName, Autodesk.AutoCAD.DatabaseServices.Database db, BRANONOBlockData bd, BRANONOProjectData pd) : base(commandName, db, ObjectId.Null)
        {
            this.BlockData = bd;
            this.ProjectData = pd;
        }
    }
    
    public class AQCadMLeaderItemAddedEventArgs : AQCadItemEventArgs
    {
        public ObjectId MLeaderId { get; }
        public AQXMLeaderData MLeaderData { get; }
        public BRANONOProjectData ProjectData { get; }

        /// <summary>
        /// Copy constructor: takes each value over from another instance, the block reference id
        /// included.
        /// </summary>
        public AQCadMLeaderItemAddedEventArgs(AQCadMLeaderItemAddedEventArgs e) : this(e.CommandName, e.Database, e.BlockReferenceId, e.MLeaderId, e.MLeaderData, e.ProjectData) { }
        public AQCadMLeaderItemAddedEventArgs(string commandName, Autodesk.AutoCAD.DatabaseServices.Database db, ObjectId brId, ObjectId mlId, AQXMLeaderData mld, BRANONOProjectData pd) : base(commandName, db, brId)
        {
            this.MLeaderId = mlId;
            this.MLeaderData = mld;
            this.ProjectData = pd;
        }
    }
    public class AQCadDrawingSavedEventArgs : EventArgs
    {
        public Document Document { get; }
        public string FilePath { get; }

        public AQCadDrawingSavedEventArgs(Document doc, string filePath)
        {
            this.Document = doc;
            this.FilePath = filePath;
        }
    }
    /// <summary>
    /// Not derived from EventArgs; AQCadEvents raises it as DrawingItemsChanged, passing fresh
    /// deduplicated lists made at command end.
    /// </summary>
    public class AQCadDrawingItemChangeEventArgs
    {
        public bool NeedsSync { get; }
        public List<long> AddedHandles { get; }
        public List<long> RenumberedHandles { get; }
        public List<long> RemovedHandles { get; }

        public BRANONODrawingData Data { get; }

        /// <summary>
        /// The lists are stored as given, not copied; needsSync stays false unless a caller passes
        /// true, and AQCadEvents here never does.
        /// </summary>
        public AQCadDrawingItemChangeEventArgs(List<long> added, List<long> renumbered, List<long> removed, BRANONODrawingData data, bool needsSync = false)
        {
            this.AddedHandles = added;
            this.Data = data;
            this.RemovedHandles = removed;
            this.RenumberedHandles = renumbered;

            this.NeedsSync = needsSync;
        }
    }

    /// <summary>
    /// This class handles cases where we need to substitute a command for a long running process that has incompatibilities or dependencies with the command line that don't reinvoke or function well.
    /// </summary>
    public static class AQCadEventsCommandSubstitute
    {
        /// <summary>
        /// Guards every read and write of the four fields below, since the entry point and both
        /// CommandEnded handlers touch them.
        /// </summary>
        static readonly object __delayed_lockObject = new();
        /// <summary>
        /// True only while the stored action is executing inside doc_CommandEnded.
        /// </summary>
        static bool __delayed_runningSub = false;
        /// <summary>
        /// True from when a request arrives during a running action until that action's completion
        /// marker ends.
        /// </summary>
        static bool __delayed_waiting = false;

        /// <summary>
        /// Document and action of the latest request; a newer request overwrites both.
        /// </summary>
        static Document __delayed_doc;
        static Action __delayed_commandMethod;

        /// <summary>
        /// Execute this like
        /// `AQCadEventsCommandSubstitute.ExecuteCommandSubstitute(Application.DocumentManager.MdiActiveDocument, () => DoMethod(args));`
        /// </summary>
        public static void ExecuteCommandSubstitute(this Document doc, Action commandMethod)
        {
            lock (__delayed_lockObject)
            {
                // Idle case: nothing running and nothing queued, so the request starts at once.
                if (!__delayed_runningSub && !__delayed_waiting)
                {
                    // A document is still stored while idle only if an earlier idle request's
                    // marker has not ended yet; its hook is removed so that request is replaced
                    // rather than run twice.
                    if (__delayed_doc != null)
                    {
                        __delayed_doc.CommandEnded -= doc_CommandEnded; // remove hook from other thread
                    }

                    __delayed_doc = doc;
                    __delayed_commandMethod = commandMethod;
                    __delayed_doc.CommandEnded += doc_CommandEnded; // protect with lock

                    // The action does not run here; it runs from doc_CommandEnded once a command
                    // named AQSL-CS-STARTED ends on this document.
                    __delayed_doc.CancelAndSendString("AQSL-CS-STARTED ");
                    return;
                }
                else if (!__delayed_waiting)
                {
                    // Busy case: the running document is cancelled and hooked for the completion
                    // marker before __delayed_doc is overwritten, so the hook lands on the old
                    // document and the new request starts afterwards.
                    __delayed_waiting = true;
                    __delayed_doc.CancelCommand();
                    __delayed_doc.CommandEnded += doc_Other_CommandEnded;
                    __delayed_doc = doc;
                    __delayed_commandMethod = commandMethod;
                    return;
                }

                // Already waiting: the newer request replaces the queued one, which never runs.
                // With requests A, B, C while A runs, B is queued, C overwrites it, and C runs
                // after A.
                __delayed_doc = doc;
                __delayed_commandMethod = commandMethod;
            }
        }

        static void doc_CommandEnded(object sender, CommandEventArgs e)
        {
            // Ends of other commands are ignored and the handler stays attached until the marker
            // ends.
            if (e.GlobalCommandName == "AQSL-CS-STARTED")
            {
                Document senderDoc = sender as Document;
                using (senderDoc.LockDocument())
                {
                    // Unhooked before the action runs, so a later marker end on this document
                    // cannot start the same action again.
                    senderDoc.CommandEnded -= doc_CommandEnded;
                    Action thisCommand;
                    lock (__delayed_lockObject)
                    {
                        // The action is read under the lock but run outside it, so a request from
                        // another thread during the action takes the busy branch instead of
                        // waiting on the lock.
                        __delayed_runningSub = true;
                        thisCommand = __delayed_commandMethod;
                    }

                    try
                    {
                        thisCommand();
                    }
                    finally
                    {
                        // Runs even if the action throws. The stored request is kept when one is
                        // waiting, because it belongs to that newer request; otherwise it is
                        // cleared to return to idle.
                        lock (__delayed_lockObject)
                        {
                            __delayed_runningSub = false;
                            if (!__delayed_waiting)
                            {
                                __delayed_doc = null;
                                __delayed_commandMethod = null;
                            }
                        }
                    }

                    // This completion marker is what doc_Other_CommandEnded waits for before
                    // starting a queued request; it is sent without echo.
                    senderDoc.SendStringToExecute("AQSL-CS-COMPLETED ", false, false, false);
                }
            }
        }

        static void doc_Other_CommandEnded(object sender, CommandEventArgs e)
        {
            // Reacts only to the end of the completion marker on the document whose action was
            // running.
            if (e.GlobalCommandName == "AQSL-CS-COMPLETED")
            {
                Document senderDoc = sender as Document;
                using (senderDoc.LockDocument())
                {
                    senderDoc.CommandEnded -= doc_Other_CommandEnded;
                    lock (__delayed_lockObject)
                    {
                        __delayed_waiting = false;
                        // Starts the queued request as the idle case does, on whichever document
                        // the latest request named.
                        __delayed_doc.CommandEnded += doc_CommandEnded;
                        __delayed_doc.CancelAndSendString("AQSL-CS-STARTED ");
                    }
                }
            }
        }

    }

    /// <summary>
    /// Watches one document's drawing for items the user adds, erases or renumbers, and reports
    /// them together when the command doing it ends, so the linked project can follow. Also
    /// reports each save of the drawing. Changes made while a block is being created, or dropped
    /// with CancelChangeEvents, are not reported.
    /// </summary>
    public class AQCadEvents
    {
        /// <summary>
        /// One lock serves the registry and every tracker's lists and cancel flag.
        /// </summary>
        static readonly object __lockObject = new();
        /// <summary>
        /// Keyed by document, so repeated lookups return the same tracker and its database hooks
        /// are not added twice.
        /// </summary>
        static readonly Dictionary<Document, AQCadEvents> __documentEvents = new();

        readonly Document __doc;
        /// <summary>
        /// Handles of block references appended or unerased during the current command; duplicates
        /// are allowed until command end.
        /// </summary>
        readonly List<long> __added = new();
        /// <summary>
        /// Holds project item handles, not the handles of the leaders whose change caused them.
        /// </summary>
        readonly List<long> __renumbered = new();
        readonly List<long> __removed = new();
        /// <summary>
        /// Set by CancelChangeEvents and cleared at the next command end that is not skipped for
        /// block creation; while set, nothing is recorded and that batch is dropped.
        /// </summary>
        bool __cancelled;

        /// <summary>
        /// Selects this drawing's data from BRANONODrawingDataController.DrawingData for leader
        /// lookups and for the change event.
        /// </summary>
        Guid DrawingId { get; set; }

        /// <summary>
        /// While true, nothing is tracked and command ends are skipped, so changes gathered before
        /// it was set stay pending until a later command end.
        /// </summary>
        public bool IsCreatingBlock { get; set; }

        /// <summary>
        /// Raised when the drawing may differ from the project in ways not known item by item,
        /// e.g. after an undo or redo.
        /// </summary>
        public event EventHandler NeedsSync;
        public event EventHandler<AQCadDrawingItemChangeEventArgs> DrawingItemsChanged;
        public event EventHandler<AQCadDrawingSavedEventArgs> DocumentSaved;

        /// <summary>
        /// One tracker per document; asking again with another drawing id moves the tracker to
        /// that id and keeps its handlers.
        /// </summary>
        public static AQCadEvents GetAQCadEvents(Document doc, Guid drawingId)
        {
            lock (__lockObject)
            {
                if (!__documentEvents.TryGetValue(doc, out var events))
                {
                    events = new AQCadEvents(doc);
                    __documentEvents[doc] = events;
                }
                // Set on every call, whether the tracker is new or existing.
                events.DrawingId = drawingId;
                return events;
            }
        }

        /// <summary>
        /// Private, so trackers come only from GetAQCadEvents. The database hooks fill the lists
        /// and the CommandEnded hook flushes them.
        /// </summary>
        AQCadEvents(Document doc)
        {
            __doc = doc;
            __doc.Database.ObjectAppended += Database_ObjectAppended;
            __doc.Database.ObjectErased += Database_ObjectErased;
            __doc.Database.ObjectModified += Database_ObjectModified;
            __doc.Database.SaveComplete += Database_SaveComplete;
            __doc.CommandEnded += Document_CommandEnded;
        }

        /// <summary>
        /// Drops the changes of the command in progress, those gathered so far and those still to
        /// come (its transaction commits later), e.g. when the plug-in made them itself.
        /// </summary>
        public void CancelChangeEvents()
        {
            lock (__lockObject)
            {
                __cancelled = true;
                ClearChanges();
            }
        }

        void ClearChanges()
        {
            __added.Clear();
            __renumbered.Clear();
            __removed.Clear();
        }

        /// <summary>
        /// Forwards to the document's extension of the same name, using this tracker's document.
        /// </summary>
        public T LockAndDoTransaction<T>(string logName, Func<Transaction, T> work)
        {
            return __doc.LockAndDoTransaction(logName, work);
        }

        void Track(List<long> list, DBObject obj)
        {
            // Objects whose id yields no handle are skipped.
            if (IsCreatingBlock || obj?.ObjectId.ToHandle() is not long handle)
                return;

            lock (__lockObject)
            {
                if (!__cancelled)
                    list.Add(handle);
            }
        }

        void Database_ObjectAppended(object sender, ObjectEventArgs e)
        {
            // Only block references count as items; other appended objects are ignored.
            if (e.DBObject is BlockReference)
                Track(__added, e.DBObject);
        }

        void Database_ObjectErased(object sender, ObjectErasedEventArgs e)
        {
            // An unerase, as by undo, brings the item back.
            if (e.DBObject is BlockReference)
                Track(e.Erased ? __removed : __added, e.DBObject);
        }

        /// <summary>
        /// A changed structural leader may carry a new number; its block is reported renumbered.
        /// </summary>
        void Database_ObjectModified(object sender, ObjectEventArgs e)
        {
            // A leader that is already erased is not treated as renumbered.
            if (e.DBObject is MLeader ml && !ml.IsErased)
            {
                var data = Controllers.BRANONODrawingDataController.DrawingData[DrawingId];
                var handle = ml.ObjectId.ToHandle() ?? -1;
                // Only a leader whose data says Structural and that maps to project data adds
                // anything. Null drawing data ends the check through the ?. chain, and
                // IsCreatingBlock is tested only after both lookups.
                if (data?.GetMLeaderData(handle)?.LeaderPlanType == LeaderPlanTypes.Structural && data.GetProjectDataForLeader(handle) is BRANONOProjectData pd && !IsCreatingBlock)
                {
                    lock (__lockObject)
                    {
                        if (!__cancelled)
                            __renumbered.Add(pd.Handle);
                    }
                }
            }
        }

        /// <summary>
        /// Raised for every save, whatever the cancel flag or block creation state.
        /// </summary>
        void Database_SaveComplete(object sender, DatabaseIOEventArgs e)
        {
            DocumentSaved?.Invoke(this, new AQCadDrawingSavedEventArgs(__doc, e.FileName));
        }

        void Document_CommandEnded(object sender, CommandEventArgs e)
        {
            // Returning before the snapshot keeps the lists and the cancel flag for a later
            // command end.
            if (IsCreatingBlock)
                return;

            List<long> added, renumbered, removed;
            bool cancelled;
            // Snapshot and reset share one lock, so a change from another thread lands in this
            // batch or the next. Distinct keeps first order: added [10, 12, 10] becomes [10, 12].
            lock (__lockObject)
            {
                cancelled = __cancelled;
                __cancelled = false;
                added = __added.Distinct().ToList();
                renumbered = __renumbered.Distinct().ToList();
                removed = __removed.Distinct().ToList();
                ClearChanges();
            }

            // The reset has already happened, so the next command starts clean even though this
            // batch is dropped.
            if (cancelled)
                return;

            // After an undo or redo the handles are not reported; a resync is signalled instead.
            // Erasing handle 42 reports it removed; a following U unerases it into the added list,
            // which is discarded here.
            if (e.GlobalCommandName is "U" or "UNDO" or "REDO" or "MREDO")
            {
                NeedsSync?.Invoke(this, EventArgs.Empty);
                return;
            }

            // A command that touched no item raises nothing.
            if (!added.Any() && !renumbered.Any() && !removed.Any())
                return;

            // Without drawing data for this id the batch is dropped, not kept for later.
            var data = Controllers.BRANONODrawingDataController.DrawingData[DrawingId];
            if (data != null)
                DrawingItemsChanged?.Invoke(this, new AQCadDrawingItemChangeEventArgs(added, renumbered, removed, data));
        }
    }
}
