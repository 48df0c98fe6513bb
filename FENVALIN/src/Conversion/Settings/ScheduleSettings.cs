/*
 * Describes one schedule format, with its title override and ordered columns, and finds a column
 * by its header text.
 */
using Shared.Cad;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace FENVALIN.Conversion.Settings
{
    public class ScheduleSettings
    {
        public string Name { get; set; } = "Unnamed";
        public string TitleOverride { get; set; } = string.Empty;
        public ScheduleType Schedule { get; set; } = ScheduleType.Electrical;
        public bool RepeatItemNumberColumn { get; set; } = false;

        public ObservableCollection<ScheduleColumnSettings> Columns { get; set; } = new();

        public ScheduleSettings()
        {
        }


        public ScheduleColumnSettings this[string columnHeaderName]
        {
            get
            {
                // Blank names or a null Columns list give null. Otherwise the result is the first
                // column whose header equals the name exactly, case included, or null when none
                // does.
                if (string.IsNullOrWhiteSpace(columnHeaderName) || this.Columns == null) return null;

                var columnSettings = this.Columns.Where(p => string.Equals(p.ColumnHeaderName, columnHeaderName)).DefaultIfEmpty(null).First();

                return columnSettings;
            }
        }
    }
}
