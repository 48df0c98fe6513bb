// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Windows (the main window and the
// colour dialog).
using System;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The application's main window. The stand-in shows no window: no handle, no size, no place.</summary>
    public class Window
    {
        internal Window()
        {
        }

        public IntPtr Handle => IntPtr.Zero;

        public System.Windows.Size DeviceIndependentSize => System.Windows.Size.Empty;

        public System.Windows.Point DeviceIndependentLocation => new System.Windows.Point(0, 0);
    }

    /// <summary>AutoCAD's colour picker: the colour it starts with and returns, and whether it offers ByBlock and ByLayer.</summary>
    public class ColorDialog
    {
        public ColorDialog()
        {
        }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);

        public bool IncludeByBlockByLayer { get; set; }

        /// <summary>The stand-in has no screen to show the dialog on: the user is taken to have cancelled.</summary>
        public System.Windows.Forms.DialogResult ShowDialog() => System.Windows.Forms.DialogResult.Cancel;
    }
}
