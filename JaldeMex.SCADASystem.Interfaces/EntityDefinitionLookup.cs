/*
 * Extension methods that find field definitions by name or by index and build new records from a
 * table definition. CreateEntity starts from CreateDefaultEntity, whose private record class keeps
 * its fields in an array indexed by each definition's Index. Lookups by name go through
 * TryGetFieldDefinition to reach that slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.SCADASystem
{
    public static class EntityDefinitionLookup
    {
        /// <summary>Finds a field definition by reference, ignoring case.</summary>
        public static bool TryGetFieldDefinition(this IEntityDefinition entityDefinition, string fieldDefinitionRef, out IFieldDefinition fieldDefinition)
        {
            // Ordinal case-insensitive match; when several definitions match, the first in
            // FieldDefinitions order wins.
            fieldDefinition = entityDefinition.FieldDefinitions.FirstOrDefault(f => string.Equals(f.FieldDefinitionRef, fieldDefinitionRef, StringComparison.OrdinalIgnoreCase));
            return fieldDefinition != null;
        }

        /// <summary>Finds a field definition by its Index.</summary>
        public static bool TryGetFieldDefinition(this IEntityDefinition entityDefinition, int index, out IFieldDefinition fieldDefinition)
        {
            fieldDefinition = entityDefinition.FieldDefinitions.FirstOrDefault(f => f.Index == index);
            return fieldDefinition != null;
        }

        /// <summary>
        /// A new, unsaved record (empty id) holding each field's default value and default properties.
        /// </summary>
        public static IEntity CreateDefaultEntity(this IEntityDefinition entityDefinition)
        {
            return new DefaultEntity(entityDefinition);
        }

        /// <summary>A new, unsaved record with default values, then the given field values set (e.g. PROJECTNAME).</summary>
        public static IEntity CreateEntity(this IEntityDefinition entityDefinition, params Tuple<string, object>[] fieldValues)
        {
            IEntity entity = entityDefinition.CreateDefaultEntity();
            // Values are applied in order, so a field named twice keeps the last value; a name the
            // table lacks makes the indexer return null, and the assignment then throws
            // NullReferenceException.
            foreach (var fieldValue in fieldValues)
            {
                entity[fieldValue.Item1].Value = fieldValue.Item2;
            }

            return entity;
        }

        private sealed class DefaultEntity : IEntity
        {
            private readonly IEntityDefinition definition;
            private readonly IField[] fields;

            public DefaultEntity(IEntityDefinition definition)
            {
                this.definition = definition;
                // The array is as long as the highest Index plus one, so gaps stay null: indexes
                // 0, 2 and 5 give six slots, and slots 1, 3 and 4 return null from the indexer.
                this.fields = new IField[definition.FieldDefinitions.Count == 0 ? 0 : definition.FieldDefinitions.Max(f => f.Index) + 1];
                foreach (var field in definition.FieldDefinitions)
                {
                    // A null default becomes an empty string, and property defaults follow the
                    // order of FieldPropertyDefinitions.
                    this.fields[field.Index] = new Field(field, field.DefaultValue ?? string.Empty, field.FieldPropertyDefinitions.Select(p => p.DefaultFieldProperty).ToArray());
                }
            }

            /// <summary>
            /// Used only by Clone, so the copy shares the definition but gets its own field array.
            /// </summary>
            private DefaultEntity(IEntityDefinition definition, IField[] fields)
            {
                this.definition = definition;
                this.fields = fields;
            }

            public string EntityDefinitionRef => this.definition.EntityDefinitionRef;

            /// <summary>
            /// An empty id marks the record as not yet stored.
            /// </summary>
            public string Id => string.Empty;

            public IError Error { get; } = new TorlerenError();

            public int FieldLength => this.fields.Length;

            public IField this[int fieldIndex] => fieldIndex >= 0 && fieldIndex < this.fields.Length ? this.fields[fieldIndex] : null;

            public IField this[string field] => this.definition.TryGetFieldDefinition(field, out IFieldDefinition fieldDefinition) ? this[fieldDefinition.Index] : null;

            public IEntity Clone()
            {
                // Empty slots stay null; each present field is replaced by whatever its Clone
                // returns.
                return new DefaultEntity(this.definition, this.fields.Select(f => f?.Clone()).ToArray());
            }
        }
    }
}
