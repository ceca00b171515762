/*
 * Walks the server configuration wizard page by page for a new install, an update and a migration,
 * using a TempFolder path for the settings file and a logger that keeps only message types. Page
 * moves are refused, leaving the index unchanged, when the login or port page holds invalid input.
 */
using System.Collections.Generic;
using System.Net;
using JaldeMex.Asb.Deployment.Configurator.Common;
using JaldeMex.Asb.Deployment.Configurator.ServerConfig;
using Torleren.Configurator.OpcUaServer;
using Xunit;

namespace Configurator.Tests
{
    public class ServerConfigTests
    {
        [Fact]
        public void NewServerWizardGoesThroughEveryPage()
        {
            using (var folder = new TempFolder())
            {
                var log = new Log();
                // The settings path has no file behind it, which makes this a clean install.
                var model = new ServerConfigViewModel(log, folder.File("server.config"));
                Assert.True(model.IsCleanInstall);

                model.ChangePageIndex(true);
                Assert.Equal(1, model.SelectedPageIndex);

                // Login needs a user and password before the wizard moves on.
                model.ChangePageIndex(true);
                Assert.Equal(1, model.SelectedPageIndex);
                Assert.Equal("Error", Assert.Single(log.Types));

                model.UserName = @"CORP\admin";
                model.UserPassword = new NetworkCredential(string.Empty, "secret").SecurePassword;
                model.ChangePageIndex(true);
                Assert.Equal(2, model.SelectedPageIndex);

                // 70000 is above 65535, the largest TCP port, so the wizard stays on page 2.
                model.PortNumber = "70000";
                model.ChangePageIndex(true);
                Assert.Equal(2, model.SelectedPageIndex);
                model.PortNumber = "8443";
                model.ChangePageIndex(true);
                Assert.Equal(3, model.SelectedPageIndex);
                Assert.True(model.IsPageSelected[3]);
            }
        }

        [Fact]
        public void UpdateSkipsLoginAndMigrateSkipsSettings()
        {
            using (var folder = new TempFolder())
            {
                // Update moves forward from page 0 straight to page 2, past the login page, and
                // back to 0.
                var update = new ServerConfigViewModel(new Log(), folder.File("server.config")) { ConfigurationMode = ConfigureMode.Update };
                update.ChangePageIndex(true);
                Assert.Equal(2, update.SelectedPageIndex);
                update.ChangePageIndex(false);
                Assert.Equal(0, update.SelectedPageIndex);

                // Pointing ConfigFilePath at an existing older file switches the mode to Migrate,
                // as the assertion below shows; two forward moves then reach page 3, one fewer
                // than a new install needs.
                var migrate = new ServerConfigViewModel(new Log(), folder.File("server2.config"))
                {
                    ConfigFilePath = folder.File("old.config", "<configuration><appSettings /></configuration>"),
                    UserName = "admin",
                    UserPassword = new NetworkCredential(string.Empty, "secret").SecurePassword,
                };
                Assert.Equal(ConfigureMode.Migrate, migrate.ConfigurationMode);
                migrate.ChangePageIndex(true);
                migrate.ChangePageIndex(true);
                Assert.Equal(3, migrate.SelectedPageIndex);
            }
        }

        /// <summary>
        /// Keeps only messageType from each call.
        /// </summary>
        private sealed class Log : IWWFeatureLogger
        {
            public List<string> Types { get; } = new List<string>();

            public string ProductName { get; set; }

            public string FeatureName { get; set; }

            public void WriteLine(string longMessage, string shortMessage, string action, string messageType)
            {
                this.Types.Add(messageType);
            }
        }
    }
}
