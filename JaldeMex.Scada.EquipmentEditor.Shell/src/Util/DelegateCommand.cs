/*
 * Wraps an execute delegate and an optional can-execute predicate as a WPF ICommand, passing the
 * command parameter unchanged to both.
 */
using System;
using System.Windows.Input;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
    public class DelegateCommand : ICommand
    {
        #region Private Fields

        private readonly Predicate<object> _canExecuteCommand;
        private readonly Action<object> _executeCommand;

        #endregion

        #region Constructors

        public DelegateCommand(Action<object> execute) : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> executionDelegate, Predicate<object> executionPredicate)
        {
            _executeCommand = executionDelegate;
            _canExecuteCommand = executionPredicate;
        }

        #endregion

        #region ICommand Members

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always enabled.
            return _canExecuteCommand == null || _canExecuteCommand.Invoke(parameter);
        }

        public void Execute(object parameter)
        {
            _executeCommand.Invoke(parameter);
        }

        #endregion

        /// <summary>
        /// CanExecuteChanged is never raised automatically. Callers must invoke this method when
        /// the predicate's inputs change, so bound controls query CanExecute again and update their
        /// enabled state.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }

    }
}
