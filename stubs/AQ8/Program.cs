// The AQ8 stand-in. AQ8 is the desktop program that holds the projects the plug-in links its
// drawings to; it cannot be had, so this console program takes its place on the pipe:
//
//     AQ8 <project.json> [--pipe NAME]        (the pipe name defaults to AQ8)
//
// It holds the one project read from the file, answers each request from it, applies the changes
// the plug-in sends (spares, updated, removed and copied line items, drawing details ...) and
// prints every message it gets (<-) and sends (->). A line typed on standard input, "MESSAGE [arg]"
// with a name from Shared.Cad.MessageTypes, sends the plug-in that message of AQ8's own, built from
// the project, e.g. "DRAW_SCHEDULE Electrical" or "GET_AQD_SESSION_INFO"; "quit" ends it.
// The 3D drawings it sends (GET_3D) are the project's Drawings3d, and the drawing each ADD_DRAWING
// carries is the project's ProductDrawings entry of that type; a relative path is taken from the
// project file's folder. Its session info carries no plug-in session (zeros), so the plug-in's
// licence check refuses.
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Shared.Cad;

namespace AQ8;

public static class Program
{
    static Project project;
    static string projectPath;
    static readonly object projectLock = new();
    static readonly List<Client> clients = new();

    public static int Main(string[] args)
    {
        projectPath = args.FirstOrDefault(a => !a.StartsWith("--"));
        var pipeIndex = Array.IndexOf(args, "--pipe");
        var pipeName = pipeIndex >= 0 && pipeIndex + 1 < args.Length ? args[pipeIndex + 1] : "AQ8";
        if (projectPath == null)
        {
            Console.Error.WriteLine("usage: AQ8 <project.json> [--pipe NAME]");
            return 2;
        }

        project = Project.Load(projectPath);
        _ = Task.Run(() => Serve(pipeName));
        Console.WriteLine($"AQ8 stand-in: project {project.ProjectName} ({project.ProjectId}), {project.LineItems.Count} line items, pipe {pipeName}");

        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            var parts = line.Trim().Split(' ', 2);
            if (parts[0].Length == 0) continue;
            string[] fields;
            lock (projectLock) fields = Message(parts[0], parts.Length > 1 ? parts[1].Trim() : null);
            if (fields == null)
            {
                Console.WriteLine($"   {parts[0]}: not a message this stand-in sends");
                continue;
            }
            lock (clients) foreach (var client in clients) client.Send(parts[0], Guid.NewGuid(), fields);
        }
        if (line == null) Thread.Sleep(Timeout.Infinite); // no more input: go on serving
        return 0;
    }

    static async Task Serve(string pipeName)
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            var client = new Client(pipe);
            lock (clients) clients.Add(client);
            Console.WriteLine("   plug-in connected");
            _ = Task.Run(() => client.Run());
        }
    }

    class Client(NamedPipeServerStream pipe)
    {
        readonly StreamWriter writer = new(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

        public void Send(string type, Guid id, params string[] fields)
        {
            var line = string.Join(MessageTypes.SEPARATOR, new[] { type, id.ToString() }.Concat(fields));
            Console.WriteLine($"-> {line.Replace(MessageTypes.SEPARATOR, '|')}");
            lock (writer)
            {
                try { writer.WriteLine(line); } catch (IOException) { }
            }
        }

        public void Run()
        {
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine($"<- {line.Replace(MessageTypes.SEPARATOR, '|')}");
                    var parts = line.Split(MessageTypes.SEPARATOR);
                    if (parts.Length < 2 || !Guid.TryParse(parts[1], out var id)) continue;
                    lock (projectLock) Answer(this, parts[0], id, parts.Skip(2).ToArray());
                }
            }
            catch (IOException) { }
            lock (clients) clients.Remove(this);
            Console.WriteLine("   plug-in disconnected");
        }
    }

    static string Json<T>(T value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// The 3D drawings with full paths; a relative path in the project file is taken from its folder.
    /// </summary>
    static List<SubLineItem3dDrawing> Drawings3d() => project.Drawings3d
        .Select(d => new SubLineItem3dDrawing { SubLineItem = d.SubLineItem, FilePath = FullPath(d.FilePath) })
        .ToList();
    static string FullPath(string path) => Path.GetFullPath(path, Path.GetDirectoryName(Path.GetFullPath(projectPath)));

    /// <summary>
    /// The line item's ADD_DRAWING request with its product drawing of that type (0 plan, 1 elevation,
    /// 7 side view); without one the file is null and the plug-in confirms a failure.
    /// </summary>
    static AddDrawingRequest DrawingRequest(ProjectLineItem item, int drawingType)
    {
        var request = item.ToRequest();
        request.ConvertedDrawingType = drawingType;
        request.FilePath = project.ProductDrawings.Where(d => d.SubLineItem == item.SubLineItemId && d.DrawingType == drawingType)
            .Select(d => FullPath(d.FilePath)).FirstOrDefault();
        return request;
    }
    static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json);
    static string Text(bool value) => value.ToString();

    /// <summary>
    /// Answers a request with the same message id, and applies the changes the plug-in sends.
    /// </summary>
    static void Answer(Client client, string type, Guid id, string[] fields)
    {
        void reply(string replyType, params string[] replyFields) => client.Send(replyType, id, replyFields);
        Guid projectId() => Guid.TryParse(fields.ElementAtOrDefault(0), out var g) ? g : Guid.Empty;
        List<ProjectLineItem> items() => project.Is(projectId()) ? project.LineItems : new List<ProjectLineItem>();

        switch (type)
        {
            case MessageTypes.IS_AQ8_READY: reply(MessageTypes.AQ8_IS_READY, Text(true)); break;
            case MessageTypes.REQUEST_SESSION_ID: reply(type, project.SessionId.ToString()); break;
            case MessageTypes.GET_AQD_SESSION_INFO: reply(type, Message(type, null)); break;
            case MessageTypes.IS_PROJECT_OPEN: reply(type, Text(project.Is(projectId()))); break;
            case MessageTypes.IS_PROJECT_READY: reply(MessageTypes.PROJECT_IS_READY, Text(project.Is(projectId()))); break;
            case MessageTypes.OPEN_PROJECT:
                // An empty id asks AQ8 to show its project.
                var opened = project.Is(projectId()) || projectId() == Guid.Empty;
                reply(MessageTypes.PROJECT_OPENED, Text(opened), Json(opened ? new List<Guid> { project.ProjectId } : new List<Guid>()));
                break;
            case MessageTypes.OPEN_NEW_PROJECT:
                project = new Project { ProjectId = projectId(), ProjectName = "New project", SessionId = project.SessionId };
                reply(MessageTypes.PROJECT_OPENED, Message(MessageTypes.PROJECT_OPENED, null));
                break;
            case MessageTypes.GET_LINE_ITEM_DETAILS: reply(type, Json(items().Cast<LineItemDetails>().ToList())); break;
            case MessageTypes.GET_LINE_ITEM_STATUS_DETAILS: reply(type, Json(items().Cast<LineItemStatusDetails>().ToList())); break;
            case MessageTypes.GET_LINE_ITEM_UTILS: reply(type, Json(project.Is(projectId()) ? project.Utilities : new List<LineItemUtils>())); break;
            case MessageTypes.GET_FULL_LINEITEMS_FOR_LINKING: reply(type, Json(items().Select(l => l.ToFullDetails()).ToList())); break;
            case MessageTypes.DRAWING_DETAILS_INCLUDE_STATUS: reply(type, Text(project.DetailsIncludeStatus)); break;
            case MessageTypes.UPDATE_LINE_ITEM: project.Update(FromJson<LineItemDetails>(fields[0])); break;
            case MessageTypes.REMOVE_LINE_ITEM: if (project.Is(projectId())) project.Remove(Guid.Parse(fields[1])); break;
            case MessageTypes.COPY_LINE_ITEM: reply(type, Json<LineItemDetails>(project.Copy(FromJson<LineItemDetails>(fields[0])))); break;
            case MessageTypes.ADD_SPARE: if (project.Is(projectId())) project.Add(fields[1], 1, true, null); break;
            case MessageTypes.ADD_CUSTOM_LINE_ITEM:
                reply(type, Json<LineItemDetails>(project.Add(fields[1], int.Parse(fields[2], CultureInfo.InvariantCulture), false, fields.ElementAtOrDefault(3))));
                break;
            case MessageTypes.SAVE_PROJECT: project.Save(projectPath); break;
            case MessageTypes.GET_PROJECT_NAME:
                if (project.Is(projectId())) reply(MessageTypes.GET_PROJECT_NAME_INFO, Message(MessageTypes.GET_PROJECT_NAME_INFO, null));
                break;
            case MessageTypes.REPLY_GET_DRAWING_DETAILS:
            case MessageTypes.POST_DRAWING_DETAILS_FOR_VALIDATION:
                if (project.Is(projectId())) project.SetDrawings(FromJson<List<DrawingDetails>>(fields[1]));
                break;
            case MessageTypes.UNLINK_DRAWING: if (project.Is(projectId())) project.Drawings.Clear(); break;
            case MessageTypes.LINK_DRAWING: reply(type, Message(type, null)); break;
            case MessageTypes.ATTACH_DRAWING_TO_PROJECT:
                var info = FromJson<AttachDrawingRequest>(fields[0]).DrawingInfo;
                project.AttachedDrawings.RemoveAll(d => d.FileName == info.FileName);
                project.AttachedDrawings.Add(info);
                break;
            case MessageTypes.GET_SCHEDULE:
            case MessageTypes.GET_SCHEDULE_FOR_TEMPLATE:
                var drawType = type == MessageTypes.GET_SCHEDULE ? MessageTypes.DRAW_SCHEDULE : MessageTypes.DRAW_SCHEDULE_FOR_TEMPLATE;
                var schedule = Message(drawType, ((ScheduleType)int.Parse(fields[1], CultureInfo.InvariantCulture)).ToString());
                if (schedule != null) reply(drawType, schedule);
                break;
            case MessageTypes.GET_3D:
                var wanted = FromJson<List<Guid>>(fields[1]);
                reply(type, Json(new Get3dReply { ProjectId = project.ProjectId, Drawings = Drawings3d().Where(d => wanted.Contains(d.SubLineItem)).ToList() }));
                break;
            case MessageTypes.GET_ELEVATIONS:
            case MessageTypes.GET_SIDE_VIEWS:
                // AQ8 answers with the drawings to add, one message each.
                foreach (var item in FromJson<List<Guid>>(fields[1]).Select(project.Find).Where(l => l != null))
                    client.Send(MessageTypes.ADD_DRAWING, Guid.NewGuid(), Json(DrawingRequest(item, type == MessageTypes.GET_ELEVATIONS ? 1 : 7)));
                break;
            case MessageTypes.ADD_MISSING_ITEMS_TO_DRAWING:
                foreach (var item in project.MissingFromDrawings())
                    client.Send(MessageTypes.ADD_DRAWING, Guid.NewGuid(), Json(DrawingRequest(item, 0)));
                break;
            default: break; // printed only: UPDATE_AQ8, DRAWING_ADDED_CONFIRMATION, UPDATE_PROJECT_DRAWING ...
        }
    }

    /// <summary>
    /// The fields of a message AQ8 sends of its own accord, built from the project; null for a
    /// message this stand-in does not send. The argument picks a schedule type, a line item
    /// number, a file.
    /// </summary>
    static string[] Message(string type, string arg)
    {
        var id = project.ProjectId.ToString();
        ProjectLineItem byNumber() => project.LineItems.FirstOrDefault(l => arg == null || l.LineItemNumber == arg);
        switch (type)
        {
            case MessageTypes.GET_AQD_SESSION_INFO:
                return [Json(new AQDSessionInfo { AQSessionId = project.SessionId })];
            case MessageTypes.REQUEST_SESSION_ID: return [project.SessionId.ToString()];
            case MessageTypes.AQ8_IS_READY: return [Text(true)];
            case MessageTypes.PROJECT_OPENED: return [Text(true), Json(new List<Guid> { project.ProjectId })];
            case MessageTypes.LINK_DRAWING: return [id, Json(project.LineItems.Cast<LineItemDetails>().ToList())];
            case MessageTypes.UNLINK_DRAWING:
            case MessageTypes.ZOOM_TO_SCHEDULE:
            case MessageTypes.REQUEST_GET_DRAWING_DETAILS_FOR_PROJECT:
            case MessageTypes.REQUEST_GET_DRAWING_DETAILS_FOR_CURRENT_DRAWING:
                return [id];
            case MessageTypes.GET_PROJECT_NAME_INFO: return [id, project.ProjectName];
            case MessageTypes.SET_DRAWING_DETAILS_FOR_PROJECT:
            case MessageTypes.SET_DRAWING_DETAILS_FOR_CURRENT_DRAWING:
                return [Json(project.Drawings)];
            case MessageTypes.ZOOM_TO_SELECTED_ITEMS:
                return [Json(new ZoomToSelectedItemsRequest
                {
                    ProjectId = project.ProjectId,
                    SelectedItems = project.LineItems.Where(l => arg == null || l.LineItemNumber == arg).Cast<LineItemDetails>().ToList()
                })];
            case MessageTypes.ADD_DRAWING: return byNumber() is { } added ? [Json(DrawingRequest(added, 0))] : null;
            case MessageTypes.LINK_ITEM_TO_BLOCK: return byNumber() is { } item ? [Json(item.ToRequest())] : null;
            case MessageTypes.GET_FULL_LINEITEMS_FOR_LINKING: return [Json(project.LineItems.Select(l => l.ToFullDetails()).ToList())];
            case MessageTypes.GET_LINE_ITEMS_FOR_LINKING: return [Json(project.LineItems.Select(l => l.ToRequest()).ToList())];
            case MessageTypes.DRAW_SCHEDULE:
            case MessageTypes.DRAW_SCHEDULE_FOR_TEMPLATE:
                var schedule = project.Schedules.FirstOrDefault(s => arg == null || s.Type.ToString() == arg);
                if (schedule == null) return null;
                schedule.ProjectId = project.ProjectId;
                return [Json(schedule)];
            case MessageTypes.GET_3D: return [Json(new Get3dReply { ProjectId = project.ProjectId, Drawings = Drawings3d() })];
            case MessageTypes.OPEN_DRAWING: return [Json(new OpenDrawingData { ProjectID = project.ProjectId, FilePath = arg })];
            case MessageTypes.ACTIVATE_DRAWING: return [((int)DrawingIdType.Project).ToString(CultureInfo.InvariantCulture), id];
            case MessageTypes.LINK_CLOUD_MEDIA:
                var drawing = project.AttachedDrawings.FirstOrDefault(d => arg == null || d.FileName == arg);
                return drawing == null ? null : [Json(new AttachDrawingRequest { DrawingInfo = drawing })];
            case MessageTypes.SAVE_DRAWING:
            case MessageTypes.UPDATE_AQ8:
                return [];
            default: return null;
        }
    }
}
