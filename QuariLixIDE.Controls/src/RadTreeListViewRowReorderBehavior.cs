/*
 * Lets a tree list view reorder leaf rows by dragging them onto another row, switched on and off
 * through an attached IsEnabled property. Setting the property looks up or creates one behavior
 * per tree list view in a static dictionary, then wires or unwires the drag handlers. When a drag
 * starts on the tree, the selected leaf nodes are packed into a DropIndicationDetails payload.
 * Each row's drag-over handler keeps the payload's NewParent pointed at the group under the cursor
 * and highlights it. The drop handler clears the selection and broadcasts the payload through the
 * MVVM Light messenger.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.TreeListView;
using Telerik.Windows.DragDrop;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;
using GiveFeedbackEventArgs = Telerik.Windows.DragDrop.GiveFeedbackEventArgs;

namespace JaldeMex.ValraRio.Controls
{
    public class RadTreeListViewRowReorderBehavior
    {
        /// <summary>
        /// Payload key under which the DropIndicationDetails travel; the drag-initialize, drag-over
        /// and drop handlers must all use the same key.
        /// </summary>
        private const string DropDetails = "DropDetails";
        private const string DraggedItemTemplate = "DraggedItemTemplate";
        private const string Normal = "Normal";
        private const string MouseOver = "MouseOver";
        public static readonly DependencyProperty IsEnabledProperty;

        public RadTreeListView AssociatedObject { get; set; }

        /// <summary>
        /// One behavior per tree list view, so toggling IsEnabled again reuses the same handler
        /// delegates and can remove them.
        /// </summary>
        private static readonly Dictionary<RadTreeListView, RadTreeListViewRowReorderBehavior> instances;

        static RadTreeListViewRowReorderBehavior()
        {
            IsEnabledProperty = DependencyProperty.RegisterAttached("IsEnabled", typeof(bool),
                typeof(RadTreeListViewRowReorderBehavior), new PropertyMetadata(OnIsEnabledPropertyChanged));

            instances = new Dictionary<RadTreeListView, RadTreeListViewRowReorderBehavior>();
        }

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        /// <summary>
        /// Runs Initialize or CleanUp before storing the value. Storing a new value raises the
        /// change callback, which calls this method once more with the same value; that second
        /// SetValue changes nothing, so the calls stop there, and the repeated Initialize does no
        /// harm.
        /// </summary>
        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            var instance = GetAttachedBehavior(obj as RadTreeListView);
            instance.AssociatedObject = obj as RadTreeListView;
            if (value)
            {
                instance.Initialize();
            }
            else
            {
                instance.CleanUp();
            }
            obj.SetValue(IsEnabledProperty, value);
        }

        public static void OnIsEnabledPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            SetIsEnabled(dependencyObject, (bool)e.NewValue);
        }

        /// <summary>
        /// Each subscription is removed before it is added, so repeated calls leave exactly one
        /// handler of each kind.
        /// </summary>
        protected virtual void Initialize()
        {
            AssociatedObject.RowLoaded -= AssociatedObjectRowLoaded;
            AssociatedObject.RowLoaded += AssociatedObjectRowLoaded;

            UnsubscribeFromDragDropEvents();

            SubscribeToDragDropEvents();
        }

        protected virtual void CleanUp()
        {
            AssociatedObject.RowLoaded -= AssociatedObjectRowLoaded;
            UnsubscribeFromDragDropEvents();
        }

        private static RadTreeListViewRowReorderBehavior GetAttachedBehavior(RadTreeListView gridview)
        {
            if (!instances.ContainsKey(gridview))
            {
                instances[gridview] = new RadTreeListViewRowReorderBehavior { AssociatedObject = gridview };
            }
            return instances[gridview];
        }

        private static void OnGiveFeedBack(object sender, GiveFeedbackEventArgs e)
        {
            e.UseDefaultCursors = true;
            e.Handled = true;
        }

        /// <summary>
        /// Acts only on a Move drop whose payload holds at least one dragged item; NewParent was
        /// already set by the last row drag-over.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            var dropDetails = DragDropPayloadManager.GetDataFromObject(e.Data, DropDetails) as DropIndicationDetails;
            if (dropDetails == null || e.Effects != DragDropEffects.Move || dropDetails.DraggedItems == null || !dropDetails.DraggedItems.Any())
            {
                return;
            }

            if (AssociatedObject.DataContext is DeploymentDeployViewModel viewModel)
            {
                viewModel.SelectedItems.Clear();
            }

            // Any recipient registered for this notification receives the dragged items together
            // with the target group.
            Messenger.Default.Send(new NotificationMessage<DropIndicationDetails>(dropDetails, "SetGroupIdNotification"));
        }

        /// <summary>
        /// Runs on the row under the cursor. A row holding a leaf resolves to that leaf's parent,
        /// so hovering leaf L inside group G makes G the target, and hovering G itself also gives
        /// G.
        /// </summary>
        private void OnRowDragOver(object sender, DragEventArgs e)
        {
            var row = sender as TreeListViewRow;
            var dropDetails = DragDropPayloadManager.GetDataFromObject(e.Data, DropDetails) as DropIndicationDetails;

            if (dropDetails == null || row == null)
            {
                return;
            }

            var previousGroup = dropDetails.NewParent;
            var currentGroup = row.DataContext as BaseRadTreeListViewNode;
            if (currentGroup != null && !currentGroup.CanHaveChild)
            {
                currentGroup = currentGroup.Parent;
            }

            // The previous target goes back to Normal before the new one gets MouseOver; when both
            // are the same group it ends highlighted.
            UpdateVisualState(currentGroup, previousGroup);
            dropDetails.NewParent = currentGroup;
            if (!dropDetails.DraggedItems.Any())
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// RowLoaded fires again whenever a row is loaded anew, which is why handlers are removed
        /// before being added; header, new-item and footer rows never take part in dragging.
        /// </summary>
        private void AssociatedObjectRowLoaded(object sender, RowLoadedEventArgs e)
        {
            if (e.Row is GridViewHeaderRow || e.Row is GridViewNewRow || e.Row is GridViewFooterRow)
            {
                return;
            }

            var row = e.Row as GridViewRow;
            InitializeRowDragAndDrop(row);
        }

        private void InitializeRowDragAndDrop(GridViewRow row)
        {
            if (row == null)
            {
                return;
            }

            DragDropManager.RemoveDragOverHandler(row, OnRowDragOver);
            // The true argument lets the handler run even after an inner element has marked the
            // event handled.
            DragDropManager.AddDragOverHandler(row, OnRowDragOver, true);

            DragDropManager.RemoveGiveFeedbackHandler(row, OnGiveFeedBack);
            DragDropManager.AddGiveFeedbackHandler(row, OnGiveFeedBack, true);
        }

        private void SubscribeToDragDropEvents()
        {
            DragDropManager.AddDragInitializeHandler(AssociatedObject, OnDragInitialize);
            DragDropManager.AddDropHandler(AssociatedObject, OnDrop);
        }

        private void UnsubscribeFromDragDropEvents()
        {
            DragDropManager.RemoveDragInitializeHandler(AssociatedObject, OnDragInitialize);
            DragDropManager.RemoveDropHandler(AssociatedObject, OnDrop);
        }

        /// <summary>
        /// Only nodes that cannot have children are dragged. If only groups are selected, the drag
        /// is cancelled; otherwise the groups are dropped from the selection so it matches what is
        /// dragged.
        /// </summary>
        private void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            var gridView = sender as RadTreeListView;
            if (gridView == null)
            {
                return;
            }

            var viewModel = gridView.DataContext as DeploymentDeployViewModel;
            if (viewModel == null)
            {
                return;
            }

            var draggedDataItems = viewModel.SelectedItems.Where(node => !node.CanHaveChild).ToArray();

            if (!draggedDataItems.Any())
            {
                e.Handled = true;
                e.Cancel = true;
                return;
            }

            var groups = viewModel.SelectedItems.Where(node => node.CanHaveChild).ToArray();
            foreach (var group in groups)
            {
                viewModel.SelectedItems.Remove(group);
            }

            var details = new DropIndicationDetails
            {
                DraggedItems = draggedDataItems,
            };

            var formatPayload = DragDropPayloadManager.GeneratePayload(null);
            formatPayload.SetData(DropDetails, details);
            e.Data = formatPayload;

            e.DragVisual = new DragVisual()
            {
                Content = details,
                ContentTemplate = AssociatedObject.Resources[DraggedItemTemplate] as DataTemplate,
                Effects = DragDropEffects.Move
            };

            // Shows the visual 25 pixels below the press point, for example a press at (40, 10)
            // places it at (40, 35), so it does not cover the cursor.
            e.DragVisualOffset = new Point(e.RelativeStartPoint.X, e.RelativeStartPoint.Y + 25);
            e.AllowedEffects = DragDropEffects.Move;
        }

        private void UpdateVisualState(BaseRadTreeListViewNode group, string statename)
        {
            if (group == null)
            {
                return;
            }

            // A group whose row is not realized has no container and is skipped.
            var rowContainer = AssociatedObject.ItemContainerGenerator.ContainerFromItem(group) as FrameworkElement;
            if (rowContainer != null)
            {
                VisualStateManager.GoToState(rowContainer, statename, true);
            }
        }

        private void UpdateVisualState(BaseRadTreeListViewNode currentGroup, BaseRadTreeListViewNode previousGroup)
        {
            UpdateVisualState(previousGroup, Normal);
            UpdateVisualState(currentGroup, MouseOver);
        }
    }
}
