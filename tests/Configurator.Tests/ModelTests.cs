/*
 * Exercises the configurator model classes against real files in a TempFolder. Server and client
 * app settings are read, defaulted, validated and imported through appSettings XML built by
 * Config. The database password is checked and changed on a SQLite store. A stored configuration
 * installs its certificate authority into the current user's Root store and exports again, and the
 * private firewall port-list helpers are reached through reflection.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using JaldeMex.Asb.Deployment.Certificate.Management;
using JaldeMex.Asb.Deployment.Configurator.Model;
using Xunit;

namespace Configurator.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Certificate text placed as the only CertificateAncestors entry in the stored
        /// configuration JSON; the import test expects it to yield one authority with subject
        /// CN=Test Deployment CA.
        /// </summary>
        private const string CaCertificate = "MIICGDCCAYGgAwIBAgIUdZmpaAHGXtgvhReJIfGAIjVuHrgwDQYJKoZIhvcNAQELBQAwHTEbMBkGA1UEAwwSVGVzdCBEZXBsb3ltZW50IENBMCAXDTI2MTIxMzE1MDMzN1oYDzIxMjYxMTE5MTUwMzM3WjAdMRswGQYDVQQDDBJUZXN0IERlcGxveW1lbnQgQ0EwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAKpAf4e1iCpS9orU81cuWJn57+Lk6QRa9x1KTeVHm6YVtcB/o4uP4mx+gskcLYumC0KxJzRYpamtinugrgL3KzWJx/L1Asm3VV8Htb4PaR1hqW0jx7vqiBPGcDEcy9Bgqur1P7KL8fDRan2ai3L3TJ10qxJR62bLyNmkrfjktf2zAgMBAAGjUzBRMB0GA1UdDgQWBBTTvIhZS7tRqaDFqDfZoJopetGQmzAfBgNVHSMEGDAWgBTTvIhZS7tRqaDFqDfZoJopetGQmzAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBAD7BQ21gqYKMat53lPVFzS9k+A6SLf4zMvso7Lxw/axjJ8M0OhjtZehw9djTw3Zz++VfAye61t4yrgH/xzTMVzhLVkVvTd0pkfQzQltunQEhzbaar48Y2/d2RVYqr8yYk1znZQ/+QYKOysWjIcBkiZX7AB6nj5U0KLG81qibo5Ps";

        /// <summary>
        /// Takes alternating keys and values, so four arguments give two add elements and none
        /// gives an empty appSettings; with an odd count the last key is dropped because Length / 2
        /// rounds down.
        /// </summary>
        private static string Config(params string[] keyValues)
        {
            var adds = string.Concat(Enumerable.Range(0, keyValues.Length / 2).Select(i => "<add key=\"" + keyValues[i * 2] + "\" value=\"" + keyValues[(i * 2) + 1] + "\" />"));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" + adds + "</appSettings></configuration>";
        }

        [Fact]
        public void ServerSettingsAreReadAndDefaultsWritten()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("server.config", Config(
                    "DeploymentServer.RoutingAddress", "https://server1:8443/",
                    "DeploymentServer.BindingAddress", "https://0.0.0.0:8443/",
                    "DeploymentServer.PerConnectionRateLimit", "2500",
                    "AimServerAddress", "https://server1:8443/api/aim"));

                var settings = new ServerAppSettings(file, new ServerCertificateFactory());
                settings.Read();

                Assert.Equal(new Uri("https://server1:8443/"), settings.ServerAddress);
                Assert.Equal(8443, settings.BindingAddress.Port);
                Assert.Equal(2500L, settings.PerConnectionRateLimit);
                Assert.Equal("https://server1:8443/api/aim", settings.AimServerAddress);
                Assert.False(settings.IsCleanInstall());

                // The second instance reads InstanceName and RestartTimeoutMS, which the input
                // file never had, so constructing or reading the first instance has written those
                // defaults back into server.config.
                var reopened = new ServerAppSettings(file, new ServerCertificateFactory());
                Assert.Equal("DeploymentServer", reopened.ReadAppSetting("DeploymentServer.InstanceName"));
                Assert.Equal("30000", reopened.ReadAppSetting("Service.RestartTimeoutMS"));
                Assert.Equal("2500", reopened.ReadAppSetting("DeploymentServer.PerConnectionRateLimit"));
            }
        }

        [Fact]
        public void ServerBufferSizeIsReadFromTheFile()
        {
            using (var folder = new TempFolder())
            {
                var settings = new ServerAppSettings(folder.File("server.config", Config(
                    "DeploymentServer.RoutingAddress", "https://server1:8443/",
                    "DeploymentServer.BindingAddress", "https://0.0.0.0:8443/",
                    "DeploymentServer.PerConnectionBufferSize", "160")), new ServerCertificateFactory());

                settings.Read();

                Assert.Equal(160L, settings.PerConnectionBufferSize);
            }
        }

        [Fact]
        public void IncompleteServerSettingsAreRejected()
        {
            using (var folder = new TempFolder())
            {
                // An empty appSettings counts as a clean install, and each of Read, Validate and
                // Update fails with its own code: Read on the routing address, Validate and Update
                // on the signing certificate.
                var settings = new ServerAppSettings(folder.File("server.config", Config()), new ServerCertificateFactory());

                Assert.True(settings.IsCleanInstall());
                var read = Assert.Throws<DeploymentConfigurationException>(() => settings.Read());
                Assert.Equal(DeploymentConfigurationExceptionCode.InvalidServerRoutingAddress, read.ErrorCode);
                var validate = Assert.Throws<DeploymentConfigurationException>(() => settings.Validate());
                Assert.Equal(DeploymentConfigurationExceptionCode.InvalidSigningCertificate, validate.ErrorCode);
                var update = Assert.Throws<DeploymentConfigurationException>(() => settings.Update());
                Assert.Equal(DeploymentConfigurationExceptionCode.MissingSigningCertificate, update.ErrorCode);
            }
        }

        [Fact]
        public void ClientSettingsImportAnOlderFile()
        {
            using (var folder = new TempFolder())
            {
                var old = new ClientAppSettings(folder.File("old.config", Config(
                    "DeploymentNode.DeploymentServerUrl", "https://server1/",
                    "DeploymentNode.NodeId", "42",
                    "DeploymentNode.UnpackRate", "1000")));
                // File is given no content, so client.config does not exist yet and the instance
                // reports a clean install.
                var current = new ClientAppSettings(folder.File("client.config"));
                Assert.True(current.IsCleanInstall());

                // Import takes the key-value settings read from the older file, returns true and
                // writes them to disk, where the fresh instance below finds them.
                Assert.True(current.Import(old.ReadAppSettings()));

                var reopened = new ClientAppSettings(folder.File("client.config"));
                Assert.False(reopened.IsCleanInstall());
                Assert.Equal("42", reopened.ReadAppSetting("DeploymentNode.NodeId"));
                // The overload with a long default parses the stored text, here "1000" to 1000L.
                Assert.Equal(1000L, reopened.ReadAppSetting("DeploymentNode.UnpackRate", 0L));
            }
        }

        [Fact]
        public void DatabasePasswordOpensTheStoreAndCanBeChanged()
        {
            using (var folder = new TempFolder())
            {
                // DatabasePath names the folder; the store file itself is deploymentstore.sqlite
                // inside it.
                var settings = new ServerAppSettings(folder.File("server.config", Config("DeploymentServer.DatabasePath", folder.Path)), new ServerCertificateFactory());
                // Only the constructor's side effect is used: it leaves a store in the folder,
                // opened by the password "first", which IsDatabaseExist then finds.
                new ConfiguratorDatabaseConnectionFactory(folder.File("deploymentstore.sqlite"), Secure("first"));

                Assert.True(settings.IsDatabaseExist());
                Assert.True(settings.IsDatabaseValid(Secure("first")));
                Assert.False(settings.IsDatabaseValid(Secure("wrong")));

                // After the change only the new password opens the store.
                settings.ChangeDatabasePassword(Secure("first"), Secure("second"));
                Assert.False(settings.IsDatabaseValid(Secure("first")));
                Assert.True(settings.IsDatabaseValid(Secure("second")));
            }
        }

        [Fact]
        public void StoredConfigurationImportsItsAuthorityAndExportsAgain()
        {
            var content = "{\"ServerAddress\":\"https://server1:8443/\",\"CertificateAncestors\":[\"" + CaCertificate + "\"],\"SigningCertificate\":null,\"ServerProvideBindingCertificate\":true,\"AimServerAddress\":\"https://server1:8443/api/aim/\"}";
            // Import adds the authority to the CurrentUser Root store, so the finally block
            // removes it again even when an assertion fails; Remove is given the same JSON and
            // must report true.
            try
            {
                var imported = StoredConfiguration.Import(content, StoreLocation.CurrentUser);

                var authority = Assert.Single(imported.ImportedCertificateAuthorities);
                Assert.Equal("CN=Test Deployment CA", authority.Subject);
                Assert.Contains(X509Utilities.FindCertificates(StoreName.Root, StoreLocation.CurrentUser), x => x.Thumbprint == authority.Thumbprint);
                // With one imported authority the signature equals that authority's thumbprint.
                Assert.Equal(authority.Thumbprint, StoredConfiguration.GenerateCertificateAuthoritySignature(imported));

                // Reading the Export output back keeps the server address, the binding flag and
                // the AIM address, including its trailing slash.
                var again = StoredConfiguration.Read(imported.Export());
                Assert.Equal(new Uri("https://server1:8443/"), again.ServerAddress);
                Assert.True(again.ServerProvideBindingCertificate);
                Assert.Equal("https://server1:8443/api/aim/", again.AimServerAddress);
            }
            finally
            {
                Assert.True(StoredConfiguration.Remove(content, StoreLocation.CurrentUser));
            }
        }

        [Fact]
        public void FirewallPortListsMatchPortsAndRanges()
        {
            // PortIsRegistered and AddPortToExistingRule are private static, so they are fetched
            // by reflection with the NonPublic and Static binding flags.
            var isRegistered = typeof(FirewallSettings).GetMethod("PortIsRegistered", BindingFlags.NonPublic | BindingFlags.Static);
            var addPort = typeof(FirewallSettings).GetMethod("AddPortToExistingRule", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, ushort, bool> registered = (ports, port) => (bool)isRegistered.Invoke(null, new object[] { ports, port });

            Assert.True(registered("80,443", 443));
            // A range written low-high includes a port inside it, such as 8005 in 8000-8010;
            // written high-low as 8010-8000 it matches nothing here.
            Assert.True(registered("80,8000-8010", 8005));
            Assert.False(registered("80,8010-8000", 8005));
            Assert.False(registered("80,443", 8443));

            // AddPortToExistingRule takes its list by reference, and reflection writes the new
            // value back into this arguments array: "80,443" plus 8443 becomes "80,443,8443", and
            // an empty list becomes just "8443" with no leading comma.
            var arguments = new object[] { "80,443", (ushort)8443 };
            addPort.Invoke(null, arguments);
            Assert.Equal("80,443,8443", arguments[0]);
            arguments = new object[] { string.Empty, (ushort)8443 };
            addPort.Invoke(null, arguments);
            Assert.Equal("8443", arguments[0]);
        }

        /// <summary>
        /// NetworkCredential turns plain text into a SecureString; the user name is unused.
        /// </summary>
        private static System.Security.SecureString Secure(string text)
        {
            return new NetworkCredential(string.Empty, text).SecurePassword;
        }
    }
}
