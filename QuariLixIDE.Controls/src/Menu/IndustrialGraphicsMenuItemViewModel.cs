/*
 * A leaf menu entry that links its model to a page. PageName reads and writes the model's Name and
 * marks the owning tree dirty on a change. IsPageSetButInvalid asks the owning tree whether that
 * page is valid.
 */
using System.ComponentModel;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls.Menu
{
  public class IndustrialGraphicsMenuItemViewModel : IndustrialGraphicsMenuTreeNodeBaseViewModel, IIndustrialGraphicsMenuItemViewModel
  {
    public IndustrialGraphicsMenuItemViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel, IndustrialGraphicsMenuNode model) : base(parentTreeViewModel, model, false)
    {
      CanRemove = true;
      CanInsertBefore = true;
      CanRename = true;
      CanMove = true;
      Model.Type = IndustrialGraphicsMenuNodeType.Leaf;
    }

    public IndustrialGraphicsMenuItemViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel) : this(parentTreeViewModel, new IndustrialGraphicsMenuNode())
    {
    }

    public IndustrialGraphicsMenuItemViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel, string displayName) : this(parentTreeViewModel, new IndustrialGraphicsMenuNode(displayName))
    {
    }

    [PropertyMetadata("General", 1, ButtonText = "...", ButtonCommand = "OpenSelectPageDlgCommand")]
    [ReadOnly(true)]
    public string PageName
    {
      get
      {
        return Model.Name;
      }
      set
      {
        // Null and unchanged values are ignored, so neither the dirty flag nor the change events
        // fire for them. Both properties are raised because the validity result depends on the
        // name.
        if (value == null)
          return;
        if (Model.Name == value)
          return;
        ParentTreeViewModel.IsDirty = true;
        Model.Name = value;
        OnPropertyChanged("PageName");
        OnPropertyChanged("IsPageSetButInvalid");
      }
    }

    public bool IsPageSetButInvalid
    {
      // An empty or blank name counts as not invalid, so an item with no page assigned is not
      // flagged.
      get { return !string.IsNullOrWhiteSpace(PageName) && !ParentTreeViewModel.IsPageValid(PageName); }
    }

    /// <summary>
    /// Lets callers refresh both bindings when page validity may have changed without the name
    /// changing.
    /// </summary>
    public void RaisePropertyChange()
    {
      OnPropertyChanged("IsPageSetButInvalid");
      OnPropertyChanged("PageName");
    }
  }
}
