// Stands in for the product's native module (not in the repository) that the equipment editor calls
// through NativeMethods: the product's registry root, the path of Torleren.ini, the check of that
// file, and the licence gate of a design-time tool (which always refuses here).
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace TorlerenNative
{
    public static class DesignTime
    {
        public const string IniFileName = "Torleren.ini";

        /// <summary>HKLM key of this product version (as 029 reads its installs).</summary>
        public const string RootRegistryKeyPath = @"SOFTWARE\Torleren\SCADA Installs\8.40";

        private static string iniFilePath;

        public static void GetRootRegistryKeyPath(StringBuilder buffer, int size)
        {
            buffer.Clear();
            buffer.Append(RootRegistryKeyPath.Length < size ? RootRegistryKeyPath : RootRegistryKeyPath.Substring(0, size - 1));
        }

        public static void SetTorlerenIniFilePath(string path)
        {
            iniFilePath = path;
        }

        /// <summary>
        /// The path set last, else Torleren.ini in the working folder, else in the program folder.
        /// Throws Win32Exception (file not found) when there is none.
        /// </summary>
        public static string GetTorlerenIniFilePath()
        {
            if (!string.IsNullOrEmpty(iniFilePath))
            {
                return iniFilePath;
            }

            var found = new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory }
                .Select(folder => Path.Combine(folder, IniFileName))
                .FirstOrDefault(File.Exists);
            if (found == null)
            {
                throw new Win32Exception(2, IniFileName + " not found");
            }

            return found;
        }

        /// <summary>
        /// The ini must exist and name the product's Bin folder in [CTEDIT] BIN; otherwise this throws.
        /// </summary>
        public static void ValidateTorlerenIniFile()
        {
            var path = GetTorlerenIniFilePath();
            if (!File.Exists(path))
            {
                throw new InvalidOperationException(IniFileName + " file not found: " + path);
            }

            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(path, Encoding.Default))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (section.Equals("CTEDIT", StringComparison.OrdinalIgnoreCase) && line.Contains("=")
                    && line.Substring(0, line.IndexOf('=')).Trim().Equals("BIN", StringComparison.OrdinalIgnoreCase)
                    && line.Substring(line.IndexOf('=') + 1).Trim().Length > 0)
                {
                    return;
                }
            }

            throw new InvalidOperationException(IniFileName + " file not valid (no [CTEDIT] BIN): " + path);
        }

        /// <summary>
        /// The product's licence gate for design-time tools lives in the native module, which is not had here:
        /// this stand-in grants no licence and always refuses.
        /// </summary>
        public static bool CanStartDesignTime(string title)
        {
            return false;
        }
    }
}
