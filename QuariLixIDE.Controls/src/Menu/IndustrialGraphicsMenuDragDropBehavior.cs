/*
 * Limits drag and drop inside the menu tree, so that locked nodes cannot be dragged and no drop
 * makes the tree deeper than 10. When a drag starts, the longest branch length among the dragged
 * nodes is stored. Each drag-over adds it to the depth of the node that would become the new
 * parent, and refuses the drop when the sum passes 10.
 */
using System.Linq;
using System.Windows;   
using System.Windows.Interactivity;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;

namespace JaldeMex.ValraRio.Controls.Menu
{
  using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;

  internal class IndustrialGraphicsMenuDragDropBehavior : Behavior<RadTreeView>
  {
    private RadTreeView TreeView => AssociatedObject;

    /// <summary>
    /// Written by OnTreeViewDragInitialize and read by OnDragOverTree; it holds the value from the
    /// last drag that started with movable nodes.
    /// </summary>
    private int draggedNodeLength;

    protected override void OnAttached()
    {
      base.OnAttached();
      // The true argument also delivers events already marked handled, so these checks run even
      // when the tree view handles the events itself.
      DragDropManager.AddDragOverHandler(TreeView, OnDragOverTree, true);
      DragDropManager.AddDragInitializeHandler(TreeView, OnTreeViewDragInitialize, true);
    }

    protected override void OnDetaching()
    {
      base.OnDetaching();
      DragDropManager.RemoveDragOverHandler(TreeView, OnDragOverTree);
      DragDropManager.RemoveDragInitializeHandler(TreeView, OnTreeViewDragInitialize);
    }

    private static void DisableDrop(TreeViewDragDropOptions treeViewDragDropOptions)
    {
      treeViewDragDropOptions.DropAction = DropAction.None;
      TreeViewDragVisual treeViewDragVisual = treeViewDragDropOptions.DragVisual as TreeViewDragVisual;
      if (treeViewDragVisual != null)
        treeViewDragVisual.IsDropPossible = false;
    }

    private void OnDragOverTree(object sender, DragEventArgs e)
    {
      TreeViewDragDropOptions treeViewDragDropOptions = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
      if (!(treeViewDragDropOptions?.DropTargetItem is RadTreeViewItem dropTargetItem))
        return;

      if (!(dropTargetItem.Item is IIndustrialGraphicsMenuTreeNodeViewModel target))
        return;

      // The new parent depends on the position: for Before and any other position it is the
      // target's parent, for Inside it is the target itself. For example, a parent depth of 7 plus
      // a dragged length of 3 gives 10 and is allowed, while a length of 4 gives 11 and is
      // refused.
      switch (treeViewDragDropOptions.DropPosition)
      {
        case DropPosition.Before:
          if (!target.CanInsertBefore)
            DisableDrop(treeViewDragDropOptions);
          else if (target.Parent.Depth + draggedNodeLength > 10)
            DisableDrop(treeViewDragDropOptions);
          break;

        case DropPosition.Inside:
          if (!target.CanHaveChildren)
          {
            DisableDrop(treeViewDragDropOptions);
          }
          else if (target.Depth + draggedNodeLength > 10)
          {
            DisableDrop(treeViewDragDropOptions);
          }
          break;

        default:
          if (target.Parent.Depth + draggedNodeLength > 10)
            DisableDrop(treeViewDragDropOptions);
          break;
      }
    }

    private void OnTreeViewDragInitialize(object sender, DragInitializeEventArgs e)
    {
      var treeViewDragDropOptions = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;

      if (treeViewDragDropOptions == null ||
          !treeViewDragDropOptions.DraggedItems.Any())
      {
        return;
      }

      // If any dragged node cannot move, the whole drag is stopped by clearing its data and
      // visual. Otherwise the longest dragged branch is recorded for the depth checks.
      if (treeViewDragDropOptions.DraggedItems
                                 .OfType<IIndustrialGraphicsMenuTreeNodeViewModel>()
                                 .Any(n => !n.CanMove))
      {
        // No further action until there is a requirement to allow some, but not all dragged objects to be moved.
        e.Data = null;
        e.DragVisual = null;
      }
      else
        draggedNodeLength = treeViewDragDropOptions.DraggedItems
                                                   .OfType<IIndustrialGraphicsMenuTreeNodeViewModel>()
                                                   .Max(n => n.GetBranchLength());
    }
  }
}
