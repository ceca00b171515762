/*
 * Holds one grid column's saved layout for JSON: its unique name, position, header text, width and
 * visibility. Every property is required, so deserializing fails when any of them is missing.
 */
using Newtonsoft.Json;

using Telerik.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    internal class ColumnStorage
    {
        [JsonProperty(Required = Required.Always)]
        public string UniqueName { get; set; }
        [JsonProperty(Required = Required.Always)]
        public int DisplayOrder { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string Header { get; set; }
        [JsonProperty(Required = Required.Always)]
        public GridViewLength Width { get; set; }
        [JsonProperty(Required = Required.Always)]
        public bool IsVisible { get; set; }
    }
}
