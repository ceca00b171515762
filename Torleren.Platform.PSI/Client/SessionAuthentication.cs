/*
 * Attaches one AIM authenticator to each session proxy through a ConditionalWeakTable; any of the
 * extension methods creates it on first use, and it goes when the proxy goes. Handlers registered
 * on a proxy are kept on its authenticator as plain delegates. Authenticate sends a Logon request
 * with the user name and token. When a reply arrives, it reads the granted level and user, stores
 * the user info and calls the handlers of the AimCredential handler type with the proxy and the
 * result.
 */
namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Torleren.Platform.PSI.Interfaces;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;
    using Torleren.Platform.Transport.Authentication;

    /// <summary>
    /// Signing a PSI session in: each session proxy has one authenticator (AIM credentials, the
    /// anonymous one included) and the handlers told of each sign-in result.
    /// </summary>
    public static class SessionAuthentication
    {
        private static readonly ConditionalWeakTable<SessionProxy, AimAuthenticator> Authenticators = new ConditionalWeakTable<SessionProxy, AimAuthenticator>();

        public static IAuthenticator<TCredential> GetAuthenticator<TCredential>(this SessionProxy sessionProxy)
            where TCredential : ICredential, new()
        {
            // The cast through object compiles for any credential type; at run time it succeeds
            // only if the authenticator implements IAuthenticator<TCredential>.
            return (IAuthenticator<TCredential>)(object)Get(sessionProxy);
        }

        public static void RegisterAuthenticationCompletedEventHandler<TCredential>(this SessionProxy sessionProxy, Action<SessionProxy, AuthenticationCompletedEventArgs<TCredential>> handler)
            where TCredential : ICredential, new()
        {
            var authenticator = Get(sessionProxy);
            lock (authenticator.Handlers)
            {
                // Handlers of any credential type are stored, but only those of the AimCredential
                // handler type are ever called.
                authenticator.Handlers.Add(handler);
            }
        }

        public static void UnRegisterAuthenticationCompletedEventHandler<TCredential>(this SessionProxy sessionProxy, Action<SessionProxy, AuthenticationCompletedEventArgs<TCredential>> handler)
            where TCredential : ICredential, new()
        {
            var authenticator = Get(sessionProxy);
            lock (authenticator.Handlers)
            {
                // Removal matches by delegate equality, so the same method and target must be
                // passed.
                authenticator.Handlers.Remove(handler);
            }
        }

        private static AimAuthenticator Get(SessionProxy sessionProxy) => Authenticators.GetValue(sessionProxy, p => new AimAuthenticator(p));

        /// <summary>
        /// Sends the credential to the IO server; its answer (the level it grants and the user) goes to
        /// the registered handlers.
        /// </summary>
        private sealed class AimAuthenticator : IAuthenticator<AimCredential>
        {
            private readonly SessionProxy sessionProxy;

            public AimAuthenticator(SessionProxy sessionProxy)
            {
                this.sessionProxy = sessionProxy;
            }

            public List<Delegate> Handlers { get; } = new List<Delegate>();

            public IUserInfo<AimCredential> UserInfo { get; private set; }

            public ITask Authenticate(AimCredential credential)
            {
                var request = new PsiRequest { Operation = PsiOperation.Logon, Strings = new[] { credential.UserName ?? string.Empty, credential.Token ?? string.Empty } };
                // The resolver always gives this proxy with Success, so the request is sent
                // without checking the connection. A lost reply reaches the mapping as null, and
                // no handler is called.
                return new PsiRequestTask<PsiReply>(sessionProxy.TaskQueue, () => (sessionProxy, OperationStatus.Success), request, (reply, status) =>
                {
                    if (reply != null)
                    {
                        // A reply with no numbers grants None; the first number is cast to the
                        // level without a range check.
                        var level = reply.Numbers.Length > 0 ? (SessionAuthenticationLevel)reply.Numbers[0] : SessionAuthenticationLevel.None;
                        // A missing first or second string is passed as null.
                        UserInfo = new AimUserInfo(reply.Strings.ElementAtOrDefault(0), reply.Strings.ElementAtOrDefault(1));
                        var args = new AuthenticationCompletedEventArgs<AimCredential>(level, UserInfo);
                        Delegate[] handlers;
                        lock (Handlers)
                        {
                            // Handlers are called on a copy, outside the lock, so a handler can
                            // register or unregister without deadlock and without changing the
                            // list being walked.
                            handlers = Handlers.ToArray();
                        }

                        foreach (var handler in handlers.OfType<Action<SessionProxy, AuthenticationCompletedEventArgs<AimCredential>>>())
                        {
                            handler(sessionProxy, args);
                        }
                    }

                    return reply;
                });
            }

            /// <summary>
            /// Only the handlers are cleared. The authenticator stays in the table for its proxy,
            /// so later registrations on the same proxy attach to it again.
            /// </summary>
            public void Dispose()
            {
                lock (Handlers)
                {
                    Handlers.Clear();
                }
            }
        }
    }
}
