/*
 * Converts between the %tc data-format codes and TextFormatEnum in both directions, and gives each
 * case a name for display. ToTextFormatEnum and TextFormatString are inverses for the four named
 * cases.
 */
namespace FENVALIN.Lib
{
    /// <summary>
    /// Text case of schedule cells: AutoCAD keeps it in a cell's data format as a %tc code.
    /// </summary>
    public static class TextStyleExtensions
    {
        /// <summary>
        /// Surrounding whitespace is ignored, so " %tc2 " trims to "%tc2" and gives Lowercase.
        /// Null, an empty string or any unknown code such as "%tc5" gives None.
        /// </summary>
        public static TextFormatEnum ToTextFormatEnum(this string dataFormat)
        {
            switch (dataFormat?.Trim())
            {
                case "%tc1":
                    return TextFormatEnum.Uppercase;
                case "%tc2":
                    return TextFormatEnum.Lowercase;
                case "%tc3":
                    return TextFormatEnum.FirstCapital;
                case "%tc4":
                    return TextFormatEnum.TitleCase;
                default:
                    return TextFormatEnum.None;
            }
        }

        public static string TextFormatString(this TextFormatEnum format)
        {
            switch (format)
            {
                case TextFormatEnum.Uppercase:
                    return "%tc1";
                case TextFormatEnum.Lowercase:
                    return "%tc2";
                case TextFormatEnum.FirstCapital:
                    return "%tc3";
                case TextFormatEnum.TitleCase:
                    return "%tc4";
                // None and any other value give an empty string, which ToTextFormatEnum reads back
                // as None, so a round trip stays on None.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The name shown for a text case, written in that case.
        /// </summary>
        public static string TextFormatDisplayString(this TextFormatEnum format)
        {
            switch (format)
            {
                case TextFormatEnum.Uppercase:
                    return "UPPERCASE";
                case TextFormatEnum.Lowercase:
                    return "lowercase";
                case TextFormatEnum.FirstCapital:
                    return "First capital";
                case TextFormatEnum.TitleCase:
                    return "Title Case";
                // None and any unlisted value show as "None".
                default:
                    return "None";
            }
        }
    }
}
