/*
 * Checks the SCADA system's project and table API against a fixture that each test builds fresh
 * with TestSystem: project listing and include trees, filtered, sorted and paged repository reads,
 * LINQ queries, bulk updates with rename cascades, import, index writing, and project removal and
 * linking. Each test works through test.System. It then reads the DBF files directly with
 * TestSystem.ReadTable to check what reached disk. Most calls report failure through a returned
 * error, checked with HasError or ErrorCode. The cases that must throw are checked with
 * Assert.Throws. The fixture has Main, which includes Shared: Main's variables are PUMP1 and
 * VALVE2 (DIGITAL) and LEVEL1 (INT); Shared's is ALARM1 (DIGITAL).
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using JaldeMex.FrmModel;
using JaldeMex.Index;
using JaldeMex.SCADASystem;
using SocialExplorer.IO.FastDBF;
using Xunit;

namespace JaldeMex.SCADASystem.Tests
{
    public class SystemJobsTests
    {
        [Fact]
        public void OpenSystem_ListsProjectsFromMasterAndCitWithIncludeTrees()
        {
            using (var test = new TestSystem())
            {
                // Main comes first in the listing, and its description and compiled flag are read
                // as entity fields.
                Assert.False(test.System.GetProjects(out IEntityDefinition definition, out IReadOnlyCollection<IEntity> projects).HasError());
                Assert.Equal(new[] { "Main", "Shared" }, projects.Select(p => p.GetProjectName()));
                Assert.Equal("Main project", projects.First()["Description"].Value);
                Assert.True((bool)projects.First()["IsCompiled"].Value);

                // Main's tree visits Main and then its included Shared depth first, and
                // GetIncludedProjects gives the same order.
                test.System.GetProjectTrees(out IReadOnlyCollection<IProjectTree> trees);
                var main = trees.Single(t => t.ProjectName == "Main");
                Assert.Equal(new[] { "Main", "Shared" }, main.DepthFirstTraversal().Select(t => t.ProjectName));
                Assert.Equal(new[] { "Main", "Shared" }, test.System.GetIncludedProjects("Main"));
            }
        }

        [Fact]
        public void Repository_ReadsOneTableAcrossProjectsFilteredSortedPaged()
        {
            using (var test = new TestSystem())
            {
                var repository = test.System.GetRepository("variable");
                // The list is empty and only supplies an expression tree. The repository reads
                // query.Expression, including the IEntity casts, and never enumerates the list.
                var query = new List<DynamicObject>().AsQueryable()
                    .Where(e => (string)((IEntity)e)["PROJECTNAME"].Value == "Main" || (string)((IEntity)e)["PROJECTNAME"].Value == "Shared")
                    .Where(e => (string)((IEntity)e)["TYPE"].Value == "DIGITAL")
                    .OrderByDescending(e => ((IEntity)e)["NAME"].Value);

                // Worked: the DIGITAL rows of both projects are PUMP1 and VALVE2 from Main and
                // ALARM1 from Shared, so the count is 3.
                Assert.False(repository.GetEntityCount(query.Expression, out int count).HasError());
                Assert.Equal(3, count);
                // In descending order they are VALVE2, PUMP1, ALARM1. Starting at 1 with up to 5
                // rows leaves PUMP1, ALARM1, each with its own project name.
                Assert.False(repository.GetEntities(query.Expression, 1, 5, out IReadOnlyCollection<IEntity> page).HasError());
                Assert.Equal(new[] { "PUMP1", "ALARM1" }, page.Select(e => (string)e["NAME"].Value));
                Assert.Equal(new[] { "Main", "Shared" }, page.Select(e => e.GetProjectName()));
            }
        }

        [Fact]
        public void Repository_SortedReadOfProjectsWhoseTableIsMissing_ReportsThemRatherThanThrowing()
        {
            using (var test = new TestSystem())
            {
                // With Shared's table gone, the only project the filter names has no table to
                // read.
                File.Delete(Path.Combine(test.ProjectPath("Shared"), "VARIABLE.DBF"));
                var query = new List<DynamicObject>().AsQueryable()
                    .Where(e => (string)((IEntity)e)["PROJECTNAME"].Value == "Shared")
                    .OrderBy(e => ((IEntity)e)["NAME"].Value);

                var error = test.System.GetRepository("variable").GetEntities(query.Expression, 0, 5, out IReadOnlyCollection<IEntity> page);

                // The sorted read returns PartialSuccess, with one inner error naming Shared and
                // an empty page, rather than throwing.
                Assert.Equal(ErrorCode.PartialSuccess, error.ErrorCode);
                Assert.Equal("Shared", error.InnerErrors.Single().ProjectName);
                Assert.Empty(page);
            }
        }

        [Fact]
        public void Query_RunsLinqOverRepository_AndRejectsUnsupportedOperators()
        {
            using (var test = new TestSystem())
            {
                Assert.False(test.System.CreateQuery("variable", out IEntityQueryable query).HasError());
                // Worked: the DIGITAL names in order are ALARM1, PUMP1, VALVE2; skipping 1 and
                // taking 1 leaves PUMP1. The unfiltered count is all 4 rows.
                var names = query.Where(e => (string)e["TYPE"].Value == "DIGITAL").OrderBy(e => e["NAME"]).Skip(1).Take(1).ToList();
                Assert.Equal(new[] { "PUMP1" }, names.Select(e => (string)e["NAME"].Value));
                Assert.Equal(4, query.Count());

                // Reverse is not translated, and the rejection comes when ToList runs the query.
                Assert.Throws<EntityQueryException>(() => query.Reverse().ToList());
            }
        }

        [Fact]
        public void Query_SortedTheOtherWayFromACachedView_KeepsItsOrderWhenAskedAgain()
        {
            using (var test = new TestSystem())
            {
                Assert.False(test.System.CreateQuery("variable", out IEntityQueryable query).HasError());
                Assert.Equal(new[] { "ALARM1", "LEVEL1", "PUMP1", "VALVE2" }, query.OrderBy(e => e["NAME"]).ToList().Select(e => (string)e["NAME"].Value));
                // The same descending query is asked twice; the second answer must keep the
                // descending order, not flip back to the ascending one read first.
                Assert.Equal(new[] { "VALVE2", "PUMP1", "LEVEL1", "ALARM1" }, query.OrderByDescending(e => e["NAME"]).ToList().Select(e => (string)e["NAME"].Value));
                Assert.Equal(new[] { "VALVE2", "PUMP1", "LEVEL1", "ALARM1" }, query.OrderByDescending(e => e["NAME"]).ToList().Select(e => (string)e["NAME"].Value));
            }
        }

        [Fact]
        public void Query_SortsByAColumnNamedInAnyLetterCase()
        {
            using (var test = new TestSystem())
            {
                Assert.False(test.System.CreateQuery("variable", out IEntityQueryable query).HasError());
                // The column key is in lower case yet sorts by NAME.
                Assert.Equal(new[] { "ALARM1", "LEVEL1", "PUMP1", "VALVE2" }, query.OrderBy(e => e["name"]).ToList().Select(e => (string)e["NAME"].Value));
            }
        }

        [Fact]
        public void Query_SelectsAFieldAfterACountOfTheSameFilter_AndNoneOfThePageDataKeptOutsideTheTable()
        {
            using (var test = new TestSystem())
            {
                Assert.False(test.System.CreateQuery("variable", out IEntityQueryable query).HasError());
                Assert.Equal(4, query.Count());
                // The projection yields fields, not entities, so each item is cast through object
                // to IField.
                Assert.Contains("Pump 1 running", query.Select(e => e["COMMENT"]).ToList().Select(f => (string)((IField)(object)f).Value));

                var page = test.System.GetEntityDefinition("pages").CreateDefaultEntity();
                page["PROJECTNAME"].Value = "Main";
                page["NAME"].Value = "Overview";
                // FILEDATA goes to a .pgx file beside the table, as a later test shows, so
                // projecting it yields nothing.
                page["FILEDATA"].Value = new byte[] { 1, 2, 3 };
                Assert.False(test.System.UpdateEntities(new TorlerenBulkUpdate { Updates = new List<IEntity> { page } }, true).HasError());
                Assert.False(test.System.CreateQuery("pages", out IEntityQueryable pages).HasError());
                Assert.Empty(pages.Select(e => e["FILEDATA"]).ToList());
            }
        }

        [Fact]
        public void Query_AcceptsMembershipInASetOrInTheKeysOfADictionary()
        {
            using (var test = new TestSystem())
            {
                Assert.False(test.System.CreateQuery("variable", out IEntityQueryable query).HasError());
                var set = new HashSet<string> { "LEVEL1" };
                var labels = new Dictionary<string, string> { { "PUMP1", "Pump" }, { "ALARM1", "Alarm" } };

                // A HashSet's Contains and a Dictionary's ContainsKey are both accepted inside a
                // filter; here they pick LEVEL1, then ALARM1 and PUMP1.
                Assert.Equal(new[] { "LEVEL1" }, query.Where(e => set.Contains((string)e["NAME"].Value)).ToList().Select(e => (string)e["NAME"].Value));
                Assert.Equal(new[] { "ALARM1", "PUMP1" }, query.Where(e => labels.ContainsKey((string)e["NAME"].Value)).OrderBy(e => e["NAME"]).ToList().Select(e => (string)e["NAME"].Value));
            }
        }

        [Fact]
        public void Filters_WhoseValuesDifferOnlyInLetterCase_GetTheirOwnResults()
        {
            using (var test = new TestSystem())
            {
                Assert.False(test.System.CreateQuery("variable", out IEntityQueryable query).HasError());
                // Comparisons are case-sensitive: only the exact comment matches, and the value
                // differing in case matches 0 rows.
                Assert.Equal(1, query.Where(e => (string)e["COMMENT"].Value == "Pump 1 running").Count());
                Assert.Equal(0, query.Where(e => (string)e["COMMENT"].Value == "pUmp 1 running").Count());

                var repository = test.System.GetRepository("variable");
                var main = new List<DynamicObject>().AsQueryable().Where(e => (string)((IEntity)e)["PROJECTNAME"].Value == "Main");
                // The same holds through the repository: in Main, "DIGITAL" counts PUMP1 and
                // VALVE2 (2), and "digital" counts 0.
                Assert.False(repository.GetEntityCount(main.Where(e => (string)((IEntity)e)["TYPE"].Value == "DIGITAL").Expression, out int upper).HasError());
                Assert.False(repository.GetEntityCount(main.Where(e => (string)((IEntity)e)["TYPE"].Value == "digital").Expression, out int lower).HasError());
                Assert.Equal(2, upper);
                Assert.Equal(0, lower);
            }
        }

        [Fact]
        public void EnumerateEntities_StreamsTheRequestedFieldsOfEachProject()
        {
            using (var test = new TestSystem())
            {
                // Projects are read in the order given, so Shared's ALARM1 comes before Main's
                // rows. Only NAME is requested, so TYPE is null.
                var entities = test.System.EnumerateEntities("variable", new[] { "Shared", "Main" }, new[] { "NAME" }, lockDbf: true).ToList();

                Assert.Equal(new[] { "ALARM1", "PUMP1", "LEVEL1", "VALVE2" }, entities.Select(e => (string)e["NAME"].Value));
                Assert.Null(entities[0]["TYPE"]);
                // The enumeration is lazy, so ToList is needed for the unknown project to throw.
                Assert.Throws<SCADASystemException>(() => test.System.EnumerateEntities("variable", new[] { "Nowhere" }, null, false).ToList());
            }
        }

        [Fact]
        public void UpdateEntities_AddsRenamesWithCascadeIntoFieldsAndExpressionsDeletes_MarksUncompiledAndLogsChanges()
        {
            using (var test = new TestSystem())
            {
                var repository = test.System.GetRepository("variable");
                repository.GetAllEntities(new[] { "Main" }, out IReadOnlyCollection<IEntity> variables);
                // The rename edits a clone of a row that was read. The addition comes from
                // CreateDefaultEntity, and the deletion passes a read row as it is.
                var renamed = variables.Single(e => (string)e["NAME"].Value == "PUMP1").Clone();
                renamed["NAME"].Value = "PUMP9";
                var added = test.System.GetEntityDefinition("variable").CreateDefaultEntity();
                added["PROJECTNAME"].Value = "Main";
                added["NAME"].Value = "FLOW3";
                var deleted = variables.Single(e => (string)e["NAME"].Value == "VALVE2");

                var error = test.System.UpdateEntities(new TorlerenBulkUpdate { Updates = new List<IEntity> { renamed, added }, Deletes = new List<IEntity> { deleted } }, true);

                Assert.False(error.HasError(), error.ToString());
                var mainPath = test.ProjectPath("Main");
                // PUMP9 keeps PUMP1's place, VALVE2 is gone, and FLOW3 is appended.
                Assert.Equal(new[] { "PUMP9|DIGITAL", "LEVEL1|INT", "FLOW3|DIGITAL" }, TestSystem.ReadTable(Path.Combine(mainPath, "VARIABLE.DBF")).Select(r => r[0] + "|" + r[1]));
                // The rename cascades into the trend tables of both Main and the included Shared.
                Assert.Equal("PUMP9", TestSystem.ReadTable(Path.Combine(mainPath, "TREND.DBF")).Single()[1]);
                Assert.Equal("PUMP9", TestSystem.ReadTable(Path.Combine(test.ProjectPath("Shared"), "TREND.DBF")).Single()[1]);
                // It also rewrites the name inside the alarm's expression text, leaving LEVEL1 as
                // it was.
                Assert.Equal(new[] { "HI_LEVEL", "LEVEL1 > 4.5 AND PUMP9" }, TestSystem.ReadTable(Path.Combine(mainPath, "ANAALM.DBF")).Single());
                Assert.Contains(new[] { "variable", "3" }, TestSystem.ReadTable(Path.Combine(mainPath, "changes.DBF")));
                // The saved change marks Main uncompiled in its PROJECT.CIT.
                Assert.Contains("IsCompiled=0", File.ReadAllText(Path.Combine(mainPath, "PROJECT.CIT")));
            }
        }

        [Fact]
        public void UpdateEntities_EditsARowAddedWithoutAValueForAnIndexedColumn()
        {
            using (var test = new TestSystem())
            {
                Assert.False(test.System.CreateQuery("variable", out IEntityQueryable query).HasError());
                // The query is run once before any change, and the same query object must see the
                // edit made later.
                Assert.Equal(1, query.Where(e => (string)e["COMMENT"].Value == "Pump 1 running").Count());
                var added = test.System.GetEntityDefinition("variable").CreateDefaultEntity();
                added["PROJECTNAME"].Value = "Main";
                added["NAME"].Value = "FLOW3";
                // FLOW3 is saved with no value for COMMENT, the indexed column this test is about.
                added["COMMENT"].Value = null;
                Assert.False(test.System.UpdateEntities(new TorlerenBulkUpdate { Updates = new List<IEntity> { added } }, true).HasError());
                test.System.GetRepository("variable").GetAllEntities(new[] { "Main" }, out IReadOnlyCollection<IEntity> variables);
                // The row is read back, not reused, so the edit starts from what was stored.
                var edited = variables.Single(e => (string)e["NAME"].Value == "FLOW3").Clone();
                edited["COMMENT"].Value = "Flow";

                var error = test.System.UpdateEntities(new TorlerenBulkUpdate { Updates = new List<IEntity> { edited } }, true);

                Assert.False(error.HasError(), error.ToString());
                Assert.Equal(1, query.Where(e => (string)e["COMMENT"].Value == "Flow").Count());
            }
        }

        [Fact]
        public void UpdateEntities_ClearsTheEditCodeOfALinkedEntityWhoseFieldsAreNoLongerReadOnly()
        {
            using (var test = new TestSystem())
            {
                var path = Path.Combine(test.ProjectPath("Main"), "EQUIP.DBF");
                // One equipment row whose LINKED and EDITCODE columns hold the values shown.
                TestSystem.WriteTable(path, new[] { "NAME:32", "DESC:32", "LINKED:8", "EDITCODE:16" }, new[] { "PUMPSET", "Pump set", "1", "2" });
                test.System.GetRepository("equip").GetAllEntities(new[] { "Main" }, out IReadOnlyCollection<IEntity> equipment);
                var unlocked = equipment.Single().Clone();
                // The stored row makes DESC read-only; the test lifts that on the clone before
                // saving.
                Assert.True(unlocked["DESC"].GetFieldProperty<bool>("ReadOnly"));
                unlocked["DESC"].SetFieldProperty("ReadOnly", false);

                var error = test.System.UpdateEntities(new TorlerenBulkUpdate { Updates = new List<IEntity> { unlocked } }, false);

                Assert.False(error.HasError(), error.ToString());
                // Saving writes EDITCODE back as "0".
                Assert.Equal("0", TestSystem.ReadTable(path).Single()[3]);
            }
        }

        [Fact]
        public void UpdateEntities_RejectsMixedBatchesAndUnknownProjectsBeforeWriting()
        {
            using (var test = new TestSystem())
            {
                var project = test.System.GetProjects().First().Clone();
                var added = test.System.GetEntityDefinition("variable").CreateDefaultEntity();
                added["PROJECTNAME"].Value = "Nowhere";
                added["NAME"].Value = "LOST1";

                // The first batch mixes a project entity with a variable row; the second has one
                // row for a project that does not exist.
                var mixed = test.System.UpdateEntities(new TorlerenBulkUpdate { Updates = new List<IEntity> { project, added } }, false);
                var unknown = test.System.UpdateEntities(new TorlerenBulkUpdate { Updates = new List<IEntity> { added } }, false);

                Assert.Equal(ErrorCode.BulkUpdateMixedEntities, mixed.ErrorCode);
                Assert.Equal(ErrorCode.EntityNotFound, unknown.ErrorCode);
                // Neither batch wrote anything: Main still has its 3 variable rows.
                Assert.Equal(3, TestSystem.ReadTable(Path.Combine(test.ProjectPath("Main"), "VARIABLE.DBF")).Count);
            }
        }

        [Fact]
        public void UpdateEntities_WritesThePageFileOfABatchWhoseRenameEndsWithACascadeWarning()
        {
            using (var test = new TestSystem())
            {
                var mainPath = test.ProjectPath("Main");
                // The appended trend row already names SPARE1, which sets up the rename of PUMP1
                // to SPARE1 to end with a cascade warning.
                TestSystem.AppendRows(Path.Combine(mainPath, "TREND.DBF"), new[] { "TR_SPARE", "SPARE1" });
                test.System.GetRepository("variable").GetAllEntities(new[] { "Main" }, out IReadOnlyCollection<IEntity> variables);
                var renamed = variables.Single(e => (string)e["NAME"].Value == "PUMP1").Clone();
                renamed["NAME"].Value = "SPARE1";
                var page = test.System.GetEntityDefinition("pages").CreateDefaultEntity();
                page["PROJECTNAME"].Value = "Main";
                page["NAME"].Value = "Overview";
                page["FILEDATA"].Value = new byte[] { 1, 2, 3 };

                var error = test.System.UpdateEntities(new TorlerenBulkUpdate { Updates = new List<IEntity> { renamed, page } }, true);

                // The result is a warning only: the rename and the page's FILEDATA bytes still
                // reach disk, the bytes going to Overview.pgx.
                Assert.Equal(ErrorCode.SaveFailedWarningOnly, error.ErrorCode);
                Assert.Contains("SPARE1", TestSystem.ReadTable(Path.Combine(mainPath, "VARIABLE.DBF")).Select(r => r[0]));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(mainPath, "Overview.pgx")));
            }
        }

        [Fact]
        public void Import_ReplacesTheTableOfEachImportedProject()
        {
            using (var test = new TestSystem())
            {
                var repository = test.System.GetRepository("variable");
                var rows = new[] { new Dictionary<string, string> { { "PROJECTNAME", "Shared" }, { "NAME", "NEW1" }, { "TYPE", "INT" } } };

                // A single call marked as both the first and the last batch.
                var error = repository.Import(rows, firstBatch: true, lastBatch: true);

                Assert.False(error.HasError(), error.ToString());
                // Shared's table is replaced wholly, so ALARM1 is gone and only NEW1 remains;
                // Main, absent from the rows, keeps its 3.
                Assert.Equal(new[] { "NEW1" }, TestSystem.ReadTable(Path.Combine(test.ProjectPath("Shared"), "VARIABLE.DBF")).Select(r => r[0]));
                Assert.Equal(3, TestSystem.ReadTable(Path.Combine(test.ProjectPath("Main"), "VARIABLE.DBF")).Count);
            }
        }

        [Fact]
        public void IndexRepositories_WritesNdxIndexesOfTheKeyField_PastAnIncludedProjectWithoutTheTable()
        {
            using (var test = new TestSystem())
            {
                // Shared loses its trend table, yet indexing Main must still succeed.
                File.Delete(Path.Combine(test.ProjectPath("Shared"), "TREND.DBF"));
                var error = test.System.IndexRepositories("Main");

                Assert.False(error.HasError(), error.ToString());
                var keys = DBFIndexer.ReadKeys(Path.Combine(test.ProjectPath("Main"), "variable.ndx"), TestSystem.Encoding);
                // Main's variable.ndx holds only Main's keys, in sorted order; ALARM1 from Shared
                // is not among them.
                Assert.Equal(new[] { "LEVEL1", "PUMP1", "VALVE2" }, keys.Select(k => k.Key));
                Assert.True(IndexXmlWrapper.IndexIsCurrent(test.ProjectPath("Shared"), "variable"));
                Assert.Equal(new[] { "TR_PUMP1" }, DBFIndexer.ReadKeys(Path.Combine(test.ProjectPath("Main"), "trend.ndx"), TestSystem.Encoding).Select(k => k.Key));
            }
        }

        [Fact]
        public void RemoveProject_DeletesItsFolderAndMasterRecord()
        {
            using (var test = new TestSystem())
            {
                // The name is given in lower case and still finds Shared.
                var error = test.System.RemoveProject("shared");

                Assert.False(error.HasError(), error.ToString());
                Assert.False(Directory.Exists(test.ProjectPath("Shared")));
                Assert.Equal(new[] { "Main" }, TestSystem.ReadTable(Path.Combine(test.SystemPath, "MASTER.DBF")).Select(r => r[0]));
                Assert.Equal(new[] { "Main" }, test.System.GetProjects().Select(p => p.GetProjectName()));
                // A second removal of the same project reports EntityNotFound.
                Assert.Equal(ErrorCode.EntityNotFound, test.System.RemoveProject("Shared").ErrorCode);
            }
        }

        [Fact]
        public void RemoveProject_FindsAFolderListedRelativeToTheMasterFolder()
        {
            using (var test = new TestSystem())
            {
                test.AddProject("Lib", new string[0], new string[0][], new string[0][], register: false);
                // Lib's folder exists but is not registered; this master row points to it by a
                // path relative to the master folder.
                TestSystem.AppendRows(Path.Combine(test.SystemPath, "MASTER.DBF"), new[] { "Lib", string.Empty, Path.Combine("..", "Projects", "Lib") });
                var deadline = DateTime.UtcNow.AddSeconds(20);
                // MASTER.DBF was changed from outside the API, so this polls up to 20 s for the
                // project list to show Lib.
                while (!test.System.GetProjects().Any(p => p.GetProjectName() == "Lib") && DateTime.UtcNow < deadline)
                {
                    System.Threading.Thread.Sleep(100);
                }

                var error = test.System.RemoveProject("Lib");

                Assert.False(error.HasError(), error.ToString());
                Assert.False(Directory.Exists(test.ProjectPath("Lib")));
                // Only the folder of the removed project is deleted; Main's stays.
                Assert.True(Directory.Exists(test.ProjectPath("Main")));
            }
        }

        [Fact]
        public void LinkAndUnlinkProjectTree_RegisterAndDropTheIncludedSiblings()
        {
            using (var test = new TestSystem())
            {
                test.AddProject("Lib", new string[0], new string[0][], new string[0][], register: false);
                test.AddProject("App", new[] { "Lib" }, new string[0][], new string[0][], register: false);

                // Linking App registers both App and Lib, which App includes, after the existing
                // projects.
                Assert.False(test.System.LinkProjectTree(test.ProjectPath("App")).HasError());
                Assert.Equal(new[] { "Main", "Shared", "App", "Lib" }, test.System.GetProjects().Select(p => p.GetProjectName()));

                // Unlinking drops both registrations but leaves Lib's folder on disk.
                Assert.False(test.System.UnlinkProjectTree("App").HasError());
                Assert.Equal(new[] { "Main", "Shared" }, test.System.GetProjects().Select(p => p.GetProjectName()));
                Assert.True(Directory.Exists(test.ProjectPath("Lib")));
            }
        }

        [Fact]
        public void LookupRepositories_ReadHelpFunctionAndDriverTables()
        {
            using (var test = new TestSystem())
            {
                // These lookup tables are read with no project list.
                test.System.GetRepository("SCADAHELP").GetAllEntities(out IReadOnlyCollection<IEntity> help);
                Assert.Equal("May", help.First(e => (string)e["TYPE"].Value == "MONTH")["DATA"].Value);

                System.Linq.Expressions.Expression<Predicate<IEntity>> topics = e => (string)e["TYPE"].Value == "TOPIC";
                // HELP is filtered with a Predicate expression and the entity, not with an
                // IQueryable expression tree.
                test.System.GetRepository("HELP").GetEntities(topics, 0, 10, out IReadOnlyCollection<IEntity> helpTopics);
                Assert.Equal(new[] { "Alarms" }, helpTopics.Select(e => e["DATA"].Value));

                test.System.GetRepository("FUNCTIONLIST").GetAllEntities(out IReadOnlyCollection<IEntity> functions);
                Assert.Equal(new[] { "AlarmAck(Mode, Value)" }, functions.Select(e => e["NAME"].Value));

                test.System.GetRepository("DRVTYPE").GetAllEntities(out IReadOnlyCollection<IEntity> drivers);
                Assert.Equal("Modbus TCP", drivers.Single()["DESC"].Value);
            }
        }

        [Fact]
        public void LookupRepositories_LeaveOutRecordsFlaggedDeleted()
        {
            using (var test = new TestSystem())
            {
                foreach (var table in new[] { Path.Combine(test.BinPath, "ScadaHelp.dbf"), Path.Combine(test.BinPath, "Func0.dbf"), Path.Combine(test.ConfigPath, "DrvType.dbf") })
                {
                    using (var file = new DbfFile(TestSystem.Encoding))
                    {
                        // Each file is opened read-write and shared; the first record is flagged
                        // deleted and written back.
                        file.Open(table, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                        var record = file.Read(0);
                        record.IsDeleted = true;
                        file.Write(record);
                    }
                }

                test.System.GetRepository("SCADAHELP").GetAllEntities(out IReadOnlyCollection<IEntity> help);
                // Each flagged record is left out: the MONTH row goes from the help, and the
                // function and driver lists, which had one record each, become empty.
                Assert.DoesNotContain(help, e => (string)e["TYPE"].Value == "MONTH");
                test.System.GetRepository("FUNCTIONLIST").GetAllEntities(out IReadOnlyCollection<IEntity> functions);
                Assert.Empty(functions);
                test.System.GetRepository("DRVTYPE").GetAllEntities(out IReadOnlyCollection<IEntity> drivers);
                Assert.Empty(drivers);
            }
        }

        [Fact]
        public void FileWatcher_ReportsAnOutsideChangeToATable()
        {
            using (var test = new TestSystem())
            using (var changed = new System.Threading.ManualResetEventSlim())
            {
                var repository = test.System.GetRepository("variable");
                // A count is read first, so the later change happens to a table the system has
                // already read.
                repository.GetEntityCount(new[] { "Main" }, out _);
                test.System.EntityChangedEvent += (s, e) =>
                {
                    if (e.RepositoryRef == "variable" && e.Action == EntityChangedEventAction.Externally_Modified)
                    {
                        changed.Set();
                    }
                };

                // One row is appended directly to the file, bypassing the API.
                TestSystem.AppendRows(Path.Combine(test.ProjectPath("Main"), "VARIABLE.DBF"), new[] { "EXTRA1", "INT", "" });

                // The handler signals only for an outside change to the variable repository; the
                // wait gives up after 20 s.
                Assert.True(changed.Wait(TimeSpan.FromSeconds(20)));
                Assert.False(repository.GetEntityCount(new[] { "Main" }, out int count).HasError());
                // A fresh count sees the appended row: 3 plus 1.
                Assert.Equal(4, count);
            }
        }
    }
}
