using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using IdeServices.Tests;
using JaldeMex.Common.DialogService;
using JaldeMex.ValraRio.Controls;
using JaldeMex.ValraRio.Services.DocumentService;
using Xunit;

namespace IdeControls.Tests
{
    public class BrowsePagesDeleteTests
    {
        [Fact]
        public async Task DeletingOnePageAsksWithThePageTextNamingItsProjectAndName()
        {
            // As MenuPageRenameTests: Mono reads the texts from the embedded resources.
            typeof(Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new MenuPageRenameTests.EmbeddedResources(typeof(Resources)));
            using (var host = new IdeHost())
            {
                // Page Overview of project Main: a graphic in the project's top folder.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(host.Data.ProjectPath("Main"), @"GraphicsV2\Graphics")).FullName, "Overview.aig"), string.Empty);
                host.App.RegisterService(host.Documents);
                host.App.RegisterService(new DocumentService(host.App));
                host.App.RegisterService(new Commands());
                var dialogs = new Dialogs(new AppToIServiceProviderAdapter(host.App));
                host.Navigation.NavigateTo(host.Navigation.RootLocations.SelectMany(l => l.SelfAndDescendants).First(l => l.ContentUri?.AbsoluteUri == "cit://entities/PAGES"));

                // As BrowquariLixPagesView builds it, at its location.
                var pages = new BrowquariLixPagesViewModel(dialogs);
                try
                {
                    await pages.InitializeAsync();
                }
                catch (TypeInitializationException e) when (e.TypeName == typeof(ControlsModule).FullName)
                {
                    // Under Mono only the command bar's registration that ends the initialisation fails (the command
                    // UI provider's icons are WPF brushes); the browser is loaded by then.
                }

                pages.Browser.ItemList.SelectedItem = pages.Browser.ItemList.Items.Single();
                pages.DeleteCommand.Execute(null);

                Assert.Equal(string.Format(Resources.ResourceManager.GetString("DeleteConfirm_Type_Page"), "Main", "Overview", string.Empty), dialogs.Asked.ConfirmText);
            }
        }

        // The IDE's command bar (the real one needs WPF's key gestures).
        internal sealed class Commands : ICommandManager
        {
            public ICommandManager ClearCommands() => this;

            public ICommandManager BeginCommandGroup() => this;

            public ICommandManager BeginCommandGroup(ICommandUI commandUI) => this;

            public ICommandManager AddSimpleCommand(ICommand command, ICommandUI commandUI) => this;

            public ICommandManager AddPopupCommand(ICommandUI commandUI, IEnumerable<Tuple<ICommand, ICommandUI>> commands) => this;

            public ICommandManager AddPopupCommand(ICommandUI commandUI, object content) => this;

            public ICommandManager AddSplitCommand(ICommand command, ICommandUI commandUI, IEnumerable<Tuple<ICommand, ICommandUI>> commands) => this;

            public ICommandManager AddSplitCommand(ICommand command, ICommandUI commandUI, object content) => this;
        }

        // The host's services, with a dialog service that records the question and gives the Answer (Cancel unless set),
        // runs the answered command of a confirmation dialog, and waits for the busy work (registered on the host, the host's own dialog service would still be found first).
        internal sealed class Dialogs : IDialogService, IServiceProvider
        {
            private readonly IServiceProvider services;

            public Dialogs(IServiceProvider services) => this.services = services;

            public ConfirmationDialogParameters Asked { get; private set; }

            public string Answer { get; set; } = "CancelButton";

            public object GetService(Type serviceType) => serviceType == typeof(IDialogService) ? this : this.services.GetService(serviceType);

            public string DisplayConfirmationSimpleDialog(ConfirmationDialogParameters parameters)
            {
                this.Asked = parameters;
                return this.Answer;
            }

            public IDisposable SetOwner(IntPtr owner) => throw new NotSupportedException();

            public string DisplayModalDialog(INotificationModalDialog dialog) => throw new NotSupportedException();

            public IDialogTaskResult ShowIfBusyDialog(Func<Task<IDialogTaskResult>> workFunc, string busyMessage, string notificationMessage, string title, bool cancellable = false) => Task.Run(workFunc).Result;

            public void DisplayNotificationDialog(NotificationDialogParameters parameters) => throw new NotSupportedException();

            public IDialogTaskResult DisplayConfirmationDialog(ConfirmationDialogParameters parameters) =>
                parameters.Commands.First(c => c.Id == this.Answer).ActionMethod().Result;

            public bool DisplayFileOpenDialog(FileDialogParametersEx parameters) => throw new NotSupportedException();

            public bool DisplayFileSaveDialog(FileDialogParametersEx parameters) => throw new NotSupportedException();
        }
    }
}
