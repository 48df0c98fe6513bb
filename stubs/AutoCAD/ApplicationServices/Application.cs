// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.ApplicationServices.Core.Application
// and Autodesk.AutoCAD.ApplicationServices.Application: the documents, system variables and application events.
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; }
        public bool Changed { get; }
    }

    /// <summary>The application as the acmgd assembly shows it; it is the same application as Core.Application.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);

        /// <summary>Reads the customization files again and rebuilds the ribbon from them.</summary>
        public static void ReloadAllMenus() =>
            Customization.MenuLoader.Load(GetSystemVariable("MENUNAME") + ".cuix", Autodesk.Windows.ComponentManager.Ribbon);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>
    /// The running application: its documents (it starts with one new drawing), system variables and events.
    /// </summary>
    public static class Application
    {
        private static readonly object Sync = new object();
        private static DocumentCollection _documentManager;

        // System variables the stand-in knows, with their values.
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["BLOCKEDITOR"] = (short)0,
            ["CVPORT"] = (short)2,
            ["MENUNAME"] = Path.Combine(Path.GetTempPath(), "AutoCAD stand-in", "Support", "acad"),
            ["TEMPPREFIX"] = Path.GetTempPath(),
            ["WSCURRENT"] = "Drafting & Annotation",
            ["FILEDIA"] = (short)1,
            ["CMDECHO"] = (short)1,
        };

        /// <summary>The open documents; made on first use with one new drawing in it, as AutoCAD starts.</summary>
        public static DocumentCollection DocumentManager
        {
            get
            {
                lock (Sync)
                {
                    if (_documentManager == null)
                    {
                        _documentManager = new DocumentCollection();
                        _documentManager.AddNewDocument(null);
                    }
                    return _documentManager;
                }
            }
        }

        /// <summary>The main window. The stand-in shows no window: it has no handle and no size.</summary>
        public static Windows.Window MainWindow { get; } = new Windows.Window();

        /// <summary>The version of the AutoCAD stood in for (AutoCAD 2025, release 25.0).</summary>
        public static Version Version { get; } = new Version(25, 0);

        /// <summary>AutoCAD is not running inside another program's window.</summary>
        public static bool IsInPlaceServer => false;

#pragma warning disable CS0067 // Not raised: nothing sets a system variable in the stand-in.
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
#pragma warning restore CS0067

        public static event EventHandler Idle;

        /// <summary>The variable's value; CDATE is the current date and time. Unknown names give eInvalidInput.</summary>
        public static object GetSystemVariable(string name)
        {
            if (string.Equals(name, "CDATE", StringComparison.OrdinalIgnoreCase))
            {
                return double.Parse(DateTime.Now.ToString("yyyyMMdd.HHmmssfff"), System.Globalization.CultureInfo.InvariantCulture);
            }
            lock (Sync)
            {
                if (Variables.TryGetValue(name, out object value))
                {
                    return value;
                }
            }
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable " + name);
        }

        /// <summary>Tells the plug-in that AutoCAD has gone idle (done after each command the stand-in runs).</summary>
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
