namespace JaldeMex.ValraRio.Controls
{
    using JaldeMex.Common.Util;

    /// <summary>
    /// ViewModel to represent a checkable button.
    /// </summary>
    public class ToggleButtonViewModel : CommandUIViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ToggleButtonViewModel"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="commandUI">The command UI.</param>
        public ToggleButtonViewModel(ICheckableCommand command, ICommandUI commandUI)
            : base(commandUI)
        {
            // The checkable command is exposed as a plain command so the checkable adapter can
            // recognise it and bind it.
            this.Command = command;
        }

        /// <summary>
        /// Gets or sets the command associated with this view.
        /// </summary>
        public System.Windows.Input.ICommand Command { get; set; }
    }
}
