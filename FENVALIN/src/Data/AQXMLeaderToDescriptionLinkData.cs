using FENVALIN.Serialization;
using System;

namespace FENVALIN.Data
{
    /// <summary>
    /// Pairs a tag leader with its description text; each side is stored under its own handle
    /// and points at the other.
    /// </summary>
    [Serializable]
    public class AQXMLeaderToDescriptionLinkData : BRANONORecordBase
    {
        public long LinkedHandle { get; set; } = -1;

        public AQXMLeaderToDescriptionLinkData() : base()
        { }

        public AQXMLeaderToDescriptionLinkData(long handle) : base(handle)
        { }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is AQXMLeaderToDescriptionLinkData bCopy)
            {
                base.Clone(bCopy);
                Handle = bCopy.Handle;
                LinkedHandle = bCopy.LinkedHandle;

                result = true;
            }

            return result;
        }
    }
}
