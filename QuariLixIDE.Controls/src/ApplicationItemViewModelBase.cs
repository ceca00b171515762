using System.Windows.Input;
using ArchestrA.Visualization.Controls;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Base class for bar and menu items. Its command can only run while the item is not selected,
    /// so clicking the current item again does nothing.
    /// </summary>
    public abstract class ApplicationItemViewModelBase : ViewModelBase
    {
        #region Fields

        private bool isSelected;
        private ICommand command;

        protected ApplicationItemViewModelBase(string commandName)
        {
            // CommandUI stays null for a blank command name, as happens for divider items built
            // without one.
            if (!string.IsNullOrWhiteSpace(commandName))
            {
                CommandUI = ControlsModule.UIProvider.GetUI(commandName);
            }
        }

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        public ICommand Command => RelayCommand.Create(ref command, OnCommand, () => !IsSelected);

        public ICommandUI CommandUI { get; private set; }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Called when when the effective command has executed.
        /// </summary>
        protected abstract void OnCommand();

        #endregion Methods
    }
}
