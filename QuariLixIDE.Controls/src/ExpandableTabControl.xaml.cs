/*
 * A tab control whose header strip collapses to a thin row or expands to a resizable height. In
 * horizontal orientation, the first Loaded event takes over row 2 and the splitter at child index
 * 1 of the ancestor grid. From then on, IsCollapsed changes swap that row between a remembered
 * expanded height and the collapsed strip. Clicks on header items toggle or expand the control.
 * The expanded height starts from application settings and is written back after each splitter
 * drag. Vertical orientation skips the grid changes and uses its own view model.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Threading;
    using ActiproSoftware.Windows.Media;
    using ArchestrA.Visualization.Client.Application.View;

    /// <summary>
    /// ExpandableTabControl
    /// </summary>
    public partial class ExpandableTabControl : UserControl
    {
        #region Constants

        /// <summary>
        /// Row height while collapsed, and also the row's starting height on first load.
        /// </summary>
        private const double InitialCollapsedPopupHeight = 30d;

        #endregion

        #region Fields

        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(ExpandableTabControl), new UIPropertyMetadata(Orientation.Horizontal));
        /// <summary>
        /// Defaults to true, so the control starts collapsed; every change runs
        /// OnIsCollapsedChanged.
        /// </summary>
        public static readonly DependencyProperty IsCollapsedProperty = DependencyProperty.Register("IsCollapsed", typeof(bool), typeof(ExpandableTabControl), new UIPropertyMetadata(true, OnIsCollapsedChanged));

        private RowDefinition expandableTabControlRowDefinition;
        private GridSplitter expandedGridSplitter;
        /// <summary>
        /// Lets layout setup and view-model assignment run once, while the header hookup below
        /// repeats on every Loaded.
        /// </summary>
        private bool firstLoad = true;
        private ListBox headersListBox;
        /// <summary>
        /// Remembered expanded height, read from settings at construction and refreshed on each
        /// collapse so expanding restores the last size.
        /// </summary>
        private GridLength tabContentsGridLength = new GridLength(Properties.Settings.Default.BottomExpandableTabControlHeight);

        #endregion

        #region Constructors and Destructors

        public ExpandableTabControl()
        {
            InitializeComponent();

            this.Loaded += this.OnLoaded;
        }

        #endregion

        #region Public Properties

        public Orientation Orientation
        {
            get
            {
                return (Orientation)GetValue(OrientationProperty);
            }

            set
            {
                SetValue(OrientationProperty, value);
            }
        }

        public bool IsCollapsed
        {
            get
            {
                return (bool)GetValue(IsCollapsedProperty);
            }

            set
            {
                SetValue(IsCollapsedProperty, value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing until UpdateDynamicLayoutHeight has found both the row and the splitter, so
        /// vertical controls ignore collapse changes. On collapse, the current height is saved and
        /// MinHeight is cleared first, because a minimum of 75 would otherwise keep the row from
        /// shrinking to 30. On expand, a saved height of 250 is restored as 250, and a saved value
        /// below 75 is held at 75 by the new minimum.
        /// </summary>
        private static void OnIsCollapsedChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var expandableTabControl = dependencyObject as ExpandableTabControl;

            if (expandableTabControl == null || expandableTabControl.expandableTabControlRowDefinition == null || expandableTabControl.expandedGridSplitter == null)
            {
                return;
            }

            if ((bool)dependencyPropertyChangedEventArgs.NewValue)
            {
                expandableTabControl.tabContentsGridLength = expandableTabControl.expandableTabControlRowDefinition.Height;
                expandableTabControl.expandableTabControlRowDefinition.MinHeight = 0d;
                expandableTabControl.expandableTabControlRowDefinition.Height = new GridLength(InitialCollapsedPopupHeight);
                expandableTabControl.expandedGridSplitter.Visibility = Visibility.Collapsed;
            }
            else
            {
                expandableTabControl.expandedGridSplitter.Visibility = Visibility.Visible;

                expandableTabControl.expandableTabControlRowDefinition.Height = expandableTabControl.tabContentsGridLength;
                expandableTabControl.expandableTabControlRowDefinition.MinHeight = 75d;
            }
        }

        /// <summary>
        /// Horizontal controls take a shared view model from the app's service container and hand
        /// it this view; vertical controls create their own.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (this.firstLoad)
            {
                this.firstLoad = false;
                this.UpdateDynamicLayoutHeight();

                if (this.Orientation == Orientation.Vertical)
                {
                    this.DataContext = new RightExpandableTabControlViewModel(this);
                }
                else
                {
                    var viewModel = (BottomExpandableTabControlViewModel)ArchestrA.Visualization.Client.Application.View.App.GetApp(this).GetService(typeof(BottomExpandableTabControlViewModel));
                    viewModel.View = this;
                    this.DataContext = viewModel;
                }
            }

            // Detaches handlers from the previously found list box before looking it up again, so
            // a repeated Loaded does not leave duplicate subscriptions on the same containers.
            if (this.headersListBox != null)
            {
                ((INotifyCollectionChanged)this.headersListBox.Items).CollectionChanged -= this.OnCollectionChanged;
                foreach (var industryBoardItem in this.headersListBox.Items)
                {
                    var listBoxItem = (ListBoxItem)this.headersListBox.ItemContainerGenerator.ContainerFromItem(industryBoardItem);
                    listBoxItem.PreviewMouseLeftButtonDown -= this.ContainerOnPreviewMouseLeftButtonUp;
                }
            }

            // Looks up the named list box in the control's template.
            this.headersListBox = (ListBox)this.Template.FindName("headersListBox", this);
            foreach (var industryBoardItem in this.headersListBox.Items)
            {
                var listBoxItem = (ListBoxItem)this.headersListBox.ItemContainerGenerator.ContainerFromItem(industryBoardItem);
                listBoxItem.PreviewMouseLeftButtonDown += this.ContainerOnPreviewMouseLeftButtonUp;
            }

            ((INotifyCollectionChanged)this.headersListBox.Items).CollectionChanged += this.OnCollectionChanged;
        }

        /// <summary>
        /// Containers of removed items lose the click handler. Containers for added items may not
        /// exist yet, so hooking them is deferred to Loaded priority. There, removing before adding
        /// keeps exactly one subscription per container.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var boardItem in e.OldItems)
                {
                    var listBoxItem = (ListBoxItem)this.headersListBox.ItemContainerGenerator.ContainerFromItem(boardItem);
                    if (listBoxItem != null)
                    {
                        listBoxItem.PreviewMouseLeftButtonDown -= this.ContainerOnPreviewMouseLeftButtonUp;
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var boardItem in e.NewItems)
                {
                    var addedItem = boardItem;
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    {
                        var listBoxItem = (ListBoxItem)this.headersListBox.ItemContainerGenerator.ContainerFromItem(addedItem);
                        if (listBoxItem != null)
                        {
                            listBoxItem.PreviewMouseLeftButtonDown -= this.ContainerOnPreviewMouseLeftButtonUp;
                            listBoxItem.PreviewMouseLeftButtonDown += this.ContainerOnPreviewMouseLeftButtonUp;
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Attached to PreviewMouseLeftButtonDown, which fires before the list box changes its
        /// selection. So IsSelected reflects the state before the click: clicking the selected
        /// header toggles collapse, while clicking another header while collapsed only expands.
        /// </summary>
        private void ContainerOnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            var listBoxItem = sender as ListBoxItem;
            if (listBoxItem == null)
            {
                return;
            }

            if (listBoxItem.IsSelected)
            {
                this.IsCollapsed = !this.IsCollapsed;
            }
            else if (this.IsCollapsed)
            {
                this.IsCollapsed = false;
            }
        }

        /// <summary>
        /// Needs an ancestor grid with at least three rows, with the splitter as its second child;
        /// when either is missing it returns early and leaves the fields null, which disables
        /// OnIsCollapsedChanged.
        /// </summary>
        private void UpdateDynamicLayoutHeight()
        {
            if (this.Orientation == Orientation.Vertical)
            {
                return;
            }

            var parentGrid = VisualTreeHelperExtended.GetAncestor<Grid>(this);

            if (parentGrid.RowDefinitions.Count < 3)
            {
                return;
            }

            this.expandableTabControlRowDefinition = parentGrid.RowDefinitions[2];
            this.expandableTabControlRowDefinition.Height = new GridLength(InitialCollapsedPopupHeight);
            // Row 0 takes all remaining space, so the tab row's height changes come out of it.
            parentGrid.RowDefinitions[0].Height = new GridLength(1d, GridUnitType.Star);

            if (parentGrid.Children.Count < 2)
            {
                return;
            }

            this.expandedGridSplitter = parentGrid.Children[1] as GridSplitter;

            if (this.expandedGridSplitter == null)
            {
                return;
            }

            // The splitter starts hidden because IsCollapsed defaults to true; it is shown again
            // only on expand.
            this.expandedGridSplitter.Height = 5d;
            this.expandedGridSplitter.DragCompleted += this.ExpandedGridSplitterOnDragCompleted;
            this.expandedGridSplitter.ClearValue(BackgroundProperty);
            this.expandedGridSplitter.Style = (Style)Application.Current.TryFindResource(typeof(GridSplitter));
            this.expandedGridSplitter.Visibility = Visibility.Collapsed;

            // Rows 1 and 2 end up sized to content until an IsCollapsed change sets row 2's height
            // explicitly.
            parentGrid.RowDefinitions[1].Height = GridLength.Auto;
            parentGrid.RowDefinitions[2].Height = GridLength.Auto;
        }

        private void ExpandedGridSplitterOnDragCompleted(object sender, DragCompletedEventArgs dragCompletedEventArgs)
        {
            // Saves the row's current height value after each drag, so later sessions start with
            // the last expanded height.
            Properties.Settings.Default.BottomExpandableTabControlHeight = this.expandableTabControlRowDefinition.Height.Value;
            Properties.Settings.Default.Save();
        }
        #endregion
    }
}
