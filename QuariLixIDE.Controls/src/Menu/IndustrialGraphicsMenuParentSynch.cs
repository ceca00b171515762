/*
 * Mirrors changes in a view-model node's Children collection onto the underlying model tree. On an
 * addition, each child gets this node as Parent, takes the node's model Id as ParentId, and has
 * its model inserted into the node's model Children at the same index. On a removal, Parent is
 * cleared, ParentId returns to RootId and the model is removed. Both paths mark the owning tree
 * dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.ValraRio.Controls.Menu
{
  public class IndustrialGraphicsMenuParentSynch : TreeParentSynch<IIndustrialGraphicsMenuTreeNodeViewModel>
  {
    private readonly IndustrialGraphicsMenuTreeNodeBaseViewModel node;

    public IndustrialGraphicsMenuParentSynch(IndustrialGraphicsMenuTreeNodeBaseViewModel node) : base(node.Children)
    {
      this.node = node ?? throw new ArgumentNullException("node");
    }

    protected override void OnItemAdded(IEnumerable<IIndustrialGraphicsMenuTreeNodeViewModel> items, int index)
    {
      // Items that are not of the base view-model type are dropped before the base call and the
      // model updates.
      var addedItems = items as IndustrialGraphicsMenuTreeNodeBaseViewModel[] ?? items.OfType<IndustrialGraphicsMenuTreeNodeBaseViewModel>().ToArray();
      base.OnItemAdded(addedItems, index);
      foreach (IndustrialGraphicsMenuTreeNodeBaseViewModel item in addedItems)
      {
        item.Parent = node;
        if (node == null)
          item.Model.ParentId = IndustrialGraphicsMenuNode.RootId;
        else
        {
          item.Model.ParentId = node.Model.Id;
          node.ParentTreeViewModel.IsDirty = true;
          node.Model.Children.Insert(index, item.Model);
        }
      }
    }

    protected override void OnItemRemoved(IEnumerable<IIndustrialGraphicsMenuTreeNodeViewModel> items)
    {
      var removedItems = items as IndustrialGraphicsMenuTreeNodeBaseViewModel[] ?? items.OfType<IndustrialGraphicsMenuTreeNodeBaseViewModel>().ToArray();
      base.OnItemRemoved(removedItems);
      foreach (IndustrialGraphicsMenuTreeNodeBaseViewModel item in removedItems)
      {
        item.Parent = null;
        if (node == null)
          item.Model.ParentId = IndustrialGraphicsMenuNode.RootId;
        else
        {
          node.ParentTreeViewModel.IsDirty = true;
          item.Model.ParentId = IndustrialGraphicsMenuNode.RootId;
          node.Model.Children.Remove(item.Model);
        }
      }
    }
  }
}
