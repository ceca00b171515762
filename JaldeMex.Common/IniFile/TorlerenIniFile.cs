/*
 * Turns the path of Torleren.ini into error flags and folder paths. The checks run in order: file
 * present, file readable, required keys set. The constructor returns at the first check that
 * fails, so at most one flag is true and the folders stay null after an early return. Log falls
 * back to the Data key; Log is not required.
 */
using System;
using System.IO;

namespace JaldeMex.Common.IniFile
{
    /// <summary>
    /// Reads Torleren.ini. A missing file sets <see cref="IniNotFound"/>, a file that cannot be read
    /// <see cref="InvalidPermissionsTorlerenIni"/>, and a file without the [CtEdit] folders
    /// (Bin, User, Config) <see cref="InvalidInifile"/>; the constructor never throws for these.
    /// </summary>
    public class TorlerenIniFile : ITorlerenIniFile
    {
        private const string EditSection = "CtEdit";

        public TorlerenIniFile(string iniPath)
        {
            this.IniPath = iniPath;
            // IniPath keeps the given value even when it is null or empty.
            if (string.IsNullOrEmpty(iniPath) || !File.Exists(iniPath))
            {
                this.IniNotFound = true;
                return;
            }

            try
            {
                this.IniFile = IniFile.Load(iniPath);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                this.InvalidPermissionsTorlerenIni = true;
                return;
            }

            this.BinDirectory = this.IniFile.GetString(EditSection, "Bin", null);
            this.UserDirectory = this.IniFile.GetString(EditSection, "User", null);
            this.ConfigDirectory = this.IniFile.GetString(EditSection, "Config", null);
            // Only a missing Log key falls back to Data; "Log=" gives an empty string and Data is
            // not read.
            this.LogDirectory = this.IniFile.GetString(EditSection, "Log", null) ?? this.IniFile.GetString(EditSection, "Data", null);
            // Empty values count as missing, so "Bin=" makes the file invalid.
            this.InvalidInifile = string.IsNullOrEmpty(this.BinDirectory) || string.IsNullOrEmpty(this.UserDirectory) || string.IsNullOrEmpty(this.ConfigDirectory);
        }

        public string IniPath { get; }

        public bool IniNotFound { get; }

        public bool InvalidPermissionsTorlerenIni { get; }

        public bool InvalidInifile { get; }

        public string BinDirectory { get; }

        public string UserDirectory { get; }

        public string ConfigDirectory { get; }

        public string LogDirectory { get; }

        /// <summary>
        /// Null when the file was not found or could not be read.
        /// </summary>
        public IniFile IniFile { get; }
    }
}
