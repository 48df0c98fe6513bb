/*
 * Keeps the symbol name, symbol type and optional linked project data handle for one drawing
 * object. Every constructor passes the object ID to the base record, and Clone copies these fields
 * from another record of the same type.
 */
using FENVALIN.Lib;
using FENVALIN.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace FENVALIN.Data
{
    [Serializable]
    public class BRANONOSymbolInsertData : BRANONORecordBase
    {
        public string SymbolName { get; set; }
        public string SymbolType { get; set; }
        /// <summary>
        /// Handle of the linked project data record. Null means there is none.
        /// </summary>
        public long? ProjectDataHandle { get; set; }

        public BRANONOSymbolInsertData() : base()
        { }

        public BRANONOSymbolInsertData(ObjectId oid) : base(oid)
        { }
        /// <summary>
        /// Arguments are stored as given without checks, so a null name or type stays null.
        /// </summary>
        public BRANONOSymbolInsertData(ObjectId oid, long? projectDataHandle,string symbolName, string symbolType) : this(oid)
        {
            SymbolType = symbolType;
            SymbolName = symbolName;
            ProjectDataHandle = projectDataHandle;
        }

        /// <summary>
        /// Handle is set explicitly here, like the sibling records.
        /// </summary>
        public override bool Clone(DrawingDataBase copy)
        {
            var result = false;

            // Any other record type makes Clone return false and leaves this record unchanged.
            if (copy is BRANONOSymbolInsertData bCopy)
            {
                base.Clone(bCopy);
                Handle = bCopy.Handle;
                SymbolName = bCopy.SymbolName;
                SymbolType = bCopy.SymbolType;

                ProjectDataHandle = bCopy.ProjectDataHandle;

                result = true;
            }

            return result;
        }
    }
}
