namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using ArchestrA.Visualization.Controls;
    using ArchestrA.Visualization.Client.Common;
    using JaldeMex.ValraRio.Controls.Generic;

    /// <summary>
    /// ViewModel to represent the command bar.
    /// </summary>
    internal class CommandBarViewModel : ViewModelBase
    {
        private IInternalCommandManager commandManager;

        /// <summary>
        /// actual width of the control.
        /// </summary>
        private double actualWidth;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandBarViewModel"/> class.
        /// </summary>
        /// <param name="commandManager">The command manager.</param>
        public CommandBarViewModel(IInternalCommandManager commandManager, WorkInProgressMonitor workInProgressMonitor)
        {
            this.CommandManager = commandManager;
            this.InProgressMonitor = workInProgressMonitor;
        }

        public WorkInProgressMonitor InProgressMonitor { get; private set; }

        /// <summary>
        /// Gets or sets the command manager.
        /// </summary>
        /// <value>The command manager.</value>
        public IInternalCommandManager CommandManager
        {
            get
            {
                return this.commandManager;
            }

            set
            {
                this.SetProperty(ref this.commandManager, value, nameof(CommandManager));
            }
        }

        /// <summary>
        /// Gets the list of commands to display in the overflow.
        /// </summary>
        public ObservableCollection<ViewModelBase> OverflowCommands
        {
            get
            {
                // Passing collection to ObservableCollection allows us to retrieve state of all groups upfront and prevents InvalidOperationException.
                var collection = new ObservableCollection<ViewModelBase>();

                // Add all the commands that have been assigned to the overflow.
                var first = true;
                foreach (var group in this.CommandManager.CommandGroups.Where(g => g.InOverflow))
                {
                    // A separator goes between overflow groups, never before the first one.
                    if (!first)
                    {
                        collection.Add(new CommandBarMenuItemSeperatorViewModel());
                    }

                    foreach (var command in group.Commands)
                    {
                        collection.Add(command);
                    }

                    first = false;
                }

                return collection;
            }
        }

        /// <summary>
        /// Gets or sets the width of the command bar.
        /// </summary>
        public double ActualWidth
        {
            get
            {
                return this.actualWidth;
            }

            set
            {
                this.SetProperty(ref this.actualWidth, value, nameof(ActualWidth));
                this.UpdateCommandGroupArrangement();
            }
        }

        /// <summary>
        /// Manages the grouping of command groups based on the actual width.
        /// </summary>
        public void UpdateCommandGroupArrangement()
        {
            // This method needs to account for the next group expanding or a collapsed group expanding
            // This algorithm also depends on the order PropertyChange Events are fired.
            var availableWidth = this.ActualWidth - 10;

            var collapsedGroup = this.GetGroup(GroupState.Collapsed);
            var expandedGroup = this.GetGroup(GroupState.Expanded);
            var overflowGroup = this.CommandManager.CommandGroups.FirstOrDefault(g => g.InOverflow);

            // Only one group changes per pass: first expand the leftmost collapsed group that
            // fits, otherwise collapse the rightmost expanded one.
            if (collapsedGroup != null && this.GetCurrentGroupsWidth(collapsedGroup) + collapsedGroup.ExpandedWidth < availableWidth)
            {
                // The handler waits for the new width measured by the view and starts the next
                // pass when it arrives.
                collapsedGroup.PropertyChanged += this.OnCommandGroupViewModelPropertyChanged;
                collapsedGroup.State = GroupState.Expanded;
            }
            else if (expandedGroup != null && this.GetCurrentGroupsWidth(null) >= availableWidth)
            {
                expandedGroup.PropertyChanged += this.OnCommandGroupViewModelPropertyChanged;
                expandedGroup.State = GroupState.Collapsed;
            }
            else if ((expandedGroup == null && this.GetCurrentGroupsWidth(null) > availableWidth)
                || (overflowGroup != null && this.GetCurrentGroupsWidth(null) + overflowGroup.ActualWidth <= availableWidth))
            {
                double sumGroupsWidth = 0;
                foreach (var group in this.CommandManager.CommandGroups)
                {
                    sumGroupsWidth += group.ActualWidth;
                    // Groups are filled from left to right; with 490 available and widths 200,
                    // 200, 150, the third group goes to overflow at a total of 550.
                    if (availableWidth < sumGroupsWidth)
                    {
                        group.InOverflow = true;
                    }
                    else
                    {
                        group.InOverflow = false;
                    }
                }

                // Runs again so expanding and collapsing can settle against the new overflow
                // assignment.
                this.UpdateCommandGroupArrangement();
            }

            // force an update of the overflow commands.
            this.OnPropertyChanged(nameof(OverflowCommands));
        }

        /// <summary>
        /// update layout when expanded group width is received from view.
        /// </summary>
        private void OnCommandGroupViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var group = sender as CommandGroupViewModel;
            if (group == null)
            {
                return;
            }

            if (args.PropertyName == "ActualWidth")
            {
                // The handler is removed after the first width update, so each state change
                // triggers only one rearrangement.
                group.PropertyChanged -= this.OnCommandGroupViewModelPropertyChanged;
                this.UpdateCommandGroupArrangement();
            }
        }

        private CommandGroupViewModel GetGroup(GroupState state)
        {
            if (state == GroupState.Collapsed)
            {
                // Groups the user has toggled or that sit in overflow are never changed
                // automatically; expanding picks the first match and collapsing the last.
                return this.CommandManager.CommandGroups.FirstOrDefault(p => p.State == state && !p.HasUserModifiedState && !p.InOverflow);
            }
            else if (state == GroupState.Expanded)
            {
                return this.CommandManager.CommandGroups.LastOrDefault(p => p.State == state && !p.HasUserModifiedState && !p.InOverflow);
            }

            return null;
        }

        /// <summary>
        /// Passing null excludes no group from the total.
        /// </summary>
        private double GetCurrentGroupsWidth(CommandGroupViewModel excluded)
        {
            return this.CommandManager.CommandGroups
                .Where(p => !p.InOverflow)
                .Exclude(excluded)
                .Sum(g => g.ActualWidth);
        }
    }
}
