/*
 * Extension methods that turn integer drawing codes and a few enums into CAD drawing types, tag
 * text and sizes, and plan labels, plus a generic membership test. Each method is a standalone
 * switch or lookup with no shared state, so callers can use them in any order.
 */
using System.Linq;
using Shared.Cad;

namespace FENVALIN.Lib
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Any code without a case, including negative or unlisted values, falls through to
        /// CadFloor along with PLAN_DRAWING. The MessageTypes constants must be compile-time values
        /// distinct from each other and from the literals 2 and 7, or the switch will not compile.
        /// </summary>
        public static DrawingType GetDrawingTypeFromAQConvertedDrawingType(this int i)
        {
            switch (i)
            {
                case MessageTypes.PLAN_DRAWING:
                default:
                    return DrawingType.CadFloor;
                case MessageTypes.ELEVATION_DRAWING:
                    return DrawingType.CadElevation;
                case 2:
                    return DrawingType.Cad3D;
                case MessageTypes.REVIT_FAMILY:
                    return DrawingType.Revit;
                // CadElevation and Revit are each reached from two separate codes, so this mapping
                // cannot be reversed to a single code.
                case MessageTypes.ELEVATION2_DRAWING:
                    return DrawingType.CadElevation;
                case MessageTypes.REVIT_FAMILY2:
                    return DrawingType.Revit;
                case 7:
                    return DrawingType.CadSide;

            }
        }

        /// <summary>
        /// Gives a millimetre label when isMetric is true and an inch fraction with a slash
        /// otherwise; for example, ThreeEighths gives 15 mm or 3/8.
        /// </summary>
        public static string GetDisplayText(this TagSizeInches item, bool isMetric)
        {
            switch (item)
            {
                case TagSizeInches.Eighth:
                    return isMetric ? $"5 mm" : $"1/8";
                case TagSizeInches.ThreeEighths:
                    return isMetric ? $"15 mm" : $"3/8";
                case TagSizeInches.Half:
                    return isMetric ? $"20 mm" : $"1/2";
                case TagSizeInches.Quarter:
                    return isMetric ? $"10 mm" : $"1/4";
                default:
                    return isMetric ? $"10 mm" : $"1/2";
            }
        }
        /// <summary>
        /// Covers the same sizes as GetDisplayText, but writes mm with no space and uses an
        /// underscore instead of the slash, so Quarter gives 10mm or 1_4. When adding a size, add
        /// the same case to both methods.
        /// </summary>
        public static string GetDBText(this TagSizeInches item, bool isMetric)
        {
            switch (item)
            {
                case TagSizeInches.Eighth:
                    return isMetric ? $"5mm" : $"1_8";
                case TagSizeInches.ThreeEighths:
                    return isMetric ? $"15mm" : $"3_8";
                case TagSizeInches.Half:
                    return isMetric ? $"20mm" : $"1_2";
                case TagSizeInches.Quarter:
                    return isMetric ? $"10mm" : $"1_4";
                default:
                    return isMetric ? $"10mm" : $"1_2";
            }
        }

        /// <summary>
        /// When not metric, returns the inch fraction as a double, so ThreeEighths gives 0.375;
        /// otherwise returns the listed metric value.
        /// </summary>
        public static double GetSize(this TagSizeInches item, bool isMetric)
        {
            switch (item)
            {
                case TagSizeInches.Eighth:
                    return isMetric ? 0.2 : 1 / 8d;
                case TagSizeInches.ThreeEighths:
                    return isMetric ? 0.6 : 3 / 8d;
                case TagSizeInches.Half:
                    return isMetric ? 0.8 : 1 / 2d;
                case TagSizeInches.Quarter:
                    return isMetric ? 0.4 : 1 / 4d;
                default:
                    return isMetric ? 0.4 : 0.5;
            }
        }

        /// <summary>
        /// Members without a case return an empty string rather than throwing.
        /// </summary>
        public static string GetDisplayName(this LeaderPlanTypes plan)
        {
            switch (plan)
            {
                case LeaderPlanTypes.Conditions:
                    return "Conditions";
                case LeaderPlanTypes.Details:
                    return "Details";
                case LeaderPlanTypes.Electrical:
                    return "Electrical";
                case LeaderPlanTypes.Elevation:
                    return "Elevation";
                case LeaderPlanTypes.PlumbingMechanical:
                    return "Plumbing";
                case LeaderPlanTypes.Structural:
                    return "Plan";
                case LeaderPlanTypes.SideView:
                    return "Side View";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Uses the default equality of T through LINQ Contains, so a.IsIn(X, Y) is true when a
        /// equals X or Y; a null array or an empty one gives false.
        /// </summary>
        public static bool IsIn<T>(this T val, params T[] values) where T : struct
        {
            if (values == null)
                return false;

            return values.Contains(val);
        }
    }
}
