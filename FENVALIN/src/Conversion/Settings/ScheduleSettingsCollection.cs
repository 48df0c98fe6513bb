/*
 * Presents the schedules of one schedule type from a ScheduleSettingsFile, together with that
 * type's default and the chosen schedule. The Schedule value routes every read and write:
 * DefaultSchedule reads and writes the matching Default property on the file, and LoadSchedules
 * copies the matching list. The constructor stores the file and type first, because LoadSchedules
 * and DefaultSchedule both switch on them, then loads the list and preselects the default.
 */
using FENVALIN.Lib;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Shared.Cad;

namespace FENVALIN.Conversion.Settings
{
    public class ScheduleSettingsCollection
    {
        public ScheduleType Schedule { get; set; } = default;
        public ScheduleSettingsFile File { get; set; }
        public ScheduleSettings SelectedSchedule { get; set; }
        public string DefaultSchedule
        {
            get
            {
                // With no file, or with a type outside the five handled, the getter returns empty
                // text, which the constructor treats as having no default.
                var s = string.Empty;
                if (File != null)
                {
                    switch (Schedule)
                    {
                        case ScheduleType.Electrical:
                            s = File.DefaultElectrical;
                            break;
                        case ScheduleType.Plumbing:
                            s = File.DefaultPlumbing;
                            break;
                        case ScheduleType.Conditions:
                            s = File.DefaultConditions;
                            break;
                        case ScheduleType.Equipment:
                            s = File.DefaultEquipment;
                            break;
                        case ScheduleType.Utility:
                            s = File.DefaultUtility;
                            break;
                        default:
                            break;
                    }
                }

                return s;
            }

            set
            {
                // Writes go straight into the shared ScheduleSettingsFile, so any other collection
                // or code holding the same file sees the new default. With no file or an unhandled
                // type, the value is discarded.
                if (File != null)
                {
                    switch (Schedule)
                    {
                        case ScheduleType.Electrical:
                            File.DefaultElectrical = value;
                            break;
                        case ScheduleType.Plumbing:
                            File.DefaultPlumbing = value;
                            break;
                        case ScheduleType.Conditions:
                            File.DefaultConditions = value;
                            break;
                        case ScheduleType.Equipment:
                            File.DefaultEquipment = value;
                            break;
                        case ScheduleType.Utility:
                            File.DefaultUtility = value;
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        public ObservableCollection<ScheduleSettings> Schedules { get; set; } = new ObservableCollection<ScheduleSettings>();

        public string CurrentDrawingTitle { get; set; } = string.Empty;
        public string CurrentDrawingSchedule { get; set; } = string.Empty;

        public ScheduleSettingsCollection(ScheduleSettingsFile file, ScheduleType schedule)
        {
            this.File = file;
            this.Schedule = schedule;
            this.LoadSchedules();
                    
            if (string.IsNullOrWhiteSpace(this.DefaultSchedule) == false) 
            {                
                // Matches the default by exact Name. When no schedule has that name,
                // SelectedSchedule becomes null; when several do, the first in file order wins.
                var selected = Schedules.Where(p => p.Name == DefaultSchedule).DefaultIfEmpty(null);
                this.SelectedSchedule = selected.First(); 
            }
        }

        public void LoadSchedules()
        {
            if (File != null)
            {
                switch (Schedule)
                {
                    case ScheduleType.Electrical:
                        // The ObservableCollection copies the file's list, so later adds or
                        // removes on Schedules leave the file unchanged; ScheduleSettingsFile.Add
                        // and Remove change the file's lists. An unhandled type keeps the previous
                        // Schedules.
                        this.Schedules = new ObservableCollection<ScheduleSettings>(File.ElectricalSchedules);
                        break;
                    case ScheduleType.Plumbing:
                        this.Schedules = new ObservableCollection<ScheduleSettings>(File.PlumbingSchedules);
                        break;
                    case ScheduleType.Conditions:
                        this.Schedules = new ObservableCollection<ScheduleSettings>(File.ConditionsSchedules);
                        break;
                    case ScheduleType.Equipment:
                        this.Schedules = new ObservableCollection<ScheduleSettings>(File.EquipmentSchedules);
                        break;
                    case ScheduleType.Utility:
                        this.Schedules = new ObservableCollection<ScheduleSettings>(File.UtilitySchedules);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
