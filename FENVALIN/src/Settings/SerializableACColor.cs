/*
 * Copies an AutoCAD Color into plain properties that can be serialized, and rebuilds an equivalent
 * Color from them. FromACColor captures the colour and ToACColor rebuilds it according to
 * ColorMethod. IsMatch compares two snapshots and GetDisplayColor turns one into a WPF colour for
 * display.
 */
using FENVALIN.Lib;

using Autodesk.AutoCAD.Colors;

namespace FENVALIN.Settings;

[Serializable]
public class SerializableACColor
{
    public ColorMethod ColorMethod { get; set; }

    public string BookName { get; set; }

    public string ColorName { get; set; }

    public string ColorNameForDisplay { get; set; }

    public short ColorIndex { get; set; }

    public bool HasBookName { get; set; }

    public int ARGB { get; set; }

    /// <summary>
    /// True for ByBlock as well as ByLayer.
    /// </summary>
    public bool UseLayerColor => ColorMethod == ColorMethod.ByBlock || ColorMethod == ColorMethod.ByLayer;

    public SerializableACColor() : this(CadUtil.ColorByLayer)
    {
    }

    public SerializableACColor(Color color)
    {
        FromACColor(color);
    }

    public void FromACColor(Color color)
    {
        ColorMethod = color.ColorMethod;
        BookName = color.BookName;
        ColorName = color.ColorName;
        ColorNameForDisplay = color.ColorNameForDisplay;
        ColorIndex = color.ColorIndex;
        HasBookName = color.HasBookName;
        // A None colour stores ARGB 0, because its colour value is not read.
        ARGB = color.IsNone ? 0 : color.ColorValue.ToArgb();
    }

    public Color ToACColor()
    {
        switch (ColorMethod)
        {
            case ColorMethod.ByBlock:
                return CadUtil.ColorByBlock;

            case ColorMethod.ByAci:
                // Only ColorIndex matters here, for example index 1 rebuilds ACI colour 1.
                return Color.FromColorIndex(ColorMethod.ByAci, ColorIndex);

            case ColorMethod.ByColor:
                // True-colour values are rebuilt from ARGB, and colour-book colours by name and
                // book.
                if (!HasBookName)
                {
                    return Color.FromColor(System.Drawing.Color.FromArgb(ARGB));
                }
                return Color.FromNames(ColorName, BookName);

            case ColorMethod.None:
                return CadUtil.ColorNone;

            case ColorMethod.ByLayer:
            // Any method not listed above also falls back to ByLayer.
            default:
                return CadUtil.ColorByLayer;
        }
    }

    /// <summary>
    /// ColorIndex is not compared, so two ACI colours differing only in index match if their names
    /// and ARGB agree.
    /// </summary>
    internal bool IsMatch(SerializableACColor target) =>
        ColorMethod == target.ColorMethod &&
        BookName == target.BookName &&
        ColorName == target.ColorName &&
        ColorNameForDisplay == target.ColorNameForDisplay &&
        HasBookName == target.HasBookName &&
        ARGB == target.ARGB;

    internal System.Windows.Media.Color GetDisplayColor()
    {
        // Every method except None uses the stored ARGB, including ByLayer and ByBlock, so these
        // show whatever value was captured.
        if (ColorMethod != ColorMethod.None)
        {
            return ColorExtensions.FromARGB(ARGB).Value;
        }
        return System.Windows.Media.Colors.Transparent;
    }
}
