namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceProcess;
    using JaldeMex.Asb.Core;
    using JaldeMex.Asb.Deployment.Certificate.Management;
    using JaldeMex.Asb.Deployment.Core.Common;

    /// <summary>
    /// <see cref="AppSettingsManager"/> extension
    /// </summary>
    public static class AppSettingsManagerExtension
    {
        /// <summary>
        /// Reset configuration
        /// </summary>
        /// <param name="serverAppSettings">Server application settings</param>
        /// <param name="dataCache">Delete chunk cache data</param>
        /// <param name="database">Delete database</param>
        /// <param name="certificate">Delete signing and root certificate</param>
        /// <param name="configFile">Update the configuration file</param>
        /// <param name="portBinding">Delete port binding</param>
        /// <param name="userGroups">Delete user group database</param>
        /// <param name="urlAcl">Delete Url ACL</param>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Acl", Justification = "Standard acronym")]
        public static void ServerResetConfiguration(this AppSettingsManager serverAppSettings, bool dataCache, bool database, bool certificate, bool configFile, bool portBinding, bool userGroups, bool urlAcl)
        {
            if (serverAppSettings == null)
            {
                throw new ArgumentNullException("serverAppSettings");
            }

            // The binding address is read before any step runs, so the URL reservations can still
            // be removed after the port binding step and the configuration file step have run.
            string bindingAddress = serverAppSettings.ReadAppSetting("DeploymentServer.BindingAddress");
            string instanceName = serverAppSettings.ReadAppSetting("DeploymentServer.InstanceName");
            // A missing instance name falls back to "DeploymentServer", so the reserved path
            // becomes "/api/asb/DeploymentServer".
            if (string.IsNullOrEmpty(instanceName))
            {
                instanceName = "DeploymentServer";
            }

            // The service is stopped before anything is deleted so that it releases open files in
            // the cache and database folders; a service that is already stopped or stopping is
            // left alone. If the service is not installed, the exception ends the reset before any
            // step runs.
            StopService("TorlerenDeploymentServer");

            // Both the storage and the upload folders are treated as chunk cache data and are
            // removed together.
            if (dataCache)
            {
                DeleteKeyPathDirectory(serverAppSettings, "DeploymentServer.BaseStoragePath");
                DeleteKeyPathDirectory(serverAppSettings, "DeploymentServer.BaseUploadPath");
            }

            if (database)
            {
                DeleteKeyPathDirectory(serverAppSettings, "DeploymentServer.DatabasePath");
            }

            // The certificates are looked up by the thumbprints held in the settings, so this step
            // has to run before the configuration file step clears those thumbprints.
            if (certificate)
            {
                DeleteServerCertificateAuthority(serverAppSettings);
                DeleteAstsSigningCertificate(serverAppSettings);
            }

            if (portBinding)
            {
                DeleteServerPortBinding(serverAppSettings);
            }

            // Only the values are emptied; the keys stay in the file. The binding address and
            // instance name are kept, so the binding and reservation checks still have an address
            // to work with afterwards.
            if (configFile)
            {
                serverAppSettings.UpdateAppSetting("DeploymentServer.CertificateAuthorityThumbprint", string.Empty);
                serverAppSettings.UpdateAppSetting("ASTS.SigningCertificate", string.Empty);
                serverAppSettings.UpdateAppSetting("DeploymentServer.RoutingAddress", string.Empty);
                serverAppSettings.UpdateAppSetting("AimServerAddress", string.Empty);
            }

            // Two reservations are removed, one for "/api/asb/{instance}" and one for "/api/aim/".
            // Here a failed removal is not caught and ends the reset.
            if (urlAcl && !string.IsNullOrEmpty(bindingAddress))
            {
                HttpUtilities.DeleteUrlAcl(BindingConverter.ToHost(UriHelper.UpdatePathAndQuery(new Uri(bindingAddress), string.Format(CultureInfo.InvariantCulture, "/api/asb/{0}", instanceName))));
                HttpUtilities.DeleteUrlAcl(BindingConverter.ToHost(UriHelper.UpdatePathAndQuery(new Uri(bindingAddress), "/api/aim/")));
            }
        }

        /// <summary>
        /// Reset configuration
        /// </summary>
        /// <param name="nodeAppSettings">Node application settings</param>
        /// <param name="dataCache">Delete chunk cache data</param>
        /// <param name="database">Delete database</param>
        /// <param name="certificate">Delete signing and root certificate</param>
        /// <param name="configFile">Update the configuration file</param>
        /// <param name="portBinding">Delete port binding</param>
        /// <param name="urlAcl">Delete Url ACL</param>      
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Acl", Justification = "Standard acronym")]
        public static void NodeResetConfiguration(this AppSettingsManager nodeAppSettings, bool dataCache, bool database, bool certificate, bool configFile, bool portBinding, bool urlAcl)
        {
            if (nodeAppSettings == null)
            {
                throw new ArgumentNullException("nodeAppSettings");
            }

            string bindingAddress = nodeAppSettings.ReadAppSetting("DeploymentNode.BindingAddress");
            string instanceName = nodeAppSettings.ReadAppSetting("DeploymentNode.InstanceName");
            // A missing instance name falls back to "DeploymentNode".
            if (string.IsNullOrEmpty(instanceName))
            {
                instanceName = "DeploymentNode";
            }

            // Stopped first so that the node service releases its storage and database files
            // before they are deleted.
            StopService("TorlerenDeploymentClient");

            if (dataCache)
            {
                DeleteKeyPathDirectory(nodeAppSettings, "DeploymentNode.BaseStoragePath");
            }

            if (database)
            {
                DeleteKeyPathDirectory(nodeAppSettings, "DeploymentNode.DatabasePath");
            }

            // A node holds only the signing certificate; the root certificate authority belongs to
            // the server.
            if (certificate)
            {
                DeleteAstsSigningCertificate(nodeAppSettings);
            }

            if (portBinding)
            {
                DeleteNodePortBinding(nodeAppSettings);
            }

            if (configFile)
            {
                nodeAppSettings.UpdateAppSetting("DeploymentNode.DeploymentServerUrl", string.Empty);
                nodeAppSettings.UpdateAppSetting("DeploymentNode.NodeId", string.Empty);
                nodeAppSettings.UpdateAppSetting("ASTS.SigningCertificate", string.Empty);
                nodeAppSettings.UpdateAppSetting("AimServerAddress", string.Empty);                
            }

            // Unlike the server reset, a Win32Exception from removing the node reservation is
            // ignored, so the reset still completes when the reservation is already gone.
            if (urlAcl && !string.IsNullOrEmpty(bindingAddress))
            {
                Uri nodeBindingAddress = UriHelper.UpdatePathAndQuery(new Uri(bindingAddress), string.Format(CultureInfo.InvariantCulture, "/api/asb/{0}", instanceName));
                try
                {
                    HttpUtilities.DeleteUrlAcl(BindingConverter.ToHost(nodeBindingAddress));
                }
                catch(Win32Exception)
                {
                    // Ignore delete URL ACL failure 
                }                
            }
        }

        /// <summary>
        /// Valid signing certificate in current configuration
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <returns>True if the current configuration contains valid signing certificate</returns>
        public static bool SigningCertificateIsValid(this AppSettingsManager appSettingsManager)
        {
            if (appSettingsManager == null)
            {
                throw new ArgumentNullException("appSettingsManager");
            }

            // Only the thumbprint is compared; the subject name is not checked.
            return appSettingsManager.KeyCertificateExistInStore(StoreName.My, "ASTS.SigningCertificate");
        }

        /// <summary>
        /// Valid certificate authority in current configuration
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <returns>True if the current configuration contains valid certificate authority</returns>
        public static bool CertificateAuthorityIsValid(this AppSettingsManager appSettingsManager)
        {
            if (appSettingsManager == null)
            {
                throw new ArgumentNullException("appSettingsManager");
            }

            return appSettingsManager.KeyCertificateExistInStore(StoreName.Root, "DeploymentServer.CertificateAuthorityThumbprint");
        }

        /// <summary>
        /// Check whether root Certificate authority exist in application setting
        /// </summary>
        /// <param name="appSettingsManager">Application setting</param>
        /// <returns>True if the root Certificate authority exist; otherwise false</returns>
        public static bool CertificateAuthorityThumbprintExist(this AppSettingsManager appSettingsManager)
        {
            if (appSettingsManager == null)
            {
                throw new ArgumentNullException("appSettingsManager");
            }

            // This checks only that the setting is present and says nothing about the certificate
            // store.
            return !string.IsNullOrEmpty(appSettingsManager.ReadAppSetting("DeploymentServer.CertificateAuthorityThumbprint"));
        }

        /// <summary>
        /// Valid binding port certificate in current configuration
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <param name="key">Application settings key</param>
        /// <returns>True if the current configuration contains valid binding port certificate</returns>
        public static bool BindingPortCertificateIsValid(this AppSettingsManager appSettingsManager, string key)
        {
            if (appSettingsManager == null)
            {
                throw new ArgumentNullException("appSettingsManager");
            }

            return appSettingsManager.PortBindingCertificateExist(key);
        }

        /// <summary>
        /// Valid binding port in current configuration
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <param name="key">Application settings key</param>
        /// <returns>True if the current configuration contains valid binding port</returns>
        public static bool PortBindingIsValid(this AppSettingsManager appSettingsManager, string key)
        {
            if (appSettingsManager == null)
            {
                throw new ArgumentNullException("appSettingsManager");
            }

            return appSettingsManager.PortBindingExist(key);
        }

        /// <summary>
        /// Valid URL ACL in current configuration
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <param name="isServer">Is this a server configuraiton</param>
        /// <returns>True if the current configuration has URL ACL configured; otherwise false</returns>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Acl", Justification = "Standard acronym")]
        public static bool UrlAclIsValid(this AppSettingsManager appSettingsManager, bool isServer)
        {
            if (appSettingsManager == null)
            {
                throw new ArgumentNullException("appSettingsManager");
            }

            // Returns false when either the address or the instance name is empty; no default
            // instance name is applied here, unlike the reset methods.
            string bindingAddress = appSettingsManager.ReadAppSetting(isServer ? "DeploymentServer.BindingAddress" : "DeploymentNode.BindingAddress");
            if (string.IsNullOrEmpty(bindingAddress))
            {
                return false;
            }

            string instanceName = appSettingsManager.ReadAppSetting(isServer ? "DeploymentServer.InstanceName" : "DeploymentNode.InstanceName");
            if (string.IsNullOrEmpty(instanceName))
            {
                return false;
            }
            
            Uri agentServiceAddress = UriHelper.UpdatePathAndQuery(new Uri(bindingAddress), string.Format(CultureInfo.InvariantCulture, "/api/asb/{0}", instanceName));
            // The trailing slash is added because reservation prefixes are listed ending in "/".
            // The comparison ignores case.
            string hostAddress = BindingConverter.ToHost(agentServiceAddress) + "/";
            return HttpUtilities.QueryServiceUrlAclConfigurations().Any(x => string.Compare(x.KeyDesc.UrlPrefix, hostAddress, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Check whether the deployment server address is the same
        /// </summary>
        /// <param name="clientAppSettings">Client Application setting</param>
        /// <param name="serverAddress">Server Address</param>
        /// <returns>True if the deployment server address is matched; otherwise false</returns>
        public static bool IsSameDeploymentServer(this ClientAppSettings clientAppSettings, Uri serverAddress)
        {
            if (clientAppSettings == null)
            {
                throw new ArgumentNullException("clientAppSettings");
            }

            if (serverAddress == null)
            {
                throw new ArgumentNullException("serverAddress");
            }

            // A null stored URL counts as a match, so a node that is not yet configured accepts
            // any server. Uri equality is used here, not string equality.
            if (clientAppSettings.DeploymentServerUrl != null && clientAppSettings.DeploymentServerUrl != serverAddress)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check if binding port exists and is available
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <param name="isServer">True if the port is for server otherwise for node</param>
        /// <param name="ixrorioPort">IXRORIO port</param>
        /// <returns>True if the port exists and is valid; otherwise false</returns>
        public static bool HasValidPortBinding(this AppSettingsManager appSettingsManager, bool isServer, int ixrorioPort)
        {
            if (appSettingsManager == null)
            {
                throw new ArgumentNullException("appSettingsManager");
            }

            string bindingAddress = appSettingsManager.ReadAppSetting(isServer ? "DeploymentServer.BindingAddress" : "DeploymentNode.BindingAddress");

            try
            {
                int port = string.IsNullOrEmpty(bindingAddress) ? ixrorioPort : new Uri(bindingAddress).Port;
                // The path is one that no real reservation should use, so the probe only fails
                // when the port itself cannot be taken by this process.
                string prefix = string.Format("https://*:{0}/SomeRandomNameThatWontExist/", port);
                using (var httpListener = new System.Net.HttpListener())
                {
                    try
                    {
                        httpListener.Prefixes.Add(prefix);
                        // If the listener starts, the port is treated as usable. Disposing the
                        // listener releases it again right away.
                        httpListener.Start();
                    }
                    catch (System.Net.HttpListenerException)
                    {
                        return false;
                    }
                }
            }
            catch (UriFormatException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Delete server certificate authority
        /// </summary>
        /// <param name="serverSettingsManager">Application settings</param>
        private static void DeleteServerCertificateAuthority(this AppSettingsManager serverSettingsManager)
        {
            string certificateAuthorityThumbprint = serverSettingsManager.ReadAppSetting("DeploymentServer.CertificateAuthorityThumbprint");
            if (string.IsNullOrEmpty(certificateAuthorityThumbprint))
            {
                return;
            }

            // The certificate must match both the thumbprint and this subject name, so another
            // certificate with the same thumbprint but a different subject is never removed.
            DeleteCertificate(StoreName.Root, "CN=Torleren Deployment CA", certificateAuthorityThumbprint);
        }

        /// <summary>
        /// Delete ASTS signing certificate
        /// </summary>
        /// <param name="serverSettingsManager">Application settings</param>
        private static void DeleteAstsSigningCertificate(this AppSettingsManager serverSettingsManager)
        {
            string astsSigningCertificate = serverSettingsManager.ReadAppSetting("ASTS.SigningCertificate");
            if (string.IsNullOrEmpty(astsSigningCertificate))
            {
                return;
            }

            DeleteCertificate(StoreName.My, "CN=Torleren Deployment server code signing", astsSigningCertificate);
        }

        /// <summary>
        /// Delete server port binding
        /// </summary>
        /// <param name="serverSettingsManager">Application settings</param>
        private static void DeleteServerPortBinding(this AppSettingsManager serverSettingsManager)
        {
            string serverBindingAddress = serverSettingsManager.ReadAppSetting("DeploymentServer.BindingAddress");
            if (string.IsNullOrEmpty(serverBindingAddress))
            {
                return;
            }

            string serverSubjectName = "CN=Torleren Deployment server port binding";
            DeletePortBindingAndAllCertificate(serverBindingAddress, serverSubjectName);
        }

        /// <summary>
        /// Delete node port binding
        /// </summary>
        /// <param name="serverSettingsManager">Application settings</param>
        private static void DeleteNodePortBinding(this AppSettingsManager serverSettingsManager)
        {
            string nodeBindingAddress = serverSettingsManager.ReadAppSetting("DeploymentNode.BindingAddress");
            if (string.IsNullOrEmpty(nodeBindingAddress))
            {
                return;
            }

            string nodeSubjectName = "CN=Torleren Deployment client port binding";
            DeletePortBindingAndAllCertificate(nodeBindingAddress, nodeSubjectName);
        }

        /// <summary>
        /// Delete port binding
        /// </summary>
        /// <param name="portBindingStr">Port binding address (in format like https://0.0.0.0:80/)</param>
        /// <param name="certificateSubjectName">Bound certificate subject name</param>
        private static void DeletePortBindingAndAllCertificate(string portBindingStr, string certificateSubjectName)
        {
            var portBinding = new PortBinding(portBindingStr);
            portBinding.DeletePortBindingAndCertificate(certificateSubjectName);
        }

        /// <summary>
        /// Delete certificate
        /// </summary>
        /// <param name="storeName">Certificate store name</param>
        /// <param name="certificateSubjectName">Certificate subject name</param>
        /// <param name="certificateThumbprint">Certificate thumbprint</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Try then ignore")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)", Justification = "Internal message")]
        private static void DeleteCertificate(StoreName storeName, string certificateSubjectName, string certificateThumbprint)
        {
            Trace.Write(string.Format(CultureInfo.CurrentCulture, "Deleting Certificate {0}", certificateSubjectName));

            // The search is limited to the LocalMachine store.
            var certificate = X509Utilities.FindCertificates(storeName, StoreLocation.LocalMachine).FirstOrDefault(
                x => (certificateThumbprint.Equals(x.Thumbprint, StringComparison.OrdinalIgnoreCase) &&
                     certificateSubjectName.Equals(x.SubjectName.Name, StringComparison.OrdinalIgnoreCase)));
            if (certificate == null)
            {
                Trace.WriteLine("... NOT found");
                return;
            }

            // Any failure to remove is only traced, so the reset carries on with its next step.
            try
            {
                // We try to just remove and ignore checking/will remove the certificate in good case
                X509Utilities.RemoveFromStore(certificate, storeName, StoreLocation.LocalMachine);
            }
            catch
            {
                Trace.WriteLine("... Unable to remove");
                return;
            }

            Trace.WriteLine("... done");
        }

        /// <summary>
        /// Delete directory pointed by key
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <param name="key">Application setting key</param>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object)", Justification = "Debug message")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)", Justification = "Internal message")]
        private static void DeleteKeyPathDirectory(AppSettingsManager appSettingsManager, string key)
        {
            Trace.Write(string.Format(CultureInfo.CurrentCulture, "Deleting Path {0}", key));

            string path = appSettingsManager.ReadAppSetting(key);
            // An empty setting and a missing folder are both treated as nothing to delete.
            if (string.IsNullOrEmpty(path))
            {
                Trace.WriteLine("... NOT found");
                return;
            }

            if (!Directory.Exists(path))
            {
                Trace.WriteLine("... NOT found");
                return;
            }

            try
            {
                Directory.Delete(path, true);
                Trace.WriteLine("... done");
            }
            catch (IOException)
            {
                foreach (string filePath in Directory.GetFiles(path))
                {
                    NativeMethods.MoveFileEx(filePath, null, MoveFileFlags.DelayUntilReboot);
                    Trace.WriteLine(string.Format("... {0} scheduled", filePath));
                }

                NativeMethods.MoveFileEx(path, null, MoveFileFlags.DelayUntilReboot);
                Trace.WriteLine(string.Format("... {0} scheduled", path));
            }
        }

        /// <summary>
        /// Stop service failed if the service is not running.
        /// </summary>
        /// <param name="serviceName">Service name</param>
        private static void StopService(string serviceName)
        {
            ServiceController serviceController = null;
            try
            {
                Trace.Write("Stopping service ... ");
                serviceController = new ServiceController(serviceName);
                // Stop is skipped when the service is stopped or already stopping. The code then
                // waits for the stop to finish.
                if (serviceController.Status != ServiceControllerStatus.Stopped
                    && serviceController.Status != ServiceControllerStatus.StopPending)
                {
                    serviceController.Stop();
                }

                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);

                Trace.WriteLine("OK");
            }
            finally
            {
                if (serviceController != null)
                {
                    serviceController.Dispose();
                }
            }
        }

        /// <summary>
        /// Key certificate exist in store
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <param name="storeName">Store name</param>
        /// <param name="key">Application settings key</param>
        /// <returns>True if the key certificate exist in store; otherwise false</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object,System.Object)", Justification = "Debug message")]
        private static bool KeyCertificateExistInStore(this AppSettingsManager appSettingsManager, StoreName storeName, string key)
        {
            string certificateThumbprint = appSettingsManager.ReadAppSetting(key);
            if (string.IsNullOrEmpty(certificateThumbprint))
            {
                return false;
            }

            Trace.Write(string.Format(CultureInfo.CurrentCulture, "Locating {0}:{1}", key, certificateThumbprint));
            bool exist = X509Utilities.FindCertificates(storeName, StoreLocation.LocalMachine).Any(
                x => (x.Thumbprint ?? string.Empty).Equals(certificateThumbprint, StringComparison.OrdinalIgnoreCase));
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "... {0}", exist ? "Found" : "NOT Found"));
            return exist;
        }

        /// <summary>
        /// Port certificate exist
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <param name="key">Application settings key</param>
        /// <returns>True if the port certificate exist; otherwise false</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object,System.Object)", Justification = "Debug message")]
        private static bool PortBindingCertificateExist(this AppSettingsManager appSettingsManager, string key)
        {
            string bindingAddress = appSettingsManager.ReadAppSetting(key);
            if (string.IsNullOrEmpty(bindingAddress))
            {
                return false;
            }

            return PortBinding.IsBindingAddressPortBoundCertificateExist(bindingAddress);
        }

        /// <summary>
        /// Port binding exist
        /// </summary>
        /// <param name="appSettingsManager">Application settings</param>
        /// <param name="key">Application settings key</param>
        /// <returns>True if the port binding exist; otherwise false</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object,System.Object)", Justification = "Debug message")]
        private static bool PortBindingExist(this AppSettingsManager appSettingsManager, string key)
        {
            string bindingAddress = appSettingsManager.ReadAppSetting(key);
            if (string.IsNullOrEmpty(bindingAddress))
            {
                return false;
            }

            return PortBinding.IsBindingAddressPortBound(bindingAddress);
        }
    }
}
