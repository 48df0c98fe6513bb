/*
 * Numeric helpers plus a routine that saves a copy of an open drawing into the project attachment
 * folder. SaveCopy keeps the drawing's file name and, while that path already exists, tries a new
 * subfolder named after the current tick count until it finds a free path. It then saves with the
 * drawing's last saved DWG format, or CadUtil's format when that is zero. It returns the saved
 * path, or an empty string when nothing was saved.
 */
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.GraphicsInterface;

namespace FENVALIN.Lib
{
     public static class CadExtensions
    {
        /// <summary>
        /// True only for finite numbers, and false for NaN, positive infinity and negative
        /// infinity.
        /// </summary>
        public static bool HasValue(this double d)
        {
            return !double.IsNaN(d) && !double.IsInfinity(d);
        }
        /// <summary>
        /// Min is tested before max, so 15.Clamp(0, 10) gives 10 and -3.Clamp(0, 10) gives 0.
        /// </summary>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        public static string SaveCopy(this Document doc)
        {
            string newFileName = string.Empty;
            // A null Database counts as partially opened through the null coalescing, so nothing
            // is saved and an empty string is returned.
            if (!(doc.Database?.IsPartiallyOpened ?? true))
            {
                FileInfo sourceFileInfo = new FileInfo(doc.Name);
                string justName = sourceFileInfo.Name;
                string folder = FileUtils.Instance.GetFolder(FoldersForAQDS.AttachToProject);
                DirectoryInfo directoryInfo = new DirectoryInfo(folder);
                // Create is a no-op when the folder already exists.
                directoryInfo.Create();
                string fileName = Path.Combine(directoryInfo.FullName, justName);
                // Each pass builds a path like <folder>\<ticks>\<name>, and the loop repeats until
                // that file does not exist.
                while (File.Exists(fileName))
                {
                    try
                    {
                        string parentName = directoryInfo.FullName;
                        fileName = Path.Combine(parentName, $"{DateTime.Now.Ticks}");
                        DirectoryInfo directoryInfo2 = new DirectoryInfo(fileName);
                        if (!directoryInfo2.Exists)
                        {
                            directoryInfo2.Create();
                        }
                        fileName = Path.Combine(directoryInfo2.FullName, justName);
                    }
                    catch (System.Exception ex)
                    {
                        // After a failure, fileName keeps its last value and the loop tries again.
                        DebugAQDLogging.Instance.Log($"Exception in savecopy: {ex}");
                    }
                }
                try
                {
                    DwgVersion sdwgVersion = doc.Database.LastSavedAsVersion == 0 ? CadUtil.GetDwgVersion() : doc.Database.LastSavedAsVersion;
                    doc.Database.SaveAs(fileName, false, sdwgVersion, doc.Database?.SecurityParameters);
                    // The path is assigned only after SaveAs succeeds, so a failed save still
                    // returns an empty string.
                    newFileName = fileName;
                }
                catch (System.Exception ex)
                {
                    DebugAQDLogging.Instance.Log($"Error saving drawing: {ex}");
                }
            }
            return newFileName;
        }
    }
}
