/*
 * Ties a drawing handle to a Guid and to the Guid of a block definition. Each new instance gets a
 * fresh Uid unless the three-argument constructor or Clone sets one, and BlockDefinitionId starts
 * as Guid.Empty.
 */
using FENVALIN.Lib;
using System;

namespace FENVALIN.Data
{
    public class AQXV2UidLinkData : BRANONORecordBase
    {
        public Guid Uid { get; set; } = Guid.NewGuid();
        public Guid BlockDefinitionId { get; set; } = Guid.Empty;   

        public AQXV2UidLinkData() : base() { }
        public AQXV2UidLinkData(long handle) : base(handle) { }
        /// <summary>
        /// The parameter order is handle first, unlike BRANONOUidLinkData(uid, handle).
        /// </summary>
        public AQXV2UidLinkData(long handle, Guid uid, Guid blockId) : this(handle)
        {
            Uid = uid;
            BlockDefinitionId = blockId;
        }

        /// <summary>
        /// Copies the handle and both Guids only when copy is the same type; otherwise it returns
        /// false and sets none of them.
        /// </summary>
        public override bool Clone(FENVALIN.Serialization.DrawingDataBase copy)
        {
            var result = false;

            if (copy is AQXV2UidLinkData bCopy)
            {
                base.Clone(bCopy);
                Handle = bCopy.Handle;
                Uid = bCopy.Uid;    
                BlockDefinitionId = bCopy.BlockDefinitionId;    
                result = true;
            }

            return result;
        }
    }
}
