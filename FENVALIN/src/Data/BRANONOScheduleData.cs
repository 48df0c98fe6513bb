/*
 * Records, for a schedule object's handle, the project it belongs to, the kind of schedule and how
 * many header rows it has. Clone copies these from another schedule record.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Shared.Cad;
using System;

namespace FENVALIN.Data
{
    [Serializable]
    public class BRANONOScheduleData : BRANONORecordBase
    {
        public Guid? ProjectId { get; set; }
        public ScheduleType ScheduleType { get; set; }
        public int NumberOfHeaderRows { get; set; }

        public BRANONOScheduleData() : base()
        { }

        public BRANONOScheduleData(ObjectId oid) : base(oid)
        { }
        /// <summary>
        /// Calls the base constructor directly, so the handle comes from oid just as in the
        /// one-argument constructor.
        /// </summary>
        public BRANONOScheduleData(ObjectId oid, Guid? projectId, ScheduleType scheduleType, int numberOfHeaderRows) : base(oid)
        {
            ProjectId = projectId;
            ScheduleType = scheduleType;
            NumberOfHeaderRows = numberOfHeaderRows;
        }

        /// <summary>
        /// Returns false without copying when copy is another type.
        /// </summary>
        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOScheduleData bCopy)
            {
                base.Clone(bCopy);

                Handle = bCopy.Handle;
                NumberOfHeaderRows = bCopy.NumberOfHeaderRows;
                ProjectId = bCopy.ProjectId;
                ScheduleType = bCopy.ScheduleType;

                result = true;
            }

            return result;
        }
    }
}
