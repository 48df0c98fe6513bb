/*
 * Holds the schedule file paths for five schedule kinds and a list of per-file settings, stored
 * under a fixed key. Defaults resets by cloning from a freshly constructed instance, so the
 * empty-string and empty-list initializers are the defaults. Clone copies the paths and rebuilds
 * the list.
 */
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;


namespace FENVALIN.Settings
{
    public class BRANONOScheduleSettings : BRANONOSettingsBase
    {
        public List<BRANONOScheduleFileSettings> SettingsList { get; set; } = new List<BRANONOScheduleFileSettings>();
        public string ElectricalScheduleFile { get; set; } = string.Empty;
        public string PlumbingScheduleFile { get; set; } = string.Empty;
        public string ConditionsScheduleFile { get; set; } = string.Empty;
        public string UtilityScheduleFile { get; set; } = string.Empty;
        public string EquipmentScheduleFile { get; set; } = string.Empty;
        public BRANONOScheduleSettings() : base("AQSL-AQXSCHEDULESETTINGS")
        {

        }

        /// <summary>
        /// The argument is always of this type, so Clone returns true and base values are also
        /// reset to those of a new instance.
        /// </summary>
        protected override bool Defaults()
        {
            return Clone(new BRANONOScheduleSettings());
        }
        /// <summary>
        /// Returns false and changes nothing for null or a different type.
        /// </summary>
        public override bool Clone(DrawingDataBase copy)
        {
            bool rv = false;
            if (copy is BRANONOScheduleSettings branonoScheduleSettings)
            {
                base.Clone(branonoScheduleSettings);
                ConditionsScheduleFile = branonoScheduleSettings.ConditionsScheduleFile;
                ElectricalScheduleFile = branonoScheduleSettings.ElectricalScheduleFile;
                EquipmentScheduleFile = branonoScheduleSettings.EquipmentScheduleFile;
                PlumbingScheduleFile = branonoScheduleSettings.PlumbingScheduleFile;
                UtilityScheduleFile = branonoScheduleSettings.UtilityScheduleFile;
                // Copies the list so adding or removing entries on one instance does not affect
                // the other. The entries themselves are not cloned.
                SettingsList = new List<BRANONOScheduleFileSettings>(branonoScheduleSettings.SettingsList);
                rv = true;
            }
            return rv;
        }
    }
}
