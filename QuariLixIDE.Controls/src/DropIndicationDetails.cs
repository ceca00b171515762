/*
 * Holds the state of a tree drag and drop: the dragged nodes and the candidate new parent. From
 * these it builds the text shown on the drag visual. Changing NewParent raises change
 * notifications for the filtered dragged items, the parent and the text, so a bound view refreshes
 * all three.
 */
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    public class DropIndicationDetails : ViewModelBase
    {
        private IEnumerable<BaseRadTreeListViewNode> draggedItems;
        private BaseRadTreeListViewNode newParent;

        public IEnumerable<BaseRadTreeListViewNode> DraggedItems
        {
            get
            {
                if (this.draggedItems == null)
                {
                    return null;
                }

                // Nodes already under NewParent are filtered out so they are not counted as moved;
                // the filter is evaluated again on each read.
                return this.draggedItems.Where(x => x.Parent != this.NewParent);
            }

            set
            {
                this.draggedItems = value;
            }
        }

        public BaseRadTreeListViewNode NewParent
        {
            get => this.newParent;
            set
            {
                if (this.newParent != value)
                {
                    this.newParent = value;
                    this.OnPropertyChanged(() => this.DraggedItems);
                    this.OnPropertyChanged(() => this.NewParent);
                    this.OnPropertyChanged(() => this.DragVisualText);
                }
            }
        }

        public string DragVisualText
        {
            get
            {
                string visualText = string.Empty;

                if (this.DraggedItems != null && this.DraggedItems.Any())
                {
                    // Skip(1).Any() tests for a second item without counting the whole sequence.
                    string itemIdentifier = (this.DraggedItems.Skip(1).Any())
                                                  ? Resources.DropIndication_SelectedComputers
                                                  : $"'{this.DraggedItems.First().ItemName}'";

                    // A null NewParent means the items are dropped at root level, so the ungroup
                    // message is used.
                    if (this.NewParent != null)
                    {
                        visualText = string.Format(
                            Resources.DropIndication_MoveToGroup,
                            itemIdentifier,
                            this.NewParent.ItemName);
                    }
                    else
                    {
                        visualText = string.Format(Resources.DropIndication_Ungroup, itemIdentifier);
                    }
                }
                else if (this.draggedItems != null && this.draggedItems.Any())
                {
                    var itemIdentifier = this.draggedItems.Skip(1).Any()
                                                  ? Resources.DropIndication_SelectedComputers
                                                  : $"'{this.draggedItems.First().ItemName}'";

                    visualText = string.Format(Resources.DropIndication_DragHint, itemIdentifier);
                }

                return visualText;
            }
        }
    }
}
