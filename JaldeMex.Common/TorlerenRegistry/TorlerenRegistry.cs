using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace JaldeMex.Common.TorlerenRegistry
{
    /// <summary>
    /// The installation's registry entries, under HKLM\SOFTWARE\Torleren\SCADA\&lt;major.minor&gt;.
    /// </summary>
    public static class TorlerenRegistry
    {
        private const string RootKey = @"SOFTWARE\Torleren\SCADA\";

        /// <summary>The path of Torleren.ini: the "IniPath" value, else Torleren.ini in the "ConfigPath" folder; null when neither is set.</summary>
        public static string GetIniPath(string version)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RootKey + version))
            {
                if (key == null)
                {
                    return null;
                }

                if (key.GetValue("IniPath") is string iniPath && iniPath.Length > 0)
                {
                    return iniPath;
                }

                return key.GetValue("ConfigPath") is string configPath && configPath.Length > 0 ? Path.Combine(configPath, "Torleren.ini") : null;
            }
        }

        /// <summary>The projects the installation ships (the "SpecialProjects" multi-string value); empty when none are registered.</summary>
        public static List<string> BuildSpecialProjectsList(string version)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RootKey + version))
            {
                return (key?.GetValue("SpecialProjects") as string[])?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? new List<string>();
            }
        }
    }
}
