/*
 * Shared helpers for entity document views. They provide commands that save or discard a document,
 * CSV export, a notice for changes made outside the editor, and a test of whether an entity change
 * event concerns the shown document. Save, discard and export each run their document-manager or
 * document call inside a dialog-service busy dialog and turn the returned IError into an
 * interaction result. Discard runs only after the user confirms.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Util;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    internal static class EntityDocumentHelper
    {
        public static ICommand GetSaveCommand(Func<IDocument> getDocument, IDocumentManager documentManager, IDialogService dialogService)
        {
            // getDocument is called on every execute and CanExecute, so both commands follow
            // whichever document is current and are disabled when it is null or not dirty.
            return new RelayCommand(
                () => Save(getDocument(), documentManager, dialogService),
                () => getDocument()?.IsDirty ?? false);
        }

        public static ICommand GetDiscardCommand(Func<IDocument> getDocument, IDocumentManager documentManager, IDialogService dialogService)
        {
            return new RelayCommand(
                () => Discard(getDocument(), documentManager, dialogService),
                () => getDocument()?.IsDirty ?? false);
        }

        public static void Save(IDocument document, IDocumentManager documentManager, IDialogService dialogService)
        {
            // A failed save comes back as the IError converted into the busy dialog's task result.
            dialogService.ShowIfBusyDialog(
                async () =>
                    {
                        IError error = await documentManager.Save(document);
                        return error.ConvertToInteractionTaskResult();
                    },
                Resources.Save_BusyMessage,
                string.Empty,
                Resources.Save_Label);
        }

        public static void Discard(IDocument document, IDocumentManager documentManager, IDialogService dialogService)
        {
            // The discard runs only from the dialog's Discard command, under its own busy message;
            // the other command is a cancel command, which calls no document-manager method here.
            ConfirmationDialogParameters dialogParameters = new ConfirmationDialogParameters
                                                                {
                                                                    Title = Resources.EntityDiscardChanges_Title,
                                                                    ConfirmText = Resources.EntityDiscardChanges_ConfirmMessage,
                                                                    Commands =
                                                                     {
                                                                         new ConfirmationDialogCommand(
                                                                             "YesButton",
                                                                             Services.Resources.DiscardButton_Label,
                                                                             false,
                                                                             Resources.EntityDiscardChanges_BusyMessage,
                                                                             string.Empty,
                                                                             async () =>
                                                                                 {
                                                                                     IError error = await documentManager.Discard(document);
                                                                                     return error.ConvertToInteractionTaskResult();
                                                                                 }),
                                                                         new ConfirmationDialogCancelCommand(true)
                                                                     }
                                                                };
            dialogService.DisplayConfirmationDialog(dialogParameters);
        }

        public static void ExportToCsv(IDocument document, IDialogService dialogService)
        {
            FileDialogParametersEx dialogParameters = new FileDialogParametersEx();
            dialogParameters.Filters.Add(new Tuple<string, string>(Resources.Projects_CSVFileType, "*.csv"));
            dialogParameters.Title = Resources.Projects_Export_FileOpenDialogTitle;
            // Suggests the document's name plus .csv; for example, an Identity.Name of "Area1"
            // gives "Area1.csv".
            dialogParameters.FileName = string.Format(CultureInfo.CurrentUICulture, "{0}.csv", document.Identity.Name);

            bool result = dialogService.DisplayFileSaveDialog(dialogParameters);
            // Cancelling the save dialog or leaving the name empty ends the export without opening
            // any file.
            if (!result || string.IsNullOrEmpty(dialogParameters.FileName))
            {
                return;
            }

            FileStream fs;
            try
            {
                fs = File.OpenWrite(dialogParameters.FileName);
                // File.OpenWrite does not truncate an existing file, so the length is reset to
                // zero to leave no bytes from a longer earlier file.
                fs.SetLength(0);
            }
            catch (Exception ex)
            {
                // Types are matched exactly, so subclasses such as FileNotFoundException are
                // rethrown rather than reported; the four listed types show a notice naming the
                // file and end the export.
                if (ex.GetType() == typeof(UnauthorizedAccessException) ||
                    ex.GetType() == typeof(PathTooLongException) ||
                    ex.GetType() == typeof(DirectoryNotFoundException) ||
                    ex.GetType() == typeof(IOException))
                {
                    NotificationDialogParameters parameters = new NotificationDialogParameters
                    {
                        Title = Resources.Projects_Export_Title,
                        Text = string.Format(Resources.Projects_Export_ErrorMessage, dialogParameters.FileName)
                    };
                    dialogService.DisplayNotificationDialog(parameters);
                    return;
                }

                throw;
            }

            dialogService.ShowIfBusyDialog(
                async () =>
                    {
                        // The opened stream is handed to the document's own Export, which runs
                        // under the busy dialog.
                        IError error = await document.Export(fs);
                        return error.ConvertToInteractionTaskResult();
                    },
                Resources.Projects_Export_BusyMessage,
                string.Empty,
                Resources.Projects_Export_Title);
        }

        public static void DisplayExternalChangeDialog(INavigationService navigationService, IDialogService dialogService)
        {
            // The context label comes from the UI entry for the current navigation command, and
            // the product label depends on the installation check.
            string contextItemLabel = ControlsModule.UIProvider.GetUI(navigationService.CurrentLocation.CommandName).Label;
            string productLabel = PowerScadaUtilities.IsPowerScadaInstalled() ? Resources.PowerSCADAEngineeringEnvironment_Label : Resources.TorlerenEngineeringEnvironment_Label;
            // The message is the formatted change text, a blank line, then the dirty prompt; the
            // close button is hidden, and the only command, named OkButton, carries the discard
            // label.
            ConfirmationDialogParameters dialogParameters = new ConfirmationDialogParameters
            {
                Title = Resources.ExternalChangeDetected_Title,
                ConfirmText = string.Format(
                                       Resources.ExternalChangeDetected_Text,
                                       contextItemLabel,
                                       productLabel) + Environment.NewLine + Environment.NewLine + Resources.ExternalChangeDetected_DirtyPrompt,
                IsCloseButtonVisible = false,
                Commands =
                    {
                        new ConfirmationDialogSimpleCommand(
                            "OkButton",
                            Services.Resources.DiscardButton_Label,
                            true)
                    }
            };

            dialogService.DisplayConfirmationSimpleDialog(dialogParameters);
        }

        public static async Task<bool> IsEntityChangeForDocument(EntityChangedEventArgs e, NavigatableViewModelBase viewModel, IEntityDocument document, IAvailableProjectsViewModel availableProjects)
        {
            // Returns true only when the view is not the current location or the action is neither
            // Updated nor Created, and the repository matches the document name ignoring case, and
            // the project is empty or available. For example, a Deleted event for "PLANT" with no
            // project against a document named "Plant" gives true, while an Updated event while
            // the view is current gives false.
            if (!viewModel.IsNavigationHere() ||
                (e.Action != EntityChangedEventAction.Updated && e.Action != EntityChangedEventAction.Created))
            {
                // The project list is fetched only after the name test passes; with a null
                // document the name side is null, which matches only a null RepositoryRef.
                if (string.Equals(
                        e.RepositoryRef,
                        document?.Identity.Name,
                        StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrEmpty(e.Project) || (await availableProjects.GetProjectsAsync()).AvailableProjects.Contains(e.Project)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
