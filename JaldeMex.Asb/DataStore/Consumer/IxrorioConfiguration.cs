namespace JaldeMex.Asb.DataStore.Consumer
{
    using IXRORIO.Configuration.Abstractions;

    /// <summary>
    /// This machine's IXRORIO settings as the deployment configurator needs them: the management
    /// server (which also hosts the identity server) and the HTTPS port the IXRORIO services share.
    /// </summary>
    public static class IxrorioConfiguration
    {
        private const int DefaultPort = 443;

        /// <summary>
        /// The management server's port, or the HTTPS default when none is configured.
        /// </summary>
        public static int Port
        {
            get
            {
                using (var provider = new ConfigurationProvider())
                {
                    return provider.MachineSecurityConfiguration.ManagementServerAddress?.Port ?? DefaultPort;
                }
            }
        }

        /// <summary>
        /// E.g. "https://server/", or an empty string when IXRORIO is not configured.
        /// </summary>
        public static string GetManagementServerAddress()
        {
            using (var provider = new ConfigurationProvider())
            {
                return provider.MachineSecurityConfiguration.ManagementServerAddress?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// The identity server's issuer, &lt;management server&gt;identitymanager, or an empty string.
        /// </summary>
        public static string GetManagementServerOidcIssuer()
        {
            var address = GetManagementServerAddress();
            return string.IsNullOrEmpty(address) ? string.Empty : address + "identitymanager";
        }
    }
}
