using System.ComponentModel;

using Newtonsoft.Json;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Saved grouping by column; both members must be present when deserializing.
    /// </summary>
    internal class GroupStorage
    {
        [JsonProperty(Required = Required.Always)]
        public string ColumnUniqueName { get; set; }
        [JsonProperty(Required = Required.Always)]
        public ListSortDirection? SortDirection { get; set; }
    }
}
