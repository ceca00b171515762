using System;
using System.Globalization;
using JetBrains.Annotations;
using JaldeMex.CtDraw.Composition.VisualTemplate;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Provides the helper methods for handling parameter values of Bool, Int and String typed values.
    /// </summary>
    public static class TypedValueHandler
    {
        /// <summary>
        /// Returns the default value of a specified type.
        /// </summary>
        /// <param name="type">The type of the value.</param>
        /// <returns>The default value of the type.</returns>
        public static object GetDefault([NotNull] Type type)
        {
            // Value types get their zero value, for example 0 for int and false for bool.
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }

            if (type == typeof(string))
            {
                // Strings default to empty instead of null so that parameter text values are never
                // null.
                return string.Empty;
            }

            return null;
        }

        /// <summary>
        /// Tries to parse the specified value string of the specified type.
        /// </summary>
        /// <param name="type">The specified type.</param>
        /// <param name="value">The value string.</param>
        /// <param name="parsedValue">The parsed value if the parse is successful; otherwise <c>null</c>.</param>
        /// <returns>Value indicating whether the parse is successful or not.</returns>
        public static bool TryParseValue(this Type type, [NotNull] string value, out object parsedValue)
        {
            parsedValue = null;
            // A null value is rejected in spite of the NotNull annotation, and parsedValue stays
            // null.
            if (value == null)
            {
                return false;
            }

            if (type == typeof(bool))
            {
                if (bool.TryParse(value, out var boolValue))
                {
                    parsedValue = boolValue;
                    return true;
                }
            }
            else if (type == typeof(int))
            {
                // int.TryParse uses the current culture, whereas ToInvariantString formats with
                // the invariant culture.
                if (int.TryParse(value, out var intValue))
                {
                    parsedValue = intValue;
                    return true;
                }
            }
            else if (type == typeof(string))
            {
                // Any string, including an empty one, is accepted as is, with no length or naming
                // checks.
                parsedValue = value;
                return true;
            }

            // Unsupported types, and values that fail to parse as bool or int, both end up here.
            return false;
        }

        /// <summary>
        /// Gets the display name of a specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The display name.</returns>
        /// <exception cref="InvalidOperationException">When the type is not supported.</exception>
        public static string GetDisplayName(this Type type)
        {
            if (type == typeof(string))
            {
                // The names returned here must match those accepted by GetTypeFromString so that a
                // type survives a round trip through its name.
                return nameof(ParameterType.String);
            }

            if (type == typeof(bool))
            {
                return nameof(ParameterType.Bool);
            }

            if (type == typeof(int))
            {
                return nameof(ParameterType.Int);
            }

            throw new InvalidOperationException("The type is not supported.");
        }

        public static Type GetTypeFromString([NotNull] this string typeName)
        {
            // The match is case-sensitive and exact, so "int" or "Int " throws.
            if (typeName == nameof(ParameterType.String))
            {
                return typeof(string);
            }

            if (typeName == nameof(ParameterType.Bool))
            {
                return typeof(bool);
            }

            if (typeName == nameof(ParameterType.Int))
            {
                return typeof(int);
            }

            throw new InvalidOperationException("The type is not supported.");
        }

        public static string ToInvariantString([NotNull] this object value)
        {
            // IConvertible comes first, so bool becomes "True" and int is formatted invariantly,
            // for example 1234 and never "1,234".
            if (value is IConvertible convertible)
            {
                return convertible.ToString(CultureInfo.InvariantCulture);
            }

            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return value.ToString();
        }
    }
}
