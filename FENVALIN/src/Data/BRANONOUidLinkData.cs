/*
 * Ties a drawing handle to a Guid. Uid defaults to a fresh Guid on each construction, so only the
 * two-argument constructor or Clone give it a chosen value.
 */
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace FENVALIN.Data
{
    [Serializable]
    public class BRANONOUidLinkData : BRANONORecordBase
    {
        public Guid Uid { get; set; } = Guid.NewGuid();
        public BRANONOUidLinkData() : base() { }
        public BRANONOUidLinkData(long handle) : base(handle) { }
        /// <summary>
        /// The arguments run uid first, then handle.
        /// </summary>
        public BRANONOUidLinkData(Guid uid, long handle) : this(handle) 
        {
            Uid = uid;
        }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOUidLinkData bCopy)
            {
                base.Clone(bCopy);
                Handle = bCopy.Handle;
                Uid = bCopy.Uid;
                result = true;
            }

            return result;
        }
    }
}
