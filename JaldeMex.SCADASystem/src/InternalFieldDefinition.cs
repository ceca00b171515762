/*
 * A field definition whose constructor takes only the names, category, column index and maximum
 * length and fills every other property with a fixed default. Every property except the
 * property-definition list and the dependent fields can be reassigned afterwards.
 */
namespace JaldeMex.SCADASystem
{
    using System.Collections.Generic;
    using System.Linq;

    internal class InternalFieldDefinition : IFieldDefinition
    {
        public InternalFieldDefinition(string entityDefinitionRef, string name, string displayName, string category, int index, int maxLength)
        {
            this.EntityDefinitionRef = entityDefinitionRef;
            this.FieldDefinitionRef = name;
            this.DisplayName = displayName;
            this.Category = category;
            this.Index = index;
            // New fields start basic, visible, filterable, sortable and copyable, with empty
            // strings and empty sequences for description, default value, type, enumeration and
            // repository links.
            this.IsBasic = true;
            this.IsHidden = false;
            this.IsFilterable = true;
            this.IsSortable = true;
            this.IsCopyable = true;
            this.Enumeration = Enumerable.Empty<EnumerationItem>();
            this.Description = string.Empty;
            this.DefaultValue = string.Empty;
            this.Type = string.Empty;
            this.RepositoryLinkPath = Enumerable.Empty<string>();
            this.RepositoryLinkField = string.Empty;
            this.RepositoryLinkFilter = string.Empty;
            this.MaxLength = maxLength;
            // The single ReadOnly property definition defaults to false; it is separate from the
            // ReadOnly property below, which the constructor leaves at false as well.
            var fieldProperties = new List<IFieldPropertyDefinition>
            {
                new TorlerenFieldPropertyDefinition<bool>("ReadOnly", false),
            };
            this.FieldPropertyDefinitions = fieldProperties;
        }

        public string FieldDefinitionRef { get; set; }

        public string EntityDefinitionRef { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// DisplayIndex is not set by the constructor, so it stays 0 until assigned.
        /// </summary>
        public int DisplayIndex { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public string Type { get; set; }

        public string DefaultValue { get; set; }

        public int MaxLength { get; set; }

        public bool ReadOnly { get; set; }

        public bool IsBasic { get; set; }

        public bool IsHidden { get; set; }

        public bool IsCopyable { get; set; }

        public bool IsFilterable { get; set; }

        public bool IsSortable { get; set; }

        public IEnumerable<EnumerationItem> Enumeration { get; set; }

        public bool IsLimitedToStandardValues { get; set; }

        public IEnumerable<string> RepositoryLinkPath { get; set; }

        public string RepositoryLinkField { get; set; }

        public string RepositoryLinkFilter { get; set; }

        /// <summary>
        /// Always empty: there is no setter and no backing list, so this definition never reports
        /// dependent fields.
        /// </summary>
        public IEnumerable<IFieldDefinition> DependentRepositoryFields
        {
            get { return Enumerable.Empty<IFieldDefinition>(); }
        }

        public IReadOnlyList<IFieldPropertyDefinition> FieldPropertyDefinitions { get; private set; }
    }
}
