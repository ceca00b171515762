/*
 * Opens a project's graphic through the IGraphicsEditor service taken from the service provider,
 * and shows a notification dialog when the result is anything other than Success. The message is
 * one format for a modal-dialog error and another for every other failure. Both formats receive
 * the project and the graphic. The dialog title depends on whether PowerScada is installed.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Language;
using JaldeMex.Graphics.Common;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    internal static class AigHelper
    {
        public static async Task OpenEditor(string project, string graphic, IServiceProvider serviceProvider)
        {
            // The editor is resolved and opened inside Task.Run, so the caller's thread is not
            // held while it launches. The result comes back through the await.
            var openEditorResult = await Task.Run(() =>
            {
                var graphicsEditor = (IGraphicsEditor) serviceProvider.GetService(typeof(IGraphicsEditor));
                return graphicsEditor.OpenEditor(project, graphic);
            });

            if (openEditorResult != OpenEditorResult.Success)
            {
                var engineerEnvironmentDisplayName = PowerScadaUtilities.IsPowerScadaInstalled()
                    ? Resources.PowerSCADAEngineeringEnvironment_Label
                    : Resources.TorlerenEngineeringEnvironment_Label;

                string msg;
                // Only ModalDialogError gets its own message; any other non-Success result falls
                // to the general error text.
                if (openEditorResult == OpenEditorResult.ModalDialogError)
                {
                    msg = string.Format(CultureInfo.CurrentCulture, Resources.Browse_OpenIndustrialGraphic_ModalDialogError, project, graphic);
                }
                else
                {
                    msg = string.Format(CultureInfo.CurrentCulture, Resources.Browse_OpenIndustrialGraphic_Error, project, graphic);
                }

                // Brings this process's main window to the foreground before the dialog is shown.
                NativeMethods.SetForegroundWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
                var dialogService = (IDialogService) serviceProvider.GetService(typeof(IDialogService));
                NotificationHelper.DisplayNotificationDialog(dialogService, msg, engineerEnvironmentDisplayName);
            }
        }
    }
}
