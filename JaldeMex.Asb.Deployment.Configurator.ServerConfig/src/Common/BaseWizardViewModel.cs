/*
 * Holds the shared page navigation, progress and service-status logic for a multi-page wizard view
 * model that WPF binds to. Derived classes supply the step titles, the per-page selection flags
 * and the service name. The Next and Previous commands call ChangePageIndex, which lets SkipPages
 * adjust the target. The SelectedPageIndex setter then asks OnPageChanging, updates the
 * IsPageSelected flags, raises change notifications and recomputes Progress. CheckServiceStatus
 * combines whether ServiceHelper reports the named service as started with the stored Status and
 * with whether Initialize, rather than LoadFeature, has run. Validation through
 * INotifyDataErrorInfo reports no errors unless a derived class overrides it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Torleren.Configurator.OpcUaServer;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1201:ElementsMustAppearInTheCorrectOrder", Justification = "Break class into multiple self-contained regions for readability")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1202:ElementsMustBeOrderedByAccess", Justification = "Break class into multiple self-contained regions for readability")]
    public abstract class BaseWizardViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private int selectedPageIndex;
        private DelegateCommand previousPageCommand;
        private DelegateCommand nextPageCommand;
        /// <summary>
        /// Cached percentage and per-page step. progressInterval is computed only by the Progress
        /// getter while progress is 0, and UpdatePageButtonsStatus reads the field directly.
        /// </summary>
        private int progress;
        private double progressInterval;
        private bool enableConfigurationOptions;
        private string configStepExplainFinishText;

        public abstract ObservableCollection<string> Steps { get; }

        public abstract ObservableCollection<bool> IsPageSelected { get; }
        
        protected abstract string ServiceName { get; }

        /// <summary>
        /// Reloads the model without setting IsInitialized, so CheckServiceStatus keeps treating a
        /// stopped service as a warning until Initialize has run.
        /// </summary>
        public void LoadFeature()
        {
            InitializeModel();
        }

        public void Initialize()
        {
            InitializeModel();
            this.IsInitialized = true;
        }

        protected abstract void InitializeModel();

        protected abstract void LogServiceStatusWarning();
        
        public StatusEnum Status { get; protected set; }

        protected BaseWizardViewModel(IWWFeatureLogger logger)
        {
            this.Logger = logger;
            this.IsInitialized = false;
        }

        protected IWWFeatureLogger Logger { get; set; }

        /// <summary>
        /// Hook run before the page index changes. nextPage is true only when the new index is
        /// greater than the current one, so setting the same index passes false. Returning false
        /// cancels the change and raises no notification.
        /// </summary>
        protected virtual bool OnPageChanging(bool nextPage)
        {
            return true;
        }

        public int Progress
        {
            get
            {
                // A zero progress triggers lazy setup. With 4 steps the interval is 100 / 5 = 20
                // and the first progress is 20. With 2 steps, 33.33 rounds to 33.
                if (this.progress == 0)
                {
                    this.progressInterval = 100.0 / (Steps.Count + 1);
                    this.progress = Convert.ToInt32(this.progressInterval);
                }

                return this.progress;
            }

            set
            {
                this.progress = value;
                this.OnPropertyChanged("Progress");
            }
        }

        public void ChangePageIndex(bool nextPage)
        {
            // There is no bounds check here: the commands' CanExecute keeps a single step within
            // 0..PageCount-1, but an override of SkipPages can return any index.
            int newPageIndex = nextPage ? this.SelectedPageIndex + 1 : this.SelectedPageIndex - 1;

            newPageIndex = this.SkipPages(newPageIndex, nextPage);

            this.SelectedPageIndex = newPageIndex;
        }

        public virtual int SelectedPageIndex
        {
            get
            {
                return selectedPageIndex;
            }

            set
            {
                if (!this.OnPageChanging(this.selectedPageIndex < value))
                {
                    return;
                }

                this.selectedPageIndex = value;
                this.OnPropertyChanged("SelectedPageIndex");

                // Only the flag at the new index becomes true. An index outside the collection
                // leaves every flag false.
                for (int i = 0; i < this.PageCount; i++)
                {
                    this.IsPageSelected[i] = i == value;
                }

                this.UpdatePageButtonsStatus();
            }
        }

        public virtual int PageCount
        {
            get { return this.IsPageSelected.Count; }
        }

        public virtual ICommand PreviousPageCommand
        {
            get
            {
                // Created once on first read and cached, so bindings reuse one command. Its
                // enabled state is re-read from the current index each time CanExecute is asked.
                return this.previousPageCommand ??= new DelegateCommand(
                        p =>
                        {
                            this.ChangePageIndex(false);
                        },
                        p =>
                        {
                            return this.CanExecutePreviousPageCommand;
                        });
            }
        }

        public virtual ICommand NextPageCommand
        {
            get
            {
                return this.nextPageCommand ??= new DelegateCommand(
                        p =>
                        {
                            this.ChangePageIndex(true);
                        },
                        p =>
                        {
                            return this.CanExecuteNextPageCommand;
                        });
            }
        }

        private bool CanExecutePreviousPageCommand
        {
            get
            {
                return this.SelectedPageIndex > 0;
            }
        }

        private bool CanExecuteNextPageCommand
        {
            get
            {
                return this.SelectedPageIndex < this.PageCount - 1;
            }
        }

        public virtual bool EnableConfigurationOptions
        {
            get
            {
                return this.enableConfigurationOptions;
            }

            set
            {
                this.enableConfigurationOptions = value;
                this.OnPropertyChanged("EnableConfigurationOptions");
            }
        }

        public virtual string ConfigStepExplainFinishText
        {
            get
            {
                return this.configStepExplainFinishText;
            }

            set
            {
                this.configStepExplainFinishText = value;
                this.OnPropertyChanged("ConfigStepExplainFinishText");
            }
        }

        private bool IsInitialized
        {
            get; set;
        }

        /// <summary>
        /// Each read queries ServiceHelper again and calls LogServiceStatusWarning every time it
        /// returns Warning.
        /// </summary>
        protected StatusEnum CheckServiceStatus
        {
            get
            {
                // Without a service name there is nothing to query, so the result is
                // NotConfigured.
                if (!string.IsNullOrEmpty(this.ServiceName))
                {
                    bool isStarted = ServiceHelper.IsServiceStarted(this.ServiceName);
                    if (!this.IsInitialized && !isStarted)
                    {
                        this.LogServiceStatusWarning();
                        return StatusEnum.Warning;
                    }

                    // After Initialize, a stopped service turns only a Configured status into
                    // Warning; any other stored Status is returned unchanged.
                    if (!isStarted)
                    {
                        if (this.Status == StatusEnum.Configured)
                        {
                            this.LogServiceStatusWarning();
                            return StatusEnum.Warning;
                        }
                        else
                        {
                            return this.Status;
                        }
                    }
                    else
                    {
                        return StatusEnum.Configured;
                    }
                }

                return StatusEnum.NotConfigured;
            }
        }

        protected virtual int SkipPages(int pageIndex, bool nextPage)
        {
            return pageIndex;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called in a property's setter to notify other code that it has changed.
        /// </summary>
        /// <param name="info">Name of the changed property.</param>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "CallerMemberName works this way")]
        protected virtual void OnPropertyChanged([CallerMemberName] string info = null)
        {
            // Copied to a local so that a handler removed on another thread between the null check
            // and the call cannot lead to invoking null.
            var pc = PropertyChanged;
            if (pc != null)
            {
                pc(this, new PropertyChangedEventArgs(info));
            }

            return;
        }

        private void UpdatePageButtonsStatus()
        {
            // Progress is (index + 1) times the interval. With an interval of 20, page index 2
            // gives 60.
            this.Progress = Convert.ToInt32((this.SelectedPageIndex + 1) * this.progressInterval);
        }

        #region INotifyDataErrorInfo Members

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
        {
            // The accessors store nothing, so handlers are never kept and the event never fires.
            // Together with HasErrors false and an empty GetErrors, bindings see no validation
            // errors.
            add
            {
            }

            remove
            {
            }
        }

        public virtual bool HasErrors
        {
            get { return false; }
        }

        public virtual IEnumerable GetErrors(string propertyName)
        {
            return new List<string>();
        }
        #endregion

        protected void LogMessage(string longMessage, string shortMessage, string action, string messageType)
        {
            // The constructor does not check its logger, so a null one makes messages drop
            // silently here.
            if (this.Logger != null)
            {
                this.Logger.WriteLine(longMessage, shortMessage, action, messageType);
            }
        }
    }
}
