using System;
using Microsoft.Win32;

namespace FENVALIN.Conversion.Lib
{
    /// <summary>
    /// Values the installer leaves in the current user's registry.
    /// </summary>
    public static class RegistryUtils
    {
        const string FENVIVIA_KEY = @"Software\FenviVia";

        /// <summary>
        /// The folder chosen for schedule templates, or null when none is set or there is no
        /// registry.
        /// </summary>
        public static string GetScheduleTemplatePath()
        {
            if (!OperatingSystem.IsWindows())
                return null;

            using (var key = Registry.CurrentUser.OpenSubKey(FENVIVIA_KEY))
            {
                return key?.GetValue("ScheduleTemplatePath") as string;
            }
        }
    }
}
