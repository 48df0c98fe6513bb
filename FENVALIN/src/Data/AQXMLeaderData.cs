/*
 * Holds the data kept for one multileader: its own and a parent leader Guid, its plan type, the
 * plan types that were auto-tagged, and which side the tag sits on. The record is tied to the
 * drawing by the handle taken from the leader's ObjectId. Clone turns this instance into a copy of
 * another record of the same type.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace FENVALIN.Data
{
    [Serializable]
    public class AQXMLeaderData : BRANONORecordBase
    {
        public Guid MLeaderId { get; set; }
        public List<LeaderPlanTypes> AutoTaggedLeaderTypes { get; set; } = new List<LeaderPlanTypes>();
        public LeaderPlanTypes LeaderPlanType { get; set; }
        public TagLocation TagDirection { get; set; }
        public Guid ParentMLeaderId { get; set; }

        public AQXMLeaderData() : base() { }

        /// <summary>
        /// A null leader passes ObjectId.Null on to the handle lookup instead of failing here.
        /// </summary>
        public AQXMLeaderData(MLeader ml) : this(ml?.ObjectId ?? ObjectId.Null) { ; }
        public AQXMLeaderData(ObjectId oid) : base(oid)
        {
            AutoTaggedLeaderTypes = new List<LeaderPlanTypes>();
            TagDirection = TagLocation.Front;
        }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is AQXMLeaderData bCopy)
            {
                base.Clone(bCopy);

                // A new list, so later edits to one record's auto-tagged types do not show in the
                // other.
                AutoTaggedLeaderTypes = new List<LeaderPlanTypes>(bCopy.AutoTaggedLeaderTypes);
                Handle = bCopy.Handle;
                LeaderPlanType = bCopy.LeaderPlanType;
                MLeaderId = bCopy.MLeaderId;
                ParentMLeaderId = bCopy.ParentMLeaderId;
                TagDirection = bCopy.TagDirection;

                result = true;
            }

            return result;


        }
    }
}
