/*
 * Tests AimAuthenticationProvider against an in-process identity server host with two users, admin
 * and operator. The first test registers a client for both flows and then gets tokens with the
 * password grant and the client-credentials grant. It also refreshes a token. The second test
 * re-registers a client with a new secret and expects a wrong administrator password to throw.
 */
using System;
using System.Collections.Generic;
using ArchestrA.Identity;
using IdentityServer;
using Scada.AIM.AimAuthenticationProvider;
using Xunit;

namespace IXRORIO.Tests
{
    public sealed class AimAuthenticationProviderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own started host, and
        /// Dispose stops it afterwards.
        /// </summary>
        private readonly IdentityServerHost server = IdentityServerHost.Start(new Dictionary<string, string> { ["admin"] = "admin-pw", ["operator"] = "op-pw" });

        public void Dispose() => server.Dispose();

        [Fact]
        public void ClientsAreRegisteredAndTokensIssuedAndRefreshed()
        {
            var provider = new AimAuthenticationProvider(server.Address);
            // Both registrations are expected to return false, yet the token requests below still
            // succeed with this client and secret.
            Assert.False(provider.RegisterResourceOwnerFlowWithAim("Scada.Client", "client-secret", "admin", "admin-pw".ToSecureString()));
            Assert.False(provider.RegisterClientCredentialsFlowWithAim("Scada.Client", "client-secret", "admin", "admin-pw".ToSecureString()));

            var user = provider.GetAimTokenAsync("Scada.Client", "client-secret", "operator", "op-pw".ToSecureString(), "openid system offline_access").Result;
            // With no user name or password, a token is requested for the client itself with only
            // the "system" scope.
            var machine = provider.GetAimTokenAsync("Scada.Client", "client-secret", null, null, "system").Result;
            // The refresh token comes from the user token, whose scopes include offline_access.
            var refreshed = provider.RefreshAimTokenAsync("Scada.Client", "client-secret", user.RefreshToken.ToUnsecureString()).Result;

            Assert.False(user.IsError || machine.IsError || refreshed.IsError);
            // Refreshing must yield a new access token, not the old one again.
            Assert.NotEqual(user.AccessToken.ToUnsecureString(), refreshed.AccessToken.ToUnsecureString());
        }

        [Fact]
        public void RegistrationUpdatesAnExistingClientAndRefusesAWrongAdministratorPassword()
        {
            var provider = new AimAuthenticationProvider(server.Address);
            provider.RegisterResourceOwnerFlowWithAim("Scada.Client", "old-secret", "admin", "admin-pw".ToSecureString());
            // Registering again with a new secret is expected to return false, and the token
            // request then succeeds with the new secret.
            Assert.False(provider.RegisterResourceOwnerFlowWithAim("Scada.Client", "new-secret", "admin", "admin-pw".ToSecureString()));
            Assert.False(provider.GetAimTokenAsync("Scada.Client", "new-secret", "operator", "op-pw".ToSecureString(), "system").Result.IsError);

            // Assert.Throws needs the exact type, so a wrong administrator password must raise a
            // plain Exception, not a subclass.
            Assert.Throws<Exception>(() => provider.RegisterClientCredentialsFlowWithAim("Scada.Client", "s", "admin", "wrong".ToSecureString()));
        }
    }
}
