/*
 * Keeps product settings in the ini file at DiskAid.IniFilePath. The whole file is read again on
 * each get and written again on each set, so every call sees the file's latest contents. The typed
 * getters parse the stored text and fall back to the default when the key is missing or the text
 * does not parse. The setters store text, and store booleans as "1" or "0". All file access takes
 * one lock, which orders calls only within this process.
 */
namespace Torleren.PelnoVik.RuntimeConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Torleren.PelnoVik.InterProcessComms;

    /// <summary>
    /// Reads and writes the product ini file that DiskAid names ([section] key=value lines; section
    /// and key names ignore case; ';' starts a comment line).
    /// </summary>
    public static class TorlerenParameterWrapper
    {
        /// <summary>
        /// Shared by EnsureIniFileExists, ReadValue and WriteValue, so a read here never sees a
        /// write that another thread here has only half done.
        /// </summary>
        private static readonly object Sync = new object();

        public static string GetEnvStr(string section, string key, string defaultValue)
        {
            // A key written as "Key=" yields an empty string, not the default; only a missing
            // file, section or key gives the default.
            return ReadValue(DiskAid.IniFilePath, section, key) ?? defaultValue;
        }

        public static long GetEnvLong(string section, string key, long defaultValue)
        {
            long value;
            // The null default makes TryParse fail for a missing key, as it fails for text such as
            // "abc" or a number beyond the long range, so each of these gives defaultValue.
            return long.TryParse(GetEnvStr(section, key, null), out value) ? value : defaultValue;
        }

        public static short GetEnvShort(string section, string key, short defaultValue)
        {
            short value;
            return short.TryParse(GetEnvStr(section, key, null), out value) ? value : defaultValue;
        }

        /// <summary>1/0, true/false, yes/no, on/off; anything else gives the default.</summary>
        public static bool GetEnvBoolean(string section, string key, bool defaultValue)
        {
            // Trimmed and upper-cased before matching, so " yes" and "Yes" both read as true.
            string text = (GetEnvStr(section, key, null) ?? string.Empty).Trim().ToUpperInvariant();
            switch (text)
            {
                case "1":
                case "TRUE":
                case "YES":
                case "ON":
                    return true;
                case "0":
                case "FALSE":
                case "NO":
                case "OFF":
                    return false;
                default:
                    return defaultValue;
            }
        }

        public static void SetEnvStr(string section, string key, string value)
        {
            WriteValue(DiskAid.IniFilePath, section, key, value ?? string.Empty);
        }

        public static void SetEnvBoolean(string section, string key, bool value)
        {
            // Writes the "1"/"0" form that GetEnvBoolean reads back.
            SetEnvStr(section, key, value ? "1" : "0");
        }

        public static void EnsureIniFileExists(string path)
        {
            lock (Sync)
            {
                if (!File.Exists(path))
                {
                    // GetFullPath gives a relative path a definite folder; CreateDirectory does
                    // nothing when that folder already exists.
                    string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(path, string.Empty);
                }
            }
        }

        internal static string ReadValue(string path, string section, string key)
        {
            lock (Sync)
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                // Null until the first header, so lines above any section are never matched.
                string current = null;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Every header resets current, so a section name that appears twice is
                        // searched in both blocks, and the first matching key in file order wins.
                        current = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (current != null && string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && !line.StartsWith(";"))
                    {
                        // eq > 0 skips lines that have no '=' or an empty key. The value is
                        // everything after the first '=', so "a=b=c" gives "b=c".
                        int eq = line.IndexOf('=');
                        if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        {
                            return line.Substring(eq + 1).Trim();
                        }
                    }
                }
                return null;
            }
        }

        private static void WriteValue(string path, string section, string key, string value)
        {
            lock (Sync)
            {
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                // sectionStart is the header index of the first block with this name. insertAt is
                // where a new key goes, kept just after the block's last non-empty line so that
                // blank lines before the next header stay below it.
                int sectionStart = -1, insertAt = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i].Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        if (sectionStart >= 0)
                        {
                            // Only the first block with this name is searched and updated; the
                            // next header ends the scan.
                            break;
                        }
                        if (string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase))
                        {
                            sectionStart = i;
                            insertAt = i + 1;
                        }
                    }
                    else if (sectionStart >= 0)
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0 && !line.StartsWith(";") && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        {
                            // The whole line is replaced and the key is rewritten in the caller's
                            // casing, so setting Mode to 2 turns "mode = 1" into "Mode=2".
                            lines[i] = key + "=" + value;
                            File.WriteAllLines(path, lines);
                            return;
                        }
                        if (line.Length > 0)
                        {
                            // Example: with lines "[A]", "x=1", "", "[B]", adding key y to A moves
                            // insertAt from 1 to 2 after "x=1", leaves it at 2 on the blank line,
                            // and puts y just before that blank line.
                            insertAt = i + 1;
                        }
                    }
                }
                if (sectionStart < 0)
                {
                    // A missing section is appended at the end of the file, with the key right
                    // below it.
                    lines.Add("[" + section + "]");
                    insertAt = lines.Count;
                }
                lines.Insert(insertAt, key + "=" + value);
                File.WriteAllLines(path, lines);
            }
        }
    }
}
