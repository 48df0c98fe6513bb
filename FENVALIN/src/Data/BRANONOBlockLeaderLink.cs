/*
 * A serializable record stores, under one handle, a list of linked handles. LinkType tells whether
 * the owner is a block pointing at leaders or a leader pointing at blocks. Clone copies another
 * link's values into this one.
 */
using FENVALIN.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVALIN.Data
{
    /// <summary>
    /// Links a block to its leaders, or a leader to its blocks, by handle.
    /// </summary>
    [Serializable]
    public class BRANONOBlockLeaderLink : BRANONORecordBase
    {
        public List<long> LinkedHandles { get; set; } = new List<long>();
        public BlockLeaderLinkType LinkType { get; set; }

        /// <summary>
        /// This is false both for a null list and for an empty one.
        /// </summary>
        public bool HasLinks => LinkedHandles?.Any() == true;

        public BRANONOBlockLeaderLink() : base()
        { }

        public BRANONOBlockLeaderLink(long handle) : base(handle)
        { }

        public BRANONOBlockLeaderLink(long handle, BlockLeaderLinkType linkType, List<long> linkedHandles) : this(handle)
        {
            LinkType = linkType;
            // The caller's list is stored as is, not copied.
            LinkedHandles = linkedHandles;
        }

        /// <summary>
        /// Removes every occurrence of the handle.
        /// </summary>
        public void RemoveLinkedHandle(long handle)
        {
            // A null list is left as null, with nothing removed.
            LinkedHandles?.RemoveAll(p => p == handle);
        }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOBlockLeaderLink bCopy)
            {
                base.Clone(bCopy);
                Handle = bCopy.Handle;
                LinkType = bCopy.LinkType;
                // The handles are copied into a new list, so later edits to either link do not
                // affect the other.
                LinkedHandles = new List<long>(bCopy.LinkedHandles);

                result = true;
            }

            return result;
        }
    }
}
