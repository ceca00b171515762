namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// The exception codes related to background job. The codes can be used
    /// by client software for localized message display or searching events in the log file.
    /// </summary>
    public enum DeploymentConfigurationExceptionCode
    {
        /// <summary>
        /// The configuration has an invalid root path.
        /// </summary>
        InvalidRootPath,

        /// <summary>
        /// The configuration has an invalid signing certificate.
        /// </summary>
        InvalidSigningCertificate,

        /// <summary>
        /// The configuration has an invalid certificate authority.
        /// </summary>
        InvalidCertificateAuthority,

        /// <summary>
        /// The configuration has an invalid binding certificate.
        /// </summary>
        InvalidBindingCertificate,

        /// <summary>
        /// The configuration has invalid port bindings.
        /// </summary>
        InvalidPortBinding,

        /// <summary>
        /// The configuration has invalid user groups.
        /// </summary>
        InvalidUserGroups,

        /// <summary>
        /// The configuration has an invalid URL ACL.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Acl", Justification = "ignored")]
        InvalidUrlAcl,

        /// <summary>
        /// The configuration has an invalid database access.
        /// </summary>
        InvalidDatabaseAccess,

        /// <summary>
        /// The configuration has an invalid server routing address.
        /// </summary>
        InvalidServerRoutingAddress,

        /// <summary>
        /// The configuration has an invalid binding address.
        /// </summary>
        InvalidBindingAddress,

        /// <summary>
        /// The configuration has a malformed binding address.
        /// </summary>
        MalformedBindingAddress,

        /// <summary>
        /// The configuration has a missing root certificate.
        /// </summary>
        MissingRootCertificate,

        /// <summary>
        /// The configuration has a missing signing certificate.
        /// </summary>
        MissingSigningCertificate,

        /// <summary>
        /// The configuration has a missing binding certificate.
        /// </summary>
        MissingBindingCertificate,

        /// <summary>
        /// The configuration has an invalid AIM server address.
        /// </summary>
        InvalidAimServerAddress,

        /// <summary>
        /// The configuration has a missing server address.
        /// </summary>
        MissingServerAddress,

        /// <summary>
        /// The configuration has a missing device address.
        /// </summary>
        MissingDeviceAddress,

        /// <summary>
        /// The configuration had a missing username or password.
        /// </summary>
        MissingUserCredential,

        /// <summary>
        /// The configuration has a missing AIM configurator's username or password.
        /// </summary>
        MissingConfiguratorCredential,

        /// <summary>
        /// Failed to update the cloud server.
        /// </summary>
        ServerUpdateFailed
    }
}
