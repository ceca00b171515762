/*
 * Defines what an authenticator needs from the transport. It covers subscribing to incoming
 * authentication messages, registering handlers by message type and sending messages, where Send
 * returns a bool. It also reports the outcome as completed, anonymous-completed or failed, each
 * with the user info.
 */
using Torleren.Platform.Tasks;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torleren.Platform.Transport.Authentication
{
    public interface ITransportWrapper<TCredential> where TCredential : ICredential, new()
    {
        IRegisterTaskCallback<AuthenticationMessageEventArgs> AuthenticationMessageReceived { get; }

        void RegisterMessageHandler(Type messageType);

        void UnregisterMessageHandler(Type messageType);

        bool Send(AuthenticationMessage<TCredential> message);

        void OnAuthenticationCompleted(IUserInfo<TCredential> userInfo);

        void OnAuthenticateAnonymousCompleted(IUserInfo<TCredential> userInfo);

        void OnAuthenticationFailed(IUserInfo<TCredential> userInfo);
    }
}
