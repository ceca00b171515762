/*
 * Keeps one authenticator factory per credential type in a shared dictionary, guarded by a lock.
 * Credential types register lazily: the first GetAuthenticatorFactory call for a type constructs a
 * TCredential and calls its Register, and the second lookup then expects an entry added through
 * RegisterAuthenticator.
 */
using Torleren.Platform.Transport.Authentication;
using System;
using System.Collections.Generic;

namespace Torleren.Platform.Transport.Authentication
{
	public static class AuthenticatorFactory
    {
        static private Dictionary<Type, IAuthenticatorFactory> _authenticators = new Dictionary<Type, IAuthenticatorFactory>();

        public static IAuthenticatorFactory<TCredential> GetAuthenticatorFactory<TCredential>() where TCredential : ICredential, new()
        {
            IAuthenticatorFactory authenticator;
            lock (_authenticators)
            {
                if (!_authenticators.TryGetValue(typeof(TCredential), out authenticator))
                {
                    // This runs under the lock, and C# locks are re-entrant, so Register may call
                    // RegisterAuthenticator on the same thread without deadlocking. If Register
                    // adds nothing, the second lookup leaves authenticator null and the method
                    // returns null.
                    new TCredential().Register();
                    _authenticators.TryGetValue(typeof(TCredential), out authenticator);
                }
            }
            return (IAuthenticatorFactory<TCredential>)authenticator;
        }

        /// <summary>
        /// Adapts a constructor delegate to the factory interface, so registrations can be plain
        /// lambdas.
        /// </summary>
        private class AuthenticatorFactoryWrapper<TCredential> : IAuthenticatorFactory<TCredential> where TCredential : ICredential, new()
        {
            Func<ITransportWrapper<TCredential>, IUserValidator<TCredential>, IAuthenticator<TCredential>> _creator;
            public AuthenticatorFactoryWrapper(Func<ITransportWrapper<TCredential>, IUserValidator<TCredential>, IAuthenticator<TCredential>> aCreator)
            {
                _creator = aCreator;
            }

            public IAuthenticator<TCredential> CreateAuthenticator(ITransportWrapper<TCredential> transportWrapper, IUserValidator<TCredential> userValidator)
            {
                return _creator(transportWrapper, userValidator);
            }
        }

        public static void RegisterAuthenticator<TCredential>(Func<ITransportWrapper<TCredential>,
            IUserValidator<TCredential>, IAuthenticator<TCredential>> authConstructor) where TCredential : ICredential, new()
        {
            
            lock (_authenticators)
            {
                // The indexer replaces any earlier registration for the same type, so the last one
                // wins.
                _authenticators[typeof(TCredential)] =
                    new AuthenticatorFactoryWrapper<TCredential>(authConstructor);
            }
            
        }
    }
}
