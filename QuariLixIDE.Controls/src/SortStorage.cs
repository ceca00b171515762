/*
 * Saved sort on one column for JSON; both the column name and the direction are required when
 * deserializing.
 */
using System.ComponentModel;

using Newtonsoft.Json;

namespace JaldeMex.ValraRio.Controls
{
    internal class SortStorage
    {
        [JsonProperty(Required = Required.Always)]
        public string ColumnUniqueName { get; set; }
        [JsonProperty(Required = Required.Always)]
        public ListSortDirection SortDirection { get; set; }
    }
}
