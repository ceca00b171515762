namespace Torleren.PelnoVik.InterProcessComms
{
    using System;
    using System.IO;
    using System.Text;
    using Torleren.PelnoVik.RuntimeConfiguration;

    /// <summary>
    /// Locates the product ini file that the parameter functions read and write: the path set by
    /// the host (from -I), else Torleren.ini beside the program.
    /// </summary>
    public static class DiskAid
    {
        private const string DefaultIniFileName = "Torleren.ini";
        private static readonly object Sync = new object();
        private static string iniFilePath;
        private static bool validated;

        public static void SetTorlerenIniFilePathEx(string path, bool readOnly)
        {
            lock (Sync)
            {
                iniFilePath = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
                validated = false;
            }
        }

        public static void InvalidateTorlerenIniFile()
        {
            lock (Sync)
            {
                validated = false;
            }
        }

        /// <summary>
        /// Fixes the ini path in use; unless read-only, a missing ini file is created empty.
        /// </summary>
        public static bool ValidateTorlerenIniFileEx(bool readOnly)
        {
            string path = IniFilePath;
            if (!readOnly && !File.Exists(path))
            {
                TorlerenParameterWrapper.EnsureIniFileExists(path);
            }
            lock (Sync)
            {
                validated = true;
            }
            return File.Exists(path);
        }

        public static void GetTorlerenIniFilePath(StringBuilder path, int capacity)
        {
            path.Clear();
            path.Append(IniFilePath);
        }

        /// <summary>The folder for log files: [CTEDIT] LOGS, else a Logs folder beside the ini file.</summary>
        public static void GetTorlerenLogFolder(StringBuilder path, int capacity)
        {
            string folder = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "LOGS", string.Empty);
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetDirectoryName(IniFilePath), "Logs");
            }
            path.Clear();
            path.Append(folder);
        }

        /// <summary>
        /// Whether this computer may start the runtime: it needs a readable product ini file.
        /// </summary>
        public static bool CanStartRunTime(string reserved)
        {
            return File.Exists(IniFilePath);
        }

        internal static string IniFilePath
        {
            get
            {
                lock (Sync)
                {
                    return iniFilePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultIniFileName);
                }
            }
        }
    }
}
