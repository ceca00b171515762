/*
 * Hosts the menu tree in a Telerik RadTreeView and ties it to an IndustrialGraphicsMenuViewModel
 * built for the first running app. The view model drives the tree through bound path strings. When
 * RenameNodePath or SelectNodePath changes, the view brings the node with that backslash-separated
 * id path into view and selects it, then starts an edit or confirms the selection at Loaded
 * priority. A goto parameter with a numeric entity id is resolved after the view model finishes
 * initializing, by walking the tree for the matching model id. Selection changes flow back to the
 * view model, and rename edits are checked against the name and dirty flag captured when editing
 * starts.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;

using ArchestrA.Visualization.Client.Application.View;

namespace JaldeMex.ValraRio.Controls.Menu
{
    public partial class IndustrialGraphicsMenuView : UserControl, IDisposable
    {
        #region Constructors

        public IndustrialGraphicsMenuView()
        {
            // With no app, no view model is set and InitializeComponent is skipped.
            var app = App.Apps.FirstOrDefault();
            if (app == null)
            {
                return;
            }
            ServiceProvider = new AppToIServiceProviderAdapter(app);
            ViewModel = new IndustrialGraphicsMenuViewModel(ServiceProvider);
            InitializeComponent();
            // The node a new or moved item lands on is passed by path; the view selects it or
            // starts its rename.
            SetBinding(RenameNodePathProperty, nameof(RenameNodePath));
            SetBinding(SelectNodePathProperty, nameof(SelectNodePath));
            // The tree's one top-level item is the root node itself, as node paths begin with the
            // root's id; a loaded menu replaces the root node.
            treeView.ItemsSource = new[] { ViewModel.RootNode };
            // A later replacement of RootNode is handled by OnViewModelPropertyChanged, which
            // rebuilds ItemsSource.
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        #endregion

        #region Properties
        public EntityGotoParameter GotoParameter
        {
            get { return (EntityGotoParameter)GetValue(GotoParameterProperty); }
            set { SetValue(GotoParameterProperty, value); }
        }

        public string RenameNodePath
        {
            get { return (string)GetValue(RenameNodePathProperty); }
            set { SetValue(RenameNodePathProperty, value); }
        }

        public string SelectNodePath
        {
            get { return (string)GetValue(SelectNodePathProperty); }
            set { SetValue(SelectNodePathProperty, value); }
        }
        protected IServiceProvider ServiceProvider { get; }
        private IndustrialGraphicsMenuViewModel ViewModel
        {
            // Holding the view model in DataContext is what lets the RenameNodePath and
            // SelectNodePath bindings resolve against it.
            get { return (IndustrialGraphicsMenuViewModel)DataContext; }
            set { DataContext = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Collective disposing method that allows for a safe dispose when called via either
        /// Dispose() or the finalizer.
        /// </summary>
        /// <param name="disposing">true if Dispose() called; false if the finalizer called.</param>
        protected void Dispose(bool disposing)
        {
            // Nothing is released on the finalizer path.
            if (!disposing)
                return;

            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                ViewModel.Dispose();
                // Clearing the view model also clears DataContext, so the selection handler sees
                // null afterwards and returns.
                ViewModel = null;
            }

        }
        private static async void OnGotoParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (IndustrialGraphicsMenuView)d;
            // A missing parameter or a non-numeric id is ignored: "42" searches for id 42, while
            // "abc" does nothing.
            if ((view.GotoParameter == null) || !int.TryParse(view.GotoParameter.EntityId, out var id))
            {
                return;
            }

            // Waits until the view model reports initialization complete, so the search runs
            // against the loaded tree rather than an empty one.
            await view.ViewModel.InitializationComplete;
            IndustrialGraphicsMenuTreeNodeBaseViewModel targetNode = null;
            // Find the node that matches the search
            view.ViewModel.RootNode.Visit<IndustrialGraphicsMenuTreeNodeBaseViewModel>(n =>
            {
                if (n.Model.Id == id)
                {
                    targetNode = n;
                    // Returning false stops the walk at the first match; the walk is post-order,
                    // so descendants are checked before their ancestors.
                    return false;
                }

                return true;
            }, true, true);
            if (targetNode == null)
            {
                return;
            }

            // Build the path to the node
            view.ScrollToAndSelectNodeByPath(targetNode.GetFullyQualifiedNameHierarchy());
        }

        private static void OnRenameNodePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null)
                return;  // This is quite normal because we are setting the string value to empty every time we create
            if (d is IndustrialGraphicsMenuView view)
            {
                var treeViewItem = view.ScrollToAndSelectNodeByPath((string)e.NewValue);
                // Invoking at Loaded priority lets queued higher-priority dispatcher work such as
                // layout run before editing begins; nothing happens if no item was found.
                d.Dispatcher.Invoke(() => { treeViewItem?.BeginEdit(); },
                    DispatcherPriority.Loaded);
            }
        }

        private static void OnSelectNodePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null)
                return;  // This is quite normal because we are setting the string value to empty every time we create
            if (d is IndustrialGraphicsMenuView view)
            {
                var treeViewItem = view.ScrollToAndSelectNodeByPath((string)e.NewValue);
                d.Dispatcher.Invoke(() => { if (treeViewItem != null) treeViewItem.IsSelected = true; },
                    DispatcherPriority.Loaded);
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IndustrialGraphicsMenuViewModel.RootNode))
            {
                treeView.ItemsSource = new[] { ((IndustrialGraphicsMenuViewModel)sender).RootNode };
            }
        }

        /// <summary>
        /// Clears the current selection even when no item matches the path, and returns null in
        /// that case.
        /// </summary>
        private RadTreeViewItem ScrollToAndSelectNodeByPath(string nodeFullyQualifiedPath)
        {
            if (nodeFullyQualifiedPath != null)
            {
                treeView.BringPathIntoView(nodeFullyQualifiedPath);
                var treeItem = treeView.GetItemByPath(nodeFullyQualifiedPath);
                treeView.SelectedItems.Clear();
                if (treeItem != null)
                {
                    treeItem.IsSelected = true;
                    treeItem.Focus();
                }

                return treeItem;
            }

            return null;
        }

        private async void TreeView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RadTreeView tree = (RadTreeView)sender;
            if (ViewModel == null)
                return;
            if (tree.SelectedItems == null)
                return;

            // Hands the view model a list of every currently selected node, not just the one that
            // changed.
            await ViewModel.SetSelectedNodes(tree.SelectedItems.Cast<IIndustrialGraphicsMenuTreeNodeViewModel>().ToList());
            return;
        }

        // Handle double-click to go into Edit mode
        private void TreeView_OnItemDoubleClick(object sender, RadRoutedEventArgs e)
        {
            RadTreeViewItem treeViewItem = (RadTreeViewItem)e.OriginalSource;
            treeViewItem.BeginEdit();
        }

        private void TreeView_OnPreviewEditStarted(object sender, RadTreeViewItemEditedEventArgs e)
        {
            var viewModel = e.OldValue as IIndustrialGraphicsMenuTreeNodeViewModel;
            if (viewModel != null)
            {
                // Marking the event handled blocks editing for nodes that cannot be renamed. The
                // current name and dirty flag are kept so a rejected edit can restore them.
                e.Handled = !viewModel.CanRename;
                treeviewItemEditOldValue = viewModel.DisplayName;
                treeviewItemEditOldDirty = viewModel.ParentTreeViewModel.IsDirty;
            }
        }

        private string treeviewItemEditOldValue;
        private bool treeviewItemEditOldDirty;
        /// <summary>
        /// Losing focus commits the edit instead of cancelling it.
        /// </summary>
        private void EditModeTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TextBox textBox)
            {
                var treeViewItem = textBox.ParentOfType<RadTreeViewItem>();
                treeViewItem?.CommitEdit();
            }
        }

        private void TreeView_OnPreviewEdited(object sender, RadTreeViewItemEditedEventArgs e)
        {
            if (e.NewValue is IIndustrialGraphicsMenuTreeNodeViewModel viewModel)
            {
                // Nodes that use the base class's IsValid always pass, so they take the trimming
                // branch.
                if (!viewModel.IsValid())
                {
                    e.Handled = true;
                    // Restores the name and dirty flag saved when the edit started, undoing any
                    // dirty marking made by the edit.
                    viewModel.DisplayName = treeviewItemEditOldValue;
                    viewModel.ParentTreeViewModel.IsDirty = treeviewItemEditOldDirty;
                }
                else
                {
                    // The setter validates again, so an invalid name throws ArgumentException
                    // here; a valid name is stored trimmed.
                    viewModel.DisplayName = viewModel.DisplayName.Trim();
                }
            }
        }
        #endregion

        #region Dependency Properties
        /// <summary>
        /// Change callbacks run only when the value differs, so setting the same parameter twice in
        /// a row searches once.
        /// </summary>
        public static readonly DependencyProperty GotoParameterProperty =
            DependencyProperty.Register(nameof(GotoParameter), typeof(EntityGotoParameter), typeof(IndustrialGraphicsMenuView),
                new PropertyMetadata(null, OnGotoParameterChanged));

        /// <summary>
        /// Defaults to empty. The callbacks skip only null, so an empty path still runs the lookup
        /// and clears the selection.
        /// </summary>
        public static readonly DependencyProperty RenameNodePathProperty =
            DependencyProperty.Register("RenameNodePath", typeof(string), typeof(IndustrialGraphicsMenuView),
                new PropertyMetadata(string.Empty, OnRenameNodePathChanged));

        public static readonly DependencyProperty SelectNodePathProperty =
            DependencyProperty.Register("SelectNodePath", typeof(string), typeof(IndustrialGraphicsMenuView),
                new PropertyMetadata(string.Empty, OnSelectNodePathChanged));
        #endregion
    }
}
