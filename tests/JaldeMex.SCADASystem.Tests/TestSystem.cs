/*
 * Builds a throwaway SCADA system on disk for tests and opens it. The constructor makes a unique
 * temp root with User, Bin and Config folders. It writes an empty MASTER.DBF, which AddProject
 * fills one row per project. It then writes the lookup tables, the form file and its extension
 * XML, reads them into entity definitions, and creates the ISystem only after all of that exists.
 * The static DBF helpers use the same code page 1252 encoding that is handed to the form reader
 * and the system, so text round-trips with one encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using JaldeMex.Common.FileWatcher;
using JaldeMex.FrmModel;
using JaldeMex.FrmModel.Reader;
using JaldeMex.SCADASystem;
using SocialExplorer.IO.FastDBF;

namespace JaldeMex.SCADASystem.Tests
{
    /// <summary>
    /// A small system folder in a temp folder, made through the DBF layer: MASTER.DBF listing projects
    /// Main (which includes Shared) and Shared, each with PROJECT.CIT and its tables (an alarm in Main names PUMP1 in its
    /// expression), plus the bin and config
    /// lookup tables, a form file and its extension document.
    /// </summary>
    internal sealed class TestSystem : IDisposable
    {
        /// <summary>
        /// Shared by every DBF read and write, the form file and SystemFactory, so each side
        /// encodes characters the same way.
        /// </summary>
        public static readonly Encoding Encoding = Encoding.GetEncoding(1252);

        /// <summary>
        /// Each FORM names a form, its title and the entity name used by the extension XML and
        /// table files (such as "variable"). Numbered field lines give the column name and width.
        /// The trend TAG field also names "Variable Tags" and "NAME".
        /// </summary>
        private const string Forms = @"! test forms
FORM ""Include Projects"", ""Include Projects"", ""include"", NOINDEX;
1: ""NAME"", 64, ANY;
NORMAL
""{Project}{1}""
FORM ""Clusters"", ""Clusters"", ""cluster"", INDEX;
1: ""NAME"", 16, ANY;
NORMAL
""{Name}{1}""
FORM ""Variable Tags"", ""Variable Tags"", ""variable"", INDEX ""NAME"";
1: ""NAME"", 32, ANY;
2: ""TYPE"", 16, ANY;
3: ""COMMENT"", 48, ANY;
NORMAL
""{Tag Name}{1}{Data Type}{2}""
EXTENDED
""{Comment}{3}""
FORM ""Trends"", ""Trend Tags"", ""trend"", INDEX;
1: ""NAME"", 32, ANY;
2: ""TAG"", 32, ANY, ""Variable Tags"", ""NAME"";
NORMAL
""{Trend Name}{1}{Tag}{2}""
FORM ""Alarms"", ""Analogue Alarms"", ""anaalm"", INDEX;
1: ""TAG"", 32, ANY;
2: ""EXPR"", 64, ANY;
NORMAL
""{Alarm Tag}{1}{Expression}{2}""
FORM ""Equipment"", ""Equipment"", ""equip"", NOINDEX;
1: ""NAME"", 32, ANY;
2: ""DESC"", 32, ANY;
3: ""LINKED"", 8, ANY;
4: ""EDITCODE"", 16, ANY;
NORMAL
""{Name}{1}{Description}{2}{Linked}{3}{Edit Code}{4}""
FORM ""Pages"", ""Pages"", ""pages"", INDEX;
1: ""NAME"", 64, ANY;
NORMAL
""{Page Name}{1}""
";

        /// <summary>
        /// Entities are matched by the third FORM argument. They add primary keys, the TYPE choices
        /// with DIGITAL as default, EXPR as an expression field and a .pgx extension for pages.
        /// Equipment has no entry.
        /// </summary>
        private const string Extensions = @"<FrmExtensions>
  <Entity Name=""variable"">
    <PrimaryKey><Field Name=""NAME""/></PrimaryKey>
    <Field Name=""TYPE"" DisplayIndex=""2"" Category=""Category_Tag"" DefaultValue=""DIGITAL"" LimitToStandardValues=""true"">
      <Enumeration Value=""DIGITAL"" DisplayName=""Digital""/>
      <Enumeration Value=""INT"" DisplayName=""Integer""/>
    </Field>
  </Entity>
  <Entity Name=""trend""><PrimaryKey><Field Name=""NAME""/></PrimaryKey></Entity>
  <Entity Name=""anaalm""><PrimaryKey><Field Name=""TAG""/></PrimaryKey><ExpressionFields><Field Name=""EXPR""/></ExpressionFields></Entity>
  <Entity Name=""cluster""><PrimaryKey><Field Name=""NAME""/></PrimaryKey></Entity>
  <Entity Name=""include""><PrimaryKey><Field Name=""NAME""/></PrimaryKey></Entity>
  <Entity Name=""pages"" FileExtension="".pgx""><PrimaryKey><Field Name=""NAME""/></PrimaryKey></Entity>
</FrmExtensions>";

        public TestSystem()
        {
            // The GUID in "N" format is 32 hex digits without dashes, so each instance gets its
            // own folder.
            this.Root = Path.Combine(Path.GetTempPath(), "scadasystem-" + Guid.NewGuid().ToString("N"));
            this.SystemPath = Directory.CreateDirectory(Path.Combine(this.Root, "User")).FullName;
            this.BinPath = Directory.CreateDirectory(Path.Combine(this.Root, "Bin")).FullName;
            this.ConfigPath = Directory.CreateDirectory(Path.Combine(this.Root, "Config")).FullName;

            // Column specs are "NAME:WIDTH". The table starts with a header and no rows;
            // AddProject appends the project rows.
            WriteTable(Path.Combine(this.SystemPath, "MASTER.DBF"), new[] { "NAME:64", "OID:32", "PATH:250", "DESC:64", "MAJOR:8", "MINOR:8", "DATE:16", "TIME:16", "STAMP:32" });
            // Main is registered before Shared, so MASTER.DBF lists Main first even though Main
            // includes Shared.
            this.AddProject("Main", new[] { "Shared" }, new[] { new[] { "PUMP1", "DIGITAL", "Pump 1 running" }, new[] { "LEVEL1", "INT", "Tank level" }, new[] { "VALVE2", "DIGITAL", "Valve open" } }, new[] { new[] { "TR_PUMP1", "PUMP1" } });
            // AddProject wrote ANAALM.DBF with no rows, so the alarm is appended afterwards. Its
            // expression names both LEVEL1 and PUMP1.
            AppendRows(Path.Combine(this.ProjectPath("Main"), "ANAALM.DBF"), new[] { "HI_LEVEL", "LEVEL1 > 4.5 AND PUMP1" });
            // TR_SHARED refers to PUMP1, which is defined only in Main.
            this.AddProject("Shared", new string[0], new[] { new[] { "ALARM1", "DIGITAL", "Common alarm" } }, new[] { new[] { "TR_SHARED", "PUMP1" } });

            WriteTable(Path.Combine(this.BinPath, "ScadaHelp.dbf"), new[] { "TYPE:16", "DATA:64", "FILTER:16", "LOCALIZE:1" }, new[] { "MONTH", "$(IDS_MONTHLONG_MAY)", "", "1" }, new[] { "COLOR", "RED", "", "0" });
            WriteTable(Path.Combine(this.BinPath, "Help.dbf"), new[] { "TYPE:16", "DATA:64", "FILTER:16", "LOCALIZE:1" }, new[] { "TOPIC", "Alarms", "", "0" });
            WriteTable(Path.Combine(this.BinPath, "Func0.dbf"), new[] { "NAME:32", "ARGNAMES:64" }, new[] { "AlarmAck", "(Mode, Value)" }, new[] { "_Internal", "()" });
            WriteTable(Path.Combine(this.ConfigPath, "DrvType.dbf"), new[] { "DRIVER:16", "DESC:64" }, new[] { "MODBUS", "Modbus TCP" });
            File.WriteAllText(Path.Combine(this.BinPath, "torleren.frm"), Forms, Encoding);
            File.WriteAllText(Path.Combine(this.BinPath, "TorlerenFrmExtensions.xml"), Extensions);

            // ToList runs the definition enumeration while the reader is still open.
            using (var reader = new FrmReader(Path.Combine(this.BinPath, "torleren.frm"), Encoding))
            {
                this.Definitions = new TorlerenRepositoryDefinitionFactory(reader, XDocument.Load(Path.Combine(this.BinPath, "TorlerenFrmExtensions.xml")), Path.Combine(this.BinPath, "TorlerenFrmExtensions.xsd"))
                    .CreateEntityDefinitions().ToList();
            }

            // Created last, once every table, form and project it is pointed at is on disk.
            this.System = SystemFactory.CreateSystem(this.SystemPath, this.Definitions, this.BinPath, this.ConfigPath, Encoding, new FileWatcherFactory(new FolderWatcherStore()));
        }

        public string Root { get; }

        public string SystemPath { get; }

        public string BinPath { get; }

        public string ConfigPath { get; }

        public List<IEntityDefinition> Definitions { get; }

        public ISystem System { get; }

        /// <summary>
        /// Projects sit under Root/Projects, outside SystemPath. Only the PATH column of MASTER.DBF
        /// ties them to the system.
        /// </summary>
        public string ProjectPath(string name) => Path.Combine(this.Root, "Projects", name);

        /// <summary>Makes a project folder with PROJECT.CIT and tables; listed in MASTER.DBF unless told otherwise.</summary>
        public void AddProject(string name, string[] includes, string[][] variables, string[][] trends, bool register = true)
        {
            string path = Directory.CreateDirectory(this.ProjectPath(name)).FullName;
            CitFileAccess.Create(path, new ProjectProperties { Name = name, Description = name + " project", IsCompiled = true }, Encoding);
            WriteTable(Path.Combine(path, "VARIABLE.DBF"), new[] { "NAME:32", "TYPE:16", "COMMENT:48" }, variables);
            WriteTable(Path.Combine(path, "TREND.DBF"), new[] { "NAME:32", "TAG:32" }, trends);
            WriteTable(Path.Combine(path, "ANAALM.DBF"), new[] { "TAG:32", "EXPR:64" });
            WriteTable(Path.Combine(path, "CLUSTER.DBF"), new[] { "NAME:16" });
            WriteTable(Path.Combine(path, "PAGES.DBF"), new[] { "NAME:64" });
            // Each include name becomes a one-column row. An empty array leaves a header-only
            // table, as for Shared.
            WriteTable(Path.Combine(path, "INCLUDE.DBF"), new[] { "NAME:64" }, includes.Select(i => new[] { i }).ToArray());
            WriteTable(Path.Combine(path, "changes.DBF"), new[] { "NAME:16", "RECORD_NO:10" });
            if (register)
            {
                // Only NAME, OID and PATH are set; the remaining columns keep the record's
                // defaults. The path ends in a separator, for example ".../Projects/Main/".
                AppendRows(Path.Combine(this.SystemPath, "MASTER.DBF"), new[] { name, string.Empty, path + Path.DirectorySeparatorChar });
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. Every column is character type with zero
        /// decimals, so "TAG:32" becomes column TAG, 32 wide. The header is written before any row.
        /// </summary>
        public static void WriteTable(string path, string[] columns, params string[][] rows)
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
        /// Uses the header already in the file, so values map to its columns by position.
        /// FileShare.ReadWrite lets this open while the system has the table open.
        /// </summary>
        public static void AppendRows(string path, params string[][] rows)
        {
            using (var file = new DbfFile(Encoding))
            {
                file.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                foreach (var row in rows)
                {
                    WriteRow(file, row);
                }
            }
        }

        /// <summary>The live rows of a table, values trimmed.</summary>
        public static List<string[]> ReadTable(string path)
        {
            var rows = new List<string[]>();
            using (var file = new DbfFile(Encoding))
            {
                file.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // ReadNext returns null after the last record, which ends the loop.
                for (var record = file.ReadNext(); record != null; record = file.ReadNext())
                {
                    if (!record.IsDeleted)
                    {
                        // Character fields come back padded to the column width, so each value is
                        // trimmed, for example "PUMP1" in a 32-wide column.
                        rows.Add(Enumerable.Range(0, file.Header.ColumnCount).Select(i => record[i].Trim()).ToArray());
                    }
                }
            }

            return rows;
        }

        public void Dispose()
        {
            // The system is disposed first so it lets go of its files before the folder is
            // deleted.
            this.System.Dispose();
            try
            {
                Directory.Delete(this.Root, true);
            }
            catch (IOException)
            {
            }
        }

        private static void WriteRow(DbfFile file, string[] row)
        {
            // Values are set by position. A row shorter than the header leaves the later columns
            // at their defaults, as the MASTER.DBF rows do.
            var record = new DbfRecord(file.Header);
            for (int i = 0; i < row.Length; i++)
            {
                record[i] = row[i];
            }

            file.Write(record);
        }
    }
}
