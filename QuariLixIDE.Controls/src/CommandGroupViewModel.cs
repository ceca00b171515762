namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using ArchestrA.Visualization.Controls;
    using JaldeMex.Common.Util;

    /// <summary>
    /// VieWodel to represent a group of commands
    /// </summary>
    public class CommandGroupViewModel : ViewModelBase
    {
        /// <summary>
        /// The group of commands
        /// </summary>
        private readonly ObservableCollection<CommandUIViewModel> commands;

        /// <summary>
        /// The command to advance the state of this group.
        /// </summary>
        private ICommand toggleExpanderCommand;

        /// <summary>
        /// track manual toggling of groups
        /// </summary>
        private bool hasUserModifiedState;

        /// <summary>
        /// actual width of the control.
        /// </summary>
        private double actualWidth;

        /// <summary>
        /// actual width of the control in expanded state.
        /// </summary>
        private double expandedWidth;

        /// <summary>
        /// Flag indicates whether or not this CommandGroup belongs to the overflow.
        /// </summary>
        private bool inOverflow;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandGroupViewModel"/> class.
        /// </summary>
        public CommandGroupViewModel()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandGroupViewModel"/> class.
        /// </summary>
        /// <param name="commandUI">The command UI.</param>
        public CommandGroupViewModel(ICommandUI commandUI)
        {
            this.commands = new ObservableCollection<CommandUIViewModel>();
            // Groups start in the Normal state, which the toggle command leaves unchanged.
            this.State = GroupState.Normal;
            this.CommandUI = commandUI;
        }

        /// <summary>
        /// Gets the commands.
        /// </summary>
        /// <value>The commands.</value>
        public IEnumerable<CommandUIViewModel> Commands
        {
            get
            {
                return this.commands;
            }
        }

        /// <summary>
        /// Gets the command UI.
        /// </summary>
        /// <value>The command UI.</value>
        public ICommandUI CommandUI { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not this CommandGroup belongs to the overflow.
        /// </summary>
        public bool InOverflow
        {
            get
            {
                return this.inOverflow;
            }

            set
            {
                this.SetProperty(ref this.inOverflow, value, nameof(InOverflow));
            }
        }

        /// <summary>
        /// Gets the toggle expander command.
        /// </summary>
        /// <value>The toggle expander command.</value>
        public ICommand ToggleExpanderCommand
        {
            get
            {
                return RelayCommand.Create(
                    ref this.toggleExpanderCommand,
                    () =>
                    {
                        // Once toggled by hand, a group is left alone by the automatic
                        // arrangement.
                        this.HasUserModifiedState = true;

                        switch (this.State)
                        {
                            case GroupState.Expanded:
                                this.State = GroupState.Collapsed;
                                break;
                            case GroupState.Collapsed:
                                this.State = GroupState.Expanded;
                                break;
                        }
                    });
            }
        }

        /// <summary>
        /// Gets or sets the width of the control.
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

                // The first width reported, taken while the expanded width is still about zero,
                // becomes the expanded width.
                if (Math.Abs(this.expandedWidth) < 0.05)
                {
                    this.expandedWidth = this.actualWidth;
                }
            }
        }

        /// <summary>
        /// Gets or sets the expanded width of this group.
        /// </summary>
        public double ExpandedWidth
        {
            get
            {
                return this.expandedWidth;
            }

            set
            {
                this.SetProperty(ref this.expandedWidth, value, nameof(ExpandedWidth));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not this group state has been changed by the user.
        /// </summary>
        public bool HasUserModifiedState
        {
            get
            {
                return this.hasUserModifiedState;
            }

            set
            {
                this.SetProperty(ref this.hasUserModifiedState, value, nameof(HasUserModifiedState));
            }
        }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        public GroupState State
        {
            get
            {
                return this.state;
            }

            set
            {
                this.SetProperty(ref this.state, value, nameof(State));
            }
        }

        /// <summary>
        /// Adds the command.
        /// </summary>
        /// <param name="command">The command.</param>
        public void AddCommand(CommandUIViewModel command)
        {
            this.commands.Add(command);
            // A group with a command UI expands once it reaches exactly three commands; adding
            // more does not set the state again.
            if (this.CommandUI != null && this.commands.Count == 3)
            {
                this.State = GroupState.Expanded;
            }
        }

        private GroupState state;
    }
}
