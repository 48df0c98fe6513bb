// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.Colors (Color, ColorMethod).
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 0xC0,
        ByBlock = 0xC1,
        ByColor = 0xC2,
        ByAci = 0xC3,
        None = 0xC8,
    }

    /// <summary>
    /// An entity or layer colour: by layer, by block, an AutoCAD Color Index (1-255), a true colour, or none.
    /// </summary>
    [Serializable]
    public sealed class Color : MarshalByRefObject, IEquatable<Color>
    {
        private static readonly string[] AciNames = { null, "red", "yellow", "green", "cyan", "blue", "magenta", "white" };

        private Color(ColorMethod method, short index, byte red, byte green, byte blue, string colorName, string bookName)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = red;
            Green = green;
            Blue = blue;
            ColorName = colorName ?? "";
            BookName = bookName ?? "";
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public string ColorName { get; }
        public string BookName { get; }

        public bool HasBookName => BookName.Length > 0;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public bool IsNone => ColorMethod == ColorMethod.None;

        /// <summary>The colour as RGB: a true colour's own value, an index colour's palette value.</summary>
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);

        /// <summary>How AutoCAD names the colour to the user: BYLAYER, BYBLOCK, red ... or the index, or "r,g,b".</summary>
        public string ColorNameForDisplay
        {
            get
            {
                switch (ColorMethod)
                {
                    case ColorMethod.ByLayer:
                        return "BYLAYER";
                    case ColorMethod.ByBlock:
                        return "BYBLOCK";
                    case ColorMethod.None:
                        return "None";
                    case ColorMethod.ByAci:
                        return ColorIndex > 0 && ColorIndex < AciNames.Length ? AciNames[ColorIndex] : ColorIndex.ToString();
                    default:
                        return HasBookName ? BookName + "$" + ColorName : Red + "," + Green + "," + Blue;
                }
            }
        }

        /// <summary>
        /// A colour from a method and an index. The index decides, as AutoCAD's index numbers do: 0 is by block,
        /// 256 by layer, 257 none, and 1-255 an index colour; other methods take the index as given.
        /// </summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorIndex < 0 || colorIndex > 257)
            {
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Colour index " + colorIndex);
            }
            switch (colorMethod)
            {
                case ColorMethod.ByLayer:
                case ColorMethod.ByBlock:
                case ColorMethod.ByAci:
                case ColorMethod.ByColor:
                case ColorMethod.None:
                    ColorMethod method = colorIndex == 0 ? ColorMethod.ByBlock
                        : colorIndex == 256 ? ColorMethod.ByLayer
                        : colorIndex == 257 ? ColorMethod.None
                        : ColorMethod.ByAci;
                    var rgb = AciPalette.ToRgb(method == ColorMethod.ByAci ? colorIndex : 7);
                    return new Color(method, colorIndex, rgb.R, rgb.G, rgb.B, null, null);
                default:
                    return new Color(colorMethod, colorIndex, 255, 255, 255, null, null);
            }
        }

        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color(ColorMethod.ByColor, AciPalette.Nearest(red, green, blue), red, green, blue, null, null);

        public static Color FromColor(System.Drawing.Color value) => FromRgb(value.R, value.G, value.B);

        /// <summary>A colour from a colour book. The stand-in has no colour books, so no name is found.</summary>
        public static Color FromNames(string colorName, string bookName)
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput,
                "Colour book \"" + bookName + "\" not found: the stand-in has no colour books.");
        }

        public bool Equals(Color other) =>
            other is not null && ColorMethod == other.ColorMethod && ColorIndex == other.ColorIndex &&
            Red == other.Red && Green == other.Green && Blue == other.Blue &&
            ColorName == other.ColorName && BookName == other.BookName;

        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
        public override string ToString() => ColorNameForDisplay;
        public static bool operator ==(Color a, Color b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Color a, Color b) => !(a == b);
    }

    /// <summary>
    /// The AutoCAD Color Index palette, worked out from its layout: 1-9 are fixed colours, 10-249 run round the
    /// hue circle in 24 steps of ten (even: full colour, odd: paler; pairs darkening in five steps), 250-255 are greys.
    /// </summary>
    internal static class AciPalette
    {
        private static readonly byte[][] Fixed =
        {
            new byte[] { 0, 0, 0 }, new byte[] { 255, 0, 0 }, new byte[] { 255, 255, 0 }, new byte[] { 0, 255, 0 },
            new byte[] { 0, 255, 255 }, new byte[] { 0, 0, 255 }, new byte[] { 255, 0, 255 }, new byte[] { 255, 255, 255 },
            new byte[] { 128, 128, 128 }, new byte[] { 192, 192, 192 },
        };

        private static readonly double[] Shades = { 1.0, 0.65, 0.5, 0.3, 0.15 };

        internal static (byte R, byte G, byte B) ToRgb(int index)
        {
            if (index <= 9 || index > 255)
            {
                var f = Fixed[index <= 9 && index >= 0 ? index : 7];
                return (f[0], f[1], f[2]);
            }
            if (index >= 250)
            {
                byte grey = (byte)Math.Round(51 + (index - 250) * 40.8);
                return (grey, grey, grey);
            }
            double hue = (index / 10 - 1) * 15.0;
            int variant = index % 10;
            double value = Shades[variant / 2];
            double saturation = variant % 2 == 0 ? 1.0 : 0.5;
            return FromHsv(hue, saturation, value);
        }

        internal static short Nearest(byte r, byte g, byte b)
        {
            short best = 7;
            double bestDistance = double.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                var c = ToRgb(i);
                double d = Math.Pow(c.R - r, 2) + Math.Pow(c.G - g, 2) + Math.Pow(c.B - b, 2);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }
            return best;
        }

        private static (byte, byte, byte) FromHsv(double hue, double saturation, double value)
        {
            double c = value * saturation;
            double x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
            double m = value - c;
            double r = 0, g = 0, b = 0;
            if (hue < 60) { r = c; g = x; }
            else if (hue < 120) { r = x; g = c; }
            else if (hue < 180) { g = c; b = x; }
            else if (hue < 240) { g = x; b = c; }
            else if (hue < 300) { r = x; b = c; }
            else { r = c; b = x; }
            return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
        }
    }
}
