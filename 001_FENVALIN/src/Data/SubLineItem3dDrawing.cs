using System;

namespace FENVALIN.Data
{
    /// <summary>
    /// The 3D drawing file to insert for the blocks of one sub line item.
    /// </summary>
    public class SubLineItem3dDrawing
    {
        public Guid SubLineItem { get; set; }
        public string FilePath { get; set; }
    }
}
