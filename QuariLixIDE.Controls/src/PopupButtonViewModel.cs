namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using ArchestrA.Visualization.Controls;
    using JaldeMex.Common.Util;

    /// <summary>
    /// ViewModel to represent a button that shows a popup menu after clicking.
    /// </summary>
    public class PopupButtonViewModel : CommandUIViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PopupButtonViewModel" /> class.
        /// </summary>
        /// <param name="commandUI">The command UI.</param>
        /// <param name="commands">The commands that are displayed in the popup.</param>
        public PopupButtonViewModel(ICommandUI commandUI, IEnumerable<Tuple<ICommand, ICommandUI>> commands)
            : base(commandUI)
        {
            // Every entry must be a ButtonViewModel with a non-null command, or the cast below
            // fails.
            this.Commands = new ObservableCollection<CommandUIViewModel>(commands.Select(t => new ButtonViewModel(t.Item1, t.Item2)));
            foreach (var command in this.Commands)
            {
                (command as ButtonViewModel).Command.CanExecuteChanged += (sender, args) =>
                {
                    // A change in any entry's executability makes the view query IsEnabled again.
                    this.OnPropertyChanged(nameof(IsEnabled));
                };
            }
        }

        /// <summary>
        /// Gets the commands.
        /// </summary>
        /// <value>The commands.</value>
        public ObservableCollection<CommandUIViewModel> Commands { get; private set; }

        /// <summary>
        /// Gets the flag that determines whether or not this view is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // this can be simplified when our command framework supports it natively.
                return this.Commands.Any(c => (c as ButtonViewModel).Command.CanExecute(null));
            }
        }
    }
}
