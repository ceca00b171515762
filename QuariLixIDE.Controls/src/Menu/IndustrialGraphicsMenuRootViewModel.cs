/*
 * The top branch of the menu. The branch constructor first sets a Container that allows edits;
 * this constructor then turns all edits off and retypes the model as Root, named Root by default.
 */
namespace JaldeMex.ValraRio.Controls.Menu
{
  public class IndustrialGraphicsMenuRootViewModel : IndustrialGraphicsMenuBranchViewModel
  {
    private const string RootNodeName = "Root";

    public IndustrialGraphicsMenuRootViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel, IndustrialGraphicsMenuNode model) : base(parentTreeViewModel, model)
    {
      CanRemove = false;
      CanInsertBefore = false;
      CanRename = false;
      CanMove = false;
      Model.Type = IndustrialGraphicsMenuNodeType.Root;
    }

    public IndustrialGraphicsMenuRootViewModel(IIndustrialGraphicsMenuViewModel parentTreeViewModel) : this(parentTreeViewModel, new IndustrialGraphicsMenuNode(RootNodeName))
    {

    }
  }
}
