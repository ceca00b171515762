/*
 * Tests authenticator registration, wire serialization of users and authentication messages,
 * role-name parsing and matching, and a full password exchange. The exchange pairs two
 * LoopTransport ends that hand each sent message to the peer's event. A client and a server
 * authenticator from the same factory can therefore talk without a real connection, and the
 * server's Validator decides the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Torleren.Authentication.Torleren;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Torleren.Platform.Transport.Authentication;
using Xunit;

namespace Torleren.Platform.Transport.Tests
{
    public class AuthenticationTests
    {
        /// <summary>
        /// Counts calls to Register, which registers a factory whose authenticators are null, so
        /// the test can see how often the registry asks.
        /// </summary>
        private class RegisteringCredential : ICredential
        {
            public static int Registrations;

            public void Register()
            {
                Registrations++;
                AuthenticatorFactory.RegisterAuthenticator<RegisteringCredential>((t, v) => null);
            }
        }

        /// <summary>
        /// Registers nothing, so the registry has no factory to return for it.
        /// </summary>
        private class SilentCredential : ICredential
        {
            public void Register()
            {
            }
        }

        [Fact]
        public void RegistryAsksTheCredentialToRegisterOnceAndOnlyServesRegisteredTypes()
        {
            // The first lookup triggers Register and the second finds the stored factory, so
            // Registrations ends at one.
            Assert.NotNull(AuthenticatorFactory.GetAuthenticatorFactory<RegisteringCredential>());
            Assert.NotNull(AuthenticatorFactory.GetAuthenticatorFactory<RegisteringCredential>());
            Assert.Equal(1, RegisteringCredential.Registrations);
            Assert.Null(AuthenticatorFactory.GetAuthenticatorFactory<SilentCredential>());
        }

        [Fact]
        public void UserAndAuthenticationMessageSurviveTheWire()
        {
            var stream = new MemoryStream();
            var bw = new BinaryWriter(stream);
            new User("op", new[] { new RoleIdentity("plant\\operators") }).Serialize(bw, MessageVersion.Version1);
            new User("guest", null).Serialize(bw, MessageVersion.Version1);
            // A ten-byte payload reports 14 bytes written, four more than the payload; Deserialize
            // and Size below must report the same count.
            Assert.Equal(14, new AuthenticationMessage<SilentCredential>(new byte[10]).Serialize(bw, MessageVersion.Version1));

            stream.Position = 0;
            var br = new BinaryReader(stream);
            // Deserialize fills an existing instance, so each object is created empty and read in
            // the order written: op, guest, then the message.
            var op = new User(null, null);
            op.Deserialize(br, MessageVersion.Version1);
            var guest = new User(null, null);
            guest.Deserialize(br, MessageVersion.Version1);
            var message = new AuthenticationMessage<SilentCredential>(null);
            Assert.Equal(14, message.Deserialize(br, MessageVersion.Version1));

            Assert.Equal("op", op.UserName);
            Assert.Equal("plant", op.Roles.Single().Domain);
            Assert.Equal("operators", op.Roles.Single().Name);
            Assert.Null(guest.Roles);
            Assert.Equal(14, message.Size(MessageVersion.Version1));
        }

        [Fact]
        public void RoleIdentitiesParseAllThreeFormsAndMatchIgnoringCase()
        {
            var upn = new RoleIdentity("Operators@Plant");
            var backslash = new RoleIdentity("plant\\operators");
            var slash = new RoleIdentity("plant/operators");

            // In the user@domain form the domain follows the at sign, so Operators@Plant gives
            // domain Plant and name Operators, with case kept.
            Assert.Equal(new[] { "Plant", "Operators" }, new[] { upn.Domain, upn.Name });
            Assert.True(upn.IsMatch(backslash));
            Assert.True(backslash.IsMatch(slash));
            // A role with no domain matches the same name in any domain.
            Assert.True(new RoleIdentity("operators").IsMatch(new RoleIdentity("other\\operators")));
            Assert.False(backslash.IsMatch(new RoleIdentity("other\\operators")));
            Assert.False(backslash.IsMatch(new RoleIdentity("plant\\engineers")));
        }

        /// <summary>
        /// Accepts only user operator whose hash equals FendaTra.HashPassword of secret, so the
        /// Theory's wrong password is refused.
        /// </summary>
        private class Validator : IUserValidator<TorlerenCredential>
        {
            public bool Validate(IUserInfo<TorlerenCredential> userInfo)
            {
                return userInfo.UserName == "operator" && ((TorlerenUserInfo)userInfo).PasswordHash == FendaTra.HashPassword("secret");
            }
        }

        /// <summary>One end of an in-memory link between two authenticators.</summary>
        private class LoopTransport : ITransportWrapper<TorlerenCredential>
        {
            /// <summary>
            /// The event raised by the peer's Send, which enqueues callback tasks here rather than
            /// calling handlers directly.
            /// </summary>
            private readonly TaskEvent<AuthenticationMessageEventArgs> _received = new TaskEvent<AuthenticationMessageEventArgs>();
            public LoopTransport Peer;
            public bool? Accepted;
            public string UserName;

            public IRegisterTaskCallback<AuthenticationMessageEventArgs> AuthenticationMessageReceived => _received;
            public void RegisterMessageHandler(Type messageType) { }
            public void UnregisterMessageHandler(Type messageType) { }

            public bool Send(AuthenticationMessage<TorlerenCredential> message)
            {
                // Delivers to the peer's event, not this end's, so each side receives what the
                // other sends.
                Peer._received.EnqueueCallbackTasks(new AuthenticationMessageEventArgs(null, message));
                return true;
            }

            public void OnAuthenticationCompleted(IUserInfo<TorlerenCredential> userInfo) { Accepted = true; UserName = userInfo.UserName; }
            public void OnAuthenticateAnonymousCompleted(IUserInfo<TorlerenCredential> userInfo) { }
            public void OnAuthenticationFailed(IUserInfo<TorlerenCredential> userInfo) { Accepted = false; UserName = userInfo.UserName; }
        }

        [Theory]
        [InlineData("secret", true)]
        [InlineData("wrong", false)]
        public void TorlerenCredentialIsAuthenticatedOrRefusedByTheValidator(string password, bool accepted)
        {
            var client = new LoopTransport();
            var server = new LoopTransport { Peer = client };
            client.Peer = server;
            IAuthenticatorFactory<TorlerenCredential> factory = AuthenticatorFactory.GetAuthenticatorFactory<TorlerenCredential>();
            // The server end gets the validator and the client end none; only the client
            // authenticator is kept, while the server one acts through its transport callbacks.
            factory.CreateAuthenticator(server, new Validator());
            IAuthenticator<TorlerenCredential> authenticator = factory.CreateAuthenticator(client, null);

            var done = new ManualResetEventSlim();
            ITask task = authenticator.Authenticate(new TorlerenCredential("operator", password));
            task.Completed.Register(null, t => done.Set());
            task.Enqueue();

            Assert.True(done.Wait(TimeSpan.FromSeconds(15)));
            Assert.Equal(accepted, client.Accepted);
            Assert.Equal(accepted, server.Accepted);
            // The client stores the user name on both outcomes, since OnAuthenticationFailed also
            // records it, while the authenticator yields the name only on success.
            Assert.Equal("operator", client.UserName);
            Assert.Equal(accepted ? "operator" : null, authenticator.UserInfo?.UserName);
        }
    }
}
