/*
 * Drives the composition plug-in through the editor as a whole: start-up, page saves, template
 * diagnosis, folder watching and instance creation. Each test builds a fresh TestProjects folder
 * and calls Open, which starts the plug-in and sets the connector's static ScadaSystem. Because
 * that state is static, the assembly attribute turns off parallel test runs. Repository queries
 * are made through CreateQuery and disposed after each use. Changes to the template folder show up
 * asynchronously, so they are observed by polling with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JaldeMex.CtDraw.Composition;
using JaldeMex.SCADASystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Composition.Tests
{
    /// <summary>The plug-in's jobs as the editor (stand-in) calls them through CtDrawConnector.</summary>
    public class ConnectorJobsTests
    {
        [Fact]
        public void StartUp_BuildsProjectSystem_RegistersTemplateRepository_AndCacheSystem()
        {
            using (var test = new TestProjects())
            {
                test.Open();

                Assert.NotNull(CtDrawConnector.ScadaSystem);
                // Main's include list holds Main itself and then Shared, the project named in its
                // INCLUDE table.
                Assert.True(CtDrawConnector.TryGetIncludeProjects("Main", out IEnumerable<string> includes));
                Assert.Equal(new[] { "Main", "Shared" }, includes);
                // The query itself must not report an error; Main has no templates yet, so it
                // returns none.
                Assert.False(CtDrawConnector.ScadaSystem.CreateQuery("TemplateRepository", out IEntityQueryable templates).HasError());
                using (templates)
                {
                    Assert.Empty(templates.WhereProjectIs("Main").ToList());
                }
            }
        }

        [Fact]
        public void SavePage_RecordsThePagesLibraryObjectsInPglibobj_ReplacingEarlierOnes()
        {
            using (var test = new TestProjects())
            {
                test.Open();
                // Tuples are (library type, project, file, page); the pump's type 1 comes back in
                // the LIBTYPE column.
                var pump = Tuple.Create((short)1, "Shared", "pumps", "pump");
                var valve = Tuple.Create((short)0, "Shared", "valves", "valve");

                // The second save lists only the pump and replaces the page's earlier rows, so a
                // single row remains; on failure the tracker's last error is shown.
                Assert.True(test.Editor.SavePage("Overview", 2, new[] { pump, valve }), LibraryObjectTracker.GetLastErrorMessage());
                Assert.True(test.Editor.SavePage("Overview", 2, new[] { pump }), LibraryObjectTracker.GetLastErrorMessage());

                var rows = TestProjects.ReadTable(Path.Combine(test.ProjectPath("Main"), "PGLIBOBJ.DBF"));
                var row = Assert.Single(rows);
                // The first six columns are page, page type, library project, file, page and type;
                // the seventh, VERSION, must parse as a non-empty GUID.
                Assert.Equal(new[] { "Overview", "2", "Shared", "pumps", "pump", "1" }, row.Take(6));
                Assert.True(Guid.TryParse(row[6], out Guid version) && version != Guid.Empty);
            }
        }
    
        [Fact]
        public void DiagnoseBrokenTemplate_ReportsTheSchemaErrorWithItsLine()
        {
            using (var test = new TestProjects())
            {
                // Added before Open, so the template is loaded at start-up.
                test.AddTemplate("Shared", "Broken.xml");
                test.Open();

                var response = test.Editor.Diagnose(BrokenId);

                Assert.False(response.Result);
                Assert.Contains(BrokenId.ToString(), response.Dialog.Message);
                Assert.Contains("'Type'", response.Dialog.Message);
                Assert.Contains("[Line number: 4, Line position: 6]", response.Dialog.Message);
                // An id no template has gives a "not found" message.
                Assert.Contains("not found", test.Editor.Diagnose(Guid.NewGuid()).Dialog.Message);
            }
        }

        [Fact]
        public void TemplateRepository_WatchesTheProjectsTemplateFolder()
        {
            using (var test = new TestProjects())
            {
                test.Open();
                Assert.Equal(0, CountTemplates(BrokenId));

                string path = test.AddTemplate("Main", "Broken.xml");
                // Added after Open, so only the repository's watch on the folder can pick it up;
                // WaitFor polls for up to 20 s.
                Assert.True(WaitFor(() => CountTemplates(BrokenId) == 1), "the new template was not picked up");

                File.Delete(path);
                Assert.True(WaitFor(() => CountTemplates(BrokenId) == 0), "the deleted template was not dropped");
            }
        }

        [Fact]
        public void CreateInstanceInProject_KeepsAnExistingInstance_AndReportsOneNoCacheHolds()
        {
            using (var test = new TestProjects())
            {
                // A cache left on disk by another session, with one instance (its template copy is gone).
                var templateId = Guid.NewGuid();
                string instances = Directory.CreateDirectory(Path.Combine(test.ProjectPath("Main"), "_CompositionCaches", templateId.ToString("B"), "Instances")).FullName;
                // An instance file with an empty parameter list and no template copy beside it.
                new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("CompositeInstance", new System.Xml.Linq.XElement("Parameters"))).Save(Path.Combine(instances, "A1B2C3.xml"));
                test.Open();

                // An instance hash already on disk succeeds; an unknown hash fails with a message
                // naming both the hash and the project.
                Assert.True(test.Editor.CreateInstance(templateId, "A1B2C3").Result);

                var missing = test.Editor.CreateInstance(templateId, "D4E5F6");
                Assert.False(missing.Result);
                Assert.Contains("'D4E5F6'", missing.Dialog.Message);
                Assert.Contains("'Main'", missing.Dialog.Message);
            }
        }

        /// <summary>
        /// The id that Broken.xml declares, used to find or diagnose that template.
        /// </summary>
        private static readonly Guid BrokenId = new Guid("9C8B7A65-4321-4FED-BCA9-876543210FED");

        /// <summary>
        /// Ignores the query's result status and counts the repository entries whose id matches.
        /// </summary>
        private static int CountTemplates(Guid templateId)
        {
            CtDrawConnector.ScadaSystem.CreateQuery("TemplateRepository", out IEntityQueryable templates);
            using (templates)
            {
                return templates.WhereIdMatches(templateId).ToList().Count;
            }
        }

        /// <summary>
        /// Checks the condition every 100 ms and returns true as soon as it holds; once 20 s have
        /// passed it returns false without checking again.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }
    }
}
