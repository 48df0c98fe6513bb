/*
 * Converts colors between WPF media colors, System.Drawing colors and nullable packed ARGB
 * integers by copying the alpha, red, green and blue bytes, and picks black or white to contrast
 * with a color by its relative luminance.
 */
using System;
using System.Windows.Media;

namespace FENVALIN.Lib;

public static class ColorExtensions
{
    public static Color? FromARGB(this int? argb)
    {
        // A null input yields null; otherwise System.Drawing splits the packed integer into its
        // four bytes.
        var dc = argb != null ? System.Drawing.Color.FromArgb(argb.Value) : (System.Drawing.Color?)null;
        return dc != null ? Color.FromArgb(dc.Value.A, dc.Value.R, dc.Value.G, dc.Value.B) : null;
    }

    public static int? ToARGB(this Color? color)
    {
        var dc = color != null ? System.Drawing.Color.FromArgb(color.Value.A, color.Value.R, color.Value.G, color.Value.B) : (System.Drawing.Color?)null;
        return dc?.ToArgb();
    }

    /// <summary>
    /// GetContrastColor returns these fields, so reassigning them changes its result.
    /// </summary>
    public static Color WHITE = Colors.White;
    public static Color BLACK = Colors.Black;

    /// <summary>
    /// Based on this article: https://www.w3.org/TR/WCAG20/#contrast-ratiodef
    /// </summary>
    /// <param name="color"></param>
    /// <returns></returns>
    public static Color GetContrastColor(this Color color)
    {
        float ConvertColorByteFunc(byte d) { 
            float c = d / 255f;
            // Dark channel values scale linearly, brighter ones follow the gamma curve; byte 255
            // gives 1.0.
            if (c <= 0.03928)
            {
                c /= 12.92f;
            }
            else
            {
                c = (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);
            }
            return c;
        }

        var R = ConvertColorByteFunc(color.R) * 0.2126f;
        var G = ConvertColorByteFunc(color.G) * 0.7152f;
        var B = ConvertColorByteFunc(color.B) * 0.0722f;

        // Pure white sums to about 1.0 and gets black; pure black sums to 0 and gets white.
        bool isLightColor = (R + G + B) > 0.179;

        return isLightColor ? BLACK : WHITE;
    }

    public static Color ToMediaColor(this System.Drawing.Color color) 
    {
        return Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    public static System.Drawing.Color ToDrawingColor(this Color color)
    {
        return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}
