using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace JaldeMex.Common.DialogService
{
    /// <summary>The ids of the standard response buttons; a modal dialog returns the id of the button that closed it.</summary>
    public static class DialogResponseButtonText
    {
        public const string OkButton = "OkButton";
        public const string CancelButton = "CancelButton";
        public const string YesButton = "YesButton";
        public const string NoButton = "NoButton";
        public const string HelpButton = "HelpButton";
        public const string CloseButton = "CloseButton";
    }

    /// <summary>
    /// One button of a modal dialog. Its action runs on click; the dialog closes unless the action returns false.
    /// IsEnabledProperty/IsVisibleProperty name a bool property of the dialog the button follows.
    /// </summary>
    public class DialogResponseButton
    {
        public DialogResponseButton(string id, Func<bool> clickAction = null)
        {
            this.Id = id;
            this.Action = clickAction;
            this.Text = id.EndsWith("Button", StringComparison.Ordinal) ? id.Substring(0, id.Length - "Button".Length) : id;
        }

        /// <summary>A button whose action runs asynchronously; the dialog closes when it reports true.</summary>
        public DialogResponseButton(string id, Func<Task<bool>> asyncAction)
            : this(id)
        {
            this.AsyncAction = asyncAction;
        }

        public Func<Task<bool>> AsyncAction { get; }

        public string Id { get; }

        public Func<bool> Action { get; }

        public string Text { get; set; }

        public string IsEnabledProperty { get; set; }

        public string IsVisibleProperty { get; set; }

        public bool IsLeftAligned { get; set; }
    }

    public interface INotificationModalDialog : INotifyPropertyChanged
    {
        string Title { get; }

        IEnumerable<DialogResponseButton> ResponseButtons { get; }

        event EventHandler<string> CloseRequested;
    }

    /// <summary>
    /// The view model of a modal dialog; the dialog service shows it with the DataTemplate of its type and
    /// its response buttons below.
    /// </summary>
    public abstract class ModalDialogBase : INotificationModalDialog
    {
        private ICommand closeCommand;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<string> CloseRequested;

        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;

        public double MinWidth { get; set; }

        public double MinHeight { get; set; }

        public double MaxWidth { get; set; } = double.PositiveInfinity;

        public virtual bool CanResize => false;

        public virtual SizeToContent SizeToContent => SizeToContent.WidthAndHeight;

        public virtual string Title => string.Empty;

        public virtual string DefaultResponseButtonId => null;

        /// <summary>The button that is the default while the notification buttons are shown.</summary>
        public virtual string DefaultNotificationResponseButtonId => null;

        /// <summary>Called once the dialog's window has been shown.</summary>
        public virtual void OnDialogShown()
        {
        }

        public virtual IEnumerable<DialogResponseButton> ResponseButtons => new[] { new DialogResponseButton(DialogResponseButtonText.OkButton) };

        public virtual IEnumerable<DialogResponseButton> NotificationResponseButtons => new[] { new DialogResponseButton(DialogResponseButtonText.CloseButton) };

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Closes the dialog as with the Close button.</summary>
        public ICommand CloseCommand => this.closeCommand ?? (this.closeCommand = new JaldeMex.Common.Util.RelayCommand(() => this.OnCloseDialog(DialogResponseButtonText.CloseButton)));

        /// <summary>Closes the dialog as if the button with this id had been pressed.</summary>
        protected void OnCloseDialog(string responseButtonId)
        {
            this.CloseRequested?.Invoke(this, responseButtonId);
        }
    }

    public class NotificationDialogParameters
    {
        public string Title { get; set; }

        public string Text { get; set; }
    }

    public enum DialogTaskResultCode
    {
        Success,
        Warning,
        Failed,
        Cancelled,
        Ok = Success,
        Succeeded = Success,
        Failure = Failed,
        Error = Failed,
    }

    public interface IDialogTaskResult
    {
        DialogTaskResultCode Code { get; }

        string Message { get; }

        DialogTaskResultCode ResultCode { get; }

        string ErrorMessage { get; }
    }

    public class DialogTaskResult : IDialogTaskResult
    {
        public DialogTaskResult()
            : this(DialogTaskResultCode.Success, null)
        {
        }

        public DialogTaskResult(DialogTaskResultCode code)
            : this(code, null)
        {
        }

        public DialogTaskResult(DialogTaskResultCode code, string message)
        {
            this.Code = code;
            this.Message = message;
        }

        public DialogTaskResultCode Code { get; }

        public string Message { get; }

        public DialogTaskResultCode ResultCode => this.Code;

        public string ErrorMessage => this.Message;
    }

    public interface IDialogService
    {
        /// <summary>Makes dialogs shown until the result is disposed owned by that window.</summary>
        IDisposable SetOwner(IntPtr owner);

        /// <summary>Shows the dialog modally; returns the id of the button that closed it.</summary>
        string DisplayModalDialog(INotificationModalDialog dialog);

        /// <summary>Runs the work, showing a busy dialog while it lasts longer than a moment; returns its result.</summary>
        IDialogTaskResult ShowIfBusyDialog(Func<Task<IDialogTaskResult>> workFunc, string busyMessage, string notificationMessage, string title, bool cancellable = false);

        void DisplayNotificationDialog(NotificationDialogParameters parameters);

        /// <summary>Asks the question; the result's Context is the id of the chosen command.</summary>
        IDialogTaskResult DisplayConfirmationDialog(ConfirmationDialogParameters parameters);

        /// <summary>Asks the question and returns the id of the chosen command.</summary>
        string DisplayConfirmationSimpleDialog(ConfirmationDialogParameters parameters);

        bool DisplayFileOpenDialog(FileDialogParametersEx parameters);

        bool DisplayFileSaveDialog(FileDialogParametersEx parameters);
    }

    public static class DialogServiceExtensions
    {
        /// <summary>
        /// As <see cref="IDialogService.ShowIfBusyDialog"/>; with closeOnCompletion false the dialog is not done when the
        /// work is: a result that is not a success then shows its own message (unless a notification message was given).
        /// </summary>
        public static IDialogTaskResult ShowIfBusyDialog(this IDialogService dialogService, Func<Task<IDialogTaskResult>> workFunc, string busyMessage, string notificationMessage, string title, bool cancellable = false, bool closeOnCompletion = true)
        {
            var result = dialogService.ShowIfBusyDialog(workFunc, busyMessage, notificationMessage, title, cancellable);
            if (!closeOnCompletion && string.IsNullOrEmpty(notificationMessage) && result != null && result.Code != DialogTaskResultCode.Success && !string.IsNullOrEmpty(result.Message))
            {
                dialogService.DisplayNotificationDialog(new NotificationDialogParameters { Title = title, Text = result.Message });
            }

            return result;
        }
    }

    public static class DialogServiceFactory
    {
        public static IDialogService Create() => new WpfDialogService();

        /// <summary>A dialog service whose confirmations answer themselves from [autoResponseSection] of the ini file when set there.</summary>
        public static IDialogService Create(JaldeMex.Common.IniFile.IIniFile iniFile, string autoResponseSection) => new WpfDialogService(iniFile, autoResponseSection);
    }
}
