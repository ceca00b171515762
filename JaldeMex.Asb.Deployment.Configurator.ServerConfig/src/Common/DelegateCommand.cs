/*
 * Wraps an action and an optional predicate as a WPF ICommand, so view models can bind buttons to
 * lambdas.
 */
using System;
using System.Windows.Input;

namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    public sealed class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Re-evaluation relies on CommandManager requery, which asks CanExecute again after
            // input and focus changes rather than when explicitly raised.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            if (this.execute is not null)
            {
                this.execute(parameter);
            }
        }

        public bool CanExecute(object parameter)
        {
            // A null predicate leaves the command always enabled, and a null action makes Execute
            // do nothing.
            return this.canExecute is null ? true : this.canExecute(parameter);
        }
    }
}
