namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.FrmModel.Model;

    /// <summary>
    /// Definition of a field.
    /// </summary>
    internal class TorlerenFieldDefinition : IFieldDefinition
    {
        /// <summary>
        /// Keys compare ignoring case, so the same entity and field in a different case replace
        /// each other.
        /// </summary>
        private readonly Dictionary<String, IFieldDefinition> dependentRepositoryFields = new Dictionary<String, IFieldDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenFieldDefinition"/> class.
        /// </summary>
        /// <param name="entityDefinitionRef">The entity definition the field is for.</param>
        /// <param name="fieldDefinition">The field definition to set this field to.</param>
        public TorlerenFieldDefinition(String entityDefinitionRef, FrmFieldDefinition fieldDefinition)
        {
            // Used with FieldDefinitionRef to key this field when it is added as a dependent
            // elsewhere.
            this.EntityDefinitionRef = entityDefinitionRef;

            // Field Definition Ref should always be a uppercase name.
            this.FieldDefinitionRef = fieldDefinition.Name.ToUpperInvariant();

            // Copied straight from the form definition without checks.
            this.DisplayName = fieldDefinition.DisplayName;
            this.MaxLength = fieldDefinition.MaxLength;
            this.ReadOnly = fieldDefinition.Readonly;
            this.RepositoryLinkPath = fieldDefinition.LinkedSources;
            this.RepositoryLinkField = fieldDefinition.LinkedField;
            this.RepositoryLinkFilter = fieldDefinition.LinkedFilter;
            // Index is the slot in entity field arrays and also sets the EDITCODE bit tested for
            // locking, so it must be unique and at least 1 for non-project fields.
            this.Index = fieldDefinition.Index;
            this.IsBasic = fieldDefinition.IsBasic;
            this.IsHidden = fieldDefinition.IsHidden;
            // Hidden fields are never copyable, so hidden data is not copied into other entities.
            this.IsCopyable = !fieldDefinition.IsHidden;
            // Every field is marked filterable and sortable regardless of its form settings.
            this.IsFilterable = true; // Assume all columns are filterable.
            this.IsSortable = true; // Assume all columns are sortable.
            // An empty enumeration, so no fixed value list is offered.
            this.Enumeration = []; // No enumeration.

            // Each field exposes a ReadOnly property defaulting to false, which the entity factory
            // fills per record.
            this.FieldPropertyDefinitions =
            [
                new TorlerenFieldPropertyDefinition<Boolean>("ReadOnly", false),
            ];
        }

        /// <summary>
        /// Gets or sets the absolute path based unique field definition reference.
        /// </summary>
        public String FieldDefinitionRef { get; set; }

        /// <summary>
        /// Gets or sets the entity definition reference that this field
        /// belongs to.
        /// </summary>
        public String EntityDefinitionRef { get; set; }

        /// <summary>
        /// Gets or sets the physical field index that identifies the order of the fields
        /// within the entity. This is not the index of the dbf field.
        /// </summary>
        public Int32 Index { get; set; }

        /// <summary>
        /// Gets or sets the field index. The index for ordering fields in UI.
        /// </summary>
        public Int32 DisplayIndex { get; set; }

        /// <summary>
        /// Gets or sets the user friendly field display name.
        /// </summary>
        public String DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// Gets or sets the local category name this field should be grouped under.
        /// </summary>
        public String Category { get; set; }

        /// <summary>
        /// Gets or sets the field type.
        /// </summary>
        public String Type { get; set; }

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        public String DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the max length.
        /// </summary>
        public Int32 MaxLength { get; set; }

        /// <summary>
        /// Gets or sets a flag to indicate if field is read only.
        /// </summary>
        public Boolean ReadOnly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this field is a basic one.
        /// Basic fields are used to build UI views in a typically smaller default display form.
        /// </summary>
        public Boolean IsBasic { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this field is hidden from the end user.
        /// </summary>
        public Boolean IsHidden { get; set; }

        /// <summary>
        /// Gets a value indicating whether this field can be copied into other entities.
        /// </summary>
        public Boolean IsCopyable { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether this field is filterable.
        /// </summary>
        public Boolean IsFilterable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this field is sortable.
        /// </summary>
        public Boolean IsSortable { get; set; }

        /// <summary>
        /// Gets or sets the enumeration items which can be assigned to this field.
        /// Normally only used if IsLimitedToStandardValues is true.
        /// </summary>
        public IEnumerable<EnumerationItem> Enumeration { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether true if the field is limited to the enumerations only.
        /// </summary>
        public Boolean IsLimitedToStandardValues { get; set; }

        /// <summary>
        /// Gets or sets the repository link path.
        /// </summary>
        public IEnumerable<String> RepositoryLinkPath { get; set; }

        /// <summary>
        /// Gets or sets the repository link field.
        /// </summary>
        public String RepositoryLinkField { get; set; }

        /// <summary>
        /// Gets or sets the repository link filter.
        /// </summary>
        public String RepositoryLinkFilter { get; set; }

        /// <summary>
        /// Gets the collection of fields that depend on this field. Use <see cref="AddDependentField(IFieldDefinition)"/>
        /// to update.
        /// </summary>
        public IEnumerable<IFieldDefinition> DependentRepositoryFields => this.dependentRepositoryFields.Values;

        /// <summary>
        /// Gets the collection of definitions that are specific to this field.
        /// <para>This can help to identify generic properties of a field within the meta-data,
        /// however, would never be guaranteed to be there.</para>
        /// </summary>
        public IReadOnlyList<IFieldPropertyDefinition> FieldPropertyDefinitions { get; private set; }

        /// <summary>
        /// Adds a new field that depends on this filter.
        /// </summary>
        /// <param name="field">The field that depends on this current field for its values.</param>
        public void AddDependentField(IFieldDefinition field)
        {
            // Check arguments.
            ThrowHelper.ThrowIfArgumentNull(field, nameof(field));
            // Both refs must be non-blank, as they form the dictionary key.
            ThrowHelper.ThrowArgumentException(String.IsNullOrWhiteSpace(field.EntityDefinitionRef), nameof(field), "Entity definition is not defined");
            // Whitespace-only names count as missing.
            ThrowHelper.ThrowArgumentException(String.IsNullOrWhiteSpace(field.FieldDefinitionRef), nameof(field), "Field definition is not defined");

            // Key is entityDefinitionRef concatenated to fieldDefinitionRef
            var key = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", field.EntityDefinitionRef, field.FieldDefinitionRef);

            // Add or update existing definition using key.
            this.dependentRepositoryFields[key] = field;
        }
    }
}
