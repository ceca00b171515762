/*
 * Drives EditorManager with windowless fake editors over graphics written into a temporary
 * installation. The tests cover opening one editor per project and graphic, with names matched in
 * any case, and the result codes for an unknown project, a missing graphic and an editor showing a
 * modal dialog. They also check that asking for dirty editors closes the clean ones and blocks new
 * ones until AllowNewEditors. An upgrade resaves every graphic without showing it, and
 * ActiveProjectManager raises its event only for a different project name.
 */
using System.Linq;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Editor;
using Xunit;

namespace GraphicsEditor.Tests
{
    public class EditorJobsTests
    {
        /// <summary>
        /// The manager is built before it is registered as IEditorManager, so a single instance
        /// serves both the test and any later lookup through the provider.
        /// </summary>
        private static (ServiceProvider, FakeEditorFactory, EditorManager) CreateManager(TestProjects projects)
        {
            var services = new ServiceProvider();
            var factory = new FakeEditorFactory();
            services.Add<IGalaxyRepositoryFactory>(new GalaxyRepositoryFactory(projects.System, new GalaxyConfigFactory()));
            services.Add<IEditorFactory>(factory);
            var manager = new EditorManager(services);
            services.Add<IEditorManager>(manager);
            return (services, factory, manager);
        }

        [Fact]
        public void OpenEditor_OpensOnePerProjectAndGraphicAndReactivatesIt()
        {
            using (var projects = new TestProjects(new string[0][], new string[0]))
            {
                projects.AddGraphic("Main", "", "Overview");
                projects.AddGraphic("Main", "Pumps", "Pump");
                var (_, factory, manager) = CreateManager(projects);

                Assert.Equal(OpenEditorResult.Success, manager.OpenEditor("Main", "Pump", false));
                // The second call differs only in case and reuses the editor: exactly one is
                // created. It records Open(readOnly false, show true) on the first call and
                // ShowAndActivate on the second.
                Assert.Equal(OpenEditorResult.Success, manager.OpenEditor("MAIN", "pump", false));
                Assert.Equal(new[] { "Open(False,True)", "ShowAndActivate" }, factory.Created.Single().Calls);
                Assert.True(manager.IsEditorOpen("main", "PUMP"));

                // An unknown project fails while the repository is resolved, and an unknown
                // graphic fails after it, so each gets its own result code.
                Assert.Equal(OpenEditorResult.RepositoryException, manager.OpenEditor("Nowhere", "Pump", false));
                Assert.Equal(OpenEditorResult.ObjectDoesNotExist, manager.OpenEditor("Main", "Missing", false));
                // While the open editor reports a modal dialog, opening a different graphic
                // returns AnotherInstanceExists.
                factory.Created[0].HasModalDialog = true;
                Assert.Equal(OpenEditorResult.AnotherInstanceExists, manager.OpenEditor("Main", "Overview", false));
            }
        }

        [Fact]
        public void DirtyEditors_AreReportedAndSavedWhileCleanOnesCloseAndNewOnesWait()
        {
            using (var projects = new TestProjects(new string[0][], new string[0]))
            {
                projects.AddGraphic("Main", "", "Overview");
                projects.AddGraphic("Main", "Pumps", "Pump");
                var (_, factory, manager) = CreateManager(projects);
                manager.OpenEditor("Main", "Overview", false);
                manager.OpenEditor("Main", "Pump", false);
                factory.Created[1].IsDirty = true;

                // Dirty editors are reported as "project.graphic". The same call closes the clean
                // Overview editor and makes further opens return NotAllowed.
                Assert.Equal(new[] { "Main.Pump" }, manager.GetDirtyEditors(new string[0]));
                Assert.False(manager.IsEditorOpen("Main", "Overview"));
                Assert.Equal(OpenEditorResult.NotAllowed, manager.OpenEditor("Main", "Overview", false));

                // The lower-case "main" still selects project Main. The dirty editor is saved and
                // closed, then disposed.
                Assert.True(manager.SaveAll(new[] { "main" }));
                Assert.Equal(new[] { "Open(False,True)", "SaveAndClose", "Dispose" }, factory.Created[1].Calls);
                // New editors are refused until this call, so Overview can only be reopened after
                // it.
                manager.AllowNewEditors();
                Assert.Equal(OpenEditorResult.Success, manager.OpenEditor("Main", "Overview", false));
                // Only Overview, at the project root, is open at this point, and it must survive
                // closing the editors of folder "Pumps".
                manager.CloseEditors("Main", "Pumps");
                Assert.True(manager.IsEditorOpen("Main", "Overview"));
            }
        }

        [Fact]
        public void Upgrade_ResavesEveryGraphicOfTheProjectWithoutShowingIt()
        {
            using (var projects = new TestProjects(new string[0][], new string[0]))
            {
                projects.AddGraphic("Main", "", "Overview");
                projects.AddGraphic("Main", "Pumps", "Pump");
                var (_, factory, manager) = CreateManager(projects);

                // Both graphics are opened hidden, Open(False,False), then made dirty, saved and
                // disposed, one editor each. After the call the upgrade flag is cleared and no
                // editor stays open.
                manager.Upgrade("Main");

                Assert.Equal(2, factory.Created.Count);
                Assert.All(factory.Created, e => Assert.Equal(new[] { "Open(False,False)", "MakeDirty", "SaveAndClose", "Dispose" }, e.Calls));
                Assert.False(manager.IsUpgrading);
                Assert.False(manager.IsEditorOpen("Main", "Pump"));
            }
        }

        [Fact]
        public void ActiveProject_StartsFromTheIniAndChangesOnlyOnAnotherName()
        {
            using (var projects = new TestProjects(new string[0][], new string[0]))
            {
                var services = new ServiceProvider();
                services.Add(projects.IniFile);
                var manager = new ActiveProjectManager(services);
                int changes = 0;
                manager.ActiveProjectChanged += (s, e) => changes++;

                // LASTDATABASE=Main in the ini makes "MAIN" the same project, differing only in
                // case, so no event is raised. "Shared" raises the only change.
                manager.OnActiveProjectChanged("MAIN");
                manager.OnActiveProjectChanged("Shared");

                Assert.Equal("Shared", manager.ActiveProject);
                Assert.Equal(1, changes);
            }
        }
    }
}
