/*
 * Builds a throwaway installation under the temp folder for the editor tests. It creates the User,
 * Bin and Config folders and an ini pointing at them. It writes the master table with one row per
 * project and each project's DBF tables, the helper tables and a form file. The forms and XML
 * extensions are read into entity definitions, and the system is opened last, once every file it
 * reads exists. Dispose closes the system and then deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.IniFile;
using JaldeMex.FrmModel;
using JaldeMex.FrmModel.Reader;
using JaldeMex.SCADASystem;
using SocialExplorer.IO.FastDBF;

namespace GraphicsEditor.Tests
{
    /// <summary>
    /// An installation in a temp folder: Torleren.ini, the form file, MASTER.DBF with project Main (including
    /// Shared) and Shared, each with its cluster and variable tables, and a system opened on it.
    /// </summary>
    internal sealed class TestProjects : IDisposable
    {
        /// <summary>
        /// Code page 1252 is used for every DBF, the form file and the system, so text is read back
        /// with the encoding it was written in.
        /// </summary>
        private static readonly Encoding Encoding = Encoding.GetEncoding(1252);

        /// <summary>
        /// Defines the include, cluster and variable entities. Their field widths match the DBF
        /// columns AddProject writes: include NAME 64, cluster NAME 16, and variable 32, 16, 64, 32
        /// and 16.
        /// </summary>
        private const string Forms = @"FORM ""Include Projects"", ""Include Projects"", ""include"", NOINDEX;
1: ""NAME"", 64, ANY;
NORMAL
""{Project}{1}""
FORM ""Clusters"", ""Clusters"", ""cluster"", INDEX;
1: ""NAME"", 16, ANY;
NORMAL
""{Name}{1}""
FORM ""Variable Tags"", ""Variable Tags"", ""variable"", INDEX ""NAME"";
1: ""NAME"", 32, ANY;
2: ""CLUSTER"", 16, ANY;
3: ""EQUIP"", 64, ANY;
4: ""ITEM"", 32, ANY;
5: ""TYPE"", 16, ANY;
NORMAL
""{Tag Name}{1}{Cluster}{2}{Equipment}{3}{Item}{4}{Type}{5}""
";

        /// <summary>
        /// Gives each of the three entities a primary key on its NAME field.
        /// </summary>
        private const string Extensions = @"<FrmExtensions>
  <Entity Name=""variable""><PrimaryKey><Field Name=""NAME""/></PrimaryKey></Entity>
  <Entity Name=""cluster""><PrimaryKey><Field Name=""NAME""/></PrimaryKey></Entity>
  <Entity Name=""include""><PrimaryKey><Field Name=""NAME""/></PrimaryKey></Entity>
</FrmExtensions>";

        public TestProjects(string[][] mainVariables, string[] mainClusters)
        {
            // A fresh GUID in "N" form, 32 hex digits without dashes, keeps each instance in its
            // own folder.
            this.Root = Path.Combine(Path.GetTempPath(), "graphicseditor-" + Guid.NewGuid().ToString("N"));
            var user = Directory.CreateDirectory(Path.Combine(this.Root, "User")).FullName;
            var bin = Directory.CreateDirectory(Path.Combine(this.Root, "Bin")).FullName;
            var config = Directory.CreateDirectory(Path.Combine(this.Root, "Config")).FullName;
            this.IniPath = Path.Combine(config, "Torleren.ini");
            // LASTDATABASE=Main is the active project that ActiveProjectManager starts from in the
            // tests.
            File.WriteAllLines(this.IniPath, new[] { "[CtEdit]", "Bin=" + bin, "User=" + user, "Config=" + config, "LASTDATABASE=Main", "[General]", "ClusterReplication=0" });

            // Only the header is written here. AddProject then appends one row per project with
            // NAME, an empty OID and PATH, and leaves the other six columns unset.
            WriteTable(Path.Combine(user, "MASTER.DBF"), new[] { "NAME:64", "OID:32", "PATH:250", "DESC:64", "MAJOR:8", "MINOR:8", "DATE:16", "TIME:16", "STAMP:32" });
            // Main includes Shared through its include table. Both projects are added before the
            // system is created.
            this.AddProject("Main", new[] { "Shared" }, mainVariables, mainClusters);
            this.AddProject("Shared", new string[0], new string[0][], new string[0]);
            WriteTable(Path.Combine(bin, "ScadaHelp.dbf"), new[] { "TYPE:16", "DATA:64", "FILTER:16", "LOCALIZE:1" });
            WriteTable(Path.Combine(bin, "Help.dbf"), new[] { "TYPE:16", "DATA:64", "FILTER:16", "LOCALIZE:1" });
            WriteTable(Path.Combine(bin, "Func0.dbf"), new[] { "NAME:32", "ARGNAMES:64" });
            WriteTable(Path.Combine(config, "DrvType.dbf"), new[] { "DRIVER:16", "DESC:64" });
            File.WriteAllText(Path.Combine(bin, "torleren.frm"), Forms, Encoding);

            List<IEntityDefinition> definitions;
            using (var reader = new FrmReader(Path.Combine(bin, "torleren.frm"), Encoding))
            {
                // The form file is read only to build the definitions, and the reader is closed
                // before the system opens the same folder.
                definitions = new TorlerenRepositoryDefinitionFactory(reader, XDocument.Parse(Extensions), Path.Combine(bin, "TorlerenFrmExtensions.xsd")).CreateEntityDefinitions().ToList();
            }

            this.IniFile = new TorlerenIniFile(this.IniPath);
            this.System = SystemFactory.CreateSystem(user, definitions, bin, config, Encoding, new FileWatcherFactory(new FolderWatcherStore()));
        }

        public string Root { get; }

        public string IniPath { get; }

        public ITorlerenIniFile IniFile { get; }

        public ISystem System { get; }

        public string ProjectPath(string name) => Path.Combine(this.Root, "Projects", name);

        /// <summary>Writes a graphic of the project; lines "embed:NAME" embed symbols.</summary>
        public void AddGraphic(string project, string folder, string name, params string[] lines)
        {
            // An empty folder name puts the graphic at the GraphicsV2/Graphics root, since
            // Path.Combine skips empty parts. CreateDirectory also makes any missing parent
            // folders.
            var path = Directory.CreateDirectory(Path.Combine(this.ProjectPath(project), "GraphicsV2", "Graphics", folder)).FullName;
            // Each line is one graphic line, and writing the same name again overwrites the
            // earlier graphic.
            File.WriteAllLines(Path.Combine(path, name + ".aig"), lines);
        }

        public void Dispose()
        {
            this.System.Dispose();
            // An IOException while deleting is swallowed, so a file still in use leaves the folder
            // behind instead of failing the test.
            try
            {
                Directory.Delete(this.Root, true);
            }
            catch (IOException)
            {
            }
        }

        private void AddProject(string name, string[] includes, string[][] variables, string[] clusters)
        {
            string path = Directory.CreateDirectory(this.ProjectPath(name)).FullName;
            // The project is marked as compiled.
            CitFileAccess.Create(path, new ProjectProperties { Name = name, Description = name, IsCompiled = true }, Encoding);
            WriteTable(Path.Combine(path, "VARIABLE.DBF"), new[] { "NAME:32", "CLUSTER:16", "EQUIP:64", "ITEM:32", "TYPE:16" }, variables);
            // Single-column tables get each value wrapped as a one-element row.
            WriteTable(Path.Combine(path, "CLUSTER.DBF"), new[] { "NAME:16" }, clusters.Select(c => new[] { c }).ToArray());
            WriteTable(Path.Combine(path, "INCLUDE.DBF"), new[] { "NAME:64" }, includes.Select(i => new[] { i }).ToArray());
            // changes.DBF gets only its header.
            WriteTable(Path.Combine(path, "changes.DBF"), new[] { "NAME:16", "RECORD_NO:10" });
            using (var file = new DbfFile(Encoding))
            {
                // The master table created by the constructor is opened with ReadWrite sharing to
                // add this project's row. PATH ends with a separator.
                file.Open(Path.Combine(this.Root, "User", "MASTER.DBF"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                WriteRow(file, new[] { name, string.Empty, path + Path.DirectorySeparatorChar });
            }
        }

        private static void WriteTable(string path, string[] columns, params string[][] rows)
        {
            using (var file = new DbfFile(Encoding))
            {
                file.Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                foreach (var column in columns)
                {
                    // "NAME:32" splits into the column name and width. Every column is Character
                    // with no decimals, and a width that is not a number throws.
                    file.Header.AddColumn(column.Split(':')[0], DbfColumnType.Character, int.Parse(column.Split(':')[1]), 0);
                }

                // The header must be written before any record.
                file.WriteHeader();
                foreach (var row in rows)
                {
                    WriteRow(file, row);
                }
            }
        }

        private static void WriteRow(DbfFile file, string[] row)
        {
            var record = new DbfRecord(file.Header);
            // A row may be shorter than the header: the master rows set 3 of 9 columns, and the
            // rest keep the record's defaults.
            for (int i = 0; i < row.Length; i++)
            {
                record[i] = row[i];
            }

            file.Write(record);
        }
    }
}
