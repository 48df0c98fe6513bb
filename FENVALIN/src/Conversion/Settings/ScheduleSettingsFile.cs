/*
 * Holds every saved schedule format, with one list and one default name per schedule type, as the
 * XML document read by ScheduleSettingsController. Add and Remove choose the list from the item's
 * Schedule value, so an item's type decides where it is stored.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Shared.Cad;

namespace FENVALIN.Conversion.Settings
{
    public class ScheduleSettingsFile
    {
        /// <summary>
        /// Each default names a ScheduleSettings.Name in the matching list. Empty text means no
        /// default is preselected.
        /// </summary>
        public string DefaultElectrical { get; set; } = string.Empty;
        public string DefaultPlumbing { get; set; } = string.Empty;
        public string DefaultConditions { get; set; } = string.Empty;
        public string DefaultUtility { get; set; } = string.Empty;
        public string DefaultEquipment { get; set; } = string.Empty;

        public List<ScheduleSettings> ElectricalSchedules { get; set; } = new List<ScheduleSettings>();
        public List<ScheduleSettings> PlumbingSchedules { get; set; } = new List<ScheduleSettings>();
        public List<ScheduleSettings> ConditionsSchedules { get; set; } = new List<ScheduleSettings>();
        public List<ScheduleSettings> UtilitySchedules { get; set; } = new List<ScheduleSettings>();
        public List<ScheduleSettings> EquipmentSchedules { get; set; } = new List<ScheduleSettings>();

        public ScheduleSettingsFile()
        {            
        }

        public void Add(ScheduleSettings settings)
        {
            // Null is ignored, and so is a type outside the five handled. No duplicate check is
            // made, so adding the same settings twice stores it twice.
            if (settings == null) return;

            switch (settings.Schedule)
            {
                case ScheduleType.Electrical:
                    ElectricalSchedules.Add(settings);
                    break;
                case ScheduleType.Plumbing:
                    PlumbingSchedules.Add(settings);
                    break;
                case ScheduleType.Conditions:
                    ConditionsSchedules.Add(settings);
                    break;
                case ScheduleType.Equipment:
                    EquipmentSchedules.Add(settings);
                    break;
                case ScheduleType.Utility:
                    UtilitySchedules.Add(settings);
                    break;
                default:
                    break;
            }
        }

        public void Remove(ScheduleSettings settings)
        {
            if (settings == null) return;

            // The list is chosen from the item's current Schedule. An item whose type changed
            // after Add is searched for in the new type's list and stays where it was. List.Remove
            // drops only the first match and ignores absent items.
            switch (settings.Schedule)
            {
                case ScheduleType.Electrical:
                    ElectricalSchedules.Remove(settings);
                    break;
                case ScheduleType.Plumbing:
                    PlumbingSchedules.Remove(settings);
                    break;
                case ScheduleType.Conditions:
                    ConditionsSchedules.Remove(settings);
                    break;
                case ScheduleType.Equipment:
                    EquipmentSchedules.Remove(settings);
                    break;
                case ScheduleType.Utility:
                    UtilitySchedules.Remove(settings);
                    break;
                default:
                    break;
            }
        }
    }
}
