using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace FENVALIN.Tests;

/// <summary>
/// AutoCAD reports a plug-in's unhandled exception and goes on. The ribbon's timer callback names the WPF
/// dispatcher, which is absent on these machines, so it throws on a pool thread; report each distinct
/// exception once and keep the test process alive, as the host does.
/// </summary>
static class UnhandledExceptions
{
    static readonly ConcurrentDictionary<string, bool> seen = new();

    [ModuleInitializer]
    internal static void Install() =>
        ExceptionHandling.SetUnhandledExceptionHandler(ex =>
        {
            if (seen.TryAdd(ex.GetType().FullName + ": " + ex.Message, true))
                Console.Error.WriteLine("Unhandled exception (reported once, as AutoCAD would): " + ex);
            return true;
        });
}
