/*
 * Row for one candidate screen in a linked-screens list. Setting IsLinked to a new value raises a
 * change notification and asks the parent LinkedScreensViewModel to update the links. Setting it
 * to its current value does nothing, because SetProperty reports no change.
 */
using ArchestrA.Visualization.Controls;
using JaldeMex.ScreenProfiles.Model;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class LinkedScreenViewModel : ViewModelBase
    {
        private readonly LinkedScreensViewModel parent;
        private readonly Screen screen;
        private bool isLinked;

        public LinkedScreenViewModel(LinkedScreensViewModel parent, Screen screen, bool isLinked)
        {
            this.parent = parent;
            this.screen = screen;
            this.isLinked = isLinked;
        }

        public Screen Screen
        {
            get { return this.screen; }
        }

        public bool IsLinked
        {
            get { return this.isLinked; }
            set
            {
                if (this.SetProperty(ref this.isLinked, value, nameof(this.IsLinked)))
                {
                    this.parent.UpdateLink(this.Screen, value);
                }
            }
        }
    }
}
