namespace JaldeMex.ValraRio.Controls
{
    using ArchestrA.Visualization.Controls;
    using JaldeMex.Common.Util;

    /// <summary>
    /// ViewModel to represent a single command
    /// </summary>
    public abstract class CommandUIViewModel : ViewModelBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandUIViewModel"/> class.
        /// </summary>
        /// <param name="commandUI">The command UI.</param>
        protected CommandUIViewModel(ICommandUI commandUI)
        {
            // The UI description is fixed once the view model is created.
            this.CommandUI = commandUI;
        }

        /// <summary>
        /// Gets the command UI.
        /// </summary>
        /// <value>The command UI.</value>
        public ICommandUI CommandUI { get; private set; }
    }
}
