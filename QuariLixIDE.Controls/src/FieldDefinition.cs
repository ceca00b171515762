/*
 * Holds one field's descriptive metadata as a mutable record implementing IFieldDefinition. The
 * constructor sets the reference, display name and basic flag, and leaves the other properties at
 * their defaults for callers to assign.
 */
using JaldeMex.SCADASystem;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.ValraRio.Controls
{
  internal sealed class FieldDefinition : IFieldDefinition
  {
    public FieldDefinition(string fieldDefinitionRef, string displayName, bool isBasic)
    {
      this.FieldDefinitionRef = fieldDefinitionRef;
      this.DisplayName = displayName;
      this.IsBasic = isBasic;
      // Both collections start empty rather than null, so readers can enumerate them without
      // checks; FieldPropertyDefinitions can only be replaced from inside the class.
      this.FieldPropertyDefinitions = new List<IFieldPropertyDefinition>();
      this.Enumeration = Enumerable.Empty<EnumerationItem>();
    }

    public string FieldDefinitionRef { get; set; }
    public string EntityDefinitionRef { get; set; }

    public int Index { get; set; }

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
    /// Always empty, whatever the repository link properties hold.
    /// </summary>
    public IEnumerable<IFieldDefinition> DependentRepositoryFields => Enumerable.Empty<IFieldDefinition>();

    public IReadOnlyList<IFieldPropertyDefinition> FieldPropertyDefinitions { get; private set; }
  }
}
