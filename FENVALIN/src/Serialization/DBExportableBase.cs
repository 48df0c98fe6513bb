/*
 * Lets data that is stored in drawings also be written to and read from a file, using the same
 * compressed bytes produced by GetBytes and read by FromBytes.
 */
using System.Xml.Serialization;
using System.Linq;
using FENVALIN.Settings;

namespace FENVALIN.Serialization
{
    public abstract class DBExportableBase : DBSerializableBase
    {
        public DBExportableBase(string dbkey)
            : base(dbkey) { }

        #region Public Methods

        public bool Export(string filePath)
        {
            byte[] bytes = GetBytes();

            return ExportExtensions.Export(bytes, filePath);
        }

        public bool Import(string filePath)
        {
            byte[] bytes = ExportExtensions.Import(filePath);

            // A missing, unreadable or empty file returns false without calling FromBytes.
            return (bytes is not null && bytes.Any()) ? FromBytes(bytes) : false;
        }
        #endregion
    }
}
