/*
 * Holds the linked-screens state of one screen, reached through the parent ScreenViewModel's
 * model. Refresh rebuilds the candidate list, and each candidate row calls UpdateLink when its
 * IsLinked flag changes. UpdateLink edits the link sets of the screens involved, then raises Names
 * and marks the parent dirty.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using ArchestrA.Visualization.Client.Common;
using ArchestrA.Visualization.Controls;
using JaldeMex.ScreenProfiles.Model;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class LinkedScreensViewModel : ViewModelBase
    {
        private readonly ScreenViewModel parent;
        private readonly ICollection<LinkedScreenViewModel> screens = new ObservableCollection<LinkedScreenViewModel>();

        public LinkedScreensViewModel(ScreenViewModel parent)
        {
            this.parent = parent;
        }

        public string Names
        {
            get
            {
                // For example, links to B and A give "A, B"; with no links the localized None
                // label is shown.
                if (this.Model.LinkedScreens.Count == 0)
                {
                    return Resources.None_Label;
                }

                return string.Join(", ",
                    this.Model.LinkedScreens.OrderBy(s => s.Name).Select(s => s.Name));
            }
        }

        public IEnumerable<LinkedScreenViewModel> Screens
        {
            get { return this.screens; }
        }

        private Screen Model
        {
            get { return this.parent.ModelObject; }
        }

        public void Refresh()
        {
            this.screens.Clear();

            // Candidates are the profile's other screens, sorted by name, that have no links or
            // are already linked to this screen; each is marked linked when this screen's set
            // contains it.
            foreach (var otherScreen in this.Model.Profile.Screens.OrderBy(s => s.Name).Exclude(this.Model))
            {
                if (!otherScreen.LinkedScreens.Any() || otherScreen.LinkedScreens.Contains(this.Model))
                {
                    this.screens.Add(new LinkedScreenViewModel(this, otherScreen, this.Model.LinkedScreens.Contains(otherScreen)));
                }
            }
        }

        public void UpdateLink(Screen screen, bool isLinked)
        {
            // Linking joins the new screen with every screen this one is already linked to, in
            // both directions, so the group stays fully connected.
            if (isLinked)
            {
                foreach (var otherScreen in this.Model.LinkedScreens)
                {
                    otherScreen.LinkedScreens.Add(screen);
                    screen.LinkedScreens.Add(otherScreen);
                }

                this.Model.LinkedScreens.Add(screen);
                screen.LinkedScreens.Add(this.Model);
            }
            else
            {
                // Unlinking removes the screen from each member's set and from this screen's set,
                // then empties the removed screen's own set.
                foreach (var otherScreen in this.Model.LinkedScreens)
                {
                    otherScreen.LinkedScreens.Remove(screen);
                }

                this.Model.LinkedScreens.Remove(screen);
                screen.LinkedScreens.Clear();
            }

            this.OnPropertyChanged(() => this.Names);
            this.parent.SetDirty();
        }
    }
}
