/*
 * Reads appsettings.json from the folder of the executing assembly once, the first time the static
 * Settings is touched, and keeps the result for the life of the process. A missing file, a read or
 * parse failure, or a JSON null all produce a default Settings; read and parse failures are also
 * traced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace GARVEDOR.Configuration
{
    public static class ConfigurationSettings
    {
        private const string SettingsFileName = "appsettings.json";

        public static Settings Settings { get; private set; }

        static ConfigurationSettings()
        {
            Settings = Load();
        }

        private static Settings Load()
        {
            var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var configFilePath = Path.Combine(assemblyFolder, SettingsFileName);
            if (File.Exists(configFilePath))
            {
                try
                {
                    var json = File.ReadAllText(configFilePath);
                    var settings = JsonSerializer.Deserialize<Settings>(json);
                    // Deserialize yields null when the file holds the JSON literal null, so that
                    // case falls back to defaults as well.
                    return settings ?? new Settings();
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Failed to load configuration from '{configFilePath}'. Falling back to default settings. Exception: {ex}");
                }
            }
            return new Settings();
        }
    }
}
