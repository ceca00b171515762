using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JaldeMex.Common.DialogService
{
    /// <summary>A result that also carries a value (the error, the chosen command ...).</summary>
    public class DialogTaskResult<T> : DialogTaskResult
    {
        public DialogTaskResult(DialogTaskResultCode code, string message, T context)
            : base(code, message)
        {
            this.Context = context;
        }

        public DialogTaskResult(DialogTaskResultCode code, string message)
            : this(code, message, default(T))
        {
        }

        public DialogTaskResult(DialogTaskResultCode code)
            : this(code, null, default(T))
        {
        }

        public T Context { get; }
    }

    /// <summary>A button of a confirmation dialog.</summary>
    public class ConfirmationDialogCommand
    {
        public ConfirmationDialogCommand(string id, string text, bool isDefault)
        {
            this.Id = id;
            this.Text = text;
            this.IsDefault = isDefault;
        }

        /// <summary>A button that runs work when pressed, showing the busy message while it runs.</summary>
        public ConfirmationDialogCommand(string id, string text, bool isDefault, string busyMessage, string notificationMessage = null, Func<Task<IDialogTaskResult>> dialogTask = null)
            : this(id, text, isDefault)
        {
            this.BusyMessage = busyMessage;
            this.NotificationMessage = notificationMessage;
            this.ActionMethod = dialogTask;
        }

        public string BusyMessage { get; }

        public string NotificationMessage { get; }

        /// <summary>The work the button runs; the dialog closes when it succeeds.</summary>
        public Func<Task<IDialogTaskResult>> ActionMethod { get; protected set; }

        public string Id { get; }

        public string Text { get; }

        public bool IsDefault { get; }
    }

    /// <summary>A button that closes the dialog with its id.</summary>
    public class ConfirmationDialogSimpleCommand : ConfirmationDialogCommand
    {
        public ConfirmationDialogSimpleCommand(string id, string text, bool isDefault = false)
            : base(id, text, isDefault)
        {
        }
    }

    /// <summary>The Cancel button.</summary>
    public class ConfirmationDialogCancelCommand : ConfirmationDialogCommand
    {
        public ConfirmationDialogCancelCommand()
            : base(DialogResponseButtonText.CancelButton, "Cancel", false)
        {
        }

        public ConfirmationDialogCancelCommand(bool isDefault, string text = "Cancel")
            : base(DialogResponseButtonText.CancelButton, text, isDefault)
        {
        }
    }

    /// <summary>
    /// A question with its buttons. With AutoResponseEnabled, an answer saved under AutoResponseIniSetting in the ini
    /// file is taken without asking.
    /// </summary>
    public class ConfirmationDialogParameters
    {
        public string Title { get; set; }

        public string ConfirmText { get; set; }

        public bool IsCloseButtonVisible { get; set; } = true;

        public bool AutoResponseEnabled { get; set; }

        public string AutoResponseIniSetting { get; set; }

        public string AutoResponseMessage { get; set; }

        public string AutoResponseInformation { get; set; }

        public IList<ConfirmationDialogCommand> Commands { get; } = new List<ConfirmationDialogCommand>();
    }

    /// <summary>What a file dialog starts with; FileName(s) hold the choice afterwards.</summary>
    public class FileDialogParametersEx
    {
        public string Title { get; set; }

        /// <summary>The file types offered: description and pattern (for example "CSV files", "*.csv").</summary>
        public IList<Tuple<string, string>> Filters { get; } = new List<Tuple<string, string>>();

        public string FileName { get; set; }

        public string[] FileNames { get; set; }

        public string InitialDirectory { get; set; }

        public bool MultipleSelection { get; set; }

        /// <summary>Pick a folder instead of a file; the chosen folder comes back in FolderName.</summary>
        public bool IsFolderPicker { get; set; }

        public string FolderName { get; set; }

        public string DefaultDirectory { get; set; }
    }

    /// <summary>The state of a dialog's input.</summary>
    public enum DialogState
    {
        Idle,
        Editable,
        Busy,
    }

    /// <summary>The ids of the standard dialog buttons.</summary>
    public static class DialogName
    {
        public const string OkButton = DialogResponseButtonText.OkButton;
        public const string CancelButton = DialogResponseButtonText.CancelButton;
        public const string YesButton = DialogResponseButtonText.YesButton;
        public const string NoButton = DialogResponseButtonText.NoButton;
        public const string HelpButton = DialogResponseButtonText.HelpButton;
    }

    /// <summary>The dialog shown for confirmation parameters: the question and one button per command.</summary>
    internal sealed class ConfirmationDialog : ModalDialogBase
    {
        private readonly ConfirmationDialogParameters parameters;

        public ConfirmationDialog(ConfirmationDialogParameters parameters)
        {
            this.parameters = parameters;
        }

        public override string Title => this.parameters.Title;

        public override string DefaultResponseButtonId => this.parameters.Commands.FirstOrDefault(c => c.IsDefault)?.Id;

        public override IEnumerable<DialogResponseButton> ResponseButtons =>
            this.parameters.Commands.Select(c => c.ActionMethod == null
                ? new DialogResponseButton(c.Id) { Text = c.Text }
                : new DialogResponseButton(c.Id, async () => (await c.ActionMethod())?.Code != DialogTaskResultCode.Failed) { Text = c.Text }).ToList();

        public override string ToString() => this.parameters.ConfirmText;
    }

    /// <summary>
    /// A dialog whose button actions can do long work: DoWorkAsync shows the busy message while the work runs and,
    /// when it fails, the notification message.
    /// </summary>
    public abstract class BusyModalDialogBase : ModalDialogBase
    {
        private bool isBusy;
        private string busyMessage;
        private string notificationMessage;

        protected BusyModalDialogBase(bool enableProgress = false, bool isCloseButtonVisible = false)
        {
            this.EnableProgress = enableProgress;
            this.IsCloseButtonVisible = isCloseButtonVisible;
        }

        /// <summary>The dialog shows a Close button besides its response buttons.</summary>
        public bool IsCloseButtonVisible { get; }

        public bool EnableProgress { get; }

        /// <summary>The dialog closes by itself when a response handler reports success.</summary>
        public bool AutoCloseDialog { get; set; }

        public DialogState State
        {
            get => this.state;
            set => this.SetProperty(ref this.state, value);
        }

        private DialogState state;

        public bool IsWorking
        {
            get => this.isBusy;
            private set => this.SetProperty(ref this.isBusy, value);
        }

        public string BusyMessage
        {
            get => this.busyMessage;
            private set => this.SetProperty(ref this.busyMessage, value);
        }

        public string NotificationMessage
        {
            get => this.notificationMessage;
            private set => this.SetProperty(ref this.notificationMessage, value);
        }

        public IDialogTaskResult Result { get; private set; }

        /// <summary>Runs the work; true when it succeeded.</summary>
        protected async Task<bool> DoWorkAsync(string busyMessage, string notificationMessage, Func<Task<IDialogTaskResult>> work)
        {
            this.BusyMessage = busyMessage;
            this.NotificationMessage = null;
            this.IsWorking = true;
            try
            {
                this.Result = await work();
            }
            finally
            {
                this.IsWorking = false;
            }

            var success = this.Result == null || this.Result.Code == DialogTaskResultCode.Success;
            if (!success)
            {
                this.NotificationMessage = string.IsNullOrEmpty(notificationMessage) ? this.Result.Message : notificationMessage;
            }

            return success;
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(propertyName);
        }
    }
}
