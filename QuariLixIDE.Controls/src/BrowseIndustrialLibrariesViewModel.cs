/*
 * Backs the industrial symbol library browser: it sets the browser up for industrial symbols,
 * registers the symbol and library commands, and builds each command as a RelayCommand whose
 * second delegate keeps it disabled while IsUpdating is set. The create commands work on a
 * disposable clone of the browser's project and library selection, show a modal dialog and, when
 * it returns "OkButton", select the new item (and open it, for symbols). Renaming and deleting a
 * library both look up the selected library's folder in the repository for the selected project,
 * so both are disabled while the selected project or library is "*".
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class BrowseIndustrialLibrariesViewModel : BrowseIndustrialGraphicsViewModel
    {
        /// <summary>
        /// Resolved once in the constructor and handed to the new symbol and new library dialogs;
        /// it is null if the provider returns nothing or an object that is not an ICanHelpService.
        /// </summary>
        private readonly ICanHelpService canHelpService;

        public BrowseIndustrialLibrariesViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            canHelpService = serviceProvider.GetService(typeof(ICanHelpService)) as ICanHelpService;
        }

        /// <summary>
        /// Each read of this property builds a new command object. Because the await sits inside
        /// the using block, the cloned selection is disposed only after OpenItem finishes, and only
        /// a confirmed dialog leads to selecting and opening the new symbol.
        /// </summary>
        public ICommand NewSymbolCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                    {
                        // Passes false for allowProjectSelection, whereas NewLibraryCommand passes
                        // true; either way the clone is limited to single-library mode by
                        // CreateProjectAndLibrary.
                        using (var library = CreateProjectAndLibrary(allowProjectSelection: false))
                        {
                            var dialog = new NewIndustrialSymbolDialog(Browser.DataAccess, canHelpService, DialogService, AsbClientManager.GalaxyRepositoryFactory, library);
                            if (DialogService.DisplayModalDialog(dialog) == "OkButton")
                            {
                                Browser.SelectItem(dialog.NewSymbolIdentity);
                                await OpenItem(dialog.NewSymbolIdentity);
                            }
                        }
                    },
                    () => !IsUpdating);
            }
        }

        public ICommand NewLibraryCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        using (var projectAndLibrary = CreateProjectAndLibrary(allowProjectSelection: true))
                        {
                            var dialog = new NewIndustrialLibraryDialog(canHelpService, DialogService, AsbClientManager.GalaxyRepositoryFactory,
                            projectAndLibrary);
                            if (DialogService.DisplayModalDialog(dialog) == "OkButton")
                            {
                                Browser.SelectItem(dialog.NewLibraryIdentity);
                            }
                        }
                    },
                    () => !IsUpdating);
            }
        }

        public ICommand RenameLibraryCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        // GetRepository may return null for the selected project, in which case
                        // the command does nothing.
                        var repository = AsbClientManager.GalaxyRepositoryFactory.GetRepository(Browser.ProjectAndLibrary.SelectedProject);
                        if (repository != null)
                        {
                            var folderId = repository.GetFolderID(Browser.ProjectAndLibrary.SelectedLibrary);

                            // A folder ID of -1 is treated as not found: GetFolderDetails is
                            // skipped, and as with a null result from it, no rename dialog is
                            // shown.
                            var folder = folderId == -1
                                ? null
                                : repository.GetFolderDetails(folderId);

                            if (folder != null)
                            {
                                var dialog = new RenameIndustrialLibraryDialog(DialogService, repository, folder);
                                DialogService.DisplayModalDialog(dialog);
                            }
                        }
                    },
                    () => !IsUpdating && (Browser.ProjectAndLibrary.SelectedProject != "*") && (Browser.ProjectAndLibrary.SelectedLibrary != "*"));
            }
        }

        public ICommand DeleteLibraryCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        // The repository and its symbol list are read before the confirmation, so
                        // the dialog text can report how many symbols belong to the library.
                        var repository = AsbClientManager
                            .GalaxyRepositoryFactory
                            .GetRepository(Browser.ProjectAndLibrary.SelectedProject);

                        var symbolsToDelete = repository
                            .GetAllObjects(repository.GetFolderID(
                                Browser.ProjectAndLibrary.SelectedLibrary));

                        // Builds the label from the project and the last backslash-separated
                        // segment of the library path: project P1 with library Root\Pumps gives
                        // "P1 ▸ Pumps".
                        var libraryToDelete = Browser.ProjectAndLibrary.SelectedProject + " ▸ " + Browser.ProjectAndLibrary.SelectedLibrary.Split('\\').Last();

                        var formattedString = string.Format(Resources.DeleteConfirm_IndustrialLibrary, libraryToDelete, symbolsToDelete.Count);

                        var parameters = new ConfirmationDialogParameters()
                        {
                            Title = Resources.DeleteLibrary_Label,
                            ConfirmText = formattedString,
                            IsCloseButtonVisible = false,
                            Commands =
                            {
                                new ConfirmationDialogSimpleCommand("YesButton", Services.Resources.DeleteButton_Label, true),
                                new ConfirmationDialogSimpleCommand("CancelButton", Services.Resources.CancelButton_Label, false)
                            }
                        };

                        // Only the "YesButton" result goes on to delete; any other result,
                        // including cancel, leaves the library untouched.
                        var result = DialogService.DisplayConfirmationSimpleDialog(parameters);
                        if (result == "YesButton")
                        {
                            // Resolved only after the user confirms; Action uses it to close open
                            // editors before deleting.
                            var graphicsEditor = (IGraphicsEditor)ServiceProvider.GetService(typeof(IGraphicsEditor));

                            // Runs under ShowIfBusyDialog and reads the project and library
                            // selection at the time it runs. Editors for that project and library
                            // are closed on a thread-pool task and awaited before DeleteGraphics
                            // removes the symbols by ID, and the folder is deleted last; an empty
                            // library goes straight to folder deletion.
                            async Task<IDialogTaskResult> Action()
                            {
                                if (symbolsToDelete.Any())
                                {
                                    await System.Threading.Tasks.Task.Run(() => { graphicsEditor.CloseEditors(Browser.ProjectAndLibrary.SelectedProject, Browser.ProjectAndLibrary.SelectedLibrary); });
                                    await repository.DeleteGraphics(symbolsToDelete.Select(o => o.Id).ToArray());
                                }
                                // The folder ID is looked up again here instead of reusing the one
                                // passed to GetAllObjects.
                                var id = repository.GetFolderID(Browser.ProjectAndLibrary.SelectedLibrary);
                                repository.DeleteFolder(id);

                                return new DialogTaskResult(DialogTaskResultCode.Succeeded);
                            }
                            DialogService.ShowIfBusyDialog(Action, Resources.DeleteLibrary_BusyMessage, string.Empty, string.Empty, false);
                        }
                    },
                    () => !IsUpdating

                          && (Browser.ProjectAndLibrary.SelectedProject != "*")
                          && (Browser.ProjectAndLibrary.SelectedLibrary != "*"));
            }
        }

        public override bool ShowUsageDetails => true;

        /// <summary>
        /// Registers four symbol commands, then begins a new command group for the three library
        /// commands; OpenCommand, RenameCommand and DeleteCommand are inherited from the base view
        /// model.
        /// </summary>
        protected override void OnRegisterCommands()
        {
            CommandManager
                .AddSimpleCommand(NewSymbolCommand, ControlsModule.UIProvider.GetUI("NewIndustrialSymbol"))
                .AddSimpleCommand(OpenCommand, ControlsModule.UIProvider.GetUI("OpenSymbol"))
                .AddSimpleCommand(RenameCommand, ControlsModule.UIProvider.GetUI("RenameSymbol"))
                .AddSimpleCommand(DeleteCommand, ControlsModule.UIProvider.GetUI("DeleteSymbol"))
                .BeginCommandGroup()
                .AddSimpleCommand(NewLibraryCommand, ControlsModule.UIProvider.GetUI("NewLibrary"))
                .AddSimpleCommand(RenameLibraryCommand, ControlsModule.UIProvider.GetUI("RenameLibrary"))
                .AddSimpleCommand(DeleteLibraryCommand, ControlsModule.UIProvider.GetUI("DeleteLibrary"));
        }

        /// <summary>
        /// Starts in single-library mode, allows switching among four modes and hides system
        /// projects by default; the Path details column is widened to 500. Reading
        /// DeleteLibraryCommand here builds another instance, separate from the one registered in
        /// OnRegisterCommands.
        /// </summary>
        protected override BrowserOptions CreateBrowserOptions()
        {
            return new BrowserOptions
            {
                ItemTypes = { GraphicType.IndustrialSymbol },
                InitialMode = ProjectAndLibraryMode.SingleLibrary,
                AllowedModes =
                {
                    ProjectAndLibraryMode.SingleLibrary,
                    ProjectAndLibraryMode.Libraries,
                    ProjectAndLibraryMode.Projects,
                    ProjectAndLibraryMode.SingleProject
                },
                ExcludeSystemProjectsByDefault = true,
                FilterTypes = { FilterType.BrowseControlsDefault, FilterType.Name },
                DetailsModeColumns =
                {
                    DetailsModeColumn.Name,
                    DetailsModeColumn.Path,
                    DetailsModeColumn.Type
                },
                DetailsModeColumnWidths = { { DetailsModeColumn.Path, 500 } },
                DeleteLibraryCommand = DeleteLibraryCommand
            };
        }

        /// <summary>
        /// Clones the browser's current project and library selection, restricted to industrial
        /// symbols in single-library mode and without marking empty projects or libraries. The
        /// caller owns the returned object and must dispose it, as both create commands do with
        /// using.
        /// </summary>
        private IProjectAndLibraryViewModel CreateProjectAndLibrary(bool allowProjectSelection)
        {
            var options = new BrowserOptions
            {
                ItemTypes =
                {
                    GraphicType.IndustrialSymbol,
                },
                InitialMode = ProjectAndLibraryMode.SingleLibrary,
                AllowedModes =
                {
                    ProjectAndLibraryMode.SingleLibrary
                },
                ExcludeSystemProjectsByDefault = true,
                IndicateEmptyProjectsAndLibraries = false
            };

            return Browser.ProjectAndLibrary.Clone(options, allowProjectSelection);
        }
    }
}
