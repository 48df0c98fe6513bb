/*
 * Supplies fixed GUIDs for the five schedule types through one shared instance: a settings key and
 * a base-table key for each. GetKey's tableID flag picks between the two, and a schedule value
 * outside those five gives Guid.Empty.
 */
using Shared.Cad;
using System;

namespace FENVALIN.Settings
{
    public class DEFAULT_KEYS
    {
        /// <summary>
        /// Settings keys are returned when tableID is false; BRANONOAdvancedScheduleSettings uses
        /// them as its initial and fallback selections.
        /// </summary>
        private static readonly Guid DEFAULT_CONDITIONS_SETTINGS = new Guid("9BB6E24C-554E-4F52-95C9-BAB45DA4404B");
        private static readonly Guid DEFAULT_ELECTRICAL_SETTINGS = new Guid("2770594C-7833-4676-A100-4A93F8F03A25");
        private static readonly Guid DEFAULT_EQUIPMENT_SETTINGS = new Guid("36EFA337-EF73-4F66-AEA6-D2AB3963F50C");
        private static readonly Guid DEFAULT_PLUMBING_SETTINGS = new Guid("17FBB49F-A561-411A-85C5-78700BB378C0");
        private static readonly Guid DEFAULT_UTILITY_SETTINGS = new Guid("3581E8FA-B55D-409E-9A93-379634FE1DC6");
        /// <summary>
        /// Base-table keys are returned when tableID is true.
        /// </summary>
        private static readonly Guid DEFAULT_CONDITIONS_BASETABLE = new Guid("853CF1FC-08CF-4CD5-B36F-3CBDB331DE47");
        private static readonly Guid DEFAULT_ELECTRICAL_BASETABLE = new Guid("DD0A1DEE-2AEF-40E8-A92F-656456F808CA");
        private static readonly Guid DEFAULT_EQUIPMENT_BASETABLE = new Guid("658F9E9C-0002-43E8-84D8-C2FE9500D97A");
        private static readonly Guid DEFAULT_PLUMBING_BASETABLE = new Guid("3005AEB7-EC13-41EB-8F1A-95D25D7F8659");
        private static readonly Guid DEFAULT_UTILITY_BASETABLE = new Guid("4BD5ABDC-2E69-4978-AFEB-2D56B8683AB7");

        private static DEFAULT_KEYS? __instance = null;
        /// <summary>
        /// The instance is created on the first read of Instance and reused afterwards; the private
        /// constructor leaves this as the only way to get one.
        /// </summary>
        public static DEFAULT_KEYS Instance
        {
            get 
            {
                return  (__instance ??= new DEFAULT_KEYS());
            }
        }

        private DEFAULT_KEYS()
        {
            
        }

        /// <summary>
        /// Example: GetKey(ScheduleType.PLUMBING_SCHEDULE, true) returns
        /// DEFAULT_PLUMBING_BASETABLE, and with false it returns DEFAULT_PLUMBING_SETTINGS.
        /// </summary>
        public Guid GetKey(ScheduleType schedule, bool tableID)
        {
            switch (schedule)
            {
                case ScheduleType.CONDITIONS_SCHEDULE:
                {
                    return tableID ? DEFAULT_CONDITIONS_BASETABLE : DEFAULT_CONDITIONS_SETTINGS;
                }
                case ScheduleType.ELECTRICAL_SCHEDULE:
                {
                    return tableID ? DEFAULT_ELECTRICAL_BASETABLE : DEFAULT_ELECTRICAL_SETTINGS;
                }
                case ScheduleType.EQUIPMENT_SCHEDULE:
                {
                    return tableID ? DEFAULT_EQUIPMENT_BASETABLE : DEFAULT_EQUIPMENT_SETTINGS;
                }
                case ScheduleType.PLUMBING_SCHEDULE:
                {
                    return tableID ? DEFAULT_PLUMBING_BASETABLE : DEFAULT_PLUMBING_SETTINGS;
                }
                case ScheduleType.UTILITY_SCHEDULE:
                {
                    return tableID ? DEFAULT_UTILITY_BASETABLE : DEFAULT_UTILITY_SETTINGS;
                }
            }
            // Reached only for schedule values that match none of the cases above.
            return Guid.Empty;
        }
    }
}
