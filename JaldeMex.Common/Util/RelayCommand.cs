using System;
using System.Windows.Input;

namespace JaldeMex.Common.Util
{
    /// <summary>A command that runs an action; it can always execute unless a predicate says otherwise.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNull(execute, nameof(execute));
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => this.canExecute?.Invoke() ?? true;

        public void Execute(object parameter)
        {
            if (this.CanExecute(parameter))
            {
                this.execute();
            }
        }

        public void RaiseCanExecuteChanged() => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Creates the command into the field on first use and returns the field's command.</summary>
        public static ICommand Create(ref ICommand command, Action action, Func<bool> canExecute = null)
        {
            return command ?? (command = new RelayCommand(action, canExecute));
        }
    }

    /// <summary>A command that runs an action with the command parameter (as T).</summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNull(execute, nameof(execute));
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => this.canExecute?.Invoke(Cast(parameter)) ?? true;

        public void Execute(object parameter)
        {
            if (this.CanExecute(parameter))
            {
                this.execute(Cast(parameter));
            }
        }

        public void RaiseCanExecuteChanged() => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Creates the command into the field on first use and returns the field's command.</summary>
        public static ICommand Create(ref ICommand command, Action<T> action, Func<T, bool> canExecute = null)
        {
            return command ?? (command = new RelayCommand<T>(action, canExecute));
        }

        private static T Cast(object parameter) => parameter == null ? default(T) : (T)parameter;
    }
}
