/*
 * Exercises the IDE's graphics browsers over a real IdeHost whose project files Host writes to
 * disk. Each test builds its host with Host, then opens a browser page with Open, which navigates
 * to the page's location, builds the view model over the host's services, initialises it and waits
 * for the item list to settle. Deletions go through BrowsePagesDeleteTests.Dialogs, which records
 * the confirmation text and runs the chosen button's command. Results are checked on the files on
 * disk or on the browser's item list. Host must run before Open, because the resource swap and the
 * service registrations have to be in place before any view model is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IdeServices.Tests;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.ValraRio.Controls;
using JaldeMex.ValraRio.Services.DocumentService;
using Xunit;

namespace IdeControls.Tests
{
    public class IndustrialBrowserTests
    {
        [Fact]
        public async Task TheLibrariesBrowserListsTheSymbolsOfTheProjectsFoldersInTheirLibrary()
        {
            // The graphics folder path is not needed here, so it is discarded.
            using (var host = Host(out _))
            {
                var libraries = await Open(host, "cit://nodes/BrowseIndustrialLibraries", s => new BrowseIndustrialLibrariesViewModel(s));

                // Only the symbols in library folder Pumps are listed, and Overview and Trend in
                // the top folder are not; each item reads as Library\Name, as in "Pumps\Pump".
                Assert.Equal(new[] { @"Pumps\Pump", @"Pumps\Valve" }, libraries.Browser.ItemList.Items.Select(i => i.Identity.Library + "\\" + i.Name));
            }
        }

        [Fact]
        public async Task DeletingTwoSelectedPagesDeletesBothFiles()
        {
            using (var host = Host(out var graphics))
            {
                // With "YesButton", Dialogs runs the confirmation's Yes command, so the delete
                // goes ahead; the default Answer of Cancel would leave the files alone.
                var dialogs = new BrowsePagesDeleteTests.Dialogs(new AppToIServiceProviderAdapter(host.App)) { Answer = "YesButton" };
                // Stands in for the IDE's graphics editor service, which would start the editor
                // program.
                host.App.RegisterService(new NoEditor());
                // The view model gets the recording dialog service rather than the host's, so the
                // question it asks can be read afterwards.
                var pages = await Open(host, "cit://nodes/IndustrialPages", s => new BrowseIndustrialPagesViewModel(dialogs));

                pages.Browser.ItemList.SelectedItems = pages.Browser.ItemList.Items.Cast<IItemViewModel>().ToList();
                pages.DeleteCommand.Execute(null);

                // Two selected items give the many-items text with the count 2, rather than one
                // item's own text.
                Assert.Equal(string.Format(Resources.DeleteConfirm_ManyItems, 2), dialogs.Asked.ConfirmText);
                // Only the library's symbols remain, so both top-folder pages are gone. Each path
                // is made relative to graphics and given backslashes, for example graphics +
                // "/Pumps/Pump.aig" becomes "Pumps\Pump.aig", and it is sorted so the comparison
                // does not depend on the file system's order.
                Assert.Equal(new[] { @"Pumps\Pump.aig", @"Pumps\Valve.aig" }, Directory.GetFiles(graphics, "*.aig", SearchOption.AllDirectories).Select(f => f.Substring(graphics.Length + 1).Replace('/', '\\')).OrderBy(f => f));
            }
        }

        [Fact]
        public async Task ANewSymbolIsCreatedInTheSelectedLibrary()
        {
            using (var host = Host(out var graphics))
            {
                var libraries = await Open(host, "cit://nodes/BrowseIndustrialLibraries", s => new BrowseIndustrialLibrariesViewModel(s));
                // Selecting Valve makes Pumps the selected library.
                libraries.Browser.SelectItem(libraries.Browser.ItemList.Items.Single(i => i.Name == "Valve").Identity);

                // The selection NewSymbolCommand hands its dialog, then what the dialog's Create runs (a dialog's class
                // does not load under Mono: its base names WPF's SizeToContent).
                var library = (IProjectAndLibraryViewModel)typeof(BrowseIndustrialLibrariesViewModel).GetMethod("CreateProjectAndLibrary", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(libraries, new object[] { false });
                // The repository for the selected project maps the library name to the folder
                // where the new symbol is created.
                var repository = host.ClientManager.GalaxyRepositoryFactory.GetRepository(library.SelectedProject);
                await repository.CreateSymbol("Symbol1", repository.GetFolderID(library.SelectedLibrary));

                // The symbol is written beside Pump and Valve in the Pumps folder.
                Assert.True(File.Exists(Path.Combine(graphics, "Pumps", "Symbol1.aig")));
            }
        }

        [Fact]
        public async Task RenamingASymbolPointsItsProjectsGraphicsAtTheNewName()
        {
            using (var host = Host(out var graphics))
            {
                var libraries = await Open(host, "cit://nodes/BrowseIndustrialLibraries", s => new BrowseIndustrialLibrariesViewModel(s));
                var selected = libraries.Browser.ItemList.Items.Single(i => i.Name == "Pump");
                libraries.Browser.SelectItem(selected.Identity);

                // The symbol RenameCommand finds, then what its dialog's Rename runs (the dialog does not load under Mono).
                var repository = host.ClientManager.GalaxyRepositoryFactory.GetRepository(selected.Identity.ProjectName);
                // The rename goes by the object's id, which is looked up from the symbol's current
                // name.
                repository.RenameObject(repository.GetObjectInfo(selected.Name).Id, "Pump2");

                // Trend embedded Pump, so its reference is rewritten to the new name.
                Assert.Equal("embed:Pump2", File.ReadAllText(Path.Combine(graphics, "Trend.aig")).Trim());
            }
        }

        [Fact]
        public async Task APageDeletedFromTheTorlerenPagesBrowserLeavesItsList()
        {
            using (var host = Host(out _))
            {
                var dialogs = new BrowsePagesDeleteTests.Dialogs(new AppToIServiceProviderAdapter(host.App)) { Answer = "YesButton" };
                var pages = await Open(host, "cit://entities/PAGES", s => new BrowquariLixPagesViewModel(dialogs));

                // Of the two pages, Trend remains.
                pages.Browser.SelectItem(pages.Browser.ItemList.Items.Single(i => i.Name == "Overview").Identity);
                pages.DeleteCommand.Execute(null);

                // The configuration provider deletes the file; the browser hears of it through its file watcher (a while at most).
                for (var i = 0; i < 50 && pages.Browser.ItemList.Items.Count != 1; i++)
                {
                    // The wait polls for up to 50 × 100 ms, about five seconds, until one item is
                    // left.
                    await Task.Delay(100);
                }

                Assert.Equal(new[] { "Trend" }, pages.Browser.ItemList.Items.Select(i => i.Name));
            }
        }

        [Fact]
        public async Task APanelDeletedFromTheTorlerenLibrariesBrowserLeavesItsLibrary()
        {
            using (var host = Host(out var graphics))
            {
                var libraries = await Open(host, "cit://nodes/BrowquariLixLibraries", s => new BrowquariLixLibrariesViewModel(s));
                // Valve's identity supplies the project, library and page name of the LibraryPage
                // handed to DeleteItems.
                var valve = libraries.Browser.ItemList.Items.Single(i => i.Name == "Valve").Identity;

                // What DeleteCommand runs once answered for a panel, a type the browser offers (its store here lists none).
                await (Task)typeof(BrowquariLixGraphicsViewModel).GetMethod("DeleteItems", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(libraries, new object[] { new[] { new LibraryPage(valve.ProjectName, valve.Library, valve.PageName, GraphicType.Panel) } });

                Assert.False(File.Exists(Path.Combine(graphics, "Pumps", "Valve.aig")));
            }
        }

        [Fact]
        public async Task AGraphicsBrowserTakesAChangeOfTheActiveProjectBeforeItIsFirstShown()
        {
            using (var host = Host(out _))
            {
                // Navigation comes first, as the view would do it, but the view model is built
                // before Open so that ResetBrowser can run on it before its first initialisation.
                host.Navigation.NavigateTo(host.Navigation.RootLocations.SelectMany(l => l.SelfAndDescendants).First(l => l.ContentUri?.AbsoluteUri == "cit://nodes/BrowseIndustrialLibraries"));
                var libraries = new BrowseIndustrialLibrariesViewModel(new AppToIServiceProviderAdapter(host.App));

                // What the view model's handlers of a change of the active project or of the project list run.
                await (Task)typeof(BrowseGraphicsViewModel).GetMethod("ResetBrowser", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(libraries, new object[] { new AvailableProjectsArgs("Main", new[] { "Main", "Shared" }, new[] { "Main", "Shared" }) });
                // Open navigates again and initialises the same instance, because create returns
                // the existing view model.
                libraries = await Open(host, "cit://nodes/BrowseIndustrialLibraries", s => libraries);

                // After the reset to active project Main, the browser lists the library's symbols.
                Assert.Equal(new[] { "Pump", "Valve" }, libraries.Browser.ItemList.Items.Select(i => i.Name));
            }
        }

        // Project Main (including Shared) with pages Overview and Trend (embedding Pump) and, in library Pumps, symbols Pump and Valve.
        private static IdeHost Host(out string graphics)
        {
            // This replaces the static cached ResourceManager of Resources. It has to happen
            // before any text lookup, and it holds for every later test in the process.
            typeof(Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new MenuPageRenameTests.EmbeddedResources(typeof(Resources)));
            var host = new IdeHost();
            // The tests use this path to check files on disk.
            graphics = Path.Combine(host.Data.ProjectPath("Main"), "GraphicsV2", "Graphics");
            Directory.CreateDirectory(Path.Combine(graphics, "Pumps"));
            File.WriteAllText(Path.Combine(graphics, "Overview.aig"), string.Empty);
            // The "embed:Pump" text is what the rename test expects to become "embed:Pump2".
            File.WriteAllText(Path.Combine(graphics, "Trend.aig"), "embed:Pump");
            File.WriteAllText(Path.Combine(graphics, "Pumps", "Pump.aig"), string.Empty);
            File.WriteAllText(Path.Combine(graphics, "Pumps", "Valve.aig"), string.Empty);
            host.App.RegisterService(host.Documents);
            host.App.RegisterService(new DocumentService(host.App));
            host.App.RegisterService(new BrowsePagesDeleteTests.Commands());
            return host;
        }

        // Navigates to the page and builds its view model as its view does, over the host's services.
        private static async Task<T> Open<T>(IdeHost host, string location, Func<IServiceProvider, T> view)
            where T : BrowseGraphicsViewModel
        {
            host.Navigation.NavigateTo(host.Navigation.RootLocations.SelectMany(l => l.SelfAndDescendants).First(l => l.ContentUri?.AbsoluteUri == location));
            var page = view(new AppToIServiceProviderAdapter(host.App));
            try
            {
                await page.InitializeAsync();
            }
            catch (TypeInitializationException e) when (e.TypeName == typeof(ControlsModule).FullName)
            {
                // As in BrowsePagesDeleteTests: under Mono only the command bar's registration fails, after the loading.
            }

            // Under Mono the system's file watchers report its own opening of the project files, and each report reloads
            // the browser (dropping its selection): wait (a while at most) until the list stays for a second.
            IReadOnlyList<IGraphicViewModel> items = null;
            // The loop continues while the list object has changed since the last look, or while
            // it is empty, for at most 10 checks one second apart. On the first check items is
            // null, so the reference test is already true and Count is never read on null. Because
            // this is a reference comparison, a reload with the same content still counts as a
            // change.
            for (var i = 0; i < 10 && (items != page.Browser.ItemList.Items || items.Count == 0); i++)
            {
                items = page.Browser.ItemList.Items;
                await Task.Delay(1000);
            }

            // The page is returned even if the list never settled within the ten checks.
            return page;
        }

        // No graphics editor runs (the IDE's own starts the editor program).
        internal sealed class NoEditor : JaldeMex.ValraRio.Services.IGraphicsEditor
        {
            /// <summary>
            /// It reports success without opening anything.
            /// </summary>
            public OpenEditorResult OpenEditor(string projectName, string graphicName) => OpenEditorResult.Success;

            /// <summary>
            /// No editor is ever reported as open.
            /// </summary>
            public bool IsEditorOpen(string project, string graphicName) => false;

            public void CloseEditors(string project, string[] graphicNames)
            {
            }

            public void CloseEditors(string project, string folderName)
            {
            }

            public void CloseEditors(string project)
            {
            }

            /// <summary>
            /// Saving always succeeds, and no editor is ever dirty.
            /// </summary>
            public bool SaveAll(string[] projects) => true;

            public string[] GetDirtyEditors(string[] projects) => new string[0];

            public void AllowNewEditors()
            {
            }

            public void NotifyDbfImport(bool start)
            {
            }

            public void Exit()
            {
            }

            public void NotifyProjectRemoved(string project)
            {
            }
        }
    }
}
