/*
 * Base view model for the nodes of a tree list. It holds an id, a display name, a visibility flag
 * and a parent link, and raises change notification through the MVVM Light Set calls. Whether a
 * node is a leaf is fixed at construction, and only nodes that can have children get a collection.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace JaldeMex.ValraRio.Controls
{
    public abstract class BaseRadTreeListViewNode : ViewModelBase
    {
        private string id;
        private string itemName;
        private ObservableCollection<BaseRadTreeListViewNode> children;
        /// <summary>
        /// Nodes start visible.
        /// </summary>
        private bool visibility = true;

        protected BaseRadTreeListViewNode(bool canHaveChild)
        {
            this.CanHaveChild = canHaveChild;
            if (this.CanHaveChild)
            {
                // Leaf nodes keep a null Children collection.
                this.children = new ObservableCollection<BaseRadTreeListViewNode>();
            }
        }

        public string Id
        {
            get => this.id;
            set => this.Set(() => this.Id, ref this.id, value);
        }

        public string ItemName
        {
            get => this.itemName;
            set => this.Set(() => this.ItemName, ref this.itemName, value);
        }

        public bool IsVisible
        {
            get => this.visibility;
            set => this.Set(() => this.IsVisible, ref this.visibility, value);
        }

        public bool CanHaveChild { get; private set; }

        /// <summary>
        /// Plain property with no change notification; this class does not set it when a node is
        /// added to Children.
        /// </summary>
        public BaseRadTreeListViewNode Parent { get; set; }

        public ObservableCollection<BaseRadTreeListViewNode> Children
        {
            get => this.children;
            set
            {
                // A leaf may still be given null or an empty collection; only a non-empty one is
                // refused.
                if (!this.CanHaveChild && value != null && value.Any())
                {
                    throw new InvalidOperationException("Leaf nodes cannot have childen");
                }

                this.Set(() => this.Children, ref this.children, value);
            }
        }
    }
}
