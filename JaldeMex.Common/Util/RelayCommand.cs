using System;
using System.Windows.Input;

namespace JaldeMex.Common.Util
{
    /// <summary>A command that runs an action; it can always execute unless a predicate says otherwise.</summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : base(p => execute(), canExecute == null ? (Func<object, bool>)null : p => canExecute())
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNull(execute, nameof(execute));
        }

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

#if NETFRAMEWORK
        /// <summary>WPF asks again whenever its CommandManager suggests it (InvalidateRequerySuggested), as the views' callers expect.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
#else
        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged() => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
#endif

        public bool CanExecute(object parameter) => this.canExecute?.Invoke(Cast(parameter)) ?? true;

        public void Execute(object parameter)
        {
            if (this.CanExecute(parameter))
            {
                this.execute(Cast(parameter));
            }
        }

        /// <summary>Creates the command into the field on first use and returns the field's command.</summary>
        public static ICommand Create(ref ICommand command, Action<T> action, Func<T, bool> canExecute = null)
        {
            return command ?? (command = new RelayCommand<T>(action, canExecute));
        }

        private static T Cast(object parameter) => parameter == null ? default(T) : (T)parameter;
    }
}
