namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;
    using JaldeMex.Asb.Deployment.Certificate.Management;

    /// <summary>
    /// Provides functionality to create root signing and binding certificates.
    /// </summary>
    public interface ICertificateAuthorityProvider
    {
        /// <summary>
        /// Gets the certificate authority.
        /// </summary>
        /// <returns>
        /// The certificate authority. Returns a non-null result.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Prevent evaluation in the debugger")]
        ICertificateAuthority GetCertificateAuthority();
    }

    /// <summary>
    /// Provides functionality to discover and create certificates.
    /// </summary>
    public interface IClientCertificateFactory
    {
        /// <summary>
        /// Gets a signing request that can be exchanged with a certificate authority for a server certificate.
        /// </summary>
        /// <returns>A signing request.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Prevent evaluation in the debugger")]
        IBindingCertificateSigningRequest GetBindingCertificateSigningRequest();

        /// <summary>
        /// Gets the binding certificate provider for an existing certificate.
        /// </summary>
        /// <param name="certificateHash">The certificate hash.</param>
        /// <returns>A binding certificate provider.</returns>
        IBindingCertificateProvider GetBindingCertificateProvider(IEnumerable<byte> certificateHash);

        /// <summary>
        /// Gets the binding certificate provider for new certificate.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="password">The password.</param>
        /// <returns>A binding certificate provider.</returns>
        IBindingCertificateProvider GetBindingCertificateProvider(string fileName, SecureString password);

        /// <summary>
        /// Finds the binding certificates.
        /// </summary>
        /// <param name="predicate">The predicate.</param>
        /// <returns>A collection of binding certificates that match the specified predicate.</returns>
        IEnumerable<IBindingCertificate> FindBindingCertificates(Func<X509Certificate2, bool> predicate);

        /// <summary>
        /// Gets the options used to create new binding certificates.
        /// </summary>
        /// <returns>Create options.</returns>
        BindingCertificateCreateOptions BindingCertificateCreateOptions
        {
            // Unlike the Get methods in this file, which are kept as methods so the debugger does
            // not evaluate them, this is a property. A debugger may run this getter when showing
            // the object.
            get;
        }
    }

    /// <summary>
    /// An X509Certificate.
    /// </summary>
    public interface ICertificate
    {
        /// <summary>
        /// Gets the X509 certificate.
        /// </summary>
        /// <remarks>
        /// The caller is responsible for disposal but not reusing the X509Certificate.
        /// </remarks>
        /// <returns>
        /// The certificate.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Avoid evaluation in the debugger")]
        X509Certificate2 GetCertificate();

        /// <summary>
        /// Gets the certificate hash.
        /// </summary>
        IEnumerable<byte> Hash { get; }
    }

    /// <summary>
    /// A certificate authority.
    /// </summary>
    public interface ICertificateAuthority : ICertificate
    {
        /// <summary>
        /// Gets the binding certificate provider.
        /// </summary>
        /// <returns>
        /// The binding certificate provider.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Prevent evaluation in the debugger")]
        IBindingCertificateProvider GetBindingCertificateProvider();

        /// <summary>
        /// Gets the signing certificate provider.
        /// </summary>
        /// <returns>
        /// The signing certificate provider.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Prevent evaluation in the debugger")]
        ISigningCertificateProvider GetSigningCertificateProvider();
    }

    /// <summary>
    /// A binding certificate signing request.
    /// </summary>
    public interface IBindingCertificateSigningRequest : System.IDisposable
    {
        /// <summary>
        /// Gets the certificate signing request.
        /// </summary>
        /// <remarks>
        /// The underlying certificate has its private key stored temporarily in the machine store which must be deleted when disposal.
        /// </remarks>
        /// <returns>
        /// The certificate signing request.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Prevent evaluation in the debugger")]
        string GetCertificateSigningRequest();

        /// <summary>
        /// Gets the binding certificate from the specified signed certificate signing request.
        /// </summary>
        /// <param name="signedCertificateSigningRequest">The signed certificate signing request.</param>
        /// <returns>
        /// A binding certificate.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Prevent evaluation in the debugger")]
        IBindingCertificate GetBindingCertificate(string signedCertificateSigningRequest);
    }

    /// <summary>
    /// A binding certificate.
    /// </summary>
    public interface IBindingCertificate : ICertificate
    {
        /// <summary>
        /// Binds to the specified end point.
        /// </summary>
        /// <param name="endPoint">The end point.</param>
        /// <returns>true if the operation succeeded; otherwise false.</returns>
        bool Bind(IPEndPoint endPoint);
    }

    /// <summary>
    /// Provides functionality to register with AIM.
    /// </summary>
    public interface IAimRegistrationProvider
    {
        /// <summary>
        /// Registers the resource owner flow with AIM.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <param name="clientSecret">The client secret.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="userPassword">The user password.</param>
        /// <returns>true if the operation succeeded; otherwise false.</returns>
        bool RegisterResourceOwnerFlowWithAim(string clientId, string clientSecret, string userName, SecureString userPassword);

        /// <summary>
        /// Registers the client credentials flow with AIM.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <param name="clientSecret">The client secret.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="userPassword">The user password.</param>
        /// <returns>true if the operation succeeded; otherwise false.</returns>
        bool RegisterClientCredentialsFlowWithAim(string clientId, string clientSecret, string userName, SecureString userPassword);
    }

    /// <summary>
    /// Provides functionality to provide a binding certificate.
    /// </summary>
    public interface IBindingCertificateProvider
    {
        /// <summary>
        /// Gets the binding certificate.
        /// </summary>
        /// <returns>
        /// A binding certificate.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Prevent evaluation in the debugger")]
        IBindingCertificate GetBindingCertificate();
    }

    /// <summary>
    /// Provides access to configuration configured at a AppSettings elements.
    /// </summary>
    public interface IConfiguredAppSettings
    {
        /// <summary>
        /// Reads AppSettings element information and initialize local member variables.
        /// </summary>
        /// <param name="rootPath">sets the root path, if it is not empty.</param>
        void Initialize(string rootPath);

        /// <summary>
        /// Reads the XML configuration file into local member variables.
        /// </summary>
        void Read();

        /// <summary>
        /// Updates the XML configuration file with local member variables.
        /// </summary>
        void Update();

        /// <summary>
        /// Validates the configured AppSettings element.
        /// </summary>
        /// <exception cref="DeploymentConfigurationException">Some of the configuration settings are invalid.</exception>
        void Validate();

        /// <summary>
        /// Determines whether if the configuration is intended for clean install.
        /// </summary>
        /// <returns>true if intended for clean install; otherwise false.</returns>
        bool IsCleanInstall();
    }
}
