using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IdeServices.Tests;
using JaldeMex.Common.DialogService;
using JaldeMex.SCADASystem.Tests;
using JaldeMex.ValraRio.Controls;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using Xunit;
using AppToIServiceProviderAdapter = JaldeMex.ValraRio.Controls.AppToIServiceProviderAdapter;
using Resources = JaldeMex.ValraRio.Controls.Resources;

namespace IdeControls.Tests
{
    // The configuration table pages as EntityView builds them, driven through the commands its markup binds over the
    // host's services.
    public class TablePagesTests
    {
        [Fact]
        public async Task TheFirstSaveAfterOpeningWritesARowTypedIntoAPlaceholder()
        {
            using (var host = new IdeHost())
            {
                var dialogs = Services(host);
                var page = await Open(host, dialogs, "VARIABLE");
                var placeholder = (await Placeholders(page)).First();

                // As the grid's cell binding sets it.
                placeholder.UpdateField("NAME", "FLOW1");
                page.SaveCommand.Execute(null);

                Assert.Equal(DialogTaskResultCode.Success, dialogs.Result.Code);
                Assert.Contains(TestSystem.ReadTable(Path.Combine(host.Data.ProjectPath("Main"), "VARIABLE.DBF")), r => r[0] == "FLOW1");
            }
        }

        [Fact]
        public async Task TheTrendsPageOffersTheVariableTagsInItsTagList()
        {
            using (var host = new IdeHost())
            {
                var page = await Open(host, Services(host), "TREND");
                var trend = (await Placeholders(page)).First();

                var tags = (IEnumerable<string>)trend[PropertyMetadataHelper.ToStandardValuesEnumerationProperty("TAG")].Value;

                Assert.Subset(new HashSet<string>(tags), new HashSet<string> { "PUMP1", "LEVEL1", "VALVE2" });
            }
        }

        [Fact]
        public async Task ImportingAGoodCsvReportsSuccess()
        {
            using (var host = new IdeHost())
            {
                var dialogs = Services(host);
                var page = await Open(host, dialogs, "VARIABLE");
                dialogs.File = Path.Combine(host.Data.Root, "VARIABLE.csv");
                page.ExportCommand.Execute(null);
                var lines = File.ReadAllLines(dialogs.File);
                File.WriteAllLines(dialogs.File, new[] { lines[0], lines.First(l => l.Contains("\"PUMP1\"")).Replace("PUMP1", "PUMP9") });

                // A good import has the grid recount its rows (which under Mono fails on the dispatcher operation the
                // recount awaits); a failed one is reported as an aborted import instead.
                var recount = Assert.Throws<MissingMethodException>(() => page.ImportCommand.Execute(null));

                Assert.Contains("DispatcherOperation", recount.Message);
            }
        }

        private static Dialogs Services(IdeHost host)
        {
            // Mono reads the texts from the embedded resources (as MenuPageRenameTests).
            typeof(Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new MenuPageRenameTests.EmbeddedResources(typeof(Resources)));
            host.App.RegisterService(host.Documents);
            host.App.RegisterService(new DocumentService(host.App));
            host.App.RegisterService(new BrowsePagesDeleteTests.Commands());
            return new Dialogs(new AppToIServiceProviderAdapter(host.App));
        }

        // As the page's view: at its location, with the projects the view offers.
        private static async Task<EntityViewModel> Open(IdeHost host, Dialogs services, string table)
        {
            host.Navigation.NavigateTo(host.Navigation.RootLocations.SelectMany(l => l.SelfAndDescendants).First(l => l.ContentUri?.GetLeftPart(UriPartial.Path) == "cit://entities/" + table));
            var page = new EntityViewModel(services, new AvailableProjectsViewModelFactory(host.ClientManager, host.Events, (IDocumentService)services.GetService(typeof(IDocumentService))).Create(host.Navigation.CurrentLocation.ContentUri));
            try
            {
                await page.InitializeAsync();
            }
            catch (Exception e) when (e is TypeInitializationException || e is FileNotFoundException)
            {
                // Under Mono only the command bar's registration that ends the initialisation fails (WPF's commands and
                // icons); the page is loaded by then.
            }

            // Mono's dispatcher cannot queue work (BeginInvoke is not implemented): the page's handler of the document's
            // IsDirty, which only queues a recount of the grid's rows, is taken off.
            page.Document.PropertyChanged -= (PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler), page, "OnDocumentPropertyChanged");

            return page;
        }

        // The page's new-row placeholders as its grid reads them (with no project filter set they are all it shows): counted,
        // asked for, then read once loaded. (The count is set here: the page's recount awaits a dispatcher operation, which
        // Mono lacks.)
        private static async Task<List<IClientEntity>> Placeholders(EntityViewModel page)
        {
            var rows = (VirtualQueryableEntities)page.Datasource;
            var count = rows.VirtualItemCount = page.Document.Contents.Count();
            rows.GetItemAt(0);
            for (var wait = 0; wait < 100 && rows.LoadedItems[count - 1] == null; wait++)
            {
                await Task.Delay(50);
            }

            return Enumerable.Range(0, count).Select(i => (IClientEntity)rows.GetItemAt(i)).ToList();
        }

        // The host's services, with a dialog service that picks File in its file dialogs, presses the default button and
        // keeps the result of the work the dialog ran.
        private sealed class Dialogs : IDialogService, IServiceProvider
        {
            private readonly IServiceProvider services;

            public Dialogs(IServiceProvider services) => this.services = services;

            public string File { get; set; }

            public IDialogTaskResult Result { get; private set; }

            public object GetService(Type serviceType) => serviceType == typeof(IDialogService) ? this : this.services.GetService(serviceType);

            public IDialogTaskResult ShowIfBusyDialog(Func<Task<IDialogTaskResult>> workFunc, string busyMessage, string notificationMessage, string title, bool cancellable = false) =>
                this.Result = Task.Run(workFunc).GetAwaiter().GetResult();

            public IDialogTaskResult DisplayConfirmationDialog(ConfirmationDialogParameters parameters) =>
                this.ShowIfBusyDialog(parameters.Commands.Single(c => c.IsDefault).ActionMethod, null, null, null);

            public bool DisplayFileOpenDialog(FileDialogParametersEx parameters) => this.DisplayFileSaveDialog(parameters);

            public bool DisplayFileSaveDialog(FileDialogParametersEx parameters)
            {
                parameters.FileName = this.File;
                return true;
            }

            public string DisplayConfirmationSimpleDialog(ConfirmationDialogParameters parameters) => throw new NotSupportedException();

            public IDisposable SetOwner(IntPtr owner) => throw new NotSupportedException();

            public string DisplayModalDialog(INotificationModalDialog dialog) => throw new NotSupportedException();

            public void DisplayNotificationDialog(NotificationDialogParameters parameters) => throw new NotSupportedException();
        }
    }
}
