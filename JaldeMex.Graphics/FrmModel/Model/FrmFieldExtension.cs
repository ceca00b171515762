using System.Collections.Generic;
using JaldeMex.SCADASystem;

namespace JaldeMex.FrmModel.Model
{
    /// <summary>Display settings for one field, from the form extension document.</summary>
    public class FrmFieldExtension
    {
        public string EntityRef { get; set; }

        public string Name { get; set; }

        /// <summary>The field number it applies to, or -1 for a field of that name at any position.</summary>
        public int Index { get; set; } = -1;

        public int DisplayIndex { get; set; }

        public string CategoryResourceId { get; set; }

        public string DescriptionResourceId { get; set; }

        public string DefaultValue { get; set; }

        public IEnumerable<EnumerationItem> Enumeration { get; set; } = new List<EnumerationItem>();

        public bool IsLimitedToStandardValues { get; set; }

        public bool? IsBasic { get; set; }

        public bool? Filterable { get; set; }

        public bool? Sortable { get; set; }

        public bool? ReadOnly { get; set; }
    }
}
