/*
 * Keeps a project's settings in a PROJECT.CIT text file of Key=Value lines under a [Project]
 * header. CitFileAccess finds the file once in its constructor, and each later call reads or
 * rewrites the whole file through File, so nothing stays open between calls. GetProperties maps
 * the text into a ProjectProperties, and SetProperties or the static Create write one back through
 * Format, which emits every property in a fixed order. Failures come back as HRESULT integers,
 * except a missing file at construction, which throws HRException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace JaldeMex.FrmModel
{
    /// <summary>The properties a project keeps in its PROJECT.CIT file.</summary>
    public class ProjectProperties
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsCompiled { get; set; }

        public string MajorRevision { get; set; }

        public string MinorRevision { get; set; }

        public string Date { get; set; }

        public string Time { get; set; }

        public string Version { get; set; }

        public string TemplateStyle { get; set; }

        public int Resolution { get; set; }

        public bool ShowsTitle { get; set; }

        public bool IsReadOnly { get; set; }

        public int Background { get; set; }

        public int BackGroundColor { get; set; }

        public string Privilege { get; set; }

        public string ProjectOID { get; set; }

        public string ProjectGUID { get; set; }
    }

    /// <summary>An HRESULT failure of PROJECT.CIT access.</summary>
    [Serializable]
    public class HRException : Exception
    {
        public readonly int hr;

        /// <summary>
        /// The code goes both into the public hr field and into Exception.HResult, so a catcher can
        /// read either.
        /// </summary>
        public HRException(int hr, string message)
            : base(message)
        {
            this.hr = hr;
            this.HResult = hr;
        }
    }

    /// <summary>
    /// Reads and writes a project's PROJECT.CIT, an ini-style text file:
    /// <code>
    /// [Project]
    /// Name=Example
    /// Description=...
    /// IsCompiled=1
    /// </code>
    /// The constructor throws <see cref="HRException"/> when the folder holds no PROJECT.CIT; the methods
    /// return 0 (S_OK) or an HRESULT.
    /// </summary>
    public sealed class CitFileAccess : IDisposable
    {
        public const string FileName = "PROJECT.CIT";
        /// <summary>
        /// E_FAIL, returned when the file was read but has no [Project] line or no Name value.
        /// </summary>
        private const int EFail = unchecked((int)0x80004005);
        private const int FileNotFound = unchecked((int)0x80070002);
        private const string Section = "[Project]";

        private readonly string path;
        private readonly Encoding encoding;

        public CitFileAccess(string projectPath, Encoding encoding)
        {
            this.encoding = encoding;
            // FindFile gives null when the folder does not exist or holds no file named
            // PROJECT.CIT in any letter case; otherwise path keeps the name as it was found on
            // disk.
            this.path = FindFile(projectPath);
            if (this.path == null)
            {
                throw new HRException(FileNotFound, "No " + FileName + " in " + projectPath);
            }
        }

        /// <summary>Writes a new PROJECT.CIT into the project folder.</summary>
        public static void Create(string projectPath, ProjectProperties properties, Encoding encoding)
        {
            // Needs neither an existing file nor an instance, and replaces any file already at
            // that exact name.
            File.WriteAllText(Path.Combine(projectPath, FileName), Format(properties), encoding);
        }

        public int GetProperties(out ProjectProperties properties)
        {
            // Assigned first, so the out value is a usable object even when an error code is
            // returned.
            properties = new ProjectProperties();
            string[] lines;
            try
            {
                lines = File.ReadAllLines(this.path, this.encoding);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Read failures return the exception's own HResult instead of throwing; other
                // exception types still propagate.
                return e.HResult;
            }

            if (!lines.Any(l => l.Trim().Equals(Section, StringComparison.OrdinalIgnoreCase)))
            {
                return EFail;
            }

            // Every line holding '=' counts, wherever it sits in the file. Each is split at its
            // first '=' and trimmed, so "Description=a=b" gives key Description and value "a=b".
            // Keys compare ignoring case, and a key written twice makes ToDictionary throw
            // ArgumentException, which no catch here covers.
            var values = lines.Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
            string Text(string key) => values.TryGetValue(key, out string value) ? value : string.Empty;
            // A missing or non-numeric value, such as "Resolution=abc", reads as 0.
            int Number(string key) => int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
            // Only "1" or "true" in any case reads as set; "yes", "0" or a missing key read as
            // false, which matches the 1/0 that Format writes.
            bool Flag(string key) => Text(key) == "1" || Text(key).Equals("true", StringComparison.OrdinalIgnoreCase);

            properties.Name = Text("Name");
            properties.Description = Text("Description");
            properties.IsCompiled = Flag("IsCompiled");
            properties.MajorRevision = Text("MajorRevision");
            properties.MinorRevision = Text("MinorRevision");
            properties.Date = Text("Date");
            properties.Time = Text("Time");
            properties.Version = Text("Version");
            properties.TemplateStyle = Text("TemplateStyle");
            properties.Resolution = Number("Resolution");
            properties.ShowsTitle = Flag("ShowsTitle");
            properties.IsReadOnly = Flag("IsReadOnly");
            properties.Background = Number("Background");
            properties.BackGroundColor = Number("BackGroundColor");
            properties.Privilege = Text("Privilege");
            properties.ProjectOID = Text("ProjectOID");
            properties.ProjectGUID = Text("ProjectGUID");
            // The object is fully filled even when this returns E_FAIL for an empty or missing
            // Name.
            return string.IsNullOrEmpty(properties.Name) ? EFail : 0;
        }

        public int SetProperties(ProjectProperties properties)
        {
            try
            {
                // Rewrites the whole file from the properties alone, so any other keys or sections
                // it held are dropped.
                File.WriteAllText(this.path, Format(properties), this.encoding);
                return 0;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return e.HResult;
            }
        }

        /// <summary>
        /// Nothing to release, because each call opens and closes the file itself.
        /// </summary>
        public void Dispose()
        {
        }

        private static string FindFile(string projectPath)
        {
            if (!Directory.Exists(projectPath))
            {
                return null;
            }

            // Only the top folder is searched; where several names differ only in case, the first
            // one enumerated wins.
            return Directory.EnumerateFiles(projectPath).FirstOrDefault(f => string.Equals(Path.GetFileName(f), FileName, StringComparison.OrdinalIgnoreCase));
        }

        private static string Format(ProjectProperties p)
        {
            var lines = new List<string>
            {
                Section,
                "Name=" + p.Name,
                "Description=" + p.Description,
                "IsCompiled=" + (p.IsCompiled ? "1" : "0"),
                "MajorRevision=" + p.MajorRevision,
                "MinorRevision=" + p.MinorRevision,
                "Date=" + p.Date,
                "Time=" + p.Time,
                "Version=" + p.Version,
                "TemplateStyle=" + p.TemplateStyle,
                "Resolution=" + p.Resolution.ToString(CultureInfo.InvariantCulture),
                "ShowsTitle=" + (p.ShowsTitle ? "1" : "0"),
                "IsReadOnly=" + (p.IsReadOnly ? "1" : "0"),
                "Background=" + p.Background.ToString(CultureInfo.InvariantCulture),
                "BackGroundColor=" + p.BackGroundColor.ToString(CultureInfo.InvariantCulture),
                "Privilege=" + p.Privilege,
                "ProjectOID=" + p.ProjectOID,
                "ProjectGUID=" + p.ProjectGUID,
            };
            // Null strings format as empty values, such as "Name=". Numbers use the invariant
            // culture, so GetProperties parses them back unchanged. The text ends with a newline.
            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }
    }
}
