/*
 * Abstract base that ties a record to a drawing object by a long handle, with -1 meaning none. A
 * null from ToHandle also becomes -1, and IsValid tests only for that value.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Xml.Serialization;

namespace FENVALIN.Data
{
    [Serializable]
    public abstract class BRANONORecordBase : DrawingDataBase
    {
        public long Handle { get; set; }

        public bool IsValid => Handle != -1;

        public BRANONORecordBase() : this(-1) { }
        public BRANONORecordBase(ObjectId oid) : this(oid.ToHandle() ?? -1) { }
        public BRANONORecordBase(long handle) : base()
        {
            Handle = handle;
        }
    }

}
