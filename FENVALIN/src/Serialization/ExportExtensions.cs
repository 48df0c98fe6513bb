/*
 * File helpers for exported byte blobs, plus a file-export base for serializable data that is not
 * stored in a drawing. Failures are reported as false or null rather than as exceptions.
 */
using Autodesk.AutoCAD.ApplicationServices;

using System.Linq;
using System.IO;

namespace FENVALIN.Serialization
{
    public static class ExportExtensions
    {
        #region Static Methods

        public static bool Export(byte[] bytes, string filePath)
        {
            // Null or empty bytes return false without touching the file.
            bool success = bytes is not null && bytes.Any();

            if (success)
            {
                try
                {
                    // Any existing file is deleted first, so a failure after this point can leave
                    // no file at all.
                    if (File.Exists(filePath)) File.Delete(filePath);

                    File.WriteAllBytes(filePath, bytes);
                }
                catch
                {
                    // Any exception from the delete or the write turns the result to false.
                    success &= false;
                }
            }

            return success;
        }

        public static byte[] Import(string filePath)
        {
            try
            {
                return File.ReadAllBytes(filePath);
            }
            catch
            {
                // Any read error, including a missing file, gives null.
                return null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Same as DBExportableBase, but it has no database key; the inherited GetBytes returns null,
    /// so Export returns false unless a subclass overrides GetBytes.
    /// </summary>
    public abstract class ExportableBase : SerializableBase
    {
        #region Public Methods

        public bool Export(string filePath)
        {
            byte[] bytes = GetBytes();

            return ExportExtensions.Export(bytes, filePath);
        }

        public bool Import(string filePath)
        {
            byte[] bytes = ExportExtensions.Import(filePath);

            return (bytes is not null && bytes.Any()) ? FromBytes(bytes) : false;
        }
        #endregion
    }
}
