/*
 * Adds a checked state to ICommand for toggle items. The relay version takes plain delegates and
 * ignores the command parameter in every member. It raises CanExecuteChanged only when
 * RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace JaldeMex.Common.Util
{
    /// <summary>A command that also tells whether it is checked (a toggle).</summary>
    public interface ICheckableCommand : ICommand
    {
        bool IsChecked(object parameter);
    }

    /// <summary>A checkable command from delegates.</summary>
    public class CheckableRelayCommand : ICheckableCommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;
        private readonly Func<bool> isChecked;

        public CheckableRelayCommand(Action execute, Func<bool> canExecute, Func<bool> isChecked)
        {
            this.execute = execute;
            this.canExecute = canExecute;
            this.isChecked = isChecked;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// With no canExecute delegate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => this.canExecute == null || this.canExecute();

        public void Execute(object parameter) => this.execute();

        /// <summary>
        /// With no isChecked delegate the command reads as unchecked.
        /// </summary>
        public bool IsChecked(object parameter) => this.isChecked != null && this.isChecked();

        /// <summary>
        /// Bound controls re-query CanExecute only after this call.
        /// </summary>
        public void RaiseCanExecuteChanged() => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
