/*
 * Builds, once per process, a table of named folder locations and answers path queries from it.
 * The locations cover roaming and local user data, the installed assembly, drawing backups,
 * templates, symbols, logs, menu files and temporary plot output. The private constructor fills
 * the table and derives the list of temporary save locations that IsTempSaveToIgnoreForRenaming
 * matches file names against. Callers reach the single instance through Instance.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using FENVALIN.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace FENVALIN.Lib
{
    public class FileUtils
    {
        /// <summary>
        /// Maps each folder key to an absolute path and is written only in the constructor, so each
        /// entry depends on the order of the Add calls there.
        /// </summary>
        Dictionary<FoldersForAQDS, string> __folderPathDictionary = new Dictionary<FoldersForAQDS, string>();

        /// <summary>
        /// Creates the instance on first access and returns the same one afterwards.
        /// </summary>
        public static FileUtils Instance => __instance ?? (__instance = new FileUtils());

        /// <summary>
        /// A folder built from another folder must be added after that folder. BackupOnOpen and
        /// BackupOnClose read BackupPath, and Logging and CuiFolder read Local and Roaming. Moved
        /// earlier, they would resolve through the fallback value that GetFolderPath supplies.
        /// </summary>
        private FileUtils()
        {
            void Add(FoldersForAQDS folder, string path)
            {
                __folderPathDictionary[folder] = path;
            }

            string programName = FENVALIN.Validation.Validation.Instance.GetProgramName();

            Add(FoldersForAQDS.Roaming, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenviVia", programName));
            Add(FoldersForAQDS.Local, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviVia", programName));
            Add(FoldersForAQDS.ExecutingAssembly, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            Add(FoldersForAQDS.BackupPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenviVia","Drawing Backups"));
            Add(FoldersForAQDS.BackupOnOpen, Path.Combine(GetFolderPath(FoldersForAQDS.BackupPath), "DrawingOpen"));
            Add(FoldersForAQDS.BackupOnClose, Path.Combine(GetFolderPath(FoldersForAQDS.BackupPath), "DrawingClose"));
            Add(FoldersForAQDS.DWGsToInsert, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviVia", "InsertedDrawings"));

            var templatePath = Conversion.Lib.RegistryUtils.GetScheduleTemplatePath();
            // The registry path is used only when it is non-blank and names an existing directory;
            // otherwise the tag template folder is a CAD folder under roaming application data.
            Add(FoldersForAQDS.TagTemplate, templatePath!=null && !string.IsNullOrWhiteSpace(templatePath) && Directory.Exists(templatePath) ? templatePath : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenviVia", "CAD"));
            
            // GetFolder creates the directory, unlike GetFolderPath, so building the instance also
            // creates the assembly, Local and Roaming folders on disk.
            Add(FoldersForAQDS.SymbolsFromInstall, Path.Combine(GetFolder(FoldersForAQDS.ExecutingAssembly), "Drawings"));
            Add(FoldersForAQDS.PerUserSymbols, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenviVia", "Utility Symbols"));

            Add(FoldersForAQDS.AttachToProject, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviVia", "LocalAttachedDrawings"));

            Add(FoldersForAQDS.Logging, Path.Combine(GetFolder(FoldersForAQDS.Local), "LogFiles"));

            Add(FoldersForAQDS.CuiFolder, Path.Combine(GetFolder(FoldersForAQDS.Roaming), "CUI"));

            Add(FoldersForAQDS.TempACPublish, Path.Combine(Path.GetTempPath(), "AcPublish"));
            Add(FoldersForAQDS.TempBGPlot, Path.Combine(Path.GetTempPath(), "BGPlot"));

            // Built last, so every path it reads is already registered.
            __TEMP_FILE_SAVE_LOCATIONS = new string[]
            {
                GetFolderPath(FoldersForAQDS.AttachToProject),
                GetFolderPath(FoldersForAQDS.BackupPath),
                GetFolderPath(FoldersForAQDS.TempACPublish),
                GetFolderPath(FoldersForAQDS.TempBGPlot)
            };
        }

        /// <summary>
        /// Does not touch the disk, and passes the system temp folder as the fallback for a key
        /// that was never registered.
        /// </summary>
        public string GetFolderPath(FoldersForAQDS folder)
        {
            return __folderPathDictionary.GetOrDefault(folder, Path.GetTempPath());
        }

        public string GetFolder(FoldersForAQDS folder)
        {
            return (Directory.CreateDirectory(GetFolderPath(folder))).FullName;
        }


        private string[] __TEMP_FILE_SAVE_LOCATIONS;
        private static FileUtils __instance;

        /// <summary>
        /// Returns true when the name is blank or contains any of the four registered temp
        /// locations, ignoring case. Otherwise it checks AutoCAD's TEMPPREFIX folder joined with
        /// AcPublish and BGPlot. String interpolation turns a null system variable into an empty
        /// string, which skips that second check.
        /// </summary>
        public bool IsTempSaveToIgnoreForRenaming(string fileName)
        {
            var isTempFileName = string.IsNullOrWhiteSpace(fileName) || __TEMP_FILE_SAVE_LOCATIONS.Any(p => fileName.IndexOf(p, StringComparison.OrdinalIgnoreCase) > -1);
            if (!isTempFileName)
            {
                var acadTempPrefix = $"{AcAp.GetSystemVariable("TEMPPREFIX")}";
                if (!string.IsNullOrWhiteSpace(acadTempPrefix))
                {
                    var acPubTemp = Path.Combine(acadTempPrefix, "AcPublish").ToLower();
                    var bgPlotTemp = Path.Combine(acadTempPrefix, "BGPlot").ToLower();

                    isTempFileName |= fileName.IndexOf(acPubTemp, StringComparison.OrdinalIgnoreCase) > -1;
                    isTempFileName |= fileName.IndexOf(bgPlotTemp, StringComparison.OrdinalIgnoreCase) > -1;
                }
            }
            return isTempFileName;
        }
    }
}
