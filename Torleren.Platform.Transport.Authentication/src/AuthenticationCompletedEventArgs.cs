/*
 * Carries the result of a finished authentication to event handlers: the level the session reached
 * and the user info. Both are set once in the constructor and are read-only afterwards.
 */
using System;
using System.Security.Cryptography.X509Certificates;
namespace Torleren.Platform.Transport.Authentication
{
    public class AuthenticationCompletedEventArgs<TCredential> : EventArgs where TCredential : ICredential, new()
    {
        public IUserInfo<TCredential> UserInfo { get; private set; }
        public SessionAuthenticationLevel AuthenticationLevel { get; private set; }
        public AuthenticationCompletedEventArgs(SessionAuthenticationLevel accessLevel, IUserInfo<TCredential> userInfo)
        {
            UserInfo = userInfo;
            AuthenticationLevel = accessLevel;
        }
    }
}
