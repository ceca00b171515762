using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IdeServices.Tests;
using JaldeMex.Graphics.Common;
using JaldeMex.SCADASystem.Tests;
using JaldeMex.ValraRio.Controls;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using Xunit;
using Config = JaldeMex.ConfigBrowseProvider.Entities;
using AppToIServiceProviderAdapter = JaldeMex.ValraRio.Controls.AppToIServiceProviderAdapter;
using Resources = JaldeMex.ValraRio.Controls.Resources;

namespace IdeControls.Tests
{
    public class ProjectsTopologyTests
    {
        [Fact]
        public async Task RemovingAProjectFromTheProjectsPageTakesItOffTheProjectList()
        {
            using (var host = new IdeHost())
            {
                host.Data.AddProject("Spare", new string[0], new string[0][], new string[0][]);
                var projects = new ProjectsViewModel(Open(host, "cit://nodes/Projects"));

                // Under Mono the page's load stops where the active project refreshes the upload command (WPF's
                // CommandManager), so the project is selected as the load lists it: a view model of its project tree.
                (await host.ClientManager.GetSystem()).GetProjectTrees(out var trees);
                projects.SelectedProject = new ProjectTreeViewModel(trees.Single(t => t.ProjectName == "Spare"), null, projects);
                projects.RemoveProjectCommand.Execute(null);

                (await host.ClientManager.GetSystem()).GetProjectTrees(out trees);
                Assert.Equal(new[] { "Main", "Shared" }, trees.Select(t => t.ProjectName).OrderBy(n => n));
            }
        }

        [Fact]
        public async Task TheTopologyPageListsTheProjectsComputersAndClusters()
        {
            using (var host = new IdeHost())
            {
                var main = host.Data.ProjectPath("Main");
                TestSystem.WriteTable(Path.Combine(main, "CLUSTER.DBF"), new[] { "NAME:16", "COMMENT:48" }, new[] { "North", "Plant north" }, new[] { "South", "Plant south" });
                TestSystem.WriteTable(Path.Combine(main, "COMPUTER.DBF"), new[] { "NAME:16", "COMMENT:48" }, new[] { "PC1", "Server room" }, new[] { "PC2", "Control room" });
                TestSystem.WriteTable(Path.Combine(main, "NETADDR.DBF"), new[] { "NAME:16", "ADDRESS:64", "COMPUTER:16" }, new[] { "Addr1", "10.0.0.1", "PC1" }, new[] { "Addr2", "10.0.0.2", "PC2" });

                // As TopologyRootViewModel and TopologyGenericViewModel read it (their entity view models name WPF types,
                // which Mono cannot load): the hierarchy, the active project's node, its computers and clusters.
                var browse = await host.ClientManager.GetConfigBrowseClient();
                var hierarchy = (await browse.ReadHierarchiesAsync("ConfigProvider")).Results.Single(h => h.Name == "TopologyOnePassProjectBased");
                var project = (await browse.ReadNodeAsync("ConfigProvider", hierarchy.RootNode.Id)).Children.Single(n => n.Name == "Main");
                var children = (await browse.ReadNodeAsync("ConfigProvider", project.Id)).Children;
                var computers = children.Where(n => n.EntityType == Config.ComputerEntity.EntityTypeName).ToList();

                Assert.Equal(new[] { "PC1", "PC2" }, computers.Select(n => n.Name));
                Assert.Equal(new[] { "North", "South" }, children.Where(n => n.EntityType == Config.ClusterEntity.EntityTypeName).Select(n => n.Name));
                Assert.Equal("10.0.0.1", ((Config.NetworkAddressEntity)(await browse.ReadNodeAsync("ConfigProvider", computers[0].Id)).Children.Single().Entity).Address);
            }
        }

        [Fact]
        public async Task DeletingAPageInTheTorlerenPagesBrowserRemovesItsGraphic()
        {
            using (var host = new IdeHost())
            {
                var graphic = Path.Combine(Directory.CreateDirectory(Path.Combine(host.Data.ProjectPath("Main"), @"GraphicsV2\Graphics")).FullName, "Overview.aig");
                File.WriteAllText(graphic, string.Empty);
                host.App.RegisterService(host.Documents);
                host.App.RegisterService(new DocumentService(host.App));
                var pages = new BrowquariLixPagesViewModel(Open(host, "cit://entities/PAGES"));
                try
                {
                    await pages.InitializeAsync();
                }
                catch (TypeInitializationException e) when (e.TypeName == typeof(ControlsModule).FullName)
                {
                    // Under Mono only the command bar's registration that ends the initialisation fails (the command UI
                    // provider's icons are WPF brushes); the browser is loaded by then.
                }

                pages.Browser.ItemList.SelectedItem = pages.Browser.ItemList.Items.Single();

                pages.DeleteCommand.Execute(null);

                Assert.False(File.Exists(graphic));
            }
        }

        // At the page's location, the host's services with the window messages, the IDE's command bar and graphics
        // editor, and a user who answers every question Yes. (As MenuPageRenameTests: Mono reads the texts from the
        // embedded resources.)
        private static IServiceProvider Open(IdeHost host, string location)
        {
            typeof(Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new MenuPageRenameTests.EmbeddedResources(typeof(Resources)));
            host.App.RegisterService(new WindowMessageService());
            host.App.RegisterService(new IndustrialBrowserTests.NoEditor());
            host.App.RegisterService(new BrowsePagesDeleteTests.Commands());
            host.Navigation.NavigateTo(host.Navigation.RootLocations.SelectMany(l => l.SelfAndDescendants).First(l => l.ContentUri?.AbsoluteUri == location));
            return new BrowsePagesDeleteTests.Dialogs(new AppToIServiceProviderAdapter(host.App)) { Answer = "YesButton" };
        }
    }
}
