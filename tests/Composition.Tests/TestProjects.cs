/*
 * Builds a throwaway system folder under the temp path so composition tests run against real files
 * and a real editor session. The constructor writes the system MASTER table, adds the projects
 * Main (including Shared) and Shared, writes the form file and an empty extensions file, and seeds
 * the editor library. All tables are DBF files with character columns only, written and read with
 * FastDBF in code page 1252. Tests use ProjectPath for locations, AddTemplate to drop template
 * files in, Open to start the editor on Main and ReadTable to check results. Dispose deletes the
 * whole root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using CtDrawHost;
using JaldeMex.FrmModel;
using SocialExplorer.IO.FastDBF;

namespace Composition.Tests
{
    /// <summary>
    /// A system folder in a temp folder: projects Main (including Shared) and Shared, their tables, a form file
    /// with the page library objects table, and the editor stand-in with the Shared pump genie and valve symbol.
    /// </summary>
    internal sealed class TestProjects : IDisposable
    {
        /// <summary>
        /// Code page 1252 is used for every table and for the form file, so text written and read
        /// back matches.
        /// </summary>
        public static readonly Encoding Encoding = Encoding.GetEncoding(1252);

        /// <summary>
        /// Form definitions for the include and page library object tables; the PGLIBOBJ field
        /// widths here mirror PglibobjColumns, which writes that table's columns.
        /// </summary>
        private const string Forms = @"FORM ""Include Projects"", ""Include Projects"", ""include"", NOINDEX;
1: ""NAME"", 64, ANY;
NORMAL
""{Project}{1}""
FORM ""Page Library Objects"", ""Page Library Objects"", ""pglibobj"", NOINDEX;
1: ""PAGE"", 64, ANY;
2: ""PAGETYPE"", 8, ANY;
3: ""LIBPROJ"", 64, ANY;
4: ""LIBFILE"", 64, ANY;
5: ""LIBPAGE"", 64, ANY;
6: ""LIBTYPE"", 8, ANY;
7: ""VERSION"", 40, ANY;
NORMAL
""{Page}{1}{Library}{5}""
";

        /// <summary>
        /// "NAME:WIDTH" pairs that WriteTable splits into a column name and a character width.
        /// </summary>
        private static readonly string[] PglibobjColumns = { "PAGE:64", "PAGETYPE:8", "LIBPROJ:64", "LIBFILE:64", "LIBPAGE:64", "LIBTYPE:8", "VERSION:40" };

        public TestProjects()
        {
            // A GUID-named root keeps runs from colliding with each other or with folders left by
            // earlier runs.
            this.Root = Path.Combine(Path.GetTempPath(), "composition-" + Guid.NewGuid().ToString("N"));
            this.SystemPath = Directory.CreateDirectory(Path.Combine(this.Root, "User")).FullName;
            this.BinPath = Directory.CreateDirectory(Path.Combine(this.Root, "Bin")).FullName;
            this.ConfigPath = Directory.CreateDirectory(Path.Combine(this.Root, "Config")).FullName;
            // MASTER has nine columns, but AddProject fills only the first three: name, an empty
            // OID and the path.
            WriteTable(Path.Combine(this.SystemPath, "MASTER.DBF"), new[] { "NAME:64", "OID:32", "PATH:250", "DESC:64", "MAJOR:8", "MINOR:8", "DATE:16", "TIME:16", "STAMP:32" });
            this.AddProject("Main", "Shared");
            this.AddProject("Shared");
            File.WriteAllText(Path.Combine(this.BinPath, "torleren.frm"), Forms, Encoding);
            File.WriteAllText(Path.Combine(this.BinPath, "TorlerenFrmExtensions.xml"), "<FrmExtensions/>");

            // The pump is saved with a "Tag" argument and the valve without; the tests reference
            // both from Shared.
            this.Editor.SaveLibraryItem("Shared", "pumps", "pump", new Size(40, 30), "Tag");
            this.Editor.SaveLibraryItem("Shared", "valves", "valve", new Size(20, 20));
        }

        public string Root { get; }

        public string SystemPath { get; }

        public string BinPath { get; }

        public string ConfigPath { get; }

        public CtDrawEditor Editor { get; } = new CtDrawEditor();

        /// <summary>
        /// Only builds the path; AddProject creates the folder.
        /// </summary>
        public string ProjectPath(string name) => Path.Combine(this.Root, "Projects", name);

        /// <summary>Copies a template file that ships with the tests into a project's Composite Genies folder.</summary>
        public string AddTemplate(string project, string templateFile)
        {
            // CreateDirectory returns an existing folder unchanged, so several templates can share
            // it.
            string folder = Directory.CreateDirectory(Path.Combine(this.ProjectPath(project), "Composite Genies")).FullName;
            string path = Path.Combine(folder, templateFile);
            // File.Copy does not overwrite, so adding the same template twice to one project
            // throws.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", templateFile), path);
            return path;
        }

        /// <summary>Opens the editor on Main: the plug-in starts its cache stores.</summary>
        public void Open() => this.Editor.Open("Main", this.SystemPath, this.BinPath, this.ConfigPath, Path.Combine(this.Root, "Logs"));

        /// <summary>
        /// Opens with ReadWrite sharing so the table can be read while another handle has it open,
        /// skips deleted records and trims the space padding from each field.
        /// </summary>
        public static List<string[]> ReadTable(string path)
        {
            var rows = new List<string[]>();
            using (var file = new DbfFile(Encoding))
            {
                file.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                for (var record = file.ReadNext(); record != null; record = file.ReadNext())
                {
                    if (!record.IsDeleted)
                    {
                        rows.Add(Enumerable.Range(0, file.Header.ColumnCount).Select(i => record[i].Trim()).ToArray());
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// An IOException, such as a file still held open, is swallowed, so cleanup never fails a
        /// test and the folder may be left behind.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Directory.Delete(this.Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Creates the project folder and its project file, an INCLUDE table with one row per
        /// include, empty PGLIBOBJ and changes tables, then adds the project's row to MASTER.
        /// </summary>
        private void AddProject(string name, params string[] includes)
        {
            string path = Directory.CreateDirectory(this.ProjectPath(name)).FullName;
            CitFileAccess.Create(path, new ProjectProperties { Name = name, Description = name, IsCompiled = true }, Encoding);
            WriteTable(Path.Combine(path, "INCLUDE.DBF"), new[] { "NAME:64" }, includes.Select(i => new[] { i }).ToArray());
            WriteTable(Path.Combine(path, "PGLIBOBJ.DBF"), PglibobjColumns);
            WriteTable(Path.Combine(path, "changes.DBF"), new[] { "NAME:16", "RECORD_NO:10" });
            using (var file = new DbfFile(Encoding))
            {
                file.Open(Path.Combine(this.SystemPath, "MASTER.DBF"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // The path is written with a trailing separator.
                WriteRow(file, new[] { name, string.Empty, path + Path.DirectorySeparatorChar });
            }
        }

        /// <summary>
        /// FileMode.Create replaces an existing file; each column is a character column with zero
        /// decimals, and the header is written before any rows.
        /// </summary>
        private static void WriteTable(string path, string[] columns, params string[][] rows)
        {
            using (var file = new DbfFile(Encoding))
            {
                file.Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                foreach (var column in columns)
                {
                    file.Header.AddColumn(column.Split(':')[0], DbfColumnType.Character, int.Parse(column.Split(':')[1]), 0);
                }

                file.WriteHeader();
                foreach (var row in rows)
                {
                    WriteRow(file, row);
                }
            }
        }

        /// <summary>
        /// Sets only as many fields as the row has, leaving the rest at the record's defaults, so
        /// MASTER rows get 3 of their 9 fields.
        /// </summary>
        private static void WriteRow(DbfFile file, string[] row)
        {
            var record = new DbfRecord(file.Header);
            for (int i = 0; i < row.Length; i++)
            {
                record[i] = row[i];
            }

            file.Write(record);
        }
    }
}
