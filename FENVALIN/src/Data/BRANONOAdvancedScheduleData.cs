using FENVALIN.Serialization;
using Shared.Cad;
using System;

namespace FENVALIN.Data
{
    /// <summary>
    /// A schedule table drawn from the advanced (V2) schedule settings: which subtable it shows
    /// and, for a cloned subtable, the subtable it was cloned from.
    /// </summary>
    [Serializable]
    public class BRANONOAdvancedScheduleData : BRANONOScheduleData
    {
        public Guid SubtableId { get; set; }
        public Guid? CloneOfSubtableId { get; set; }

        public BRANONOAdvancedScheduleData() : base()
        { }

        public BRANONOAdvancedScheduleData(long handle, ScheduleType scheduleType, Guid subtableId, Guid? cloneOfSubtableId = null) : base()
        {
            Handle = handle;
            ScheduleType = scheduleType;
            SubtableId = subtableId;
            CloneOfSubtableId = cloneOfSubtableId;
        }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = base.Clone(copy);

            if (copy is BRANONOAdvancedScheduleData bCopy)
            {
                SubtableId = bCopy.SubtableId;
                CloneOfSubtableId = bCopy.CloneOfSubtableId;
            }

            return result;
        }
    }
}
