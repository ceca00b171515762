using System;
using System.Collections.Generic;
using System.IO;
using ArchestrA.Identity;
using ArchestrA.IdentityManager;
using IdentityServer;
using IXRORIO.Client.DataStore;
using JaldeMex.DBServerComManaged;
using Xunit;

namespace IXRORIO.Tests
{
    /// <summary>
    /// The identity manager stand-in with the machine's client registered and its secret stored,
    /// and the IXRORIO configuration pointing at it.
    /// </summary>
    public sealed class MachineTokenFixture : IDisposable
    {
        /// <summary>
        /// The dictionary passed here is empty; the token comes from the client credentials
        /// registered below.
        /// </summary>
        private readonly IdentityServerHost server = IdentityServerHost.Start(new Dictionary<string, string>());
        /// <summary>
        /// GetTempFileName creates an empty file and returns its path. The constructor fills the
        /// file and Dispose deletes it.
        /// </summary>
        private readonly string configuration = Path.GetTempFileName();

        public MachineTokenFixture()
        {
            // One string serves as the client id, the client name and the data store key of the
            // secret.
            var application = "Asb.Runtime." + Environment.MachineName;
            // The client uses the client credentials flow with the secret "machine-secret",
            // limited to the "asb.all" scope.
            var registration = ClientRegistrationBuilder.CreateClientCredentialsFlowBuilder(application, application, "machine-secret").AddScopeRestriction("asb.all").Build();
            using (var management = new ManagementClient(server.Address))
            {
                // .Result blocks until the call finishes. A rejected registration fails the
                // fixture, and with it every test in the class.
                Assert.False(management.AddClientAsync(registration).Result.IsError);
            }

            using (var dataStore = new DataStoreClient())
            {
                // The stored secret must equal the registered one, or the issued-token test cannot
                // get a token.
                Assert.Equal(ResultCode.Success, dataStore.SetSecret(application, "machine-secret".ToSecureString()).Result);
            }

            File.WriteAllText(configuration, "ManagementServerAddress=" + server.Address);
            Configure();
        }

        /// <summary>
        /// Configure is public so that a test which repoints the variable can restore it.
        /// </summary>
        public void Configure() => Environment.SetEnvironmentVariable("IXRORIO_CONFIGURATION", configuration);

        public void Dispose()
        {
            // The variable is cleared before the file it names is deleted.
            Environment.SetEnvironmentVariable("IXRORIO_CONFIGURATION", null);
            File.Delete(configuration);
            server.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds the class fixture once for all tests in this class, inside the DataStore
    /// collection.
    /// </summary>
    [Collection("DataStore")]
    public sealed class TokenTests : IClassFixture<MachineTokenFixture>
    {
        private readonly MachineTokenFixture fixture;

        public TokenTests(MachineTokenFixture fixture) => this.fixture = fixture;

        [Fact]
        public void TokenIsIssuedForTheMachineSecretAndValidated()
        {
            string token = null;
            // GetToken hands the token back through the ref argument.
            Assert.Equal(TokenErrorCode.Success, Token.GetToken(ref token, 20000));
            Assert.Equal(TokenErrorCode.Success, Token.ValidateToken(token, 20000));
        }

        [Fact]
        public void ForgedOrMalformedTokensAreRefused()
        {
            string token = null;
            Token.GetToken(ref token, 20000);
            // This keeps everything up to and including the last '.' and replaces the final
            // segment. For example, "h.p.sig" becomes "h.p.AAAA": the shape stays but the content
            // is altered, which must be rejected, unlike a string of another shape.
            var forged = token.Substring(0, token.LastIndexOf('.') + 1) + "AAAA";
            Assert.Equal(TokenErrorCode.TokenRejected, Token.ValidateToken(forged, 20000));
            Assert.Equal(TokenErrorCode.InvalidToken, Token.ValidateToken("not a token", 20000));
        }

        [Fact]
        public void WithoutConfigurationTheServiceIsReportedUnavailable()
        {
            // The variable now names a fresh GUID path under the temp folder, where no file
            // exists.
            Environment.SetEnvironmentVariable("IXRORIO_CONFIGURATION", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            try
            {
                string token = null;
                Assert.Equal(TokenErrorCode.IXRORIONotAvailable, Token.GetToken(ref token, 20000));
                // A failed GetToken leaves the ref argument null.
                Assert.Null(token);
            }
            finally
            {
                // This restores the fixture's path for the other tests, even if an assertion
                // fails.
                fixture.Configure();
            }
        }

        [Fact]
        public void ErrorCodesHaveTexts()
        {
            Assert.Equal("IXRORIO Service Unavailable", Token.TokenErrorCodeToString(TokenErrorCode.IXRORIONotAvailable));
            Assert.Equal("Token Rejected", Token.TokenErrorCodeToString(TokenErrorCode.TokenRejected));
        }
    }
}
