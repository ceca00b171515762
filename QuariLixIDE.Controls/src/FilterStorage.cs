using System.Collections.Generic;

using Newtonsoft.Json;
using Telerik.Windows.Data;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Saved filter of one column: the distinct values picked and up to two field filters.
    /// </summary>
    internal class FilterStorage
    {
        [JsonProperty(Required = Required.Always)]
        public string ColumnUniqueName { get; set; }

        public List<object> SelectedDistinctValues { get; set; } = new List<object>();

        public FilterDescriptorProxy Filter1 { get; set; }

        public FilterCompositionLogicalOperator FieldFilterLogicalOperator { get; set; }

        public FilterDescriptorProxy Filter2 { get; set; }
    }
}
