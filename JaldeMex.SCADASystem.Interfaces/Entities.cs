/*
 * Declares the contracts for records, fields and table definitions, and supplies small
 * implementations of them. Field holds a value plus named, typed properties. These are stored as
 * IFieldProperty under case-insensitive names and read back by casting to IFieldProperty<T>, so a
 * reader must use the type that was set. EntityFieldComparer treats two records as equal when they
 * share table reference, id and every field value by position, and hashes on id alone to stay
 * consistent. GetProjectName reads one field by name.
 */
using System;
using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// One record of a table (repository): its fields by position and by name.
    /// </summary>
    public interface IEntity
    {
        string EntityDefinitionRef { get; }

        string Id { get; }

        IError Error { get; }

        int FieldLength { get; }

        IField this[int fieldIndex] { get; }

        IField this[string field] { get; }

        IEntity Clone();
    }

    public interface IField
    {
        string FieldDefinitionRef { get; }

        object Value { get; set; }

        T GetFieldProperty<T>(string fieldPropertyName);

        void SetFieldProperty<T>(string fieldPropertyName, T propertyValue);

        IField Clone();
    }

    /// <summary>A named extra value of a field (e.g. ReadOnly).</summary>
    public interface IFieldProperty
    {
    }

    public interface IFieldProperty<T> : IFieldProperty
    {
        T Value { get; set; }
    }

    public interface IFieldPropertyDefinition
    {
        Type Type { get; }

        string PropertyName { get; }

        IFieldProperty DefaultFieldProperty { get; }
    }

    /// <summary>
    /// Describes one table: its reference (the dbf name), title, key and fields.
    /// </summary>
    public interface IEntityDefinition
    {
        string EntityDefinitionRef { get; set; }

        string Title { get; }

        IList<string> PrimaryKey { get; }

        IReadOnlyList<IFieldDefinition> FieldDefinitions { get; }
    }

    /// <summary>A table of a Torleren project: the menu it is listed under and the side-file extension.</summary>
    public interface ITorlerenEntityDefinition : IEntityDefinition
    {
        string Menu { get; }

        string DataFileExtension { get; }
    }

    public interface IFieldDefinition
    {
        string FieldDefinitionRef { get; set; }

        string EntityDefinitionRef { get; set; }

        int Index { get; set; }

        int DisplayIndex { get; set; }

        string DisplayName { get; set; }

        string Description { get; set; }

        string Category { get; set; }

        string Type { get; set; }

        string DefaultValue { get; set; }

        int MaxLength { get; set; }

        bool ReadOnly { get; set; }

        bool IsBasic { get; set; }

        bool IsHidden { get; set; }

        bool IsCopyable { get; }

        bool IsFilterable { get; set; }

        bool IsSortable { get; set; }

        IEnumerable<EnumerationItem> Enumeration { get; set; }

        bool IsLimitedToStandardValues { get; set; }

        IEnumerable<string> RepositoryLinkPath { get; set; }

        string RepositoryLinkField { get; set; }

        string RepositoryLinkFilter { get; set; }

        IEnumerable<IFieldDefinition> DependentRepositoryFields { get; }

        IReadOnlyList<IFieldPropertyDefinition> FieldPropertyDefinitions { get; }
    }

    /// <summary>One allowed value of a field and the name shown for it.</summary>
    public class EnumerationItem
    {
        public EnumerationItem(string value, string displayName)
        {
            this.Value = value;
            this.DisplayName = displayName;
        }

        public string Value { get; }

        public string DisplayName { get; }

        public override string ToString() => this.DisplayName;
    }

    /// <summary>
    /// A plain field: a value under a name, with the properties its definition declares.
    /// </summary>
    public class Field : IField
    {
        /// <summary>
        /// Property names ignore case, so "ReadOnly" and "READONLY" are one property.
        /// </summary>
        private readonly Dictionary<string, IFieldProperty> properties = new Dictionary<string, IFieldProperty>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Built this way, FieldDefinition stays null and the field starts with no properties.
        /// </summary>
        public Field(string fieldDefinitionRef, object value)
        {
            this.FieldDefinitionRef = fieldDefinitionRef;
            this.Value = value;
        }

        /// <summary>The properties pair with the definition's property definitions by position.</summary>
        public Field(IFieldDefinition fieldDefinition, object value, IFieldProperty[] properties)
            : this(fieldDefinition.FieldDefinitionRef, value)
        {
            this.FieldDefinition = fieldDefinition;
            // Pairs by position and stops at the shorter list: with 3 properties and 2
            // definitions, only the first 2 are kept. A repeated property name keeps the later
            // value.
            for (int i = 0; i < properties.Length && i < fieldDefinition.FieldPropertyDefinitions.Count; i++)
            {
                this.properties[fieldDefinition.FieldPropertyDefinitions[i].PropertyName] = properties[i];
            }
        }

        public IFieldDefinition FieldDefinition { get; }

        public string FieldDefinitionRef { get; }

        public object Value { get; set; }

        public T GetFieldProperty<T>(string fieldPropertyName)
        {
            // A missing name gives default(T). A property stored under a different type argument
            // throws InvalidCastException at the cast.
            return this.properties.TryGetValue(fieldPropertyName, out IFieldProperty property) ? ((IFieldProperty<T>)property).Value : default;
        }

        /// <summary>Sets the property, adding it when the field does not have it yet.</summary>
        public void SetFieldProperty<T>(string fieldPropertyName, T propertyValue)
        {
            // This replaces the stored object instead of changing its value, so a clone sharing
            // the old object is not affected.
            this.properties[fieldPropertyName] = new FieldProperty<T> { Value = propertyValue };
        }

        public IField Clone()
        {
            // Values that implement ICloneable are cloned; any other value is shared. The copy
            // uses the two-argument constructor, so its FieldDefinition is null.
            var copy = new Field(this.FieldDefinitionRef, this.Value is ICloneable cloneable ? cloneable.Clone() : this.Value);
            foreach (var pair in this.properties)
            {
                // The property objects themselves are shared between original and copy, not
                // duplicated.
                copy.properties[pair.Key] = pair.Value;
            }

            return copy;
        }

        public override string ToString() => this.Value?.ToString() ?? string.Empty;
    }

    internal sealed class FieldProperty<T> : IFieldProperty<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Compares entities by reference, id and the value of every field.
    /// </summary>
    public class EntityFieldComparer : IEqualityComparer<IEntity>
    {
        public bool Equals(IEntity x, IEntity y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // Cheap checks come first. Reference and id compare ignoring case, and a differing
            // field count rules out equality before any field is read.
            if (x == null || y == null || x.FieldLength != y.FieldLength
                || !string.Equals(x.EntityDefinitionRef, y.EntityDefinitionRef, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(x.Id, y.Id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            for (int i = 0; i < x.FieldLength; i++)
            {
                // object.Equals compares the boxed values, so an int 1 and a long 1 differ, while
                // two null fields or two null values count as equal.
                if (!object.Equals(x[i]?.Value, y[i]?.Value))
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode(IEntity obj)
        {
            // Hashing on id alone, ignoring case, agrees with Equals, because equal entities
            // always have ids that are equal ignoring case. A null entity or null id hashes to 0.
            return obj?.Id == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Id);
        }
    }

    public static class EntityExtensions
    {
        /// <summary>The value of the entity's PROJECTNAME field.</summary>
        public static string GetProjectName(this IEntity entity)
        {
            // Null when the indexer yields null or the field's value is null.
            return entity["PROJECTNAME"]?.Value?.ToString();
        }
    }
}
