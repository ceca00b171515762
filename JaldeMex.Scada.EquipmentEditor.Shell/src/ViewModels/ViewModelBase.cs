/*
 * Base class that gives view models property-change notification through expression trees,
 * per-property validation messages through IDataErrorInfo, and a dirty flag. Setters can use a ref
 * field or reflection on a member of another object. The persisted variants also mark the instance
 * dirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged,IDataErrorInfo

    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Maps a property name to its single current error message.
        /// </summary>
        private readonly Dictionary<string, string> _validationErrors = new Dictionary<string, string>();
        protected string _name;
        private bool _isDirty;

        public bool IsDirty
        {
            get { return _isDirty; }
            // Notifies on every assignment, even when the value is unchanged, so listeners such as
            // the editor recompute each time.
            set
            {
                _isDirty = value;
                OnPropertyChanged(() => IsDirty);
            }
        }

        /// <summary>
        /// Gets the error message for the property with the given name.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // An empty string means the property has no error.
                if (!ValidationErrors.ContainsKey(columnName)) return string.Empty;
                return ValidationErrors[columnName];
            }
        }

        public Dictionary<string, string> ValidationErrors { get { return _validationErrors; } }

        public bool IsValid { get { return !ValidationErrors.Any(); } }

        public string Error { get; private set; }

        public void ClearValidationErrors(string propName)
        {
            ValidationErrors.Remove(propName);
            // Changing the dictionary raises nothing by itself, so both dependent properties are
            // announced here.
            OnPropertyChanged(() => ValidationErrors);
            OnPropertyChanged(() => IsValid);
        }

        public void AddValidationError(string propName, string errorMessage)
        {
            // Replaces any earlier message for the same property.
            ValidationErrors[propName] = errorMessage;
            OnPropertyChanged(() => ValidationErrors);
            OnPropertyChanged(() => IsValid);
        }

        protected void SetProperty<T>(ref T field, T value, params Expression<Func<T>>[] notifyExpressions)
        {
            // Uses the default equality comparer; when values are equal, nothing is written or
            // raised. If no expressions are passed, the field is updated without any notification.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                foreach (var expression in notifyExpressions)
                {
                    OnPropertyChanged(expression);
                }
            }
        }

        protected void SetProperty<T>(object src, Expression<Func<T>> backingStoreAccess, T value, params Expression<Func<T>>[] notifyExpressions)
        {
            // The expression's body must be a member access; that member is read and written on
            // src, not on the object the expression itself captures.
            var memberExpression = (MemberExpression) backingStoreAccess.Body;
            var prop = memberExpression.Member as PropertyInfo;
            var field = memberExpression.Member as FieldInfo;
            var fVal = (T)(prop != null ? prop.GetValue(src, null) : field.GetValue(src));
            var setAction = prop != null ? new Action<T>(v => prop.SetValue(src, v, null)) : new Action<T>(v => field.SetValue(src, v));
            if (!EqualityComparer<T>.Default.Equals(fVal, value))
            {
                setAction(value);
                foreach (var expression in notifyExpressions)
                {
                    OnPropertyChanged(expression);
                }
            }
        }


        protected void OnPropertyChanged<T>(Expression<Func<T>> expr)
        {
            var body = expr.Body;
            // Only property members pass these checks; an expression naming a field throws
            // ArgumentException.
            if (body.NodeType != ExpressionType.MemberAccess) throw new ArgumentException("Expression must reference a property.", "expr");
            var memberExpression = body as MemberExpression;
            if (memberExpression == null || !(memberExpression.Member is PropertyInfo)) throw new ArgumentException("Expression must reference a property.", "expr");
            // The handler is copied first so a subscriber that detaches between the null check and
            // the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(memberExpression.Member.Name));
            }
        }

        protected void SetPersistedProperty<T>(object src, Expression<Func<T>> backingStoreAccess, T value, params Expression<Func<T>>[] notifyExpressions)
        {
            SetProperty(src, backingStoreAccess, value, notifyExpressions);
            // IsDirty becomes true even when the value was equal and nothing was written.
            IsDirty = true;
        }

        protected void SetPersistedProperty<T>(ref T field, T value, params Expression<Func<T>>[] notifyExpressions)
        {
            SetProperty(ref field, value, notifyExpressions);
            IsDirty = true;
        }


    }
}
