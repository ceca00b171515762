using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JaldeMex.Common.IniFile
{
    /// <summary>
    /// The sections and keys of an ini file, read once. Section and key names ignore case; a later
    /// duplicate key wins. Lines starting with ';' are comments.
    /// </summary>
    public class IniFile : IIniFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniFile(IEnumerable<string> lines)
        {
            Dictionary<string, string> section = null;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!this.sections.TryGetValue(name, out section))
                    {
                        this.sections[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    continue;
                }

                var equals = line.IndexOf('=');
                if (section != null && equals > 0)
                {
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public static IniFile Load(string path)
        {
            return new IniFile(File.ReadAllLines(path, Encoding.Default)) { Path = path };
        }

        /// <summary>The file the values were read from; null when read from lines.</summary>
        public string Path { get; private set; }

        /// <summary>Sets the key (adding the section when missing) and, when read from a file, writes it back there.</summary>
        public void SetString(string section, string key, string value)
        {
            if (!this.sections.TryGetValue(section, out var keys))
            {
                this.sections[section] = keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            keys[key] = value;
            if (this.Path == null)
            {
                return;
            }

            var lines = File.Exists(this.Path) ? new List<string>(File.ReadAllLines(this.Path, Encoding.Default)) : new List<string>();
            var start = lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                var end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("[", StringComparison.Ordinal));
                end = end < 0 ? lines.Count : end;
                var at = lines.FindIndex(start + 1, end - start - 1, l => l.Contains("=") && string.Equals(l.Substring(0, l.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase));
                if (at < 0)
                {
                    lines.Insert(end, key + "=" + value);
                }
                else
                {
                    lines[at] = key + "=" + value;
                }
            }

            File.WriteAllLines(this.Path, lines, Encoding.Default);
        }

        public bool HasSection(string section) => this.sections.ContainsKey(section);

        /// <summary>The value of the key, or <paramref name="defaultValue"/> when the section or key is missing.</summary>
        public string GetString(string section, string key, string defaultValue)
        {
            return this.sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>"1", "true", "yes" and "on" are true, "0", "false", "no" and "off" false; anything else gives the default.</summary>
        public bool GetBoolean(string section, string key, bool defaultValue)
        {
            switch (this.GetString(section, key, null)?.ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                case "on":
                    return true;
                case "0":
                case "false":
                case "no":
                case "off":
                    return false;
                default:
                    return defaultValue;
            }
        }
    }
}
