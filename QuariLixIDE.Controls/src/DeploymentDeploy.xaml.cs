/*
 * Hosts the deployment tree list and sends its edits to DeploymentDeployViewModel. The constructor
 * creates the view model from the first App and registers routed handlers for combo selection,
 * copy and paste on the control itself, so events raised by editors inside the tree reach them. A
 * combo change is applied to every matching selected cell, and the changed nodes are persisted in
 * one call. Cell validation handles group renames, and a committed description edit is passed to
 * the view model with a callback that restores the old text. Disposing passes on to the
 * DataContext once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torleren.PelnoVik.RuntimeManager;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.ValraRio.Controls.Generic;

namespace JaldeMex.ValraRio.Controls
{
    public partial class DeploymentDeploy : UserControl, IDisposable
    {
        #region Private fields
      /// <summary>
      /// This is set only when an App is found. ComboSelectionChanged and the description update
      /// read this field, while the clipboard and validation handlers read DataContext instead.
      /// </summary>
      private readonly DeploymentDeployViewModel viewModel;
        private bool disposedValue;

        #endregion

        #region Constructor
        public DeploymentDeploy()
        {
            VisualStudio2013Palette.LoadPreset(VisualStudio2013Palette.ColorVariation.Light);
            InitializeComponent();
            var app = App.Apps.FirstOrDefault() as App;
            // Returning here also skips the handler registration below, so without an App there is
            // no combo, copy or paste handling.
            if (app == null)
                return;

            viewModel = new DeploymentDeployViewModel(new AppToIServiceProviderAdapter(app));
            DataContext = viewModel;
            // Registering on the control catches SelectionChanged bubbling up from any Selector in
            // its tree, including combo boxes inside cell editors. ComboSelectionChanged then
            // keeps only RadComboBox sources.
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(ComboSelectionChanged));
            AddHandler(GridViewDataControl.CopyingEvent, new RoutedEventHandler(CopyingCanExecute));
            AddHandler(GridViewDataControl.PastingEvent, new RoutedEventHandler(PastingCanExecute));
            RadTreeListViewRowReorderBehavior.SetIsEnabled(deploymentDeployRadTreeListView, true);
            // This replaces the tree list's default keyboard command handling with the custom
            // provider.
            deploymentDeployRadTreeListView.KeyboardCommandProvider = 
                new ReturnCommitEditKeyboardCommandProvider(deploymentDeployRadTreeListView);
        }

        #endregion

        #region Protected methods
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    (DataContext as IDisposable)?.Dispose();
                }
                disposedValue = true;
            }
        }

        #endregion Protected methods

        #region Private methods

        /// <summary>
        /// Only if the ViewModel indicates that it can be copied, as the user does not have rights to copy
        /// We cannot avoid the button being enabled as we cannot check rights on focus shift, only
        /// when the button is actually pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="routedEventArgs"></param>
        private void CopyingCanExecute(object sender, RoutedEventArgs routedEventArgs)
        {
            // Only clipboard event args are acted on. Copying is cancelled whenever the selected
            // node reports CanHaveChild as false, and is otherwise left to proceed.
            var copyingEventArgs = routedEventArgs as GridViewClipboardEventArgs;
            if (copyingEventArgs != null)
            {
                var viewModel = (DeploymentDeployViewModel) DataContext;
                if (!viewModel.SelectedNode.CanHaveChild)
                {
                    copyingEventArgs.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Only if the ViewModel indicates that it can be pasted, as the user does not have rights to paste
        /// We cannot avoid the button being enabled as we cannot check rights on focus shift, only
        /// when the button is actually pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="routedEventArgs"></param>
        private void PastingCanExecute(object sender, RoutedEventArgs routedEventArgs)
        {
            // This follows the same rule as copying: paste is cancelled when the selected node
            // cannot have children.
            var pastingEventArgs = routedEventArgs as GridViewClipboardEventArgs;
            if (pastingEventArgs != null)
            {
                var viewModel = (DeploymentDeployViewModel) DataContext;
                if (!viewModel.SelectedNode.CanHaveChild)
                {
                    pastingEventArgs.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Applies the value chosen in one cell's combo editor to every selected, editable leaf
        /// cell in the same column, then persists those nodes together. For example, three selected
        /// leaf rows in the update method column, one of them deploying, give two nodes the new
        /// restart mode and one Persist call holding those two.
        /// </summary>
        private void ComboSelectionChanged(object sender, RoutedEventArgs args)
        {
            if (args == null)
                return;

            if (!(args.OriginalSource is RadComboBox))
                return;

            var combo = (RadComboBox) args.OriginalSource;

            if (combo.SelectedValue == null )
                return;

            // Check to make sure that the selected value changed
            var selectionArgs = args as SelectionChangedEventArgs;
            // An event with no removed items had no earlier value to replace, so it is not treated
            // as a change.
            if (selectionArgs != null && selectionArgs.RemovedItems.Count == 0)
            {
                return;
            }

            // Only combos that act as a cell's editor are handled. The presenter's parent is cast
            // to GridViewCell to find the column being edited.
            var editorPresenter = combo.Parent as GridViewEditorPresenter;
            if (editorPresenter == null)
                return;

            var columnChanging = ((GridViewCell) editorPresenter.Parent).Column;

            var deploymentNodesToPersist = new List<DeploymentNodeItemViewModel>();
            var performSave = true;
            foreach (var cell in deploymentDeployRadTreeListView.SelectedCells)
            {
                // Skips items that are not tree nodes, read-only columns, nodes that can have
                // children, cells in other columns, and bindings whose path uses parameters.
                if (!(cell.Item is BaseRadTreeListViewNode) || cell.Column.IsReadOnly) 
                    continue;

                    var node = (BaseRadTreeListViewNode) cell.Item;
                if (node.CanHaveChild) continue;

                if (!columnChanging.Name.Equals(cell.Column.Name)) continue;

                var columnBinding = ((GridViewBoundColumnBase) cell.Column).DataMemberBinding;
                var path = columnBinding.Path;
                if (path.PathParameters.Any()) continue;

                var deploymentNode = node as DeploymentNodeItemViewModel;
                if (deploymentNode != null)
                {
                    // Nodes that are currently deploying are left unchanged and are not added to
                    // the persist list.
                    if (deploymentNode.IsDeploying()) continue;
                    var pathProperties = GridMultiEditBehaviour.GetPathProperties(node.GetType(), path.Path);
                    // The first property of the bound path decides the route. SelectedUpdateMethod
                    // goes through the view model as a DeployRestartMode, and any other property
                    // is set on the node through the resolved path.
                    if (pathProperties.Info[0].Name == "SelectedUpdateMethod")
                    {
                        var method = combo.SelectedValue;
                        if (method != null)
                        {
                            var restartMode = (DeployRestartMode) method;
                            // performSave is true only for the first DeploymentNodeItemViewModel
                            // handled in this loop, whichever branch it took. Every later node
                            // gets false.
                            viewModel.SetSelectedUpdateMethod(deploymentNode, restartMode, performSave);
                            combo.SelectedValue = restartMode;
                        }
                    }
                    else
                    {
                        GridMultiEditBehaviour.SetCellPathValue(node, pathProperties, combo.SelectedValue);
                    }

                    if (performSave)
                    {
                        performSave = false;
                    }

                    deploymentNodesToPersist.Add(deploymentNode);
                }
            }

            // Nothing is persisted when every selected cell was skipped.
            if (deploymentNodesToPersist.Any())
            {
                viewModel.Persist(deploymentNodesToPersist);
            }

            // This is reached only for a real change in a cell's combo editor. Marking the event
            // handled stops it bubbling past this control, even when no node qualified.
            args.Handled = true;
        }

        /// <summary>
        /// Acts only on ItemName edits whose text changed. An empty or rejected name marks the cell
        /// invalid with the resource message. A valid name on a row that maps to a group id asks
        /// the view model to confirm the rename. On any result other than Success, the edit is
        /// cancelled and the refresh command runs when it can.
        /// </summary>
        private void DeploymentDeployRadTreeListViewCellValidating(object sender, GridViewCellValidatingEventArgs e)
        {
            var treeList = sender as RadTreeListView;
            var viewModel = DataContext as DeploymentDeployViewModel;

            var original = e.OldValue as string;
            var current = e.NewValue as string;

            if (treeList != null &&
                viewModel != null &&
                e.Cell.Column.UniqueName == "ItemName" &&
                original != current)
            {
                if (string.IsNullOrEmpty(current) || !viewModel.ValidateGroupName(current))
                {
                    e.IsValid = false;
                    e.ErrorMessage = Controls.Resources.GroupNameValidationFailureMessage;
                }
                else
                {
                    // The group id is looked up by the original name. When none is found, the new
                    // name is accepted without any rename call.
                    string groupId = viewModel.GetGroupId(original);
                    if (!string.IsNullOrEmpty(groupId))
                    {
                        var result = viewModel.ConfirmGroupRename(groupId, original, current);

                        if (result == DeploymentDeployViewModel.RenameGroupResult.Success)
                        {
                            return;
                        }
                        
                        // If failure, refresh view and cancel edit
                        treeList.CancelEdit();
                        if (viewModel.RefreshViewCommand.CanExecute(null))
                        {
                            viewModel.RefreshViewCommand.Execute(null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only on committed text box edits whose text changed by more than letter case; for
        /// example, changing "Pump" to "pump" is ignored. Only the description column is sent to
        /// the view model, with the node id and the new text, plus a callback that sets the node's
        /// description back to the old text.
        /// </summary>
        private void DeploymentDeployRadTreeListViewOnCellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {
            if (e == null || !(e.EditingElement is TextBox) ||
                e.EditAction != GridViewEditAction.Commit ||
                string.Compare(e.OldData?.ToString(), e.NewData?.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            var cell = e.Cell;
            if (cell == null)
            {
                return;
            }

            // The column is identified by its header text, so this relies on the header matching
            // the Description_Label resource, ignoring case.
            if (string.Compare(cell.Column.Header.ToString(), Controls.Resources.Description_Label,
                StringComparison.OrdinalIgnoreCase) == 0)
            {
                var node = cell.ParentRow.Item as DeploymentNodeItemViewModel;
                if (node == null)
                {
                    return;
                }
                viewModel.UpdateDeviceDescription(node.Id, e.NewData?.ToString(),
                    () => { node.Description = e.OldData?.ToString(); });
            }
        }

        #endregion
    }
}
