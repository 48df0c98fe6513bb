using FENVALIN.Serialization;
using System;

namespace FENVALIN.Data
{
    /// <summary>
    /// A 3D block inserted for a plan block: its own handle, the plan block's handle and whether
    /// the 3D block is shown.
    /// </summary>
    [Serializable]
    public class BRANONO3dBlockLink : BRANONORecordBase
    {
        public long LinkedPlanHandle { get; set; } = -1;
        public bool Is3dBlockVisible { get; set; } = true;

        public BRANONO3dBlockLink() : base()
        { }

        public BRANONO3dBlockLink(long handle) : base(handle)
        { }

        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONO3dBlockLink bCopy)
            {
                base.Clone(bCopy);
                Handle = bCopy.Handle;
                LinkedPlanHandle = bCopy.LinkedPlanHandle;
                Is3dBlockVisible = bCopy.Is3dBlockVisible;

                result = true;
            }

            return result;
        }
    }
}
