using System;
using System.Linq;
using ArchestrA.Visualization.Client.Application.View;

namespace ArchestrA.Visualization.Controls
{
    /// <summary>
    /// Abstract class which encapsulates the common functionality
    /// of ViewModel Implementations. View Models implementing this
    /// class can use the framework provided SetProperty methods
    /// so that the View Model doesn't need to provide its own
    /// event invocation logic.
    /// </summary>
    public abstract class ViewModelBase : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when property is changed
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Verifies whether update is necessary. If it's, then it will set
        /// new value and raise PropertyChanged event.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            // Equal values return false without raising PropertyChanged, so bindings are not
            // refreshed needlessly.
            if (object.Equals(storage, value))
                return false;
            storage = value;
            // The event is raised only after storage holds the new value, so handlers read the
            // updated property.
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Raises PropertyChanged event
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            // Copying the handler first keeps a concurrent unsubscribe from nulling it between
            // check and invoke.
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the PropertyChanged event with a query for the associated name of the property
        /// </summary>
        protected void OnPropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> expr)
        {
            OnPropertyChanged(ExtractPropertyName(expr));
        }

        /// <summary>
        /// Extracts any property name from the expression 
        /// </summary>
        private static string ExtractPropertyName<T>(System.Linq.Expressions.Expression<System.Func<T>> expr)
        {
            JaldeMex.Common.ThrowHelper.ThrowHelper.ThrowIfArgumentNull(expr, "expr");

            var me = expr.Body as System.Linq.Expressions.MemberExpression;

            // Only member-access lambdas such as () => Name are accepted; method calls or
            // constants throw.
            JaldeMex.Common.ThrowHelper.ThrowHelper.ThrowArgumentException(me == null, "expr", "Invalid expression for RaisePropertyChanged");

            var pi = me.Member as System.Reflection.PropertyInfo;
            // Fields are rejected because the member must be a property.
            JaldeMex.Common.ThrowHelper.ThrowHelper.ThrowArgumentException(pi == null, "expr", "Invalid expression for RaisePropertyChanged");

            var m = pi.GetGetMethod(true);
            // Static properties are rejected since the event is raised on this instance.
            JaldeMex.Common.ThrowHelper.ThrowHelper.ThrowArgumentException(m.IsStatic, "expr", "Invalid expression for RaisePropertyChanged");

            return me.Member.Name;
        }
    }
}
