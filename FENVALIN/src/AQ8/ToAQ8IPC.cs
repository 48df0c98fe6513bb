/*
 * Keeps one client connection to AQ8's named pipe and exchanges single-line messages over it.
 * Connect opens the pipe under __pipe_lock and starts a listener thread for that connection.
 * Request registers a completion source in __pending under a fresh message id before sending, then
 * waits for it. The listener hands a reply carrying that id to the waiting caller; every other
 * message goes to __received, which the one event thread drains in order, turning each into an
 * event through Raise. When the pipe closes, the listener clears the shared pipe and writer and
 * releases every waiting request with null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FENVALIN.Lib;
using GARVEDOR.Configuration;
using Shared.Cad;

namespace FENVALIN.AQ8
{
    /// <summary>
    /// The plug-in's side of the AQ8 pipe. Requests that need an answer wait for the reply carrying
    /// their message id; every other message AQ8 sends raises the event of its name, in the order
    /// received, on one event thread.
    /// </summary>
    public class ToAQ8IPC
    {
        /// <summary>
        /// Used by every quick probe (Init, IsAq8Open and so Send), so a call made while AQ8 is not
        /// running costs up to 250 ms before giving up.
        /// </summary>
        private const int CONNECT_TIMEOUT_MILLISECONDS = 250;
        /// <summary>
        /// How long Request blocks its caller for an answer before returning null.
        /// </summary>
        private const int REPLY_TIMEOUT_MILLISECONDS = 5000;
        // AQ8 gets about 5 seconds to open a project: 40 checks, 125 ms apart.
        private const int PROJECT_OPEN_CHECKS = 40;
        private const int PROJECT_OPEN_CHECK_MILLISECONDS = 125;
        // A started AQ8 or a session id gets 30 seconds: 300 tries, 100 ms apart.
        private const int START_CHECKS = 300;
        private const int START_CHECK_MILLISECONDS = 100;

        /// <summary>
        /// The UI-thread object whose Dispatcher the IPC handlers marshal their work to. Init
        /// creates it, on AutoCAD's UI thread.
        /// </summary>
        public static System.Windows.Controls.Control __syncControl;

        /// <summary>
        /// Created on first use by GetInstance.
        /// </summary>
        private static ToAQ8IPC __instance = null;
        private static readonly object __instance_lock = new object();

        public static ToAQ8IPC GetInstance()
        {
            lock (__instance_lock)
            {
                // Made under the lock, so concurrent first calls share one instance and so only
                // one event thread is ever started by the constructor.
                return __instance ??= new ToAQ8IPC();
            }
        }

        /// <summary>
        /// Guards __pipe and __writer. Connect holds it for the whole connection attempt, so a Send
        /// or IsConnected on another thread waits up to that timeout.
        /// </summary>
        private readonly object __pipe_lock = new object();
        private NamedPipeClientStream __pipe = null;
        private StreamWriter __writer = null;
        /// <summary>
        /// Message ids of requests still waiting for a reply. Request adds and removes its own
        /// entry; Listen completes it when the reply arrives.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<Response>> __pending = new();
        /// <summary>
        /// Messages that answered no waiting request, in arrival order. The default backing queue
        /// is first in, first out, and nothing ever completes adding, so the event thread waits on
        /// it for the life of the process.
        /// </summary>
        private readonly BlockingCollection<Response> __received = new();
        /// <summary>
        /// Set only by Init, and kept even when that first connection fails.
        /// </summary>
        private bool __initialized = false;
        /// <summary>
        /// Stays Guid.Empty until a session id is set; UpdateAQ8 and RequestSessionInfo send
        /// whatever value it has at the time.
        /// </summary>
        private Guid __sessionId = Guid.Empty;

        private ToAQ8IPC()
        {
            // One event thread per instance, marked as a background thread so it does not keep the
            // process alive at exit.
            new Thread(RaiseReceived) { IsBackground = true, Name = "AQ8 IPC events" }.Start();
        }

        /// <summary>
        /// Names this plug-in instance to AQ8.
        /// </summary>
        public Guid IPCGuid { get; } = Guid.NewGuid();

        /// <summary>
        /// True only after Init has run and while the pipe is connected.
        /// </summary>
        public bool IsInitialized => __initialized && IsConnected;

        private bool IsConnected
        {
            get
            {
                lock (__pipe_lock)
                {
                    // A null pipe, before the first connection or after the listener has cleared
                    // it, reads as not connected.
                    return __pipe?.IsConnected == true;
                }
            }
        }

        #region Events
        public event EventHandler AQ8IsReady;
        public event EventHandler<AddDrawingEventArgs> AddDrawing;
        public event EventHandler<OpenDrawingEventArgs> OpenDrawing;
        public event EventHandler<ActivateDrawingEventArgs> ActivateDrawing;
        public event EventHandler<SetDrawingDetailsEventArgs> SetDrawingDetails;
        public event EventHandler<RequestDrawingDetailsEventArgs> RequestDrawingDetails;
        public event EventHandler<ProjectsEventArgs> ProjectOpened;
        public event EventHandler<UnlinkProjectEventArgs> UnlinkProject;
        public event EventHandler<LinkProjectEventArgs> LinkProject;
        public event EventHandler<ZoomToSelectedItemsEventArgs> ZoomToSelectedItems;
        public event EventHandler<AddDrawingEventArgs> LinkLineItemToBlock;
        public event EventHandler<LinkCloudMediaEventArgs> LinkCloudMedia;
        public event EventHandler<ProjectNameEventArgs> GetProjectName;
        public event EventHandler<ProjectEventArgs> SaveDrawing;
        public event EventHandler RequestAQ8Update;
        public event EventHandler<DrawScheduleEventArgs> DrawSchedule;
        public event EventHandler<DrawScheduleEventArgs> DrawScheduleForTemplate;
        public event EventHandler<Get3dReplyEventArgs> Get3dReply;
        public event EventHandler<AQDSessionInfoEventArgs> GetAQDSessionInfo;
        public event EventHandler<ZoomToScheduleEventArgs> ZoomToSchedule;
        public event EventHandler<GetFullLineItemDetailsEventArgs> GetFullLineItemsForLink;
        public event EventHandler<GetLineItemsForLinkEventArgs> GetLineItemsForLink;
        #endregion

        #region Connection
        /// <summary>
        /// Connects to AQ8 if it is running, then creates __syncControl on the calling (UI) thread.
        /// </summary>
        public void Init()
        {
            // Set before connecting, so IsInitialized turns true once a later call connects, even
            // when AQ8 was not running during Init.
            __initialized = true;
            if (Connect(CONNECT_TIMEOUT_MILLISECONDS))
            {
                RegisterWithAQ8();
            }
            // Runs whether or not AQ8 answered, so the control exists for later handlers.
            CreateSyncControl();
        }

        private static void CreateSyncControl()
        {
            // Repeated Init calls keep the first control.
            __syncControl ??= new System.Windows.Controls.Control();
        }

        /// <summary>
        /// AQ8 is open when its pipe takes a connection.
        /// </summary>
        public bool IsAq8Open()
        {
            // Returns at once when already connected; otherwise it tries a new connection, and
            // success starts a listener for it.
            return Connect(CONNECT_TIMEOUT_MILLISECONDS);
        }

        /// <summary>
        /// Tells AQ8 this plug-in is listening; AQ8 answers AQ8_IS_READY, which raises AQ8IsReady.
        /// </summary>
        public void RegisterWithAQ8()
        {
            // The fresh id is not registered in __pending, so AQ8's answer goes to the event queue
            // and raises AQ8IsReady instead of waking a caller.
            Send(MessageTypes.IS_AQ8_READY, Guid.NewGuid(), IPCGuid.ToString(), Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Null when AQ8 is not open or does not answer.
        /// </summary>
        public bool? IsAq8Ready()
        {
            // The same message as RegisterWithAQ8, but as a Request, so the answer carrying this
            // id comes back here and raises no event.
            var reply = Request(MessageTypes.IS_AQ8_READY, IPCGuid.ToString(), Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            // A reply whose first field is missing or not "true" gives false; only no reply at all
            // gives null.
            return reply == null ? null : ToBool(reply[0]);
        }

        /// <summary>
        /// Starts the program the AQ8Path setting names, unless AQ8 is open already. With wait, it
        /// returns once AQ8 takes the connection (or after 30 seconds); otherwise it connects in the
        /// background. Either way AQ8IsReady is raised when AQ8 answers.
        /// </summary>
        public void StartAQ8(bool wait)
        {
            // When AQ8 is already open it only registers again.
            if (IsAq8Open())
            {
                RegisterWithAQ8();
                return;
            }

            var settings = ConfigurationSettings.Settings;
            try
            {
                // A relative AQ8Path is resolved against the current directory, and the program is
                // started directly rather than through the shell; null arguments become an empty
                // string.
                Process.Start(new ProcessStartInfo(Path.GetFullPath(settings.AQ8Path), settings.AQ8Arguments ?? "") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                // A failure to start is logged, and nothing is waited for or registered.
                DebugAQDLogging.Instance.Log($"Unable to start AQ8 from '{settings.AQ8Path}': {ex.Message}");
                return;
            }

            // Tries up to 300 connections, each waiting at most 100 ms inside Connect, then
            // registers only if one succeeded.
            void connect()
            {
                // The condition does all the work: the loop stops at the first successful Connect
                // or after the last try.
                for (int i = 0; i < START_CHECKS && !Connect(START_CHECK_MILLISECONDS); i++)
                {
                }
                // Checked separately because the loop can also end by running out of tries.
                if (IsConnected)
                {
                    RegisterWithAQ8();
                }
            }

            if (wait)
            {
                connect();
            }
            else
            {
                // Returns at once; the tries and the registration run on the thread pool.
                Task.Run(connect);
            }
        }

        public void StartAQ8WithNewProject(Guid projectId)
        {
            // Blocks until AQ8 connects or the tries run out, so the project request follows the
            // connection.
            StartAQ8(true);
            Send(MessageTypes.OPEN_NEW_PROJECT, projectId.ToString());
        }

        /// <summary>
        /// Asks AQ8 to link the active drawing; AQ8 answers with LINK_DRAWING (LinkProject).
        /// </summary>
        public void SendAQ8Link()
        {
            Send(MessageTypes.LINK_DRAWING, IPCGuid.ToString());
        }

        /// <summary>
        /// Asks AQ8 to show its project without linking a drawing.
        /// </summary>
        public void SendViewAqProjectRequest()
        {
            // Sends the same message as OpenProject, with Guid.Empty in place of a project id.
            Send(MessageTypes.OPEN_PROJECT, Guid.Empty.ToString());
        }

        public void UpdateAQ8()
        {
            // Guid.Empty goes out as the session id when none has been set.
            Send(MessageTypes.UPDATE_AQ8, IPCGuid.ToString(), __sessionId.ToString());
        }
        #endregion

        #region Session
        public void SetSessionID(Guid sessionId)
        {
            // Written by callers, by GetSessionIdFromAQ8 and by the event thread when AQ8 sends
            // REQUEST_SESSION_ID.
            __sessionId = sessionId;
        }

        /// <summary>
        /// Null when AQ8 is not open or does not answer.
        /// </summary>
        public Guid? GetSessionIdFromAQ8()
        {
            // A missing reply or an unparsable first field gives null and leaves the stored id as
            // it was.
            var reply = Request(MessageTypes.REQUEST_SESSION_ID, IPCGuid.ToString());
            if (reply == null || !Guid.TryParse(reply[0], out Guid sessionId))
            {
                return null;
            }
            // Stored even when AQ8 answers with Guid.Empty, which WaitForSessionID treats as no id
            // yet.
            SetSessionID(sessionId);
            return sessionId;
        }

        /// <summary>
        /// Waits up to 30 seconds for AQ8 to give a session id, e.g. while the user logs in.
        /// </summary>
        public void WaitForSessionID()
        {
            // Ends as soon as any path has stored a non-empty id. The sleeps alone add up to 30 s;
            // a probe or a request that times out makes each round longer.
            for (int i = 0; i < START_CHECKS && __sessionId == Guid.Empty; i++)
            {
                // Short-circuits: when AQ8 is not open, no request is sent and the round just
                // sleeps.
                if (!IsAq8Open() || (GetSessionIdFromAQ8() ?? Guid.Empty) == Guid.Empty)
                {
                    Thread.Sleep(START_CHECK_MILLISECONDS);
                }
            }
        }

        /// <summary>
        /// AQ8 answers with the session's licence state, which raises GetAQDSessionInfo.
        /// </summary>
        public void RequestSessionInfo(byte programType)
        {
            // The program type is written as a plain number, independent of the current culture.
            Send(MessageTypes.GET_AQD_SESSION_INFO, programType.ToString(CultureInfo.InvariantCulture), __sessionId.ToString(), IPCGuid.ToString());
        }
        #endregion

        #region Projects
        public void OpenProject(Guid projectId)
        {
            Send(MessageTypes.OPEN_PROJECT, projectId.ToString());
        }

        public bool IsProjectOpen(Guid projectId)
        {
            // No reply makes the first field null, which ToBool reads as false, so false means
            // either no or no answer.
            return ToBool(Request(MessageTypes.IS_PROJECT_OPEN, projectId.ToString())?[0]);
        }

        public bool IsProjectReady(Guid projectId)
        {
            return ToBool(Request(MessageTypes.IS_PROJECT_READY, projectId.ToString())?[0]);
        }

        /// <summary>
        /// Starts AQ8 if needed, asks it to open the project, and waits about 5 seconds for it.
        /// </summary>
        public bool WaitForProjectToOpen(Guid projectId)
        {
            // A project that is already ready returns at once, without starting AQ8 or sending an
            // open request.
            if (IsProjectReady(projectId))
            {
                return true;
            }
            if (!IsAq8Open())
            {
                // Waits for AQ8 to connect and register before the open request is sent.
                StartAQ8(true);
            }
            OpenProject(projectId);
            // 40 checks with 125 ms sleeps is 5 s of sleeping; each check is a Request that can
            // itself wait up to 5 s when AQ8 does not answer.
            for (int i = 0; i < PROJECT_OPEN_CHECKS; i++)
            {
                if (IsProjectReady(projectId))
                {
                    return true;
                }
                Thread.Sleep(PROJECT_OPEN_CHECK_MILLISECONDS);
            }
            // The open request has still been sent; AQ8 may finish opening the project later.
            return false;
        }

        public void SaveProject(Guid projectId)
        {
            Send(MessageTypes.SAVE_PROJECT, projectId.ToString());
        }

        /// <summary>
        /// AQ8 answers GET_PROJECT_NAME_INFO, which raises GetProjectName.
        /// </summary>
        public void RequestProjectName(Guid projectId)
        {
            Send(MessageTypes.GET_PROJECT_NAME, projectId.ToString());
        }

        public void AttachDrawingToProject(AttachDrawingRequest request)
        {
            // The whole request travels as one JSON field.
            Send(MessageTypes.ATTACH_DRAWING_TO_PROJECT, ToJson(request));
        }

        public void SendDrawingAddedConfirmation(DrawingAddedConfirmation confirmation)
        {
            Send(MessageTypes.DRAWING_ADDED_CONFIRMATION, ToJson(confirmation));
        }
        #endregion

        #region Line items
        /// <summary>
        /// Null when AQ8 does not answer.
        /// </summary>
        public List<LineItemDetails> GetLineItemDetails(Guid projectId)
        {
            // No reply gives a null field, and FromJson turns a null or empty field into null.
            return FromJson<List<LineItemDetails>>(Request(MessageTypes.GET_LINE_ITEM_DETAILS, projectId.ToString())?[0]);
        }

        public List<LineItemStatusDetails> GetLineItemStatusDetails(Guid projectId)
        {
            return FromJson<List<LineItemStatusDetails>>(Request(MessageTypes.GET_LINE_ITEM_STATUS_DETAILS, projectId.ToString())?[0]);
        }

        public List<LineItemUtils> GetLineItemUtils(Guid projectId)
        {
            return FromJson<List<LineItemUtils>>(Request(MessageTypes.GET_LINE_ITEM_UTILS, projectId.ToString())?[0]);
        }

        public void UpdateLineItem(LineItemDetails lineItem)
        {
            Send(MessageTypes.UPDATE_LINE_ITEM, ToJson(lineItem));
        }

        /// <summary>
        /// The id is a line item id or a sub line item id.
        /// </summary>
        public void RemoveLineItem(Guid projectId, Guid id)
        {
            // Two fields in this order: project id, then the line item or sub line item id.
            Send(MessageTypes.REMOVE_LINE_ITEM, projectId.ToString(), id.ToString());
        }

        /// <summary>
        /// AQ8 adds a copy of the line item under new ids and answers with it; null when it does not.
        /// </summary>
        public LineItemDetails CopyLineItem(LineItemDetails lineItem)
        {
            // The copy comes back as JSON in the reply's first field.
            return FromJson<LineItemDetails>(Request(MessageTypes.COPY_LINE_ITEM, ToJson(lineItem))?[0]);
        }

        public void AddSpare(Guid projectId, string lineItemNumber)
        {
            Send(MessageTypes.ADD_SPARE, projectId.ToString(), lineItemNumber);
        }

        public LineItemDetails AddCustomLineItem(Guid projectId, string lineItemNumber, int quantity, string category)
        {
            // The quantity is written as a plain number, independent of the current culture.
            return FromJson<LineItemDetails>(Request(MessageTypes.ADD_CUSTOM_LINE_ITEM, projectId.ToString(), lineItemNumber, quantity.ToString(CultureInfo.InvariantCulture), category)?[0]);
        }

        /// <summary>
        /// AQ8 answers GET_FULL_LINEITEMS_FOR_LINKING, which raises GetFullLineItemsForLink.
        /// </summary>
        public void RequestFullLineItemsToLink(Guid projectId)
        {
            Send(MessageTypes.GET_FULL_LINEITEMS_FOR_LINKING, projectId.ToString());
        }
        #endregion

        #region Drawing details
        /// <summary>
        /// False when AQ8 does not answer.
        /// </summary>
        public bool GetDetailsIncludeStatusInAQ()
        {
            // Asks AQ8 whether drawing details should include status; the reply's first field is
            // read with ToBool.
            return ToBool(Request(MessageTypes.DRAWING_DETAILS_INCLUDE_STATUS)?[0]);
        }

        public void ReplyDrawingDetails(Guid projectId, List<DrawingDetails> details)
        {
            // The details go as one JSON array field after the project id.
            Send(MessageTypes.REPLY_GET_DRAWING_DETAILS, projectId.ToString(), ToJson(details));
        }

        public void PostDrawingDetailsForValidation(Guid projectId, List<DrawingDetails> details)
        {
            Send(MessageTypes.POST_DRAWING_DETAILS_FOR_VALIDATION, projectId.ToString(), ToJson(details));
        }

        /// <summary>
        /// AQ8 answers each of these requests by sending the drawings to add (ADD_DRAWING).
        /// </summary>
        public void RequestMissingDrawings(Guid projectId)
        {
            Send(MessageTypes.ADD_MISSING_ITEMS_TO_DRAWING, projectId.ToString());
        }

        public void RequestElevations(Guid projectId, List<Guid> subLineItemIds)
        {
            Send(MessageTypes.GET_ELEVATIONS, projectId.ToString(), ToJson(subLineItemIds));
        }

        public void RequestSideViews(Guid projectId, List<Guid> subLineItemIds)
        {
            Send(MessageTypes.GET_SIDE_VIEWS, projectId.ToString(), ToJson(subLineItemIds));
        }

        /// <summary>
        /// AQ8 answers GET_3D, which raises Get3dReply.
        /// </summary>
        public void Request3d(Guid projectId, List<Guid> subLineItemIds)
        {
            Send(MessageTypes.GET_3D, projectId.ToString(), ToJson(subLineItemIds));
        }
        #endregion

        #region Schedules
        /// <summary>
        /// AQ8 answers DRAW_SCHEDULE, which raises DrawSchedule.
        /// </summary>
        public void RequestSchedule(Guid projectId, ScheduleType scheduleType)
        {
            // The schedule type is sent as its integer value.
            Send(MessageTypes.GET_SCHEDULE, projectId.ToString(), ((int)scheduleType).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// AQ8 answers DRAW_SCHEDULE_FOR_TEMPLATE, which raises DrawScheduleForTemplate.
        /// </summary>
        public void RequestScheduleForTemplate(Guid projectId, ScheduleType scheduleType)
        {
            Send(MessageTypes.GET_SCHEDULE_FOR_TEMPLATE, projectId.ToString(), ((int)scheduleType).ToString(CultureInfo.InvariantCulture));
        }
        #endregion

        #region Pipe
        /// <summary>
        /// Reuses a live connection; otherwise makes a new one. Only timeout and IO errors give
        /// false; any other exception leaves this method.
        /// </summary>
        private bool Connect(int timeoutMilliseconds)
        {
            lock (__pipe_lock)
            {
                if (__pipe?.IsConnected == true)
                {
                    return true;
                }

                // "." is the local machine; the pipe name comes from the settings each time, and
                // the pipe carries both directions.
                var pipe = new NamedPipeClientStream(".", ConfigurationSettings.Settings.AQ8PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    // Blocks for up to the timeout while __pipe_lock is held.
                    pipe.Connect(timeoutMilliseconds);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    // A failed attempt leaves __pipe and __writer as they were.
                    pipe.Dispose();
                    return false;
                }

                // Replaces the reference to any earlier, disconnected pipe; that pipe's own
                // listener disposes it.
                __pipe = pipe;
                // UTF-8 without a byte order mark, so the first line starts with the message name;
                // AutoFlush puts each line on the pipe as it is written, and every line ends in
                // "\n".
                __writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var reader = new StreamReader(pipe, new UTF8Encoding(false));
                // One listener thread per connection. It keeps this pipe so that later it can tell
                // whether __pipe still refers to it.
                new Thread(() => Listen(pipe, reader)) { IsBackground = true, Name = "AQ8 IPC" }.Start();
                return true;
            }
        }

        /// <summary>
        /// Reads AQ8's messages until the pipe closes; a reply completes its request, anything else
        /// is queued for its event.
        /// </summary>
        private void Listen(NamedPipeClientStream pipe, StreamReader reader)
        {
            try
            {
                string line;
                // ReadLine gives null when AQ8 closes its end, which ends the loop.
                while ((line = reader.ReadLine()) != null)
                {
                    var message = Response.Parse(line);
                    // Lines without a message name and a valid id are skipped.
                    if (message == null)
                    {
                        continue;
                    }
                    // TryRemove lets a reply complete at most one waiter. A reply that arrives
                    // after its request timed out finds no entry and is raised as an event of its
                    // message type instead.
                    if (__pending.TryRemove(message.MessageId, out var waiting))
                    {
                        // The completion source was made with asynchronous continuations, so the
                        // waiter's code does not run on this reading thread.
                        waiting.TrySetResult(message);
                    }
                    else
                    {
                        __received.Add(message);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            // Clears the shared fields only if they still belong to this pipe, so a newer
            // connection made after this one failed is not removed.
            lock (__pipe_lock)
            {
                if (__pipe == pipe)
                {
                    __pipe = null;
                    __writer = null;
                }
            }
            pipe.Dispose();

            // AQ8 has gone: the requests still waiting get no answer.
            foreach (var waiting in __pending.Values)
            {
                // Wakes every waiting Request at once with a null reply instead of leaving it to
                // run out its 5 seconds; each Request removes its own entry afterwards.
                waiting.TrySetResult(null);
            }
        }

        private bool Send(string messageType, params string[] fields)
        {
            // A fresh, unregistered id: any answer to it goes to the event queue.
            return Send(messageType, Guid.NewGuid(), fields);
        }

        private bool Send(string messageType, Guid messageId, params string[] fields)
        {
            // Reconnects here when AQ8 has come back since the last message, which also starts a
            // new listener.
            if (!IsAq8Open())
            {
                return false;
            }

            lock (__pipe_lock)
            {
                try
                {
                    // The writer can have been cleared by the listener after the check above; then
                    // nothing is written. The line is the message name, the id and the fields,
                    // joined by the separator.
                    __writer?.WriteLine(new Response(messageType, messageId, fields).ToString());
                    // True only when a writer was there to take the line.
                    return __writer != null;
                }
                catch (IOException)
                {
                    // A failed write gives false; closing the pipe is left to the listener.
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends a request and waits up to 5 seconds for its reply; null when AQ8 is not open or
        /// does not answer.
        /// </summary>
        private Response Request(string messageType, params string[] fields)
        {
            var messageId = Guid.NewGuid();
            // Continuations run asynchronously, so completing this from the listener thread cannot
            // run the caller's code there.
            var waiting = new TaskCompletionSource<Response>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so even an immediate reply finds its waiter instead of
            // going to the event queue.
            __pending[messageId] = waiting;
            try
            {
                // When Send fails there is no wait; otherwise the wait gives up after 5 seconds.
                if (Send(messageType, messageId, fields) && waiting.Task.Wait(REPLY_TIMEOUT_MILLISECONDS))
                {
                    // Null when the pipe closed while this request was waiting.
                    return waiting.Task.Result;
                }
                return null;
            }
            finally
            {
                // Removed in every case, so a reply that comes later is raised as an event
                // instead.
                __pending.TryRemove(messageId, out _);
            }
        }

        /// <summary>
        /// Raises the event for each message AQ8 sends of its own accord. A handler's exception is
        /// logged and the next message is raised.
        /// </summary>
        private void RaiseReceived()
        {
            // Blocks while the queue is empty. With one thread, handlers run one at a time in
            // arrival order, and a slow handler delays every later message.
            foreach (var message in __received.GetConsumingEnumerable())
            {
                try
                {
                    Raise(message);
                }
                catch (Exception ex)
                {
                    // Besides handler exceptions, this catches the parse errors Raise throws for
                    // missing or malformed fields, such as Guid.Parse on a null field or bad JSON.
                    DebugAQDLogging.Instance.Log($"AQ8 message {message.MessageType}: {ex}");
                }
            }
        }

        private void Raise(Response message)
        {
            switch (message.MessageType)
            {
                case MessageTypes.AQ8_IS_READY:
                    AQ8IsReady?.Invoke(this, EventArgs.Empty);
                    break;
                case MessageTypes.ADD_DRAWING:
                    // The id AQ8 gave this message is passed on as IPCGuid.
                    AddDrawing?.Invoke(this, new AddDrawingEventArgs { Message = FromJson<AddDrawingRequest>(message[0]), IPCGuid = message.MessageId });
                    break;
                case MessageTypes.LINK_ITEM_TO_BLOCK:
                    LinkLineItemToBlock?.Invoke(this, new AddDrawingEventArgs { Message = FromJson<AddDrawingRequest>(message[0]), IPCGuid = message.MessageId });
                    break;
                case MessageTypes.OPEN_DRAWING:
                    OpenDrawing?.Invoke(this, new OpenDrawingEventArgs { Request = new OpenDrawingRequest { IPCGuid = message.MessageId, DrawingData = FromJson<OpenDrawingData>(message[0]) } });
                    break;
                case MessageTypes.ACTIVATE_DRAWING:
                    // Field 0 is the drawing id type as an integer and field 1 the drawing id; a
                    // missing field throws and is logged by RaiseReceived.
                    ActivateDrawing?.Invoke(this, new ActivateDrawingEventArgs { Request = new ActivateDrawingRequest { IPCGuid = message.MessageId, drawingIdType = (DrawingIdType)int.Parse(message[0], CultureInfo.InvariantCulture), drawingId = Guid.Parse(message[1]) } });
                    break;
                case MessageTypes.SET_DRAWING_DETAILS_FOR_CURRENT_DRAWING:
                case MessageTypes.SET_DRAWING_DETAILS_FOR_PROJECT:
                    // One event serves both message types; the flag tells which one arrived.
                    SetDrawingDetails?.Invoke(this, new SetDrawingDetailsEventArgs { DrawingDetails = FromJson<List<DrawingDetails>>(message[0]), SetCurrentDrawingDetails = message.MessageType == MessageTypes.SET_DRAWING_DETAILS_FOR_CURRENT_DRAWING });
                    break;
                case MessageTypes.REQUEST_GET_DRAWING_DETAILS_FOR_CURRENT_DRAWING:
                case MessageTypes.REQUEST_GET_DRAWING_DETAILS_FOR_PROJECT:
                    RequestDrawingDetails?.Invoke(this, new RequestDrawingDetailsEventArgs { ProjectId = Guid.Parse(message[0]), GetCurrentDrawingDetails = message.MessageType == MessageTypes.REQUEST_GET_DRAWING_DETAILS_FOR_CURRENT_DRAWING });
                    break;
                case MessageTypes.PROJECT_OPENED:
                    // A missing project list becomes an empty list rather than null.
                    ProjectOpened?.Invoke(this, new ProjectsEventArgs { Succeded = ToBool(message[0]), ProjectIds = FromJson<List<Guid>>(message[1]) ?? new List<Guid>() });
                    break;
                case MessageTypes.UNLINK_DRAWING:
                    UnlinkProject?.Invoke(this, new UnlinkProjectEventArgs());
                    break;
                case MessageTypes.LINK_DRAWING:
                    LinkProject?.Invoke(this, new LinkProjectEventArgs { ProjectId = Guid.Parse(message[0]), LineItemDetails = FromJson<List<LineItemDetails>>(message[1]) ?? new List<LineItemDetails>() });
                    break;
                case MessageTypes.ZOOM_TO_SELECTED_ITEMS:
                    ZoomToSelectedItems?.Invoke(this, new ZoomToSelectedItemsEventArgs { Request = FromJson<ZoomToSelectedItemsRequest>(message[0]) });
                    break;
                case MessageTypes.ZOOM_TO_SCHEDULE:
                    ZoomToSchedule?.Invoke(this, new ZoomToScheduleEventArgs { ProjectId = Guid.Parse(message[0]) });
                    break;
                case MessageTypes.LINK_CLOUD_MEDIA:
                    LinkCloudMedia?.Invoke(this, new LinkCloudMediaEventArgs { Request = FromJson<AttachDrawingRequest>(message[0]) });
                    break;
                case MessageTypes.GET_PROJECT_NAME_INFO:
                    // The project name is field 1, and is null when AQ8 sends none.
                    var projectId = Guid.Parse(message[0]);
                    GetProjectName?.Invoke(this, new ProjectNameEventArgs
                    {
                        Request = new ProjectNameRequest { IPCGuid = message.MessageId, PROJECT_ID = projectId },
                        ProjectInfo = new ProjectNameInfo { ProjectId = projectId, ProjectName = message[1] }
                    });
                    break;
                case MessageTypes.SAVE_DRAWING:
                    SaveDrawing?.Invoke(this, new ProjectEventArgs());
                    break;
                case MessageTypes.UPDATE_AQ8:
                    RequestAQ8Update?.Invoke(this, EventArgs.Empty);
                    break;
                case MessageTypes.DRAW_SCHEDULE:
                    DrawSchedule?.Invoke(this, new DrawScheduleEventArgs { ScheduleData = FromJson<UtilityScheduleRequestData>(message[0]) });
                    break;
                case MessageTypes.DRAW_SCHEDULE_FOR_TEMPLATE:
                    DrawScheduleForTemplate?.Invoke(this, new DrawScheduleEventArgs { ScheduleData = FromJson<UtilityScheduleRequestData>(message[0]) });
                    break;
                case MessageTypes.GET_3D:
                    Get3dReply?.Invoke(this, new Get3dReplyEventArgs { Reply = FromJson<Get3dReply>(message[0]) });
                    break;
                case MessageTypes.GET_AQD_SESSION_INFO:
                    GetAQDSessionInfo?.Invoke(this, new AQDSessionInfoEventArgs { SessionInfo = FromJson<AQDSessionInfo>(message[0]) });
                    break;
                case MessageTypes.GET_FULL_LINEITEMS_FOR_LINKING:
                    GetFullLineItemsForLink?.Invoke(this, new GetFullLineItemDetailsEventArgs { Items = FromJson<List<LineItemFullDetails>>(message[0]) ?? new List<LineItemFullDetails>() });
                    break;
                case MessageTypes.GET_LINE_ITEMS_FOR_LINKING:
                    GetLineItemsForLink?.Invoke(this, new GetLineItemsForLinkEventArgs { Items = FromJson<List<AddDrawingRequest>>(message[0]) ?? new List<AddDrawingRequest>() });
                    break;
                // This also catches a late reply to GetSessionIdFromAQ8. A field that does not
                // parse stores Guid.Empty, clearing any earlier id.
                case MessageTypes.REQUEST_SESSION_ID:
                    // AQ8 gives a new session id, e.g. after a login.
                    SetSessionID(Guid.TryParse(message[0], out Guid sessionId) ? sessionId : Guid.Empty);
                    break;
                default:
                    // Unknown message types raise no event and are only logged.
                    DebugAQDLogging.Instance.Log($"AQ8 message {message.MessageType} is not handled.");
                    break;
            }
        }

        private static bool ToBool(string field)
        {
            // bool.TryParse ignores case and surrounding white space; null or anything else gives
            // false.
            return bool.TryParse(field, out bool value) && value;
        }

        private static string ToJson<T>(T value)
        {
            // Uses the serializer's default options.
            return JsonSerializer.Serialize(value);
        }

        private static T FromJson<T>(string json)
        {
            // A null or empty field gives default(T), which is null for the list and object types
            // used here; malformed JSON throws.
            return string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json);
        }
        #endregion
    }
}
