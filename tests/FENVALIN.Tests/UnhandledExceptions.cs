using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace FENVALIN.Tests;

/// <summary>
/// AutoCAD reports a plug-in's unhandled exception and goes on. The ribbon's timer callback names the WPF
/// dispatcher, which is absent on these machines, so it throws on a pool thread; only that, a WPF assembly
/// of Microsoft.WindowsDesktop.App not found, is reported once and keeps the test process alive. Any other
/// unhandled exception ends the process, and so fails the run.
/// </summary>
static class UnhandledExceptions
{
    static readonly string[] wpf = { "PresentationFramework,", "PresentationCore,", "WindowsBase,", "System.Xaml," };
    static readonly ConcurrentDictionary<string, bool> seen = new();

    [ModuleInitializer]
    internal static void Install() =>
        ExceptionHandling.SetUnhandledExceptionHandler(ex =>
        {
            if (ex is not FileNotFoundException { FileName: string file } || !wpf.Any(file.StartsWith))
                return false;
            if (seen.TryAdd(file, true))
                Console.Error.WriteLine("Unhandled exception (reported once, as AutoCAD would): " + ex);
            return true;
        });
}
