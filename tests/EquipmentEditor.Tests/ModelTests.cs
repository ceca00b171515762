/*
 * Tests of the equipment editor model run against a product folder that a `TestSite` builds on
 * disk, and they read results back from its DBF tables and XML templates. They cover several
 * areas: parsing of the forms file into `DbfDefinitions`, DBF insert, update and soft delete
 * through `DbfOperations`, and loading, copying, saving and deleting equipment types from
 * templates. They also cover the upgrade that moves packed `PARAM` strings into `eqconfig.dbf`,
 * the equipment tree built from dotted names, and saving, renaming and deleting equipment with
 * their `eqref.dbf` rows. The rest check parsing of template expressions, resolution of template
 * paths and combo values. Most tests reopen the project after a save, so the assertions see what
 * reached disk rather than objects held in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Model.Expressions;
using Xunit;

namespace EquipmentEditor.Tests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own fresh
    /// `TestSite`, and `Dispose` deletes that site afterwards.
    /// </summary>
    public class ModelTests : IDisposable
    {
        private readonly TestSite _site = new TestSite();

        public void Dispose() => _site.Dispose();

        [Fact]
        public void TorlerenFrmIsParsedIntoFormsFieldsLabelsAndCombos()
        {
            // `Forms` is looked up as both `EQUIP` and `equip` in these tests, so its keys match
            // regardless of case.
            var equip = DbfDefinitions.Forms["EQUIP"];
            // Fields come in the order of the numbered lines in the forms text.
            Assert.Equal(new[] { "NAME", "TYPE", "CLUSTER", "PARAM", "TAGGENLINK", "COMMENT", "AREA" }, equip.Fields.Select(f => f.Name));
            Assert.Equal("Cluster", equip.Fields[2].DisplayName);
            // `PARAM` appears only in the EXTENDED layout, so it is extended and not normal.
            Assert.True(equip.Fields[3].IsExtended && !equip.Fields[3].IsNormal);
            // The label of `TAGGENLINK` in the extended layout is `{ }`, so its extended name
            // falls back to the field name.
            Assert.Equal("TAGGENLINK", equip.Fields[4].ExtendedName);
            // The `CLUSTER` line names the form titled `Cluster` as its combo source, and that
            // form's file is `cluster`.
            Assert.Equal("cluster", equip.Fields[2].ComboForm.Filename);
            Assert.Equal(TorlerenFormType.Variable, DbfDefinitions.Forms["variable"].Type);
            // The `eqtype` FORM line has a single quoted title before its file name, so `Title`
            // comes out empty.
            Assert.Equal(string.Empty, DbfDefinitions.Forms["eqtype"].Title);
            // 64 is the width of `NAME` in the equip form, and 8 is the width of `RECORD_NO` in
            // the changes form.
            Assert.Equal(64, DbfDefinitions.EquipNameSize);
            Assert.Equal(8, DbfDefinitions.ChangesRecordNoSize);
        }

        [Fact]
        public void AnEmptyLayoutLabelFallsBackToTheFieldName()
        {
            // The first pair has an empty label before field 5, so its key becomes that field's
            // name, `TAGGENLINK`. The label `Area` is kept as written.
            var layout = DbfDefinitions.Forms["EQUIP"].ParseFormLayout("\"{}{5}{Area}{7}\"");

            Assert.Equal(5, layout["TAGGENLINK"]);
            Assert.Equal(7, layout["Area"]);
        }

        [Fact]
        public void DbfRowsAreInsertedFilteredUpdatedAndSoftDeleted()
        {
            // `cluster.dbf` starts as C1, C2, C1. The insert appends C3. The update filter `c1` is
            // lowercase yet hits both C1 rows, so they become C9. Deleting C2 leaves C9, C9, C3
            // visible.
            var dbf = _site.Dbf;
            dbf.ExecuteCommand(_site.Plant, new Command(CommandType.Insert, "cluster.dbf", new[] { new CommandParameter("NAME", "C3", 16) }, null));
            dbf.ExecuteCommand(_site.Plant, new Command(CommandType.Update, "cluster.dbf", new[] { new CommandParameter("NAME", "C9", 16) }, new[] { new CommandParameter("NAME", "c1", 16) }));
            dbf.ExecuteCommand(_site.Plant, new Command(CommandType.Delete, "cluster.dbf", null, new[] { new CommandParameter("NAME", "C2", 16) }));

            Assert.Equal(new[] { "C9", "C9", "C3" }, dbf.GetTable(_site.Plant, "cluster.dbf").ToColumnValues("NAME"));
            // The filter `c3` also matches the row `C3`, so subsets compare values regardless of
            // case.
            Assert.Single(dbf.GetTableSubset(_site.Plant, "cluster.dbf", new[] { new CommandParameter("NAME", "c3", 16) }).Rows);
            // The deleted row stays in the file, flagged.
            Assert.Equal(4, new SocialExplorer.IO.FastDBF.DbfFile(System.Text.Encoding.Default).With(f => f.Open(Path.Combine(_site.Plant, "cluster.dbf"), FileMode.Open)).RecordCount);
        }

        [Fact]
        public void ABatchWithATooLongValueWritesNothing()
        {
            // The second value is 21 characters against a width of 16, so the batch fails on it.
            var commands = new List<Command>
            {
                new Command(CommandType.Insert, "cluster.dbf", new[] { new CommandParameter("NAME", "C4", 16) }, null),
                new Command(CommandType.Insert, "cluster.dbf", new[] { new CommandParameter("NAME", "TOO_LONG_FOR_16_CHARS", 16) }, null),
            };

            // The table still holds its original 3 rows, so the valid first insert was not written
            // either.
            Assert.Throws<InvalidOperationException>(() => _site.Dbf.ExecuteCommands(_site.Plant, commands));
            Assert.Equal(3, _site.Dbf.GetTable(_site.Plant, "cluster.dbf").Rows.Count);
        }

        [Fact]
        public void EquipmentTypeIsLoadedFromItsTemplate()
        {
            // The type is asked for as `pump` while `eqtype.dbf` holds `Pump`, so the lookup
            // ignores case.
            var pump = _site.OpenPlant().FindType("pump");

            Assert.Equal("Pump", pump.Description);
            // The groups follow `parameter-definitions`, where `param_list.speed=5;motor.volts=24`
            // gives `param_list` first, then `motor` with a default of 24.
            Assert.Equal(new[] { "param_list", "motor" }, pump.ParameterGroups.Select(g => g.Name));
            Assert.Equal("24", pump.ParameterGroups[1].Parameters.Single(p => p.Name == "volts").Default);
            Assert.Equal("Running", pump.Items.Single().Name);
            // `DbfName` is the template output's `variable.dbf` without its extension.
            Assert.Equal("variable", pump.Items[0].Elements.Single().DbfName);
            // The genie's `Name` is `pump`, although the template's genie element is named
            // `Plant.pumps.pump`.
            Assert.Equal("pump", pump.Genies.Single().Name);
        }

        [Fact]
        public void ATemplateOfAnotherRootIsRefused()
        {
            // The root element is not `template`, so loading this file must throw.
            File.WriteAllText(Path.Combine(_site.Plant, "Bad.xml"), "<other desc=\"x\"/>");
            var project = _site.OpenPlant();

            Assert.Throws<InvalidOperationException>(() => EquipmentType.LoadFromTemplate("Bad", "Bad.xml", project, _site.Plant));
        }

        [Fact]
        public void TypesAreBackedUpDuplicatedSavedAndDeleted()
        {
            var project = _site.OpenPlant();
            var pump = project.FindType("Pump");

            // `Backup` copies `Pump.xml` to `Pump.xml.backup`. The duplicate is saved under a new
            // name, which adds a row to `eqtype.dbf` pointing at `BigPump.xml`.
            pump.Backup();
            var copy = pump.Duplicate("BigPump", true);
            copy.Save();
            Assert.True(File.Exists(Path.Combine(_site.Plant, "Pump.xml.backup")));
            Assert.Equal("BigPump.xml", _site.Rows(_site.Plant, "eqtype.dbf").Single(r => r["NAME"] == "BigPump")["TEMPLATE"]);
            // A freshly opened project is used here, so the copied parameter groups must have been
            // written to the new template file.
            Assert.Equal("volts", _site.OpenPlant().FindType("BigPump").ParameterGroups[1].Parameters.Single().Name);

            // `Delete` removes both the template file and the type's `eqtype.dbf` row.
            copy.Delete();
            Assert.False(File.Exists(Path.Combine(_site.Plant, "BigPump.xml")));
            Assert.DoesNotContain(_site.Rows(_site.Plant, "eqtype.dbf"), r => r["NAME"] == "BigPump");
        }

        [Fact]
        public void UpgradeMovesPackedParametersToTheParameterTable()
        {
            var project = _site.OpenPlant();
            // The fresh site needs an upgrade because `Site.Area.Pump1` still keeps its parameters
            // packed in `PARAM`.
            Assert.True(project.IsUpgradeRequired);

            Assert.Equal(2, project.Upgrade());

            // After the upgrade the template carries `version` 2.0 and the `PARAM` field is
            // emptied.
            Assert.Equal("2.0", XDocument.Load(Path.Combine(_site.Plant, "Pump.xml")).Root.Attribute("version").Value);
            Assert.Equal(string.Empty, _site.Rows(_site.Plant, "equip.dbf")[0]["PARAM"]);
            // `speed=10` belongs to `param_list` and is written with an empty `GROUP`, while
            // `volts:230` keeps the group `motor`.
            Assert.Equal(new[] { "|speed|10", "motor|volts|230" },
                _site.Rows(_site.Plant, "eqconfig.dbf").Select(r => r["GROUP"] + "|" + r["NAME"] + "|" + r["VALUE"]));
            // The reopened project still yields 10 and 230, now read from `eqconfig.dbf` instead
            // of `PARAM`.
            var pump1 = _site.OpenPlant().FindEquipment(new[] { "Site", "Area", "Pump1" });
            Assert.Equal(new[] { "10", "230" }, pump1.Parameters.SelectMany(p => p.Value).Select(v => v.Value));
        }

        [Fact]
        public void EquipmentTreeIsBuiltFromDottedNames()
        {
            var project = _site.OpenPlant();

            // The single root is `Site`, whose record has an empty `TYPE`, so its variant is
            // `NoType`.
            var site = project.Equipment.Single();
            Assert.Equal(TypeVariant.NoType, site.EquipmentType.Variant);
            // `Site.Area` has no record of its own, so it is made up as a container.
            var area = site.Children.Single();
            Assert.Equal(TypeVariant.Container, area.EquipmentType.Variant);
            // The children keep the order of their rows in `equip.dbf`.
            Assert.Equal(new[] { "Site.Area.Pump1", "Site.Area.Valve1" }, area.Children.Select(e => e.FullName));
            // Valve is a type of the included project.
            Assert.Equal("Lib", area.Children[1].EquipmentType.Project.Name);
            // Each genie name joins the project name with the library and genie name that
            // `FakeGenieBrowser` returns.
            Assert.Equal(new[] { "Plant.pumps.pump", "Lib.valves.valve" }, project.GenieNames);
        }

        [Fact]
        public void RenamedEquipmentIsSavedWithItsReferences()
        {
            var pump1 = _site.OpenPlant().FindEquipment(new[] { "Site", "Area", "Pump1" });

            // The rename changes only the last part of the dotted name. The row keeps its `TYPE`
            // and takes the new comment.
            pump1.Name = "Pump9";
            pump1.BaseFields["COMMENT"] = "renamed";
            pump1.Save();

            var row = _site.Rows(_site.Plant, "equip.dbf")[0];
            Assert.Equal("Site.Area.Pump9|Pump|renamed", row["NAME"] + "|" + row["TYPE"] + "|" + row["COMMENT"]);
            // Both `eqref.dbf` rows are rewritten, one where the equipment is `EQUIP` and one
            // where it is `REFEQUIP`.
            Assert.Equal(new[] { "Site.Area.Pump9|Site", "Site|Site.Area.Pump9" },
                _site.Rows(_site.Plant, "eqref.dbf").Select(r => r["EQUIP"] + "|" + r["REFEQUIP"]));
            // `SavedName` takes the new full name after the save, so a later save can find this
            // row by it.
            Assert.Equal("Site.Area.Pump9", pump1.SavedName);
        }

        [Fact]
        public void DuplicatedEquipmentIsInsertedAndDeletedWithItsReferences()
        {
            var project = _site.OpenPlant();
            var pump1 = project.FindEquipment(new[] { "Site", "Area", "Pump1" });

            // The copy goes under the same parent, and its packed parameters are saved exactly as
            // the source had them.
            var pump2 = pump1.Duplicate("Pump2", pump1.Parent);
            pump2.Save();
            Assert.Equal("speed=10;motor=volts:230", _site.Rows(_site.Plant, "equip.dbf").Single(r => r["NAME"] == "Site.Area.Pump2")["PARAM"]);

            // `Pump1` is soft-deleted, so it leaves the rows read back, and the new row stays at
            // the end. Its references are removed in both directions, which empties `eqref.dbf`.
            pump1.Delete();
            Assert.Equal(new[] { "Site", "Site.Area.Valve1", "Site.Area.Pump2" }, _site.Rows(_site.Plant, "equip.dbf").Select(r => r["NAME"]));
            Assert.Empty(_site.Rows(_site.Plant, "eqref.dbf"));
        }

        [Fact]
        public void ParameterStringsAreSplitAndPacked()
        {
            var pump1 = _site.OpenPlant().FindEquipment(new[] { "Site", "Area", "Pump1" });
            var values = pump1.Parameters.SelectMany(p => p.Value).ToList();
            // `Flatten` writes each value with the separator of its own group, `=` for
            // `param_list` and `:` for `motor`.
            Assert.Equal(new[] { "speed=10", "volts:230" }, values.Select(v => v.Flatten()));

            // The reset takes `speed` back to the template default of 5. A volts value of one
            // space makes the whole `motor` group drop out of the packed string, leaving
            // `speed=5`.
            values[0].ResetToDefault();
            values[1].Value = " ";
            pump1.Save();

            Assert.Equal("speed=5", _site.Rows(_site.Plant, "equip.dbf")[0]["PARAM"]);
        }

        [Fact]
        public void TooLongPackedParametersAreRefusedBeforeAnyWrite()
        {
            var pump1 = _site.OpenPlant().FindEquipment(new[] { "Site", "Area", "Pump1" });
            // 80 nines alone already fill the 80-wide `PARAM` field before `speed=` and the rest
            // are added.
            pump1.Parameters.SelectMany(p => p.Value).First().Value = new string('9', 80);

            // The save throws before it writes, so the row keeps its original packed string.
            Assert.Throws<Equipment.ParameterFieldTooLongException>(() => pump1.Save());
            Assert.Equal("speed=10;motor=volts:230", _site.Rows(_site.Plant, "equip.dbf")[0]["PARAM"]);
        }

        [Fact]
        public void TemplateExpressionsAreParsed()
        {
            var parser = new FieldValueParser();
            // `{{x}}` does not count as an expression, so the second expression is the lookup
            // `motor[volts]`. `ToString` must give back the input unchanged.
            Assert.True(parser.Parse("{equipment.name}_{{x}}_{motor[volts]}"));
            Assert.IsType<DirectReferenceExpression>(parser.Expressions[0]);
            Assert.Equal("volts", ((LookupExpression)parser.Expressions[1]).ParamName);
            Assert.Equal("{equipment.name}_{{x}}_{motor[volts]}", parser.ToString());

            var array = new FieldValueParser { IsArray = true };
            // In array mode one function call is accepted. Its third argument becomes
            // `ParamSeparator`.
            Assert.True(array.Parse("{ToProperty('{param}','=',';')}"));
            Assert.Equal(';', ((ToPropertyExpression)array.Expressions[0]).ParamSeparator);
            // In array mode, text before the function makes the parse fail, and an unclosed brace
            // fails in any mode.
            Assert.False(array.Parse("text{Split('a',',')}"));
            Assert.False(new FieldValueParser().Parse("{unterminated"));
        }

        [Fact]
        public void UnquotedFunctionArgumentsAreKept()
        {
            var array = new FieldValueParser { IsArray = true };
            // Arguments without quotes are kept as written: `param` is the source name, `=` the
            // value separator and `;` the parameter separator.
            Assert.True(array.Parse("{ToProperty(param,=,;)}"));

            var toProperty = (ToPropertyExpression)array.Expressions[0];
            Assert.Equal("param", toProperty.GetSourceParameterName());
            Assert.Equal('=', toProperty.ValueSeparator);
            Assert.Equal(';', toProperty.ParamSeparator);
        }

        [Fact]
        public void AUserTemplateOnANetworkShareKeepsItsShare()
        {
            // With a UNC user folder, the colon after `[USER]` is dropped and the `\\server\share`
            // prefix is kept. A trailing backslash on the folder gives only one separator.
            Assert.Equal(@"\\server\share\User\Pump.xml", EquipmentType.GetTemplatePath("[USER]:Pump.xml", _site.Plant, @"\\server\share\User"));
            Assert.Equal(@"C:\User\Pump.xml", EquipmentType.GetTemplatePath("[USER]Pump.xml", _site.Plant, @"C:\User\"));
        }

        [Fact]
        public void ComboValuesComeFromOtherFormsAndScadaHelp()
        {
            var project = _site.OpenPlant();
            var fields = DbfDefinitions.Forms["equip"].Fields;

            // `cluster.dbf` holds C1, C2, C1, yet the combo lists C1 and C2 once each.
            Assert.Equal(new[] { "C1", "C2" }, fields.Single(f => f.Name == "CLUSTER").GetAvailableValues(_site.Ini, project));
            // `scadahelp.dbf` has AREA rows for North and South, but only North comes back. The
            // South row differs by having `LOCALIZE` set to 1.
            Assert.Equal(new[] { "North" }, fields.Single(f => f.Name == "AREA").GetAvailableValues(_site.Ini, project));
            // `NAME` has no combo source in the forms text, so asking for its values throws.
            Assert.Throws<ArgumentException>(() => fields.Single(f => f.Name == "NAME").GetAvailableValues(_site.Ini, project));
        }
    }

    internal static class Extensions
    {
        /// <summary>
        /// Runs `action` on `value` and returns the same value, so a set-up call can be chained
        /// inside one expression.
        /// </summary>
        public static T With<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
