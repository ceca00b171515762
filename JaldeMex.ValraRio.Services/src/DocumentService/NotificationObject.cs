namespace JaldeMex.ValraRio.Services.DocumentService
{
    using System;
    using System.ComponentModel;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;
    using Annotations;

    /// <summary>
    /// Base implementation of <code>INotifyPropertyChanged</code>.
    /// </summary>
    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when a property value on this object has been updated.
        /// </summary>
        /// <typeparam name="T">Not used</typeparam>
        /// <param name="propertyExpression">
        /// Expression to get the property being updated
        /// </param>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // grab the property name for the expression and invoke PropertyChange event
            var propertyAccessExpression = propertyExpression.Body as MemberExpression;
            // Only a member access such as () => this.IsDirty is accepted; any other expression
            // body throws.
            if (propertyAccessExpression == null)
            {
                throw new ArgumentException("propertyExpression should represent access to a member");
            }

            var name = propertyAccessExpression.Member.Name;
            this.OnPropertyChanged(name);
        }

        /// <summary>
        /// Raised when a notified property value has changed
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local so an unsubscribe on another thread between the
            // null check and the call cannot cause a null invocation.
            var polarisHandler = this.PropertyChanged;
            if (polarisHandler != null)
            {
                polarisHandler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
