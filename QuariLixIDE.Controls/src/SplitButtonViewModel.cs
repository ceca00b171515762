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
    public class SplitButtonViewModel : ButtonViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SplitButtonViewModel"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="commandUI">The command UI.</param>
        /// <param name="commands">The commands that are displayed in the popup.</param>
        public SplitButtonViewModel(ICommand command, ICommandUI commandUI, IEnumerable<Tuple<ICommand, ICommandUI>> commands)
            : base(command, commandUI)
        {
            // Each popup entry becomes a plain button view model built from its command and its
            // UI.
            this.Commands = new ObservableCollection<CommandUIViewModel>(commands.Select(t => new ButtonViewModel(t.Item1, t.Item2)));
        }

        /// <summary>
        /// Gets the commands that are shown in the drop down menu.
        /// </summary>
        public ObservableCollection<CommandUIViewModel> Commands { get; private set; }
    }
}
