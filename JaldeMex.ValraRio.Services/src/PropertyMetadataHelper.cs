using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Helper class for converting between property names
    /// </summary>
    public static class PropertyMetadataHelper
    {
        /// <summary>
        /// Postfix to append to list to standard values properties.
        /// </summary>
        public const string StandardValuesPostfix = "StandardValues";

        /// <summary>
        /// Prefix to append to read only properties.
        /// </summary>
        public const string ReadOnlyPrefix = "Is";

        /// <summary>
        /// Postfix to append to read only properties.
        /// </summary>
        public const string ReadOnlyPostfix = "ReadOnly";

        /// <summary>
        /// Prefix to append to multi-field properties.
        /// </summary>
        public const string MultiFieldPrefix = "Is";

        /// <summary>
        /// Postfix to append to multi-field properties.
        /// </summary>
        public const string MultiFieldPostfix = "MultiField";

        /// <summary>
        /// The standard values path postfix length.
        /// </summary>
        private static readonly int standardValuesPostfixLength = StandardValuesPostfix.Length;

        /// <summary>
        /// The read only path prefix length.
        /// </summary>
        private static readonly int readOnlyPrefixLength = ReadOnlyPrefix.Length;

        /// <summary>
        /// The read only path postfix length.
        /// </summary>
        private static readonly int readOnlyPostfixLength = ReadOnlyPostfix.Length;

        /// <summary>
        /// The multi-field path prefix length.
        /// </summary>
        private static readonly int multiFieldPrefixLength = MultiFieldPrefix.Length;

        /// <summary>
        /// The multi-field path postfix length.
        /// </summary>
        private static readonly int multiFieldPostfixLength = MultiFieldPostfix.Length;

        /// <summary>
        /// Converts from a standard values enumeration property to its equivalent property.
        /// </summary>
        /// <param name="enumerationProperty">A standard values enumeration property (e.g. SomeOtherPropertyStandardValues).</param>
        /// <returns>The equivalent property (e.g. SomeOtherProperty).</returns>
        public static string FromStandardValuesEnumerationProperty(string enumerationProperty)
        {
            ThrowHelper.ThrowIfArgumentNull(enumerationProperty, "enumerationProperty");

            if (enumerationProperty.EndsWith(StandardValuesPostfix))
            {
                // Only the suffix is removed. For example, "SomeOtherPropertyStandardValues" (31
                // chars) minus 14 gives "SomeOtherProperty".
                return enumerationProperty.Substring(0, enumerationProperty.Length - standardValuesPostfixLength);
            }
            // The first argument (true) makes this throw; the return after it is reached only if
            // ThrowArgumentException does not throw.
            ThrowHelper.ThrowArgumentException(true, "enumerationProperty", "enumerationProperty is not a standard values property");

            return enumerationProperty;
        }

        /// <summary>
        /// Converts from a read only property to its equivalent field name.
        /// </summary>
        /// <param name="property">A read only property (e.g. IsSomeOtherPropertyReadOnly).</param>
        /// <returns>The equivalent field (e.g. SomeOtherProperty).</returns>
        public static string FromReadOnlyProperty(string property)
        {
            ThrowHelper.ThrowIfArgumentNull(property, "property");

            // Only the suffix is checked, not the "Is" prefix. The first two characters are
            // stripped regardless, so "FooReadOnly" becomes "o".
            if (property.EndsWith(ReadOnlyPostfix))
            {
                // The suffix is cut before the prefix. For example, "IsSomeOtherPropertyReadOnly"
                // becomes "IsSomeOtherProperty", which becomes "SomeOtherProperty".
                property = property.Substring(0, property.Length - readOnlyPostfixLength);
                // A name exactly "ReadOnly" leaves an empty string here, and Substring(2) then
                // throws ArgumentOutOfRangeException.
                return property.Substring(readOnlyPrefixLength);
            }
            ThrowHelper.ThrowArgumentException(true, "property", "property is not a read only property");

            return property;
        }

        /// <summary>
        /// Converts from a multi-select property to its equivalent field name.
        /// </summary>
        /// <param name="property">A multi-field property (e.g. IsSomeOtherPropertyMultiField).</param>
        /// <returns>The equivalent field (e.g. SomeOtherProperty).</returns>
        public static string FromMultiFieldProperty(string property)
        {
            ThrowHelper.ThrowIfArgumentNull(property, "property");

            // As in FromReadOnlyProperty, the prefix is not verified before two characters are
            // removed. Validate input first with IsMultiFieldProperty.
            if (property.EndsWith(MultiFieldPostfix))
            {
                // "IsSomeOtherPropertyMultiField" minus the 10-character suffix is
                // "IsSomeOtherProperty", which minus the 2-character prefix is
                // "SomeOtherProperty".
                property = property.Substring(0, property.Length - multiFieldPostfixLength);
                return property.Substring(multiFieldPrefixLength);
            }
            ThrowHelper.ThrowArgumentException(true, "property", "property is not a multi field property");

            return property;
        }

        /// <summary>
        /// Converts from a property to its standard values enumeration property.
        /// </summary>
        /// <param name="property">A property (e.g. SomeOtherProperty).</param>
        /// <returns>The equivalent standard values enumeration property (e.g. SomeOtherPropertyStandardValues).</returns>
        public static string ToStandardValuesEnumerationProperty(string property)
        {
            ThrowHelper.ThrowIfArgumentNull(property, "property");

            // The input is not checked for an existing suffix, so converting an already converted
            // name appends "StandardValues" twice.
            return property + StandardValuesPostfix;
        }

        /// <summary>
        /// Converts from a field name to its equivalent read only property.
        /// </summary>
        /// <param name="property">A field (e.g. SomeOtherProperty).</param>
        /// <returns>The equivalent read only property (e.g. IsSomeOtherPropertyReadOnly).</returns>
        public static string ToReadOnlyProperty(string property)
        {
            ThrowHelper.ThrowIfArgumentNull(property, "property");

            return ReadOnlyPrefix + property + ReadOnlyPostfix;
        }

        /// <summary>
        /// Converts from a field name to its equivalent multi-field property.
        /// </summary>
        /// <param name="property">A field (e.g. SomeOtherProperty).</param>
        /// <returns>The equivalent multi-field property (e.g. IsSomeOtherPropertyMultiField).</returns>
        public static string ToMultiFieldProperty(string property)
        {
            ThrowHelper.ThrowIfArgumentNull(property, "property");

            return MultiFieldPrefix + property + MultiFieldPostfix;
        }

        /// <summary>
        /// Checks if the given property name refers to a standard values enumeration property - one that has a suffix of 'StandardValues'.
        /// </summary>
        /// <param name="propertyName">A property (e.g. SomeOtherPropertyStandardValues).</param>
        /// <returns>True if the property name suggests this property returns a set of standard values.</returns>
        public static bool IsStandardValuesEnumerationProperty(string propertyName)
        {
            ThrowHelper.ThrowIfArgumentNull(propertyName, "propertyName");

            // EndsWith here and below uses culture-sensitive comparison, since no StringComparison
            // is passed.
            return propertyName.Length > 0 && propertyName.EndsWith(StandardValuesPostfix);
        }

        /// <summary>
        /// Checks if the given property name refers to a read only property - one that has a prefix of 'Is' and a suffix of 'ReadOnly'.
        /// </summary>
        /// <param name="propertyName">A property (e.g. IsSomeOtherPropertyReadOnly).</param>
        /// <returns>True if the property name suggests this property is read only.</returns>
        public static bool IsReadOnlyProperty(string propertyName)
        {
            ThrowHelper.ThrowIfArgumentNull(propertyName, "propertyName");

            // "IsReadOnly" itself passes this test even though it names no field; converting it
            // back gives an empty string.
            return propertyName.Length > 0 && propertyName.EndsWith(ReadOnlyPostfix) && propertyName.StartsWith(ReadOnlyPrefix);
        }

        /// <summary>
        /// Checks if the given property name refers to a multi-field property - one that has a prefix of 'Is' and a suffix of 'MultiField'.
        /// </summary>
        /// <param name="propertyName">A property (e.g. IsSomeOtherPropertyMultiField).</param>
        /// <returns>True if the property name suggests this property is multi-field.</returns>
        public static bool IsMultiFieldProperty(string propertyName)
        {
            ThrowHelper.ThrowIfArgumentNull(propertyName, "propertyName");

            // The suffix and prefix may overlap for short names. "IsMultiField" passes, and its
            // field part is empty.
            return propertyName.Length > 0 && propertyName.EndsWith(MultiFieldPostfix) && propertyName.StartsWith(MultiFieldPrefix);
        }
    }
}
