/*
 * Wraps parameterless delegates as a WPF ICommand, and both CanExecute and Execute ignore the
 * command parameter. CanExecuteChanged subscriptions go straight to
 * CommandManager.RequerySuggested. As a result, WPF re-queries CanExecute on its own triggers, and
 * the command never raises the event itself.
 */
using System;
using System.Windows.Input;

namespace JaldeMex.CtDraw.Composition
{
    public class RelayCommand : ICommand
    {
        private readonly Action execute;

        private readonly Func<bool> canExecute;

        public RelayCommand(Action execute) : this(execute, null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        public static object NullParameter
        {
            get
            {
                return nullParameter;
            }
        }

        public static ICommand Create(ref ICommand command, Action execute)
        {
            return Create(ref command, execute, null);
        }

        /// <summary>
        /// Fills the given field lazily: a new command is stored only when the field is null.
        /// Otherwise the existing command is returned, and the delegates passed here are ignored.
        /// </summary>
        public static ICommand Create(ref ICommand command, Action execute, Func<bool> canExecute)
        {
            if (command == null)
            {
                command = new RelayCommand(execute, canExecute);
            }

            return command;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always executable.
            return (this.canExecute == null) || this.canExecute();
        }

        [System.Diagnostics.DebuggerStepThrough]
        public void Execute(object parameter)
        {
            this.execute();
        }

        private static readonly object nullParameter = new object();
    }
}
