/*
 * Wraps a Task-returning delegate as a WPF command. Execute casts the command parameter to T and
 * starts the delegate without being awaited, while ExecuteAsync lets code await the same delegate.
 * Enablement and its change notification come from an inner DelegateCommand.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// A command that runs a Task-returning delegate with the CommandParameter as T; ExecuteAsync lets callers await it.
    /// </summary>
    public class AwaitableDelegateCommand<T> : IAsyncCommand<T>, ICommand
    {
        private readonly Func<T, Task> executeMethod;
        private readonly DelegateCommand<T> underlyingCommand;

        /// <summary>
        /// With no predicate given, the command is always enabled.
        /// </summary>
        public AwaitableDelegateCommand(Func<T, Task> executeMethod)
            : this(executeMethod, _ => true)
        {
        }

        public AwaitableDelegateCommand(Func<T, Task> executeMethod, Func<T, bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            // The inner command's execute action does nothing; it is used only for CanExecute and
            // CanExecuteChanged.
            this.underlyingCommand = new DelegateCommand<T>(_ => { }, canExecuteMethod);
        }

        public event EventHandler CanExecuteChanged
        {
            add { this.underlyingCommand.CanExecuteChanged += value; }
            remove { this.underlyingCommand.CanExecuteChanged -= value; }
        }

        public ICommand Command => this;

        public async Task ExecuteAsync(T obj)
        {
            await this.executeMethod(obj);
        }

        public bool CanExecute(object obj)
        {
            return this.underlyingCommand.CanExecute(obj);
        }

        /// <summary>
        /// As an async void handler this returns at the first await. A parameter that cannot be
        /// cast to T throws InvalidCastException, and an exception from the delegate is raised on
        /// the caller's synchronization context.
        /// </summary>
        public async void Execute(object parameter)
        {
            await this.ExecuteAsync((T)parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            this.underlyingCommand.RaiseCanExecuteChanged();
        }
    }
}
