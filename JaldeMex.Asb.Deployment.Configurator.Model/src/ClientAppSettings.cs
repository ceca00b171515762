using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using JaldeMex.Asb.Core;
using JaldeMex.Asb.Deployment.Certificate.Management;
using JaldeMex.Asb.Deployment.Core.Common;
using JaldeMex.Asb.Deployment.Core.Model;
using JaldeMex.Asb.Deployment.Client;
using JaldeMex.Asb.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    public class ClientAppSettings: AppSettingsManager, IConfiguredAppSettings
    {
        private IBindingCertificateProvider bindingCertificateProvider;
        private IBindingCertificate bindingCertificate;
        private IAimRegistrationProvider aimRegistrationProvider;

        /// <summary>
        /// Creates a new client application settings file
        /// </summary>
        /// <param name="configurationFilePath">the path and file name of the settings file</param>
        public ClientAppSettings(string configurationFilePath)
            : base(configurationFilePath)
        {
            Initialize(configurationFilePath);
        }

        /// <summary>
        /// The address of the deployment server
        /// </summary>
        public Uri DeploymentServerUrl { get; set; }

        /// <summary>
        /// Device Identity on the server
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// The address that the devices offers
        /// </summary>
        public Uri DeviceAddress { get; set; }

        /// <summary>
        /// The Address that the node should listen on
        /// </summary>
        public Uri BindingAddress { get; set; }

        /// <summary>
        /// The Address of AIM server to get access token
        /// </summary>
        public string AimServerAddress { get; set; }

        /// <summary>
        /// The certificate signing other certificates in the installation
        /// </summary>
        public X509Certificate2 SigningCertificate { get; set; }

        /// <summary>
        /// The certificate association with the binding
        /// </summary>
        public IBindingCertificateProvider BindingCertificateProvider 
        {
            get { return this.bindingCertificateProvider; }
            // Assigning a provider clears the cached certificate so the next read asks the new
            // provider, and assigning null leaves no certificate at all until one is set directly.
            set { this.bindingCertificateProvider = value; this.BindingCertificate = null; }
        }

        /// <summary>
        /// The certificate associated with the bindtoget
        /// </summary>
        public IBindingCertificate BindingCertificate 
        {
            // The certificate is resolved lazily from the provider on first read and cached; a
            // null result is not cached, so every read retries the provider until it yields a
            // value.
            get { return this.bindingCertificate ?? (this.bindingCertificate = this.BindingCertificateProvider != null ? this.BindingCertificateProvider.GetBindingCertificate() : null); }
            set { this.bindingCertificate = value; }
        }

        /// <summary>
        /// The time in milliseconds between restarting Torleren Services under the control of the service host
        /// </summary>
        public int ServiceRestartTimeout { get; private set; }

        /// <summary>
        /// Whether to create a binding certificate using windows certificate store process for
        /// request of certificate and retreval of the certificate from certificate store.
        /// </summary>
        public bool CreateBindingCertificate { get; set; }

        /// <summary>
        /// Gets or sets an optional throttling speed at which packages are unpacked.
        /// The value is the maximum byte count per second
        /// </summary>
        public long UnpackRate { get; set; }

        /// <summary>
        /// Gets or sets the local path where deployed project and software should be betransferred.
        /// </summary>
        public string DeployedProjectPath { get; set; }

        /// <summary>
        /// aim registration instance.
        /// </summary>
        public IAimRegistrationProvider AimRegistrationProvider
        {
            get { return this.aimRegistrationProvider; }
            private set { this.aimRegistrationProvider = value; }
        }

        /// <summary>
        /// The list of default settings that are populated and initialised
        /// </summary>
        private static readonly List<String> DefaultSettings = new List<String>
            { 
                "DeploymentNode.BaseStoragePath", 
                "DeploymentNode.DeploymentServerUrl",
                "DeploymentNode.DatabasePath",
                "DeploymentNode.BindingAddress",
                "DeploymentNode.NodeId",
                "DeploymentNode.InstanceName",
                "DeploymentNode.PackagesToKeep",
                "DeploymentNode.UnpackRate",
                "ASTS.SigningCertificate",
                "Service.RestartTimeoutMS",
                "DeploymentNode.DeployedProjectPath",
                "DeploymentNode.InactivityTimeout",
                "AimServerAddress"
            };

        /// <summary>
        /// Initialises the client configuration file to default values if keys do not exist
        /// </summary>
        /// <param name="rootPath">the path to the configuration file</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        public void Initialize(string rootPath)
        {
            // The keys are created first so that the UpdateWithDefault calls below have an entry
            // to fill, and existing values are left untouched.
            this.InitializeDefaultKeys(DefaultSettings);
            this.UpdateWithDefault("DeploymentNode.InstanceName", "DeploymentNode");
            this.UpdateWithDefault("Service.RestartTimeoutMS", 30000.ToString(CultureInfo.InvariantCulture));

            this.UpdateWithDefault("DeploymentNode.PackagesToKeep", 2.ToString(CultureInfo.InvariantCulture));
            this.UpdateWithDefault("DeploymentNode.InactivityTimeout", 5.ToString(CultureInfo.InvariantCulture));
            this.UpdateWithDefault("DeploymentNode.UnpackRate", 0L.ToString(CultureInfo.InvariantCulture));
            // These in-memory defaults match the file defaults written above, so the object is
            // usable before Read is called.
            this.ServiceRestartTimeout = 30000;
            this.UnpackRate = 0L;

            var rootPathDirectory = Path.GetDirectoryName(rootPath);
            // GetDirectoryName returns null for a root path such as "C:\", and then the relative
            // storage folders below could not be resolved.
            if (rootPathDirectory == null)
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidRootPath);
            }

            // Each default folder sits beside the configuration directory, so
            // "C:\App\Config\client.config" gives "C:\App\Deployment\Client\Cache".
            this.UpdateWithDefaultDirectory("DeploymentNode.BaseStoragePath", Path.Combine(rootPathDirectory, @"..\Deployment\Client\Cache"));
            this.UpdateWithDefaultDirectory("DeploymentNode.DatabasePath", Path.Combine(rootPathDirectory, @"..\Deployment\Client\Database"));
            this.UpdateWithDefaultDirectory("DeploymentNode.DeployedProjectPath", Path.Combine(rootPathDirectory, @"..\Deployment\Client\Projects"));
            this.DeployedProjectPath = this.ReadAppSetting("DeploymentNode.DeployedProjectPath");
        }

        /// <summary>
        /// Read the settings from the configured settings from the file
        /// </summary>
        /// <exception cref="DeploymentConfigurationException">If settings are invalid</exception> 
        public void Read()
        {
            // read in the thumbprint and look for the certificate in the local machine personal store
            var signingCertificateThumbprint = this.ReadAppSetting("ASTS.SigningCertificate");
            // A missing or empty thumbprint matches no certificate, so SigningCertificate becomes
            // null rather than throwing.
            this.SigningCertificate = X509Utilities.FindCertificates(StoreName.My, StoreLocation.LocalMachine)
                .FirstOrDefault(x => (x.Thumbprint ?? string.Empty).Equals(signingCertificateThumbprint, StringComparison.OrdinalIgnoreCase));

            // there must be a url for the management server
            Uri serverAddress;
            if (Uri.TryCreate(this.ReadAppSetting("DeploymentNode.DeploymentServerUrl"), UriKind.Absolute, out serverAddress))
            {
                // we have a valid server address so we can indicate we have got all we can
                DeploymentServerUrl = serverAddress;
            }
            else
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.MissingServerAddress);
            }

            // there must be a valid binding address
            Uri bindingAddress;
            if (Uri.TryCreate(this.ReadAppSetting("DeploymentNode.BindingAddress"), UriKind.Absolute, out bindingAddress))
            {
                BindingAddress = bindingAddress;
            }
            else
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidBindingAddress);
            }

            // get the certificate associated with the binding
            // discards all validation in favour of using what is istalled, the configurator by this 
            // point will have configured a certificate
            this.BindingCertificate = PortBinding.GetBindingAddressBindingCertificate(this.BindingAddress);

            // get the Id of the project we are technically owners of,
            // previously we needed to ensure this was changed at least once
            // now we are ok with it being not set, since the server will now give us
            // the server side Id of the device needed when we register.
            DeviceId = this.ReadAppSetting("DeploymentNode.NodeId");

            // get the Timeout between service restarts
            ServiceRestartTimeout = this.ReadAppSetting("Service.RestartTimeoutMS", 30000);

            // read in the throttling rate
            UnpackRate = this.ReadAppSetting("DeploymentNode.UnpackRate", 0L);

            // read in the local path where deployed project to be transfered
            DeployedProjectPath = this.ReadAppSetting("DeploymentNode.DeployedProjectPath");
            // aim server ip:port can be empty
            var aimAddressStr = this.ReadAppSetting("AimServerAddress");

            // An empty AIM address is allowed and leaves AimServerAddress unchanged, but a
            // non-empty value must be an absolute URI.
            if (!String.IsNullOrWhiteSpace(aimAddressStr))
            {
                Uri aimAddress;
                if (Uri.TryCreate(aimAddressStr, UriKind.Absolute, out aimAddress))
                {
                    // The value is stored in the normalised form produced by Uri, so it can differ
                    // in text from what was in the file.
                    AimServerAddress = aimAddress.ToString();
                }
                else
                {
                    throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidAimServerAddress);
                }
            }
        }

        /// <summary>
        /// Updates the Certificate store configuration and service acl to correspond to the new binding configuration
        /// </summary>
        /// <exception cref="DeploymentConfigurationException">if the settings are not valid</exception>
        public void Update()
        {
            // check if the IP address is valid
            IPAddress bindingAddressNodeIPAddress;
            // The host must be a literal IP address, because a host name fails TryParse and throws
            // here before any setting is written back.
            if (this.BindingAddress == null || !IPAddress.TryParse(this.BindingAddress.Host, out bindingAddressNodeIPAddress))
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidBindingAddress);
            }

            this.UpdateAppSetting("DeploymentNode.NodeId", this.DeviceId);
            // This throws a NullReferenceException if DeploymentServerUrl was never set by Read or
            // ConfigurationInit, and by then NodeId has already been written.
            this.UpdateAppSetting("DeploymentNode.DeploymentServerUrl", this.DeploymentServerUrl.ToString());
            this.UpdateAppSetting("DeploymentNode.UnpackRate", this.UnpackRate.ToString(CultureInfo.InvariantCulture));
            this.UpdateAppSetting("DeploymentNode.BindingAddress", this.BindingAddress.ToString());
            this.UpdateAppSetting("DeploymentNode.DeployedProjectPath", this.DeployedProjectPath);
            this.UpdateAppSetting("AimServerAddress", this.AimServerAddress);

            // update the acl for the node and certificate, to match the new uri address
            // we work out the uri address we need by taking the configurator provided binding uri and taking off the port and the scheme and updating the url for
            // the deployment client

            var instanceName = this.ReadAppSetting("DeploymentNode.InstanceName");
            var deploymentClientUri = UriHelper.UpdatePathAndQuery(this.BindingAddress, string.Format(CultureInfo.InvariantCulture, "/api/asb/{0}", instanceName));

            // The URL reservation is granted to the service's virtual account so the client
            // service can listen on the address without running elevated.
            var deploymentClientSecurityDescriptorVirtualAccount = HttpUtilities.SecurityDescriptorVirtualAccount("NT SERVICE\\TorlerenDeploymentClient");

            // update the certificate and acl associations
            HttpUtilities.CreateOrUpdateUrlAcl(deploymentClientUri.ToHost(), deploymentClientSecurityDescriptorVirtualAccount);

            // Also we grant the same group access to our machine.config settings so that we can diable security
            // This has to be done with delegated security context
            // as deployment client does not have the authority to do this
            new UserManagement().AddUserToGroup("NT SERVICE\\TorlerenDeploymentClient", "Torleren.LocalUsers");
        }

        /// <summary>
        /// Validate the settings in the acl store are as expected
        /// </summary>
        /// <exception cref="DeploymentConfigurationException">if the settings are not valid</exception>
        public void Validate()
        {
            // False is passed to UrlAclIsValid, and any reservation it judges invalid becomes an
            // InvalidUrlAcl configuration error.
            if (!this.UrlAclIsValid(false))
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.InvalidUrlAcl);
            }
        }

        /// <summary>
        /// It is a clean install only when both the server URL and the node id are empty, so either
        /// one alone marks an existing setup.
        /// </summary>
        public bool IsCleanInstall()
        {
            // If Server Url and NodeId are not avaialble in appsettings. It's clean install.
            return 
                    new List<string>() { "DeploymentNode.DeploymentServerUrl", "DeploymentNode.NodeId" }
                   .All(key => string.IsNullOrEmpty(this.ReadAppSetting(key)));
        }

        /// <summary>
        /// Add default values for the setup wizard
        /// </summary>
        /// <param name="serverAddress">server address</param>
        /// <param name="port">port address</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        public void ConfigurationInit(Uri serverAddress, int port)
        {
            this.DeploymentServerUrl = serverAddress;
            // The node listens on every local IPv4 address over HTTPS, while DeviceAddress below
            // gives the server a resolvable host name on the same port.
            this.BindingAddress = UriHelper.CreateUri(Uri.UriSchemeHttps, IPAddress.Any, port);

            // we have to drop any binding Certificate found and instead create one from
            // a csr
            this.BindingCertificateProvider = null;
            // Dns.GetHostEntry with an empty string resolves the local host, so this is the
            // machine's DNS host name.
            DeviceAddress = UriHelper.CreateUri(Uri.UriSchemeHttps, Dns.GetHostEntry(string.Empty).HostName, port);
        }

        public async Task<string> Register(
            string deploymentServerAddress,
            string deviceAddress,
            string aimServerAddress,
            Func<NetworkCredential> getConfiguratorCredentials,
            Func<NetworkCredential> getUserCredentials,
            string secret)
        {
            if (string.IsNullOrEmpty(deploymentServerAddress))
            {
                throw new ArgumentNullException("deploymentServerAddress");
            }

            if (string.IsNullOrEmpty(deviceAddress))
            {
                throw new ArgumentNullException("deviceAddress");
            }

            if (getUserCredentials == null)
            {
                throw new ArgumentNullException("getUserCredentials");
            }

            if (getConfiguratorCredentials == null)
            {
                throw new ArgumentNullException("getConfiguratorCredentials");
            }

            if (string.IsNullOrEmpty(aimServerAddress))
            {
                throw new ArgumentNullException("aimServerAddress");
            }

            // Both credential callbacks run only after every argument check has passed, and in
            // this order, so the user is prompted before the configurator.
            NetworkCredential capturedUserCredentials = getUserCredentials();

            if (capturedUserCredentials == null)
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.MissingUserCredential);
            }

            NetworkCredential capturedConfiguratorCredentials = getConfiguratorCredentials();

            if (capturedConfiguratorCredentials == null)
            {
                throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.MissingConfiguratorCredential);
            }

            // Only this branch sends a signing request; the other branch sends an empty string,
            // which asks the server for no certificate.
            if (this.CreateBindingCertificate)
            {
                // get a new certificate signing request using the factory
                IBindingCertificateSigningRequest capturedBindingCertificateSigningRequest = new ClientCertificateFactory().GetBindingCertificateSigningRequest();

                var registration = await RequestWithBindingCertificate(
                                                                 deploymentServerAddress,
                                                                 deviceAddress,
                                                                 aimServerAddress,
                                                                 capturedConfiguratorCredentials,
                                                                 capturedUserCredentials,
                                                                 capturedBindingCertificateSigningRequest.GetCertificateSigningRequest(),
                                                                 secret);
                // capture the server side Id in our machines local settings for support
                // this is the same value as will be returned by the server, just provides
                // an easier way to get hold of it, without going to the server
                this.BindingCertificate =
                    string.IsNullOrEmpty(registration.CertificateSigningResponse) ?
                        null :
                        capturedBindingCertificateSigningRequest.GetBindingCertificate(registration.CertificateSigningResponse);
                DeviceId = registration.Id;
                return DeviceId;
            }
            else
            {
                var registration = await RequestWithBindingCertificate(
                                                                 deploymentServerAddress,
                                                                 deviceAddress,
                                                                 aimServerAddress,
                                                                 capturedConfiguratorCredentials,
                                                                 capturedUserCredentials,
                                                                 string.Empty,
                                                                 secret);
                // capture the server side Id in our machines local settings for support
                // this is the same value as will be returned by the server, just provides
                // an easier way to get hold of it, without going to the server
                DeviceId = registration.Id;
                return DeviceId;
            }
        }

        private static string GetMachineDescription()
        {
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            {
                // The first operating system description is used, with the machine name as
                // fallback when the query returns no rows; a row with a null Description throws
                // here.
                return searcher.Get().Cast<System.Management.ManagementBaseObject>().Select(mo => mo["Description"].ToString()).FirstOrDefault()
                                ?? Environment.MachineName;
            }
        }

        /// <summary>
        /// Makes request to deployment server with binding certificate
        /// </summary>
        /// <param name="deploymentServerUrl">url</param>
        /// <param name="deviceAddress">binding address</param>
        /// <param name="aimServerAddress">AIM server address</param>
        /// <param name="capturedConfiguratorCredentials">captured configurator credentials</param>
        /// <param name="capturedUserCredentials">captured user credentials</param>
        /// <param name="csrPemText">certificate sign request</param>
        /// <param name="secret">secret to compare</param>
        /// <returns>the device instance created</returns>
        private static Task<DeviceEntity> RequestWithBindingCertificate(
            string deploymentServerUrl,
            string deviceAddress,
            string aimServerAddress,
            NetworkCredential capturedConfiguratorCredentials,
            NetworkCredential capturedUserCredentials,
            string csrPemText,
            string secret)
        {
            // The client id is the machine name joined to the configurator user, for example
            // "NODE1.admin", and RegisterWithAim builds the same form.
            var clientId = Environment.MachineName + "." + capturedConfiguratorCredentials.UserName;
            using (var client = new DeploymentClient(deploymentServerUrl, aimServerAddress, clientId, capturedConfiguratorCredentials.Password, capturedUserCredentials.UserName, capturedUserCredentials.SecurePassword, "system"))
            {
                var description = GetMachineDescription();

                // try to get the device
                var device = client.GetDevicesAsync().Result.FirstOrDefault(d => deviceAddress.Equals(d.Address));

                // if we can get it then we have dupplicate addresses and we should update
                // since the configurator should have changed the socket
                // we end up replacing
                if (device != null)
                {
                    // set the new values
                    // the name we are using is dependent on the host it's running on
                    // which should enforce a unique name and provides consistency between
                    // updates on the same machine
                    device.Name = Environment.MachineName;
                    device.Address = deviceAddress;
                    device.Description = description;
                    device.Secret = secret;
                    device.CertificateSigningRequest = csrPemText;

                    if (!client.ReplaceDeviceAsync(device.Id, device).Result)
                    {
                        throw new DeploymentConfigurationException(DeploymentConfigurationExceptionCode.ServerUpdateFailed);
                    }

                    // The device is fetched again after replacement so the caller gets server-side
                    // values such as the signing response.
                    device = client.GetDeviceAsync(device.Id).Result;
                }
                else
                {
                    // create the new device
                    // the name we are using is dependent on the host it's running on
                    // which should enforce a unique name and provides consistency between
                    // updates on the same machine
                    device = client.CreateDeviceAsync(new DeviceEntity { Name = Environment.MachineName, Address = deviceAddress, Description = description, Secret = secret, CertificateSigningRequest = csrPemText }).Result;
                }

                return Task.FromResult(device);
            }
        }

        /// <summary>
        /// Registers the client with the aim server.
        /// </summary>
        /// <param name="clientId">Client Id</param>
        /// <param name="clientSecret">Client secret</param>
        /// <param name="resourceOwnerFlow">enable resource owner user authetication flow</param>
        /// <param name="userName">resource user name</param>
        /// <param name="userPassword">resource user password</param>
        /// <returns>true if succeeds</returns>
        public bool RegisterWithAim(string clientId, string clientSecret, bool resourceOwnerFlow, string userName, SecureString userPassword)
        {
            clientId = Environment.MachineName + "." + clientId;

            // The provider is created once from the current AimServerAddress, so changing the
            // address later does not affect an existing provider.
            if (this.aimRegistrationProvider == null)
            {
                this.aimRegistrationProvider = new AimRegistrationProvider(this.AimServerAddress);
            }

            if (resourceOwnerFlow)
            {
                return this.aimRegistrationProvider.RegisterResourceOwnerFlowWithAim(clientId, clientSecret, userName, userPassword);
            }
            else
            {
                return this.aimRegistrationProvider.RegisterClientCredentialsFlowWithAim(clientId, clientSecret, userName, userPassword);
            }
        }
    }
}
