/*
 * Wraps an execute delegate and an optional can-execute delegate as an ICommand, casting the
 * untyped command parameter to T before each call. The class raises CanExecuteChanged only from
 * RaiseCanExecuteChanged, so callers must call it whenever the condition behind the can-execute
 * delegate changes.
 */
using System;
using System.Windows.Input;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// A UICommand whose delegates take the CommandParameter as T.
    /// </summary>
    public class DelegateCommand<T> : ICommand, IRaiseCanExecuteChanged
    {
        private readonly Action<T> executeMethod;
        private readonly Func<T, bool> canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, null)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            // A null execute delegate fails here, at construction, rather than on the first
            // Execute.
            this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            this.canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Without a canExecute delegate the command can always run.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // The parameter must be a T, or null when T allows null; otherwise the cast throws.
            return this.canExecuteMethod == null || this.canExecuteMethod((T)parameter);
        }

        public void Execute(object parameter)
        {
            this.executeMethod((T)parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
