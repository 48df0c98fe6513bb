/*
 * Locates the schedule settings file and reads it into a ScheduleSettingsFile. The folder comes
 * from the registry when a non-blank path is stored there, and otherwise from a folder under the
 * user's roaming application data. FilePath appends the fixed file name, and the parameterless
 * LoadSchedules reads that path.
 */
using FENVALIN.Conversion.Lib;
using Shared.Cad;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace FENVALIN.Conversion.Settings
{
    public class ScheduleSettingsController
    {
        private static string __defaultFolderPath;

        private static string DefaultFolderPath
        {
            get
            {
                // Recomputed whenever the cached folder is missing. The result is the same path,
                // and the folder is not created here.
                if (__defaultFolderPath == null || !Directory.Exists(__defaultFolderPath))
                {
                    __defaultFolderPath = new DirectoryInfo(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "FenviVia", "CAD")).FullName;
                }

                return __defaultFolderPath;
            }
        }
        public static string FolderPath
        {
            get
            {
                var path = RegistryUtils.GetScheduleTemplatePath();
                if (path == null || string.IsNullOrWhiteSpace(path))
                {
                    return DefaultFolderPath;
                }
                else
                {
                    return path;
                }
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(FolderPath, "ScheduleSettings.aqcad"); }
        }

        public ScheduleSettingsController()
        {
        }

        public ScheduleSettingsFile LoadSchedules()
        {
            return this.LoadSchedules(FilePath);
        }

        public ScheduleSettingsFile LoadSchedules(string filePath)
        {
            ScheduleSettingsFile ssf = null;
            // Every failure, whether a missing file, a read error, malformed XML or a wrong root
            // type, yields a new empty ScheduleSettingsFile. Callers never receive null and cannot
            // tell a failure from an empty file.
            if (File.Exists(filePath))
            {
                try
                {
                    // Read-only, with default sharing; the stream is closed even if deserializing
                    // fails.
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(ScheduleSettingsFile));
                        ssf = serializer.Deserialize(fs) as ScheduleSettingsFile;
                    }
                } catch { }
            }
            return ssf ??= new ScheduleSettingsFile();
        }
    }
}
