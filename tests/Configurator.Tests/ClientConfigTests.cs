/*
 * Checks how the client configuration view model moves between wizard pages in New and Update
 * modes, and how it takes a domain out of a user name. The private logger keeps only each
 * message's type, so a test can assert what kind of message was written.
 */
using System.Collections.Generic;
using JaldeMex.Asb.Deployment.Configurator.ClientConfig;
using JaldeMex.Asb.Deployment.Configurator.Common;
using Torleren.Configurator.OpcUaServer;
using Xunit;

namespace Configurator.Tests
{
    public class ClientConfigTests
    {
        [Fact]
        public void NewClientGoesToConnectAndUpdateSkipsToSettings()
        {
            var log = new Log();
            var model = new ClientConfigViewModel(log) { ConfigurationMode = ConfigureMode.New, EnableConfigurationOptions = true };
            model.ChangePageIndex(true);
            Assert.Equal(1, model.SelectedPageIndex);
            Assert.Equal("Warning", Assert.Single(log.Types));

            // In Update mode a forward move goes from page 0 straight to page 3, and a backward
            // move returns from 3 to 0.
            var update = new ClientConfigViewModel(new Log()) { ConfigurationMode = ConfigureMode.Update };
            update.ChangePageIndex(true);
            Assert.Equal(3, update.SelectedPageIndex);
            update.ChangePageIndex(false);
            Assert.Equal(0, update.SelectedPageIndex);
        }

        [Fact]
        public void DomainIsTakenFromTheUserName()
        {
            var model = new ClientConfigViewModel(new Log());
            // A backslash name yields the part before the backslash, and an at-sign name yields
            // the part after the at sign.
            model.UserName = @"CORP\bob";
            Assert.Equal("CORP", model.DomainName);
            model.UserName = "bob@corp.example";
            Assert.Equal("corp.example", model.DomainName);
        }

        /// <summary>
        /// Discards every argument except messageType.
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
