/*
 * Wraps a menu node model in a tree-node view model and, when the node may have children, builds
 * the child view models recursively through the tree view model's factory. Construction also
 * raises the tree's CurrentHighestModelId to at least this model's id, so once the tree is built
 * it holds the largest id seen. Nodes link upward through Parent, which the parent sets after
 * creating each child, and downward through Children. Depth, the id path, the sibling lookups and
 * Visit all walk these links. Renaming goes through the tree's naming service and marks the tree
 * dirty.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using ArchestrA.Visualization.Controls;

namespace JaldeMex.ValraRio.Controls.Menu
{
    public abstract class IndustrialGraphicsMenuTreeNodeBaseViewModel : ViewModelBase, IIndustrialGraphicsMenuTreeNodeViewModel
    {        
        private readonly IndustrialGraphicsMenuParentSynch parentSynch;

        protected IndustrialGraphicsMenuTreeNodeBaseViewModel(
            IIndustrialGraphicsMenuViewModel parentTreeViewModel, 
            IndustrialGraphicsMenuNode model, 
            bool canHaveChildren)
        {
            CanHaveChildren = canHaveChildren;
            Model = model ?? throw new ArgumentNullException(nameof(model));
            ParentTreeViewModel = parentTreeViewModel ?? throw new ArgumentNullException(nameof(parentTreeViewModel));
            // Keeps the larger id: with a current highest of 7, a model id of 12 raises it to 12,
            // while an id of 3 leaves it at 7.
            parentTreeViewModel.CurrentHighestModelId = Math.Max(parentTreeViewModel.CurrentHighestModelId, model.Id);
            if (CanHaveChildren)
            {
                Children = new ObservableCollection<IIndustrialGraphicsMenuTreeNodeViewModel>();
                foreach (var childModel in Model.Children)
                {
                    // The child's own constructor builds its whole subtree before returning,
                    // because nodes that can have children call back into this factory.
                    var childViewModel = ParentTreeViewModel.GraphicsMenuTreeNodeViewModelFactory.CreateViewModel(childModel);
                    Children.Add(childViewModel);
                    // Parent is assigned only after the child is constructed, so while a child
                    // builds its own subtree its Parent is still null and its Depth reads 0.
                    childViewModel.Parent = this;
                }
                // Created only after Children is filled, and only for nodes that can have
                // children; Dispose releases it and tolerates its absence.
                parentSynch = new IndustrialGraphicsMenuParentSynch(this);
            }
        }

        public string DisplayName
        {
            get => Model.Desc;
            set
            {
                // A null value throws a NullReferenceException here, before any validation runs.
                var trimmedValue = value.Trim();
                ValidateNameResult result = ParentTreeViewModel.NamingService.ValidateName(trimmedValue);                
                // An invalid name throws ArgumentException with the naming service's message and
                // leaves both the model and the dirty flag unchanged.
                if (result != ValidateNameResult.Valid)
                {
                    throw new ArgumentException(ParentTreeViewModel.NamingService.GetErrorMessage(result));
                }

                // The comparison and the stored text both use the untrimmed input; only validation
                // sees the trimmed text.
                if (Model.Desc == value)
                    return;

                // The tree is marked dirty only when the text really changes, and before the
                // change notification is raised.
                ParentTreeViewModel.IsDirty = true;
                Model.Desc = value;

                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public string Id => Model.Id.ToString();

        public ObservableCollection<IIndustrialGraphicsMenuTreeNodeViewModel> Children { get; private set; }
        public bool CanHaveChildren { get; protected set; }
        public bool CanRemove { get; protected set; }
        public bool CanInsertBefore { get; protected set; }
        public bool CanRename { get; protected set; }
        public bool CanMove { get; protected set; }
        public IndustrialGraphicsMenuNode Model { get; private set; }
        public IIndustrialGraphicsMenuTreeNodeViewModel Parent { get; set; }
        public IIndustrialGraphicsMenuViewModel ParentTreeViewModel { get; set; }

        public int Depth
        {
            // Counts ancestors by following Parent links: a root is 0 and a child of the root is
            // 1.
            get
            {
                var count = 0;
                var ancestor = Parent;
                while (null != ancestor)
                {
                    ++count;
                    ancestor = ancestor.Parent;
                }
                return count;
            }
        }

        public void Dispose()
        {
            parentSynch?.Dispose();
        }

        public string GetFullyQualifiedNameHierarchy()
        {
            var parent = Parent;
            // Prepends each ancestor's id and a backslash, so ids 1, 5 and 9 from the top give
            // "1\5\9".
            var fqn = new System.Text.StringBuilder(Model.Id.ToString());

            while (parent != null)
            {
                fqn.Insert(0, (parent.Id + '\\'));
                parent = parent.Parent;
            }
            return fqn.ToString();
        }

        public IIndustrialGraphicsMenuTreeNodeViewModel GetNextSibling()
        {
            if (Parent != null)
            {
                int myIndex = Parent.Children.IndexOf(this);
                if (myIndex == Parent.Children.Count - 1)
                {
                    // I'm the last child
                    return null;
                }
                return Parent.Children[myIndex + 1];
            }
            return null;
        }

        public IIndustrialGraphicsMenuTreeNodeViewModel GetPreviousSibling()
        {
            if (Parent != null)
            {
                var myIndex = Parent.Children.IndexOf(this);
                if (myIndex == 0)
                {
                    return null;
                }
                return Parent.Children[myIndex - 1];
            }
            return null;
        }

        public IIndustrialGraphicsMenuTreeNodeViewModel GetNextNodeForSelection()
        {
            // Prefers the next sibling, then the previous one, then the parent; a node without a
            // parent gets null.
            return GetNextSibling() ?? GetPreviousSibling() ?? Parent;
        }

        public bool Visit<T>(Func<T, bool> visitorFunc, bool visitParentAfterChildren, bool depthFirst)
            where T:class, IIndustrialGraphicsMenuTreeNodeViewModel
        {
            // Only children derived from this base class are visited; other implementations in
            // Children are skipped.
            var children = Children?.OfType<IndustrialGraphicsMenuTreeNodeBaseViewModel>().ToArray();
            var me = this as T;

            // Pre-order traversal for a node with no children is equivalent to post-order for such a node,
            // and breadth-first traversal is simpler so we'll use it when there are no children
            if (!CanHaveChildren || children == null || !children.Any())
            {
                // The visitor is called only on nodes of type T; any other node counts as success
                // so the walk continues.
                return me == null || visitorFunc(me);
            }

            if (depthFirst)
            {
                if (!visitParentAfterChildren && (me != null))
                {
                    if (!visitorFunc(me))
                    {
                        return false;
                    }
                }

                foreach (var child in children)
                {
                    // Recursion is always depth-first, and a false from any descendant stops the
                    // whole walk and propagates to the caller.
                    if (!child.Visit(visitorFunc, visitParentAfterChildren, true))
                    {
                        return false;
                    }
                }

                if (visitParentAfterChildren && (me != null))
                {
                    return visitorFunc(me);
                }
            }
            else
            {
                // Breadth-first throws only when the node has children; a childless node returns
                // normally through the early exit.
                throw new NotSupportedException("Breadth-first traversal is not supported.");
            }

            return true;
        }

        public bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Virtual; the base reports a branch length of 1.
        /// </summary>
        public virtual int GetBranchLength() => 1;
    }
}
