/*
 * Registers as an extension and passes each dialog call, with its arguments and result, unchanged
 * to one inner dialog service. The factory chooses that inner service from the INI file exposed by
 * the Torleren INI file service and the "IDE.Interaction.AutoResponse" key. The inner service is
 * fixed at construction, so every call on one proxy instance goes to the same implementation.
 */
using System;
using System.Threading.Tasks;

using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.DialogService;

using ArchestrA.Visualization.Client.Application;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Forwards every IDialogService call to a service built from the Torleren INI file.
    /// </summary>
    internal sealed class DialogServiceProxy : IDialogService, IExtension
    {
        private readonly IDialogService service;

        public DialogServiceProxy(ITorlerenIniFileService iniFileService)
        {
            // The field is readonly and is set only here, so a later change to the INI setting
            // does not affect a proxy that already exists.
            service = DialogServiceFactory.Create(iniFileService.IniFile, "IDE.Interaction.AutoResponse");
        }

        public string ExtensionTypeName
        {
            get { return "DialogServiceProxy"; }
        }

        public string DisplayModalDialog(INotificationModalDialog dialog)
        {
            return service.DisplayModalDialog(dialog);
        }

        /// <summary>
        /// A caller that holds this class directly and omits cancellable gets false, because C#
        /// takes optional defaults from the declared type used at the call.
        /// </summary>
        public IDialogTaskResult ShowIfBusyDialog(Func<Task<IDialogTaskResult>> workFunc, string busyMessage, string notificationMessage, string title, bool cancellable = false)
        {
            return service.ShowIfBusyDialog(workFunc, busyMessage, notificationMessage, title, cancellable);
        }

        public IDialogTaskResult DisplayConfirmationDialog(ConfirmationDialogParameters parameters)
        {
            return service.DisplayConfirmationDialog(parameters);
        }

        public string DisplayConfirmationSimpleDialog(ConfirmationDialogParameters parameters)
        {
            return service.DisplayConfirmationSimpleDialog(parameters);
        }

        public void DisplayNotificationDialog(NotificationDialogParameters parameters)
        {
            service.DisplayNotificationDialog(parameters);
        }

        public bool DisplayFileOpenDialog(FileDialogParametersEx parameters)
        {
            return service.DisplayFileOpenDialog(parameters);
        }

        public bool DisplayFileSaveDialog(FileDialogParametersEx parameters)
        {
            return service.DisplayFileSaveDialog(parameters);
        }

        public IDisposable SetOwner(IntPtr owner)
        {
            return service.SetOwner(owner);
        }
    }
}
