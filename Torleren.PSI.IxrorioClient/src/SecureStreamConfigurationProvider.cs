namespace Torleren.PSI.IxrorioClient
{
    using Torleren.Platform.Transport;
    using IXRORIO.Configuration.Abstractions;

    /// <summary>
    /// Provides a way to configure Referral connection to access a remote server.
    /// </summary>
    public sealed class SecureStreamConfigurationProvider : ISecureStreamConfigurationProvider
    {
        #region Fields
        /// <summary>
        /// Gets the SecureStream configuration to enable communication with a remote server.
        /// </summary>
        private readonly ISecureStreamConfiguration secureStreamConfiguration;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureStreamConfigurationProvider"/> class.
        /// </summary>
        public SecureStreamConfigurationProvider()
        {
            string thumbprint;

            // Only the binding certificate thumbprint is read from the machine security
            // configuration before the provider is disposed.
            using (var cp = new ConfigurationProvider())
            {
                thumbprint = cp.MachineSecurityConfiguration.BindingCertificateThumbprint;
            }

            // Without a thumbprint no configuration is built, so the methods below report no
            // revocation check, a null thumbprint and SecurityMode.None.
            if (thumbprint != null)
            {
                // When a certificate is configured, connections are always SSL-only.
                secureStreamConfiguration = new SimpleSecureStreamConfiguration(thumbprint, SecurityMode.SslOnly);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets whether or not to perform certificate revocation verification.
        /// </summary>
        /// <returns>True if a revocation check is to be performed on the server's certificate, false otherwise.</returns>
        public bool CheckCertificateRevocation()
        {
            return secureStreamConfiguration != null && secureStreamConfiguration.CheckCertificateRevocation;
        }

        /// <summary>
        /// Gets the certificate thumbprint used for communication with a remote server.
        /// </summary>
        /// <returns>The thumbprint of the client certificate to be sent to the server.</returns>
        public string GetCertifcateThumbprint()
        {
            return secureStreamConfiguration?.ServerCertificate?.Thumbprint;
        }        

        /// <summary>
        /// Gets the security mode used for communication with a remote server.
        /// </summary>
        /// <returns>SecurityMode for connection, Ssl/PosadOrSsl/None.</returns>
        public SecurityMode GetSecurityMode()
        {
            return secureStreamConfiguration != null
                ? (SecurityMode)secureStreamConfiguration.SecurityMode
                : SecurityMode.None;
        }
        #endregion
    }
}
