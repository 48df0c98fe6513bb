/*
 * Brings the AutoCAD main window forward: a minimized window is restored, any other is shown, and
 * UI Automation then moves focus to it. Nothing happens when AutoCAD runs as an in-place server or
 * has no main window.
 */
using System;
using System.Windows.Automation;
using static SafeNativeMethods;

namespace FENVALIN.Lib
{
    internal static class NativeInteropUtils
    {
        public static void FocusWindow()
        {
            if (!Autodesk.AutoCAD.ApplicationServices.Core.Application.IsInPlaceServer && Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow != null)
            {
#pragma warning disable CS0618 // Type or member is obsolete
                var hwnd = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
#pragma warning restore CS0618 // Type or member is obsolete
                if (hwnd != IntPtr.Zero)
                {
                    WINDOWPLACEMENT windowPlacement = new WINDOWPLACEMENT();
                    GetWindowPlacement(hwnd, ref windowPlacement);
                    // 2 is the Win32 minimized state, which needs Restore to reappear.
                    ShowWindowCommands showCommand = (windowPlacement.showCmd == 2) ? ShowWindowCommands.Restore : ShowWindowCommands.Show;
                    ShowWindow(hwnd, showCommand);
                    // Focus failures are ignored; the window has already been shown.
                    try
                    {
                        AutomationElement.FromHandle(hwnd)?.SetFocus();
                    }
                    catch { }
                }
            }
        }
    }
}
