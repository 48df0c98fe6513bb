using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The start: does what AutoCAD does for a plug-in and no more. It loads FENVALIN.dll into the stand-in
// application (which starts with one new drawing), registers every [CommandMethod] by its name, creates the
// IExtensionApplication and calls Initialize(); then it runs each command name read from standard input, and
// what SendStringToExecute queued, reporting exceptions as AutoCAD does. At end of input it calls Terminate().

var reported = new ConcurrentDictionary<string, bool>();
// AutoCAD reports a plug-in's unhandled exception and goes on; so does the host (each distinct one once).
ExceptionHandling.SetUnhandledExceptionHandler(ex =>
{
    if (reported.TryAdd(ex.GetType().FullName + ": " + ex.Message, true))
        Console.WriteLine($"\nUnhandled exception in the plug-in: {ex.GetType().FullName}: {ex.Message}");
    return true;
});

var documents = Application.DocumentManager;
var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "FENVALIN.dll"));

// Classes that derive from WPF types can't load here (WPF is absent); the others can.
Type[] types;
try
{
    types = plugin.GetTypes();
}
catch (ReflectionTypeLoadException ex)
{
    types = ex.Types.Where(t => t != null).ToArray();
}

var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
foreach (var type in types)
    foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
        if (method.GetCustomAttribute<CommandMethodAttribute>() is { } attribute)
            commands[attribute.GlobalName] = method;
Console.WriteLine($"FENVALIN.dll loaded: {commands.Count} commands registered.");

var application = types
    .Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
    .Select(t => (IExtensionApplication)Activator.CreateInstance(t))
    .FirstOrDefault();
Report("Initialize", () => application?.Initialize());

// AutoCAD makes one instance of a command class per document for its instance commands.
var instances = new Dictionary<(Document, Type), object>();
var input = Console.In;
string line;
while ((line = input.ReadLine()) != null)
{
    Run(line.Trim(), null);
    // What the command queued with SendStringToExecute runs after it, as typed keys.
    string queued;
    while ((queued = documents.MdiActiveDocument?.StandInTakeQueuedString()) != null)
    {
        var text = queued.TrimStart('\x1b', ' ', '\r', '\n');
        var name = new string(text.TakeWhile(c => !char.IsWhiteSpace(c)).ToArray());
        Run(name, text.Substring(name.Length).TrimStart(' ').Replace("\r\n", "\n"));
    }
}
Console.SetIn(input);
Report("Terminate", () => application?.Terminate());

void Run(string name, string typedAfter)
{
    if (name.Length == 0)
        return;
    var document = documents.MdiActiveDocument;
    if (!commands.TryGetValue(name.TrimStart('_', '.'), out var method))
    {
        Console.WriteLine($"\nUnknown command \"{name.ToUpperInvariant()}\".");
        return;
    }
    object target = null;
    if (!method.IsStatic && !instances.TryGetValue((document, method.DeclaringType), out target))
        instances[(document, method.DeclaringType)] = target = Activator.CreateInstance(method.DeclaringType, true);
    // Keys queued after a command name answer its prompts before standard input does.
    Console.SetIn(typedAfter is null ? input : new TypedKeys(typedAfter, input));
    Report(name.ToUpperInvariant(), () => document.StandInRunCommand(method.GetCustomAttribute<CommandMethodAttribute>().GlobalName,
        () => method.Invoke(target, null)));
}

void Report(string what, Action action)
{
    try
    {
        action();
    }
    catch (System.Exception ex)
    {
        var inner = ex is TargetInvocationException { InnerException: { } e } ? e : ex;
        Console.WriteLine($"\n{what}: exception in the plug-in: {inner.GetType().FullName}: {inner.Message}");
    }
}

/// <summary>Lines queued with a command, read before those of standard input.</summary>
class TypedKeys(string queued, TextReader rest) : TextReader
{
    readonly StringReader first = new(queued);

    public override string ReadLine() => first.Peek() >= 0 ? first.ReadLine() : rest.ReadLine();
}
