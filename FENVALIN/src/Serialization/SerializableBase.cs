/*
 * Layered bases for serializable drawing data. SerializableBase defines the GetBytes, FromBytes
 * and Defaults hooks, which subclasses override. DBSerializableBase adds a key and stores those
 * bytes in the drawing under that key. Save stamps the drawing id, serializes and writes the
 * bytes. Load reads the bytes back and either restores defaults or deserializes them.
 */
using FENVALIN.Lib;

using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using System.Linq;

namespace FENVALIN.Serialization
{
    public abstract class SerializableBase : DrawingDataBase
    {
        #region Virtual Methods

        /// <summary>
        /// Returning null here makes Save and Export do nothing unless a subclass overrides it.
        /// </summary>
        protected virtual byte[] GetBytes()
        {
            return null;
        }

        protected virtual bool FromBytes(byte[] bytes)
        {
            return false;
        }

        protected virtual bool Defaults()
        {
            return true;
        }
        #endregion

    }

    /// <summary>
    /// DB_KEY names the slot in the drawing where the bytes are stored, so two objects with the
    /// same key overwrite each other.
    /// </summary>
    public abstract class DBSerializableBase : SerializableBase
    {
        public string DB_KEY { get; set; }

        public DBSerializableBase(string dbkey)
        {
            this.DB_KEY = dbkey;
        }
               
        public virtual bool Save(Document doc, Transaction tr, System.Guid drawingId, bool forceUpdate)
        {
            // The id is set before GetBytes so that the serialized payload includes it.
            this.BRANONODrawingId = drawingId;
            bool retVal = false;

            byte[] aqSettingsBytes = GetBytes();

            // Null or empty bytes return false and write nothing.
            if (aqSettingsBytes is not null && aqSettingsBytes.Any())
            {
                try
                {
                    doc.SetBRANONOData(this.DB_KEY, aqSettingsBytes, tr);
                    retVal = true;
                }
                catch(System.Exception ex)
                {
                    // A failed write is logged and reported as false rather than thrown.
                    DebugAQDLogging.Instance.Log($"Exception in save: {ex}");
                }
            }

            return retVal;
        }

        public virtual bool Load(Document doc, Transaction tr)
        {
            byte[] aqSettingsBytes = doc.GetBRANONOData(this.DB_KEY, tr);

            // Absent or empty stored data calls Defaults, which returns true in this base class,
            // instead of FromBytes.
            return (aqSettingsBytes == null || aqSettingsBytes.Any() != true) ? Defaults() : FromBytes(aqSettingsBytes);
        }

        public override bool Clone(DrawingDataBase copy)
        {
            bool success = false;

            // Any object that is not a DBSerializableBase, including null, returns false and
            // copies nothing.
            if(copy is DBSerializableBase _copy)
            {
                base.Clone(_copy);
                this.DB_KEY = _copy.DB_KEY;
                success = true;
            }

            return success;
        }
    }
}
