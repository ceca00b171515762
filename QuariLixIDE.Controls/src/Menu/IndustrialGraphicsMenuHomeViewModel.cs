/*
 * A fixed Home entry of the menu. The base item constructor first sets a Leaf that allows every
 * edit; this constructor then turns all edits off and retypes the model as HomeSymbol, with a
 * label from resources by default.
 */
namespace JaldeMex.ValraRio.Controls.Menu
{
  public class IndustrialGraphicsMenuHomeViewModel : IndustrialGraphicsMenuItemViewModel
  {
    public IndustrialGraphicsMenuHomeViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel, IndustrialGraphicsMenuNode model) : base(parentTreeViewModel, model)
    {
      CanRemove = false;
      CanInsertBefore = false;
      CanRename = false;
      CanMove = false;
      Model.Type = IndustrialGraphicsMenuNodeType.HomeSymbol;
    }

    public IndustrialGraphicsMenuHomeViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel) : this(parentTreeViewModel, new IndustrialGraphicsMenuNode(Resources.Home_Label))
    {
    }
  }
}
