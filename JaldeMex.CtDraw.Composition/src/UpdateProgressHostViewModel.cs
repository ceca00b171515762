/*
 * Backs a progress window that shows a title, the current project name and two progress bars, and
 * passes itself to workers as IUpdateProgressHost. CancelCommand only sets the isInterrupted flag,
 * which the worker must poll through IsInterrupted. Dispose raises RequestClosing so whoever shows
 * the window can close it. SetHostWindow records the window handle, which workers read back
 * through HostWindow.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace JaldeMex.CtDraw.Composition
{
    public sealed class UpdateProgressHostViewModel : INotifyPropertyChanged, IUpdateProgressHost, IDisposable
    {
        private readonly ICommand cancelCommand;

        private bool isInterrupted;

        /// <summary>
        /// Stays IntPtr.Zero until SetHostWindow is called.
        /// </summary>
        private IntPtr hostWindow = IntPtr.Zero;

        private string projectName = string.Empty;

        public UpdateProgressHostViewModel(string title, ProgressViewModel primary, ProgressViewModel secondary)
        {
            Title = title;
            PrimaryProgress = primary;
            SecondaryProgress = secondary;
            this.isInterrupted = false;
            // The field is still null at this point, so Create builds a new command; with no
            // predicate it is always enabled. Once isInterrupted is set, nothing here clears it.
            this.cancelCommand = RelayCommand.Create(ref this.cancelCommand, () => { this.isInterrupted = true; });
        }

        public event EventHandler RequestClosing;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set only in the constructor, so it raises no change notification.
        /// </summary>
        public string Title { get; private set; }

        public string ProjectName
        {
            get
            {
                return this.projectName;
            }
            set
            {
                if (this.projectName != value)
                {
                    this.projectName = value;
                    OnPropertyChanged();
                }
            }
        }

        public ProgressViewModel PrimaryProgress { get; private set; }

        public ProgressViewModel SecondaryProgress { get; private set; }

        public ICommand CancelCommand
        {
            get
            {
                return this.cancelCommand;
            }
        }

        IProgress IUpdateProgressHost.PrimaryProgress
        {
            get
            {
                return PrimaryProgress;
            }
        }

        IProgress IUpdateProgressHost.SecondaryProgress
        {
            get
            {
                return SecondaryProgress;
            }
        }

        bool IUpdateProgressHost.IsInterrupted
        {
            get
            {
                return this.isInterrupted;
            }
        }

        IntPtr IUpdateProgressHost.HostWindow
        {
            get
            {
                return this.hostWindow;
            }
        }

        void IUpdateProgressHost.SetProject(string projectName)
        {
            ProjectName = projectName;
        }

        /// <summary>
        /// Raises RequestClosing on every call; actually closing the window is left to the
        /// listener.
        /// </summary>
        public void Dispose()
        {
            OnRequestClosing();
        }

        public void SetHostWindow(IntPtr hostWindow)
        {
            this.hostWindow = hostWindow;
        }

        private void OnRequestClosing()
        {
            this.RequestClosing?.Invoke(this, EventArgs.Empty);
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
