/*
 * Gets the name of the member that a parameterless lambda reads, as the summary's example shows.
 */
using System;
using System.Linq.Expressions;

namespace JaldeMex.Common.Util
{
    public static class ReflectionHelper
    {
        /// <summary>The name of the property in <c>() => this.Name</c> ("Name").</summary>
        public static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            // A null expression, or a body that is not a member access, throws; a field access
            // also passes and gives the field's name.
            if (!(propertyExpression?.Body is MemberExpression member))
            {
                throw new ArgumentException("The expression must name a property.", nameof(propertyExpression));
            }

            return member.Member.Name;
        }
    }
}
