using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using FENVALIN.Settings;

namespace FENVALIN.Lib
{
    /// <summary>
    /// Maps schedule table row types to the cell style names AutoCAD gives table rows, and back,
    /// and orders a schedule's subtables.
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

        /// <summary>
        /// The base table first, then the subtables by priority, as the settings wrappers order
        /// them; equal priorities keep their list order. Null gives an empty sequence.
        /// </summary>
        public static IEnumerable<BRANONOAdvancedScheduleSubtableSettings> PriorityOrder(this IEnumerable<BRANONOAdvancedScheduleSubtableSettings> subtables)
        {
            return subtables?.OrderBy(p => p.IsBaseTable ? -1 : p.Priority) ?? Enumerable.Empty<BRANONOAdvancedScheduleSubtableSettings>();
        }
    }
}
