/*
 * Extension methods that refresh a command's can-execute state and tie that refresh to one
 * property of an observed object.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Services
{
    public static class CommandExtensions
    {
        /// <summary>
        /// Uses the command's own IRaiseCanExecuteChanged when it has one. Otherwise it schedules
        /// CommandManager.InvalidateRequerySuggested through the dispatcher helper, which makes WPF
        /// requery every command.
        /// </summary>
        public static void RaiseCanExecuteChanged(this ICommand command)
        {
            var rcec = command as IRaiseCanExecuteChanged;

            if (rcec != null)
            {
                rcec.RaiseCanExecuteChanged();
            }
            else
            {
                DispatcherHelper.CheckBeginInvokeOnUI(CommandManager.InvalidateRequerySuggested);
            }
        }

        public static ICommand ListenOn<TObserved, TProperty>(this ICommand command,
                                                              TObserved observedObject,
                                                              Expression<Func<TProperty>> propertyExpression)
            where TObserved : INotifyPropertyChanged
        {
            var propertyName = ReflectionHelper.GetPropertyName(propertyExpression);

            // The handler compares only the property name and is never detached, so the observed
            // object keeps a reference to the command for as long as it lives. The command is
            // returned for chaining.
            observedObject.PropertyChanged += delegate(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == propertyName)
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(command.RaiseCanExecuteChanged);
                }
            };

            return command;
        }
    }
}
