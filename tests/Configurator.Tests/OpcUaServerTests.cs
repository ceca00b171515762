/*
 * Tests ConfigFileManager and OpcUaServerViewModel on an OPC UA server configuration XML written
 * to a TempFolder. Loading yields the configuration and the browsing options. Saving replaces the
 * base address and the security and authentication flags while keeping other elements. The view
 * model derives port, URI, encryption and authentication state from the loaded file and validates
 * port edits.
 */
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using Torleren.Configurator.OpcUaServer;
using Xunit;

namespace Configurator.Tests
{
    public class OpcUaServerTests
    {
        /// <summary>
        /// One base address on port 48031, the None policy on, Basic256Sha256 off, anonymous access
        /// on, and a MaxSessions value the save must leave untouched.
        /// </summary>
        private const string ServerConfiguration =
            "<ServiceConfiguration><CustomData><OpcUaConfiguration>" +
            "<BaseAddresses><string>opc.tcp://localhost:48031/plantscada</string></BaseAddresses>" +
            "<NoneSecurityPolicyEnabled>true</NoneSecurityPolicyEnabled><Basic256Sha256SecurityPolicyEnabled>false</Basic256Sha256SecurityPolicyEnabled>" +
            "<AnonymousAuthenticationEnabled>true</AnonymousAuthenticationEnabled><MaxSessions>10</MaxSessions>" +
            "</OpcUaConfiguration></CustomData></ServiceConfiguration>";

        [Fact]
        public void ConfigFileIsLoadedAndSaved()
        {
            using (var folder = new TempFolder())
            {
                var manager = new ConfigFileManager(folder.File("OPCUAServerConfiguration.config", ServerConfiguration));
                Assert.True(manager.HasValidConfigPath);
                var (config, options) = manager.LoadConfig();
                Assert.Equal("opc.tcp://localhost:48031/plantscada", Assert.Single(config.BaseAddresses));
                Assert.True(config.NoneSecurityPolicyEnabled);
                Assert.False(options.DisablePropertyAndExtensionBrowsing);

                // Arguments are the URI, encryption, authentication and browsing flag: encryption
                // true turns None off and Basic256Sha256 on, and authentication false leaves
                // anonymous access on.
                manager.SaveConfig("opc.tcp://localhost:48040/plantscada", true, false, true);

                (config, options) = manager.LoadConfig();
                Assert.Equal("opc.tcp://localhost:48040/plantscada", Assert.Single(config.BaseAddresses));
                Assert.False(config.NoneSecurityPolicyEnabled);
                Assert.True(config.Basic256Sha256SecurityPolicyEnabled);
                Assert.True(config.AnonymousAuthenticationEnabled);
                Assert.True(options.DisablePropertyAndExtensionBrowsing);
                // Reads the raw XML to confirm SaveConfig kept the MaxSessions element it was
                // never given.
                Assert.Equal("10", XDocument.Load(folder.File("OPCUAServerConfiguration.config")).Descendants("MaxSessions").Single().Value);
            }
        }

        [Fact]
        public void ViewModelShowsTheFileAndValidatesThePort()
        {
            using (var folder = new TempFolder())
            {
                var model = new OpcUaServerViewModel(new ConfigFileManager(folder.File("OPCUAServerConfiguration.config", ServerConfiguration)));
                IDataErrorInfo errors = model;
                Assert.Equal(StatusEnum.Configured, model.Status);
                // Port and EnableEncryption come from the loaded base address and policy flags.
                Assert.Equal("48031", model.Port);
                Assert.False(model.EnableEncryption);

                // Port 80 gives a non-empty IDataErrorInfo message and disables configuring; 48032
                // clears the message to an empty string and is written into the URI, keeping host
                // and path.
                model.Port = "80";
                Assert.False(string.IsNullOrEmpty(errors["Port"]));
                Assert.False(model.EnableConfigure);
                model.Port = "48032";
                Assert.Equal(string.Empty, errors["Port"]);
                Assert.Equal("opc.tcp://localhost:48032/plantscada", model.Uri);
                Assert.True(model.EnableConfigure);
            }
        }

        [Fact]
        public void AuthenticationIsShownAndSavedAsTheOppositeOfAnonymousAccess()
        {
            using (var folder = new TempFolder())
            {
                var manager = new ConfigFileManager(folder.File("OPCUAServerConfiguration.config", ServerConfiguration));
                var model = new OpcUaServerViewModel(manager);
                Assert.False(model.EnableAuthentication);

                // EnableAuthentication is the inverse of AnonymousAuthenticationEnabled in both
                // directions: saving false keeps anonymous access on, saving true turns it off,
                // and a new view model reads it back as true.
                manager.SaveConfig(model.Uri, model.EnableEncryption, model.EnableAuthentication, model.DisablePropertyAndExtensionBrowsing);
                Assert.True(manager.LoadConfig().Item1.AnonymousAuthenticationEnabled);

                model.EnableAuthentication = true;
                manager.SaveConfig(model.Uri, model.EnableEncryption, model.EnableAuthentication, model.DisablePropertyAndExtensionBrowsing);
                Assert.False(manager.LoadConfig().Item1.AnonymousAuthenticationEnabled);
                Assert.True(new OpcUaServerViewModel(manager).EnableAuthentication);
            }
        }

        [Fact]
        public void MissingOrBrokenConfigFileIsAnError()
        {
            using (var folder = new TempFolder())
            {
                // A missing file puts the view model in Error status, and truncated XML makes
                // LoadConfig return two nulls instead of throwing.
                Assert.Equal(StatusEnum.Error, new OpcUaServerViewModel(new ConfigFileManager(Path.Combine(folder.Path, "missing.config"))).Status);
                var broken = new ConfigFileManager(folder.File("broken.config", "<ServiceConfiguration><CustomData>"));
                Assert.Equal((null, null), broken.LoadConfig());
            }
        }
    }
}
