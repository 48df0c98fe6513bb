/*
 * Per-schedule settings that are stored in the drawing under a key built from the schedule name,
 * along with per-column formatting. Each column is found by its exact header name. Serialization
 * comes from BRANONOSettingsBase, and Clone copies every setting so that a deserialized instance
 * can be loaded into this one.
 */
using Shared.Cad;

using System.Linq;
using System.Collections.Generic;

using FENVALIN.Serialization;

namespace FENVALIN.Settings
{
    public class BRANONOScheduleFileSettings : BRANONOSettingsBase
    {
        public BRANONOScheduleFileSettings() : this("") { }

        /// <summary>
        /// The key is the fixed prefix plus the name, for example "Doors" gives
        /// AQSL-AQXSCHEDULESETTINGS_Doors; a null name uses "_NULL" instead.
        /// </summary>
        public BRANONOScheduleFileSettings(string name) : base($"AQSL-AQXSCHEDULESETTINGS_{name ?? "_NULL"}")
        {
            Name = name;
        }

        public string Name { get; set; }

        public string TitleOverride { get; set; }

        public ScheduleType Schedule { get; set; }

        /// <summary>
        /// Whether or not to put the item number in the first column of the schedule
        /// </summary>
        public bool RepeatItemNumberColumn { get; set; }

        public bool PrefixSchedules { get; set; }

        public bool DashInEmptyCells { get; set; }

        public List<BRANONOScheduleColumnSettings> ColumnSettings { get; set; } = new();

        public BRANONOScheduleColumnSettings this[string index]
        {
            get
            {
                // Matches the header exactly, with case counted. DefaultIfEmpty().First() yields
                // null when no column matches, and a blank index also gives null.
                return (string.IsNullOrWhiteSpace(index) == false)
                    ? ColumnSettings?.Where(p => p.ColumnHeaderName == index)?.DefaultIfEmpty()?.First()
                    : null;
            }
        }
        protected override bool Defaults()
        {
            return base.Defaults();
        }

        /// <summary>
        /// Accepts only another BRANONOScheduleFileSettings and returns false for any other type,
        /// leaving this object unchanged. The base clone runs first so the drawing id, file name
        /// and deleted flag are copied too.
        /// </summary>
        public override bool Clone(DrawingDataBase copy)
        {
            bool success = false;

            if (copy is BRANONOScheduleFileSettings fileCopy)
            {
                base.Clone(fileCopy);
                Name = fileCopy.Name;
                // The key is copied too, because an instance built by XmlSerializer starts with
                // the key made from an empty name.
                DB_KEY = fileCopy.DB_KEY;
                RepeatItemNumberColumn = fileCopy.RepeatItemNumberColumn;
                Schedule = fileCopy.Schedule;
                TitleOverride = fileCopy.TitleOverride;
                PrefixSchedules = fileCopy.PrefixSchedules;
                DashInEmptyCells = fileCopy.DashInEmptyCells;
                // A new list is made, but it holds the same column settings objects as the copy.
                ColumnSettings = new List<BRANONOScheduleColumnSettings>(fileCopy.ColumnSettings);
                success = true;
            }

            return success;
        }
    }
    /// <summary>
    /// Display settings for one schedule column, looked up by ColumnHeaderName; headers are
    /// unrotated and both alignments are centred unless set otherwise.
    /// </summary>
    public class BRANONOScheduleColumnSettings
    {
        public string ColumnHeaderName { get; set; }

        public string ColumnHeaderOverride { get; set; }

        public bool Capitalize { get; set; }

        public double HeaderRotation { get; set; } = 0;

        public HorizontalAlignment HeaderAlignment { get; set; } = HorizontalAlignment.Center;

        public HorizontalAlignment TextAlignment { get; set; } = HorizontalAlignment.Center;
    }
}
