/*
 * Each instance writes a new folder under the temp path. It then reads the forms file into the
 * static `DbfDefinitions` and fills both projects with DBF tables and type templates, which the
 * model tests change and read back. `OpenPlant` opens Plant again from disk on each call. `Rows`
 * reads a table through the same `DbfOperations` the model uses. `Dispose` removes the whole
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using SocialExplorer.IO.FastDBF;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EquipmentEditor.Tests
{
    /// <summary>
    /// A product folder made by the test: Bin (torleren.frm, scadahelp.dbf), Torleren.ini, and the
    /// projects Plant (which includes Lib) and Lib, with their tables and type templates.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        /// <summary>
        /// Each FORM line gives one or two titles, the file name and an index. Each numbered line
        /// gives a column and its width, and an optional pair names a combo source form and column.
        /// The NORMAL and EXTENDED strings pair each label in braces with a field number.
        /// </summary>
        public const string Frm = @"! forms used by the tests
FORM ""Equipment"", ""Equipment"", ""equip"", EQUIPINDEX;
1: ""NAME"", 64, NORMAL;
2: ""TYPE"", 32, NORMAL;
3: ""CLUSTER"", 16, NORMAL, ""Cluster"", ""NAME"";
4: ""PARAM"", 80, NORMAL;
5: ""TAGGENLINK"", 32, NORMAL;
6: ""COMMENT"", 48, NORMAL;
7: ""AREA"", 16, NORMAL, ""SCADAHELP"", ""AREA"";
NORMAL
""{Name}{1}{Type}{2}{Cluster}{3}{Comment}{6}{Area}{7}""
EXTENDED
""{Param}{4}{ }{5}""
FORM ""Equipment Config"", ""Equipment Configs"", ""eqconfig"", EQCONFIGINDEX;
1: ""CLUSTER"", 16, NORMAL;
2: ""EQUIP"", 64, NORMAL;
3: ""GROUP"", 32, NORMAL;
4: ""NAME"", 32, NORMAL;
5: ""VALUE"", 64, NORMAL;
FORM ""Equipment Types"", ""eqtype"", EQTYPEINDEX;
1: ""NAME"", 32, NORMAL;
2: ""TEMPLATE"", 64, NORMAL;
3: ""COMMENT"", 48, NORMAL;
FORM ""Changes"", ""changes"", CHANGESINDEX;
1: ""NAME"", 16, NORMAL;
2: ""KEY"", 64, NORMAL;
3: ""RECORD_NO"", 8, NORMAL;
FORM ""Cluster"", ""Clusters"", ""cluster"", CLUSTERINDEX;
1: ""NAME"", 16, NORMAL;
FORM ""Variable Tags"", ""Variable Tags"", ""variable"", VARINDEX;
1: ""NAME"", 79, NORMAL;
2: ""CLUSTER"", 16, NORMAL;
3: ""EQUIP"", 64, NORMAL;
4: ""ITEM"", 64, NORMAL;
5: ""TAGGENLINK"", 32, NORMAL;
6: ""LINKED"", 1, NORMAL;
7: ""EDITCODE"", 16, NORMAL;
NORMAL
""{Tag Name}{1}{Cluster}{2}{Equipment}{3}{Item}{4}""
";

        /// <summary>
        /// `parameter-definitions` gives the groups and defaults. The two arrays unpack `PARAM`
        /// with `ToProperty`, and `motor` reads its text from the `param_list` entry named motor.
        /// `Valve.xml` is made from this text by replacing `Pump` and `Plant.pumps`.
        /// </summary>
        public const string PumpTemplate = @"<template desc=""Pump"">
  <param name=""type"">
    <string name=""name"">Pump</string>
    <string name=""ref"">Pump</string>
    <string name=""parameter-definitions"">param_list.speed=5;motor.volts=24</string>
  </param>
  <input name=""equipment"" file=""equip.dbf"" desc=""Equipment Database"">
    <field name=""name"" />
    <field name=""cluster"" />
    <array name=""param_list"">{ToProperty('{param}','=',';')}</array>
    <array name=""motor"">{ToProperty('{equipment.param_list[motor]}',':',',')}</array>
  </input>
  <output name=""Running"" file=""variable.dbf"" filter=""'{equipment.type}={type.name}'"">
    <field name=""name"">{equipment.name}_RUN</field>
    <field name=""equip"">{equipment.name}</field>
    <field name=""item"">Running</field>
    <field name=""cluster"">{equipment.cluster}</field>
  </output>
  <genie name=""Plant.pumps.pump"">
    <property name=""equip"">x</property>
  </genie>
</template>";

        /// <summary>
        /// The widths match the equip form in `Frm`, and `PARAM` is 80 wide.
        /// </summary>
        public static readonly string[] EquipColumns = { "NAME:64", "TYPE:32", "CLUSTER:16", "PARAM:80", "TAGGENLINK:32", "COMMENT:48", "AREA:16" };

        public TestSite()
        {
            // The GUID in N format is 32 hex digits, which gives every site a folder of its own.
            Root = Path.Combine(Path.GetTempPath(), "eqed-" + Guid.NewGuid().ToString("N"));
            Bin = Directory.CreateDirectory(Path.Combine(Root, "Bin")).FullName;
            Plant = Directory.CreateDirectory(Path.Combine(Root, "User", "Plant")).FullName;
            Lib = Directory.CreateDirectory(Path.Combine(Root, "User", "Lib")).FullName;
            File.WriteAllText(Path.Combine(Bin, "torleren.frm"), Frm, Encoding.Default);
            Ini = new TorlerenIni { IniPath = Path.Combine(Root, "Torleren.ini") };
            // The ini points BIN and USER in the `[CTEDIT]` section at this site, so the model
            // finds the forms file and the projects here.
            File.WriteAllText(Ini.IniPath, "[CTEDIT]\r\nBIN=" + Bin + "\r\nUSER=" + Path.Combine(Root, "User") + "\r\n");
            // The forms file must be written before it is read. `DbfOperations` is created after
            // that.
            DbfDefinitions.ReadTorlerenFrm(Path.Combine(Bin, "torleren.frm"));
            Dbf = new DbfOperations(Ini);

            WriteDbf(Bin, "scadahelp.dbf", new[] { "TYPE:16", "DATA:16", "LOCALIZE:1" }, new[] { "AREA", "North", "0" }, new[] { "AREA", "South", "1" }, new[] { "MODE", "Auto", "0" });
            // Both projects get the reference, parameter, state and config tables, even where they
            // start empty.
            foreach (var project in new[] { Plant, Lib })
            {
                WriteDbf(project, "eqref.dbf", new[] { "EQUIP:64", "REFEQUIP:64" });
                WriteDbf(project, "eqparam.dbf", new[] { "EQUIP:64", "NAME:32" });
                WriteDbf(project, "eqstate.dbf", new[] { "EQUIPMENT:64", "NAME:32" });
                WriteDbf(project, "eqconfig.dbf", new[] { "CLUSTER:16", "EQUIP:64", "GROUP:32", "NAME:32", "VALUE:64" });
            }

            WriteDbf(Lib, "equip.dbf", EquipColumns);
            WriteDbf(Lib, "eqtype.dbf", new[] { "NAME:32", "TEMPLATE:64", "COMMENT:48" }, new[] { "Valve", "Valve.xml", "" });
            File.WriteAllText(Path.Combine(Lib, "Valve.xml"), PumpTemplate.Replace("Pump", "Valve").Replace("Plant.pumps", "Lib.valves"));
            WriteDbf(Plant, "include.dbf", new[] { "NAME:64" }, new[] { "Lib" });
            // C1 is listed twice on purpose, so tests can see duplicates collapse in combos and
            // both rows change on an update.
            WriteDbf(Plant, "cluster.dbf", new[] { "NAME:16" }, new[] { "C1" }, new[] { "C2" }, new[] { "C1" });
            WriteDbf(Plant, "eqtype.dbf", new[] { "NAME:32", "TEMPLATE:64", "COMMENT:48" }, new[] { "Pump", "Pump.xml", "" });
            File.WriteAllText(Path.Combine(Plant, "Pump.xml"), PumpTemplate);
            // A child comes before its parent, and the middle level has no record of its own.
            WriteDbf(Plant, "equip.dbf", EquipColumns,
                new[] { "Site.Area.Pump1", "Pump", "C1", "speed=10;motor=volts:230", "", "", "" },
                new[] { "Site", "", "C1", "", "", "", "" },
                new[] { "Site.Area.Valve1", "Valve", "C1", "", "", "", "" });
            // `Pump1` and `Site` refer to each other, one row in each direction.
            WriteDbf(Plant, "eqref.dbf", new[] { "EQUIP:64", "REFEQUIP:64" }, new[] { "Site.Area.Pump1", "Site" }, new[] { "Site", "Site.Area.Pump1" });
        }

        public string Root { get; }
        public string Bin { get; }
        public string Plant { get; }
        public string Lib { get; }
        public TorlerenIni Ini { get; }
        public DbfOperations Dbf { get; }

        /// <summary>
        /// Each call opens Plant again from disk, so it shows only what has been saved.
        /// </summary>
        public TorlerenProject OpenPlant() => TorlerenProject.Open(Plant, Ini, Dbf, new FakeGenieBrowser());

        /// <summary>Columns as "NAME:width"; every column is text.</summary>
        public static void WriteDbf(string folder, string file, string[] columns, params string[][] rows)
        {
            var dbf = new DbfFile(Encoding.Default);
            // `FileMode.Create` replaces an existing table, which lets tests rewrite one that the
            // constructor already made.
            dbf.Open(Path.Combine(folder, file), FileMode.Create);
            // `NAME:64` splits into the name and the width. Every column is a character column
            // with 0 decimals.
            foreach (var column in columns.Select(c => c.Split(':')))
            {
                dbf.Header.AddColumn(column[0], DbfColumnType.Character, int.Parse(column[1]), 0);
            }

            // The header is written before any record.
            dbf.WriteHeader();
            foreach (var row in rows)
            {
                var record = new DbfRecord(dbf.Header);
                for (var i = 0; i < row.Length; i++)
                {
                    // Values are set by position, so a row shorter than the column list leaves the
                    // remaining columns unset.
                    record[i] = row[i];
                }

                dbf.Write(record);
            }

            dbf.Close();
        }

        public List<Dictionary<string, string>> Rows(string folder, string file)
        {
            // Rows are read through `DbfOperations`, so soft-deleted rows do not appear. Column
            // lookup ignores case.
            var table = Dbf.GetTable(folder, file);
            return table.Rows.Cast<System.Data.DataRow>()
                .Select(r => table.Columns.Cast<System.Data.DataColumn>().ToDictionary(c => c.ColumnName, c => (string)r[c], StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        public void Dispose()
        {
            try
            {
                // An `IOException` while deleting is swallowed, so `Dispose` never fails a test,
                // although the folder may then stay in the temp path.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>The genies a graphics editor would list: one library per project.</summary>
        public class FakeGenieBrowser : IGenieBrowser
        {
            /// <summary>
            /// Plant gets the library `pumps` with the genie `pump`, and any other project gets
            /// `valves` with `valve`.
            /// </summary>
            public IEnumerable<Tuple<string, string>> GetProjectGenies(string projectName, string projectPath)
            {
                yield return Tuple.Create(projectName == "Plant" ? "pumps" : "valves", projectName == "Plant" ? "pump" : "valve");
            }
        }
    }
}
