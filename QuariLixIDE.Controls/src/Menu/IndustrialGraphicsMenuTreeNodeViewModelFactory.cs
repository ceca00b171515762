/*
 * Maps each menu node model to a tree-node view model chosen by node type. It passes the tree view
 * model to every node, which gives each node access to the tree's factory, naming service and
 * dirty flag. Nodes that can have children call back into CreateViewModel for each child model, so
 * creating one node builds its whole subtree.
 */
using System;

namespace JaldeMex.ValraRio.Controls.Menu
{
    public class IndustrialGraphicsMenuTreeNodeViewModelFactory : IIndustrialGraphicsMenuTreeNodeViewModelFactory
    {
        public IndustrialGraphicsMenuTreeNodeViewModelFactory(IIndustrialGraphicsMenuViewModel treeViewModel)
        {
            TreeViewModel = treeViewModel ?? throw new ArgumentNullException();
        }

        public IIndustrialGraphicsMenuViewModel TreeViewModel { get; }

        public IIndustrialGraphicsMenuTreeNodeViewModel CreateViewModel(
            IndustrialGraphicsMenuNode model)
        {
            // A null model fails when Type is read, and an unlisted type throws
            // ArgumentOutOfRangeException.
            switch(model.Type)
            {
                case IndustrialGraphicsMenuNodeType.Root:
                    return new IndustrialGraphicsMenuRootViewModel(TreeViewModel, model);
                case IndustrialGraphicsMenuNodeType.HomeSymbol:
                    return new IndustrialGraphicsMenuHomeViewModel(TreeViewModel, model);
                case IndustrialGraphicsMenuNodeType.Container:
                    return new IndustrialGraphicsMenuBranchViewModel(TreeViewModel, model);
                case IndustrialGraphicsMenuNodeType.Leaf:
                    return new IndustrialGraphicsMenuItemViewModel(TreeViewModel, model);
                default:
                    throw new ArgumentOutOfRangeException(nameof(model));
            }
        }

        public bool IsViewModelForThisModel(IIndustrialGraphicsMenuTreeNodeViewModel viewModel,
            IndustrialGraphicsMenuNode model)
        {
            if (viewModel == null || model == null)
            {
                return false;
            }
            // Only view models derived from the base class can match; the models are compared with
            // ==.
            var vm = viewModel as IndustrialGraphicsMenuTreeNodeBaseViewModel;
            return vm != null && vm.Model == model;
        }
    }
}
