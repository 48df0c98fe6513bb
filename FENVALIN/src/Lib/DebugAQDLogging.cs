using System;
using System.IO;

namespace FENVALIN.Lib
{
    /// <summary>
    /// The plug-in's debug log: one line per message, with its time, appended to a file per day
    /// in the Logging folder. Logging never throws; a message that cannot be written is dropped.
    /// </summary>
    public class DebugAQDLogging
    {
        private static readonly object __lock = new object();

        // FirstChanceException handlers log too, so an exception raised while writing must not
        // start another write on the same thread.
        [ThreadStatic]
        private static bool __isWriting;

        private DebugAQDLogging() { }

        public static DebugAQDLogging Instance { get; } = new DebugAQDLogging();

        public void Log(string message)
        {
            if (__isWriting)
                return;

            __isWriting = true;
            try
            {
                lock (__lock)
                {
                    var folder = FileUtils.Instance.GetFolder(FoldersForAQDS.Logging);
                    File.AppendAllText(Path.Combine(folder, $"{DateTime.Now:yyyy-MM-dd}.log"), $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
            finally
            {
                __isWriting = false;
            }
        }
    }
}
