/*
 * Hosts the industrial pages browser: the view builds its view model from the inherited
 * ServiceProvider, and the model lists industrial graphics by project, creates pages through
 * NewIndustrialPageDialog and updates menu configuration when a page is renamed. The resolution
 * chosen for the last created page is remembered and offered to the next dialog until the main
 * project changes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using JaldeMex.ValraRio.Controls.Menu;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    public sealed class BrowseIndustrialPagesView : BrowseGraphicsView
    {
        public BrowseIndustrialPagesView()
        {
            Initialize(new BrowseIndustrialPagesViewModel(ServiceProvider));
        }
    }

    internal sealed class BrowseIndustrialPagesViewModel : BrowseIndustrialGraphicsViewModel
    {
        /// <summary>
        /// Null until a page is created; OnMainProjectChanged clears it so a resolution chosen
        /// under one main project is not offered under another.
        /// </summary>
        private Size? previousResolution;

        public BrowseIndustrialPagesViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        public ICommand NewPageCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                    {
                        // Fetches the project list each time the command runs; when the browser's
                        // selected project is "*" the dialog starts on the main project instead.
                        var projects = await AvailableProjects.GetProjectsAsync();
                        var dialog = new NewIndustrialPageDialog(
                            Browser.DataAccess,
                            HelpProvider,
                            DialogService,
                            AsbClientManager.GalaxyRepositoryFactory,
                            ScadaSystem,
                            projects.AvailableProjects,
                            Browser.ProjectAndLibrary.SelectedProject == "*" ? projects.MainProject : Browser.ProjectAndLibrary.SelectedProject,
                            previousResolution);

                        if (DialogService.DisplayModalDialog(dialog) == "OkButton")
                        {
                            // Only a confirmed dialog updates the remembered resolution; a
                            // cancelled one leaves it unchanged.
                            previousResolution = dialog.Resolution;
                            Browser.SelectItem(dialog.NewPageIdentity);
                            await OpenItem(dialog.NewPageIdentity);
                        }
                    }, () => !IsUpdating);
            }
        }

        /// <summary>
        /// Runs the menu page rename inside a busy dialog that stays open when done
        /// (closeOnCompletion false). A false result from RenamePage becomes a Failed result
        /// carrying the menu configuration error message; true becomes Succeeded.
        /// </summary>
        protected override void OnItemRenamed(string oldName, string newName)
        {
            DialogService.ShowIfBusyDialog(
                async () =>
                {
                    var renameService = (IIndustrialGraphicsMenuPageRenameService)ServiceProvider.GetService(typeof(IIndustrialGraphicsMenuPageRenameService));
                    var result = await renameService.RenamePage(oldName, newName);
                    if (!result)
                    {
                        return new DialogTaskResult(DialogTaskResultCode.Failed, Resources.RenameIndustrialPage_MenuConfigErrorMessage);
                    }
                    else
                    {
                        return new DialogTaskResult(DialogTaskResultCode.Succeeded);
                    }
                }, Resources.RenameIndustrialPage_BusyMessage, string.Empty, Resources.RenameIndustrialPage_Title, closeOnCompletion: false);
        }

        protected override void OnMainProjectChanged(object sender, AvailableProjectsArgs e)
        {
            // Cleared before the base handler runs.
            previousResolution = null;
            base.OnMainProjectChanged(sender, e);
        }

        /// <summary>
        /// Registers the new, open, delete and rename page commands without a separate command
        /// group.
        /// </summary>
        protected override void OnRegisterCommands()
        {
            CommandManager
                .AddSimpleCommand(NewPageCommand, ControlsModule.UIProvider.GetUI("NewPage"))
                .AddSimpleCommand(OpenCommand, ControlsModule.UIProvider.GetUI("OpenPage"))
                .AddSimpleCommand(DeleteCommand, ControlsModule.UIProvider.GetUI("DeletePage"))
                .AddSimpleCommand(RenameCommand, ControlsModule.UIProvider.GetUI("RenamePage"));
        }

        /// <summary>
        /// Starts in projects mode and allows only projects and single-project modes, with a name
        /// filter and name and type columns.
        /// </summary>
        protected override BrowserOptions CreateBrowserOptions()
        {
            return new BrowserOptions
            {
                ItemTypes =
                {
                    GraphicType.IndustrialGraphics,
                },
                InitialMode = ProjectAndLibraryMode.Projects,
                AllowedModes =
                {
                    ProjectAndLibraryMode.Projects,
                    ProjectAndLibraryMode.SingleProject,
                },
                ExcludeSystemProjectsByDefault = true,
                FilterTypes =
                {
                    FilterType.Name
                },
                DetailsModeColumns =
                {
                    DetailsModeColumn.Name,
                    DetailsModeColumn.Type
                }
            };
        }
    }
}
