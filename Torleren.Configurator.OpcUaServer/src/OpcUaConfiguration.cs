namespace IXRORIO.Provider.OpcUa.Configuration.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// The OPC UA server settings of the connectivity service, stored (through XmlSerializer) as
    /// the OpcUaConfiguration element under ServiceConfiguration/CustomData of
    /// Connectivity\OPCUAServerConfiguration.config.
    /// </summary>
    public class OpcUaConfiguration
    {
        /// <summary>
        /// Endpoint URLs, e.g. opc.tcp://localhost:48031/plantscada.
        /// </summary>
        public List<string> BaseAddresses { get; set; } = new List<string>();

        public bool NoneSecurityPolicyEnabled { get; set; }

        public bool Basic256Sha256SecurityPolicyEnabled { get; set; }

        public bool AnonymousAuthenticationEnabled { get; set; }
    }
}
