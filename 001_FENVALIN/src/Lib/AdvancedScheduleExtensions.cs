using Autodesk.AutoCAD.DatabaseServices;

namespace FENVALIN.Lib
{
    /// <summary>
    /// Maps schedule table row types to the cell style names AutoCAD gives table rows, and back.
    /// </summary>
    public static class AdvancedScheduleExtensions
    {
        public static string ToStyleName(this RowType rowType)
        {
            switch (rowType)
            {
                case RowType.TitleRow:
                    return "_TITLE";
                case RowType.HeaderRow:
                    return "_HEADER";
                default:
                    return "_DATA";
            }
        }

        /// <summary>
        /// Any style name other than the title and header ones reads as a data row.
        /// </summary>
        public static RowType ToRowType(this string styleName)
        {
            switch (styleName)
            {
                case "_TITLE":
                    return RowType.TitleRow;
                case "_HEADER":
                    return RowType.HeaderRow;
                default:
                    return RowType.DataRow;
            }
        }
    }
}
