namespace Torleren.PSI.IxrorioClient
{
    /// <summary>
    /// Service options.
    /// </summary>
    public sealed class UaBrowseOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether browsing for item properties and ActiveX extensions is disabled.
        /// </summary>
        /// <remarks>
        /// If this switch is enabled, navigation to item properties and ActiveX extensions as child items is disabled.
        /// The server already hides item properties and ActiveX extensions from the address space for the OPC UA clients.
        /// If this switch is enabled, the OPCUA UA IXRORIO client will hide them from the OPC DA clients as well.
        /// Another use case is if both OPC DA clients and OPC UA clients need access to your server,
        /// but the configured number of OPC DA clients is 0.
        /// In that case you can switch on this option and revert to an unflavored runtime node manager.
        /// That will hide the item properties and ActiveX extensions from the OPC UA clients anyway,
        /// but the Torleren PSI will be able to open an OPC DA server regardless of the number of OPC DA clients.
        /// </remarks>
        public bool DisablePropertyAndExtensionBrowsing { get; set; }
    }
}
