/*
 * Base view model for a collapsible tab strip. It holds an observable list of tab items and keeps
 * at most one of them flagged as selected by clearing IsSelected on the old selection and setting
 * it on the new one. It also exposes bindable state for orientation, collapse and an upload status
 * indicator. Two commands flip IsCollapsed and ShowUploadStatus through virtual handlers that
 * subclasses may override. App and the IShowContent service are resolved from View, so View must
 * be assigned before ShowContentService is first read.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ArchestrA.Visualization.Client.Application;
    using ArchestrA.Visualization.Client.Application.View;
    using ArchestrA.Visualization.Controls;
    using Common.Util;

    public abstract class ExpandableTabControlViewModel : ViewModelBase
    {
        /// <summary>
        /// An ObservableCollection, so that bound views see tabs being added or removed; Items
        /// hands out this same instance.
        /// </summary>
        private readonly IList<IExpandableTabControlItem> items;
        private Orientation orientation;
        private IExpandableTabControlItem selectedItem;
        private ICommand onToggleExpandedCommand;
        private ICommand onUploadStatusCommand;
        private IShowContent showContentService;
        private bool isCollapsed;
        private bool showUploadStatus;
        private bool highlightUploadStatusBackground;
        private StepStatus uploadStatus;
        private string uploadStatusText;

        protected ExpandableTabControlViewModel()
        {
            this.items = new ObservableCollection<IExpandableTabControlItem>();
        }

        public IExpandableTabControlItem SelectedItem
        {
            get
            {
                return this.selectedItem;
            }

            set
            {
                // Returning early on an unchanged value avoids toggling IsSelected on the same
                // item and raising a redundant change notification.
                if (this.SelectedItem == value)
                {
                    return;
                }

                // The previous item is deselected before the new one is flagged. Assigning null
                // clears the selection entirely.
                if (this.selectedItem != null)
                {
                    this.selectedItem.IsSelected = false;
                }

                this.selectedItem = value;

                if (this.selectedItem != null)
                {
                    this.selectedItem.IsSelected = true;
                }

                // Raised by hand because the IsSelected side effects above do not fit a plain
                // SetProperty call.
                this.OnPropertyChanged("SelectedItem");
            }
        }

        public Orientation Orientation
        {
            get
            {
                return this.orientation;
            }

            set
            {
                this.SetProperty(ref this.orientation, value, "Orientation");
            }
        }

        public bool IsCollapsed
        {
            get
            {
                return this.isCollapsed;
            }

            set
            {
                this.SetProperty(ref this.isCollapsed, value, "IsCollapsed");
            }
        }

        public ICommand OnToggleExpandedCommand
        {
            get
            {
                return RelayCommand.Create(ref this.onToggleExpandedCommand, this.OnToggleExpanded);
            }
        }

        public ICommand OnUploadStatusCommand
        {
            get
            {
                return RelayCommand.Create(ref this.onUploadStatusCommand, this.OnUploadStatus);
            }
        }

        public bool ShowUploadStatus
        {
            get
            {
                return this.showUploadStatus;
            }

            set
            {
                this.SetProperty(ref this.showUploadStatus, value, "ShowUploadStatus");
            }
        }

        public bool HighlightUploadStatusBackground
        {
            get
            {
                return this.highlightUploadStatusBackground;
            }

            set
            {
                this.SetProperty(ref this.highlightUploadStatusBackground, value, "HighlightUploadStatusBackground");
            }
        }

        public StepStatus UploadStatus
        {
            get
            {
                return this.uploadStatus;
            }

            set
            {
                this.SetProperty(ref this.uploadStatus, value, "UploadStatus");
            }
        }

        public string UploadStatusText
        {
            get
            {
                return this.uploadStatusText;
            }

            set
            {
                this.SetProperty(ref this.uploadStatusText, value, "UploadStatusText");
            }
        }

        public FrameworkElement View { get; set; }

        public ICollection<IExpandableTabControlItem> Items
        {
            get { return this.items; }
        }

        /// <summary>
        /// Resolved again on every read from View, so it depends on View having been assigned.
        /// </summary>
        protected App App
        {
            get { return App.GetApp(this.View); }
        }

        protected IShowContent ShowContentService
        {
            get
            {
                // Only a non-null lookup result is kept. A null result is looked up again on the
                // next access.
                if (this.showContentService == null)
                {
                    this.showContentService = (IShowContent)this.App.GetService(typeof(IShowContent));
                }

                return this.showContentService;
            }
        }

        /// <summary>
        /// An override that does not call this base method leaves IsCollapsed unchanged.
        /// </summary>
        protected virtual void OnToggleExpanded()
        {
            this.IsCollapsed = !this.IsCollapsed;
        }

        /// <summary>
        /// Only the visibility flag is flipped; UploadStatus and UploadStatusText keep their
        /// values.
        /// </summary>
        protected virtual void OnUploadStatus()
        {
            this.ShowUploadStatus = !this.ShowUploadStatus;
        }
    }
}
