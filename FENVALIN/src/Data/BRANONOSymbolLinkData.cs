/*
 * Links a symbol's drawing handle to the handle of another block and names the connection type as
 * a free string. The constructors take the symbol handle from an ObjectId, and Clone copies all
 * three values from another link of the same type.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace FENVALIN.Data
{
    [Serializable]
    public class BRANONOSymbolLinkData : BRANONORecordBase
    {
        public long LinkedBlockHandle { get; set; }
        public string ConnectionType { get; set; }

        public BRANONOSymbolLinkData() : base()
        { }

        public BRANONOSymbolLinkData(ObjectId oid) : base(oid)
        { }
        public BRANONOSymbolLinkData(ObjectId oid, long linkedBlockHandle, string connectionType) : this(oid)
        {
            LinkedBlockHandle = linkedBlockHandle;
            ConnectionType = connectionType;
        }

        /// <summary>
        /// Other types return false.
        /// </summary>
        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            if (copy is BRANONOSymbolLinkData bCopy)
            {
                base.Clone(bCopy);
                ConnectionType = bCopy.ConnectionType;
                Handle = bCopy.Handle;
                LinkedBlockHandle = bCopy.LinkedBlockHandle;

                result = true;
            }

            return result;
        }
    }
}
