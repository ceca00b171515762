using System;
using System.Linq.Expressions;

namespace JaldeMex.Asb.Deployment.Configurator.Common
{
    /// <summary>
    /// Property names from property expressions, e.g. () => this.UserName gives "UserName", so
    /// bindings and validation follow a rename.
    /// </summary>
    public static class PropertySupport
    {
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException(nameof(propertyExpression));
            }

            if (!(propertyExpression.Body is MemberExpression member))
            {
                throw new ArgumentException("The expression is not a member access expression.", nameof(propertyExpression));
            }

            return member.Member.Name;
        }

        /// <summary>
        /// Whether the name (as passed to INotifyDataErrorInfo.GetErrors) is the expression's
        /// property.
        /// </summary>
        public static bool MatchPropertyName<T>(string propertyName, Expression<Func<T>> propertyExpression)
        {
            return string.Equals(propertyName, ExtractPropertyName(propertyExpression), StringComparison.Ordinal);
        }
    }
}
