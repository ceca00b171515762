using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using JaldeMex.Asb.Deployment.Client;
using JaldeMex.Asb.Deployment.Client.Model;
using JaldeMex.Asb.Deployment.Core.Common;
using JaldeMex.Asb.Deployment.Core.Model;
using ServiceStack.OrmLite;
using JaldeMex.Asb.Core;
using JaldeMex.Asb.Deployment.Certificate.Management;
using System.Security.Cryptography.X509Certificates;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    /// <summary>   The server app settings (Port, IP address, GUID, Certificate). </summary>
    public class ServerAppSettings : AppSettingsManager, IConfiguredAppSettings
    {
        /// <summary>
        /// Keys ensured to exist in the settings file before any defaults are applied.
        /// </summary>
        private static readonly List<string> DefaultSettings = new List<string>(new[]
        {
            "DeploymentServer.BaseUploadPath",
            "DeploymentServer.BaseStoragePath",
            "DeploymentServer.DatabasePath",
            "DeploymentServer.BindingAddress",
            "DeploymentServer.RoutingAddress",
            "DeploymentServer.InstanceName",
            "DeploymentServer.PerConnectionRateLimit",
            "DeploymentServer.PerConnectionBufferSize",
            "ASTS.SigningCertificate",
            "DeploymentServer.CertificateAuthorityThumbprint",
            "Service.RestartTimeoutMS",
            "AimServerAddress",
        });

        private readonly IServerCertificateFactory serverCertificateFactory;

        private ICertificateAuthorityProvider certificateAuthorityProvider;
        private ISigningCertificateProvider signingCertificateProvider;
        private ICertificateAuthority certificateAuthority;
        private ISigningCertificate signingCertificate;

        private IAimRegistrationProvider aimRegistrationProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerAppSettings"/> class.
        /// </summary>
        /// <param name="configurationFilePath">The configuration file path</param>
        /// <param name="serverCertificateFactory">The certificate factory</param>
        /// <exception cref="System.ArgumentException">Thrown when the file path or xml config name is not specified.</exception>
        public ServerAppSettings(string configurationFilePath, IServerCertificateFactory serverCertificateFactory)
            : base(configurationFilePath)
        {
            this.serverCertificateFactory = serverCertificateFactory;
            this.Initialize(configurationFilePath);
        }

        /// <summary>Gets or sets the binding address. </summary>
        /// <value>The binding address.</value>
        public Uri BindingAddress { get; set; }

        /// <summary>Gets or sets the server address where host is presented to the clients after a successful connection. </summary>
        /// <value>The address of the device.</value>
        public Uri ServerAddress { get; set; }

        /// <summary>Gets or sets the server certificate authority provider. </summary>
        /// <value>The server certificate authority provider.</value>
        public ICertificateAuthorityProvider CertificateAuthorityProvider
        {
            get
            {
                return this.certificateAuthorityProvider;
            }

            set
            {
                this.certificateAuthorityProvider = value;
                // Clearing the cached authority makes the next read fetch it from the new
                // provider.
                this.CertificateAuthority = null; // Lazy load the certificate
            }
        }

        /// <summary>Gets or sets the signing certificate provider. </summary>
        /// <value>The signing certificate provider.</value>
        public ISigningCertificateProvider SigningCertificateProvider
        {
            get
            {
                return this.signingCertificateProvider;
            }

            set
            {
                this.signingCertificateProvider = value;
                // Clearing the cached signing certificate makes the next read fetch it from the
                // new provider.
                this.SigningCertificate = null; // Lazy load the certificate
            }
        }

        /// <summary>Gets the certificate authority.</summary>
        /// <value>The certificate authority.</value>
        public ICertificateAuthority CertificateAuthority
        {
            get
            {
                // Fetched once and cached; with no provider set this stays null and is retried on
                // every read.
                return this.certificateAuthority ??
                       (this.certificateAuthority = this.CertificateAuthorityProvider?.GetCertificateAuthority());
            }

            private set
            {
                this.certificateAuthority = value;
            }
        }

        /// <summary>Gets the signing certificate authority.</summary>
        /// <value>The signing certificate authority.</value>
        public ISigningCertificate SigningCertificate
        {
            get
            {
                return this.signingCertificate ??
                       (this.signingCertificate = this.SigningCertificateProvider?.GetSigningCertificate());
            }

            private set
            {
                this.signingCertificate = value;
            }
        }

        /// <summary> Gets the service restart timeout in ms</summary>
        /// <value> The service restart timeout in ms</value>
        public int ServiceRestartTimeout { get; private set; }

        /// <summary>
        /// Gets or sets the per connection rate limit (bytes/sec).
        /// </summary>
        /// <value>The per connection rate limit (bytes/sec).</value>
        public long PerConnectionRateLimit { get; set; }

        /// <summary>
        /// Gets or sets the per connection buffer limit per sockets.
        /// </summary>
        /// <value>The per connection buffer size(sockcets).</value>
        public long PerConnectionBufferSize { get; set; }

        /// <summary>
        /// Gets or sets the server base URI.
        /// </summary>
        /// <value>
        /// The server base URI.
        /// </value>
        public string AimServerAddress { get; set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ServerAppSettings"/> has a certificate authority thumbprint.
        /// </summary>
        /// <value>
        /// <c>true</c> if has a certificate authority thumbprint; otherwise, <c>false</c>.
        /// </value>
        public bool HasCertificateAuthorityThumbprint
        {
            get
            {
                return !string.IsNullOrEmpty(this.ReadAppSetting("DeploymentServer.CertificateAuthorityThumbprint"));
            }
        }

        #region Public Methods

        /// <summary>
        /// Gets the AIM registration provider.
        /// </summary>
        public IAimRegistrationProvider AimRegistrationProvider
        {
            get
            {
                return this.aimRegistrationProvider;
            }

            private set
            {
                this.aimRegistrationProvider = value;
            }
        }

        /// <summary>
        /// Initializes the specified root path.
        /// </summary>
        /// <param name="rootPath">The root path.</param>
        /// <exception cref="DeploymentConfigurationException">InvalidRootPath</exception>
        public void Initialize(string rootPath)
        {
            // Default keys must exist before UpdateWithDefault can fill them.
            this.InitializeDefaultKeys(DefaultSettings);

            this.UpdateWithDefault(
                "DeploymentServer.InstanceName",
                "DeploymentServer");

            this.UpdateWithDefault(
                "Service.RestartTimeoutMS",
                30000.ToString(CultureInfo.InvariantCulture));
            // The in-memory value matches the default written above until Read replaces it from
            // the file.
            this.ServiceRestartTimeout = 30000;

            // Set up per-connection rate limit and buffer size
            this.UpdateWithDefault(
                "DeploymentServer.PerConnectionRateLimit",
                10000L.ToString(CultureInfo.InvariantCulture));
            this.PerConnectionRateLimit = 10000L;

            this.UpdateWithDefault(
                "DeploymentServer.PerConnectionBufferSize",
                80L.ToString(CultureInfo.InvariantCulture));
            // The in-memory buffer size matches the default written above until Read replaces it
            // from the file.
            this.PerConnectionBufferSize = 80L;

            // GetDirectoryName returns null for a root path, which is rejected below; relative
            // storage folders are resolved from this directory.
            var root = Path.GetDirectoryName(rootPath);
            if (root == null)
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidRootPath);
            }

            // Set up standard paths
            this.UpdateWithDefaultDirectory(
                "DeploymentServer.BaseStoragePath",
                Path.Combine(root, @"..\Deployment\Server\FileRepository"));
            this.UpdateWithDefaultDirectory(
                "DeploymentServer.DatabasePath",
                Path.Combine(root, @"..\Deployment\Server\Database"));
            this.UpdateWithDefaultDirectory(
                "DeploymentServer.BaseUploadPath",
                Path.Combine(root, @"..\Deployment\Server\Temp"));
        }

        /// <summary>
        /// Reads the configuration file at the path provided.
        /// </summary>
        /// <exception cref="DeploymentConfigurationException">InvalidServerRoutingAddress</exception>
        /// <exception cref="DeploymentConfigurationException">InvalidBindingAddress</exception>
        /// <exception cref="DeploymentConfigurationException">InvalidAimServerAddress</exception>
        public void Read()
        {
            var certificateAuthoritythumbprint = this.ReadAppSetting("DeploymentServer.CertificateAuthorityThumbprint");
            if (!string.IsNullOrEmpty(certificateAuthoritythumbprint))
            {
                // The hex thumbprint is turned into bytes two characters at a time, for example
                // "0AFF" gives 0x0A, 0xFF; a trailing odd character is dropped.
                this.CertificateAuthorityProvider =
                    this.serverCertificateFactory.GetCertificateAuthorityProvider(
                        Enumerable.Range(0, certificateAuthoritythumbprint.Length / 2)
                            .Select(x => Convert.ToByte(certificateAuthoritythumbprint.Substring(x * 2, 2), 16)));
            }

            var signingCertificateThumbprint = this.ReadAppSetting("ASTS.SigningCertificate");
            if (!string.IsNullOrEmpty(signingCertificateThumbprint))
            {
                this.SigningCertificateProvider =
                    this.serverCertificateFactory.GetSigningCertificateProvider(
                        Enumerable.Range(0, signingCertificateThumbprint.Length / 2)
                            .Select(x => Convert.ToByte(signingCertificateThumbprint.Substring(x * 2,2), 16)));
            }

            Uri uri;

            // The routing address must be an absolute URI, otherwise reading fails.
            if (Uri.TryCreate(
                this.ReadAppSetting("DeploymentServer.RoutingAddress"),
                UriKind.Absolute,
                out uri))
            {
                this.ServerAddress = uri;
            }
            else
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidServerRoutingAddress);
            }

            if (Uri.TryCreate(
                this.ReadAppSetting("DeploymentServer.BindingAddress"),
                UriKind.Absolute,
                out uri))
            {
                this.BindingAddress = uri;
            }
            else
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidBindingAddress);
            }

            this.ServiceRestartTimeout = this.ReadAppSetting(
                "Service.RestartTimeoutMS",
                30000);

            this.PerConnectionRateLimit = this.ReadAppSetting(
                "DeploymentServer.PerConnectionRateLimit",
                10000L);

            this.PerConnectionBufferSize = this.ReadAppSetting(
                "DeploymentServer.PerConnectionBufferSize",
                80L);

            // An empty or whitespace value leaves AimServerAddress unchanged; otherwise it is
            // stored in normalized Uri form.
            var serverBaseUri = this.ReadAppSetting("AimServerAddress");
            if (!string.IsNullOrWhiteSpace(serverBaseUri))
            {
                if (!Uri.TryCreate(serverBaseUri, UriKind.Absolute, out uri))
                {
                    throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidAimServerAddress);
                }

                this.AimServerAddress = uri.ToString();
            }
        }

        /// <summary>
        /// Updates the configuration file at the path provided. The file path must exist.
        /// </summary>
        /// <exception cref="DeploymentConfigurationException">MissingSigningCertificate</exception>
        /// <exception cref="DeploymentConfigurationException">InvalidBindingAddress</exception>
        public void Update()
        {
            // Checked first so no setting is written unless a usable signing certificate exists.
            if (this.SigningCertificate == null || this.SigningCertificate.GetCertificate() == null)
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.MissingSigningCertificate);
            }

            IPAddress ipAddress;
            // The binding host must be a literal IP address, matching the parsing done by
            // PortBinding.
            if (this.BindingAddress == null || !IPAddress.TryParse(this.BindingAddress.Host, out ipAddress))
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidBindingAddress);
            }

            if (this.CertificateAuthority?.GetCertificate() == null)
            {
                // With no usable authority the stored thumbprint is cleared, which makes
                // HasCertificateAuthorityThumbprint false.
                this.UpdateAppSetting("DeploymentServer.CertificateAuthorityThumbprint", string.Empty);
            }
            else
            {
                this.UpdateAppSetting(
                    "DeploymentServer.CertificateAuthorityThumbprint",
                    this.CertificateAuthority.GetCertificate().Thumbprint);
            }

            this.UpdateAppSetting(
                "ASTS.SigningCertificate",
                this.SigningCertificate.GetCertificate().Thumbprint);

            this.UpdateAppSetting(
                "DeploymentServer.PerConnectionBufferSize",
                this.PerConnectionBufferSize.ToString(CultureInfo.InvariantCulture));

            this.UpdateAppSetting(
                "DeploymentServer.PerConnectionRateLimit",
                this.PerConnectionRateLimit.ToString(CultureInfo.InvariantCulture));

            this.UpdateAppSetting(
                "DeploymentServer.BindingAddress",
                this.BindingAddress.ToString());

            this.UpdateAppSetting(
                "DeploymentServer.RoutingAddress",
                this.ServerAddress.ToString());

            this.UpdateAppSetting(
                "AimServerAddress",
                this.AimServerAddress);

            var instanceName = this.ReadAppSetting("DeploymentServer.InstanceName");
            // URL reservations and key access are granted to the service's virtual account so the
            // service can listen and read the keys.
            string accountName = HttpUtilities.SecurityDescriptorVirtualAccount(@"NT SERVICE\TorlerenDeploymentServer");

            // Create URL ACL for Web API path
            HttpUtilities.CreateOrUpdateUrlAcl(
                UriHelper.UpdatePathAndQuery(this.BindingAddress, string.Format(
#pragma warning disable MS_SDL_RULE_MSG_CHECKER_IMPL // The targeted properties and fields are not data fields, they are settings and are hard-coded.
                    CultureInfo.InvariantCulture, "/api/asb/{0}", instanceName)).ToHost(),
#pragma warning restore MS_SDL_RULE_MSG_CHECKER_IMPL
                accountName);

            // Create URL ACL for AIM path
            HttpUtilities.CreateOrUpdateUrlAcl(
                UriHelper.UpdatePathAndQuery(
                    this.BindingAddress, "/api/aim/").ToHost(),
                accountName);

            // Grant 'read' permissions to the device certificate private key for the service account
            var serviceSid = HttpUtilities.GetSidFromName(@"NT SERVICE\TorlerenDeploymentServer");
            // The service reads the signing key when running, so read access is granted on every
            // update.
            X509Utilities.GrantReadPermission(this.SigningCertificate.GetCertificate(), serviceSid);

            // Grant 'read' permissions to the device ca certificate private key for the service account
            if (this.CertificateAuthority != null && this.CertificateAuthority.GetCertificate() != null)
            {
                X509Utilities.GrantReadPermission(this.CertificateAuthority.GetCertificate(), serviceSid);
            }
        }

        /// <summary>
        /// Validates the configuration. Throws DeploymentPackageException if the configuration is invalid.
        /// </summary>
        /// <param name="databasePassword">The database password.</param>
        /// <exception cref="DeploymentConfigurationException">InvalidDatabaseAccess</exception>
        /// <exception cref="DeploymentConfigurationException">InvalidSigningCertificate</exception>
        /// <exception cref="DeploymentConfigurationException">InvalidCertificateAuthority</exception>
        /// <exception cref="DeploymentConfigurationException">InvalidUrlAcl</exception>
        public void Validate(SecureString databasePassword)
        {
            // Certificate and URL checks run before the database check.
            this.Validate();
            if (!this.IsDatabaseValid(databasePassword))
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidDatabaseAccess);
            }
        }

        /// <summary>
        /// Validates the configuration. Throws DeploymentPackageException if the configuration is invalid.
        /// </summary>
        /// <exception cref="DeploymentConfigurationException">InvalidSigningCertificate</exception>
        /// <exception cref="DeploymentConfigurationException">InvalidCertificateAuthority</exception>
        /// <exception cref="DeploymentConfigurationException">InvalidUrlAcl</exception>
        public void Validate()
        {
            if (!this.SigningCertificateIsValid())
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidSigningCertificate);
            }

            // An authority is only checked when a thumbprint is configured, since it is optional.
            if (this.CertificateAuthorityThumbprintExist() && !this.CertificateAuthorityIsValid())
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidCertificateAuthority);
            }

            if (!this.UrlAclIsValid(true))
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidUrlAcl);
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Determines whether [is clean install].
        /// </summary>
        /// <returns>True if any of the values are not available.</returns>
        public bool IsCleanInstall()
        {
            // True only when all three keys are empty; any one set means an existing install.
            return
                new[]
                {
                    "DeploymentServer.RoutingAddress",
                    "ASTS.SigningCertificate",
                    "DeploymentServer.CertificateAuthorityThumbprint",
                }.ToList().All(key => string.IsNullOrEmpty(this.ReadAppSetting(key)));
        }

        /// <summary>
        /// Changes database password in the sqlite database.
        /// </summary>
        /// <param name="oldDatabasePassword">old database password</param>
        /// <param name="newDatabasePassword">new database password</param>
        public void ChangeDatabasePassword(SecureString oldDatabasePassword, SecureString newDatabasePassword)
        {
            var fullDbPath = Path.GetFullPath(Path.Combine(this.ReadAppSetting("DeploymentServer.DatabasePath"), "deploymentstore.sqlite"));
            // With no database file the password is not changed and no error is raised.
            if (File.Exists(fullDbPath))
            {
                var dbFactory = new ConfiguratorDatabaseConnectionFactory(fullDbPath, oldDatabasePassword);
                dbFactory.ChangeDbPassword(newDatabasePassword);
            }
        }

        /// <summary>
        /// Determines whether sqlite database file  exist or not.
        /// </summary>
        /// <returns>database exist status</returns>
        public bool IsDatabaseExist()
        {
            var fullDbPath = Path.GetFullPath(Path.Combine(this.ReadAppSetting("DeploymentServer.DatabasePath"), "deploymentstore.sqlite"));
            return File.Exists(fullDbPath);
        }

        /// <summary>
        /// Determines whether the database password is able to open database.
        /// </summary>
        /// <param name="databasePassword">database password to try opening database.</param>
        /// <returns>database password validity status</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is caught but not returned")]
        public bool IsDatabaseValid(SecureString databasePassword)
        {
            var fullDbPath = Path.GetFullPath(Path.Combine(this.ReadAppSetting("DeploymentServer.DatabasePath"), "deploymentstore.sqlite"));
            // A missing database counts as valid; only a file that fails to open with the password
            // is rejected.
            if (File.Exists(fullDbPath))
            {
                try
                {
                    var dbFactory = new ConfiguratorDatabaseConnectionFactory(fullDbPath, databasePassword);
                    using (dbFactory.OpenDbConnection())
                    {
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Registers the user with the configured AIM server.
        /// This will inform AIM the clientId, clientSecret, username and password of the client,
        /// enabling those details to be used to obtain an access token in AIM.
        /// </summary>
        /// <param name="clientId">ClientId associated with the username and password.</param>
        /// <param name="clientSecret">ClientSecret associated with the username and password.</param>
        /// <param name="userName">Client username.</param>
        /// <param name="userPassword">Client password.</param>
        /// <returns>action done by authority</returns>
        public bool RegisterWithAim(string clientId, string clientSecret, string userName, SecureString userPassword)
        {
            // The client id is prefixed with the machine name, for example "HOST1.myclient".
            clientId = Environment.MachineName + "." + clientId;
            if (this.aimRegistrationProvider == null)
            {
                this.aimRegistrationProvider = new AimRegistrationProvider(this.AimServerAddress);
            }

            bool aimRegistrationResult = this.aimRegistrationProvider.RegisterResourceOwnerFlowWithAim(clientId, clientSecret, userName, userPassword);
            // Tries the resource owner flow with the given client, then with the fixed client,
            // then the client credentials flow, stopping at the first success.
            if (!aimRegistrationResult)
            {
                aimRegistrationResult = this.aimRegistrationProvider.RegisterResourceOwnerFlowWithAim(
                    "Asb.Deployment.ValraRio",
                    "<aim-client-secret>",
                    userName,
                    userPassword);
            }

            if (!aimRegistrationResult)
            {
                aimRegistrationResult = this.aimRegistrationProvider.RegisterClientCredentialsFlowWithAim(
                    clientId,
                    clientSecret,
                    userName,
                    userPassword);
            }

            return aimRegistrationResult;
        }

        #endregion
    }
}
