using System.ComponentModel;

using Newtonsoft.Json;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Saved grouping by column; the column name must be present when deserializing.
    /// </summary>
    internal class GroupStorage
    {
        [JsonProperty(Required = Required.Always)]
        public string ColumnUniqueName { get; set; }
        public ListSortDirection? SortDirection { get; set; }
    }
}
