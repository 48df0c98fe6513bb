/*
 * Reads and writes the rotation of table cells, and maps a schedule type to its tag prefix in the
 * drawing settings. The cell helpers act only when a cell holds exactly one content item. They
 * quietly do nothing, or return zero, in every other case. The prefix lookup never returns null.
 */
namespace FENVALIN.Lib
{
    using Autodesk.AutoCAD.DatabaseServices;
    using FENVALIN.Settings;
    using Shared.Cad;

    public static class CadScheduleExtensions
    {
        /// <summary>
        /// Returns the rotation of the cell's only content item. It returns 0 when the cell or its
        /// contents are null, or when the cell holds zero or several items.
        /// </summary>
        public static double GetRotation(this Cell cell)
        {
            return cell != null && cell.Contents != null && cell.Contents.Count == 1
                    ? cell.Contents[0].Rotation
                    : 0;
        }

        public static void SetRotation(this Cell cell, double rotation)
        {
            // This uses the same single-item rule as GetRotation, so a cell with two contents is
            // left unchanged.
            if (cell?.Contents?.Count == 1)
            {
                cell.Contents[0].Rotation = rotation;
            }
        }
        
        public static string GetScheduleItemPrefix(this BRANONODrawingSettings settings, ScheduleType type)
        {
            // Schedule types without a case below keep this empty prefix.
            var prefix = string.Empty;
            switch (type)
            {
                // Conduit schedules take their prefix from the Conditions plan settings, not from
                // a conduit-named entry.
                case ScheduleType.Conduit:
                    prefix = settings.PlanSettings[LeaderPlanTypes.Conditions]?.TagPrefix;
                    break;
                case ScheduleType.Electrical:
                    prefix = settings.PlanSettings[LeaderPlanTypes.Electrical]?.TagPrefix;
                    break;
                case ScheduleType.PlumbingMechanical: 
                    prefix = settings.PlanSettings[LeaderPlanTypes.PlumbingMechanical]?.TagPrefix;
                    break;
            }

            // A null settings entry or a null TagPrefix both end up as an empty string here.
            return prefix ?? "";
        }
    }
}
