// STAND-IN for the Windows (SSPI) authenticator of Torleren.Authentication.Windows, which cannot run
// here. It keeps the message handshake (Validate -> Complete or Close) but carries no SSPI token: the
// client sends the name of the user it runs as, and the server end trusts it and asks its validator.
// It proves nothing about the user; do not use it where sign-in matters.
using System;
using System.Text;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport.Authentication;

namespace Torleren.Authentication.Windows
{
    public static class WindowsAuthenticator
    {
        private const uint AccessDenied = 5;
        private static ITaskQueue s_taskQueue;

        public static void Register()
        {
            AuthenticatorFactory.RegisterAuthenticator<WindowsCredential>((transport, validator) => new Authenticator(transport, validator));
        }

        private static ITaskQueue TaskQueue
        {
            get
            {
                lock (typeof(WindowsAuthenticator))
                {
                    return s_taskQueue ?? (s_taskQueue = TaskManager.Default.CreateQueue("WindowsAuthenticator"));
                }
            }
        }

        private static unsafe WindowsAuthenticationMessage Create(AUTH_SESSION_MSG_TYPE type, string userName)
        {
            byte[] token = Encoding.UTF8.GetBytes(userName);
            fixed (byte* p = token)
            {
                return type == AUTH_SESSION_MSG_TYPE.Validate
                    ? WindowsAuthenticationMessage.CreateValidateMessage(0, p, (uint)token.Length)
                    : WindowsAuthenticationMessage.CreateCompleteMessage(0, p, (uint)token.Length);
            }
        }

        private sealed class Authenticator : IAuthenticator<WindowsCredential>
        {
            private readonly ITransportWrapper<WindowsCredential> m_transport;
            private readonly IUserValidator<WindowsCredential> m_validator;
            private Task m_pending;

            public Authenticator(ITransportWrapper<WindowsCredential> transport, IUserValidator<WindowsCredential> validator)
            {
                m_transport = transport;
                m_validator = validator;
                m_transport.RegisterMessageHandler(typeof(WindowsAuthenticationMessage));
                m_transport.AuthenticationMessageReceived.Register(null, OnMessage);
            }

            public IUserInfo<WindowsCredential> UserInfo { get; private set; }

            public ITask Authenticate(WindowsCredential credential)
            {
                return new Task(WindowsAuthenticator.TaskQueue, t =>
                {
                    t.CompleteManually = true;
                    m_pending = t;
                    // Unlike SSPI, where a Validate token is a negotiation blob that may take
                    // several round trips, this stub sends the plain account name once, and a
                    // single Complete or Close reply ends the handshake.
                    if (!m_transport.Send(Create(AUTH_SESSION_MSG_TYPE.Validate, Environment.UserDomainName + "\\" + Environment.UserName)))
                    {
                        m_pending = null;
                        t.Complete();
                    }
                });
            }

            public void Dispose()
            {
                m_transport.AuthenticationMessageReceived.Unregister(OnMessage);
                m_transport.UnregisterMessageHandler(typeof(WindowsAuthenticationMessage));
            }

            private void OnMessage(AuthenticationMessageEventArgs e)
            {
                WindowsAuthenticationMessage message = e.Message as WindowsAuthenticationMessage;
                if (message == null)
                {
                    return;
                }
                WindowsUserInfo userInfo = new WindowsUserInfo(Encoding.UTF8.GetString(message.Token), null);
                if (message.Type == AUTH_SESSION_MSG_TYPE.Validate)
                {
                    bool accepted = m_validator != null && m_validator.Validate(userInfo);
                    m_transport.Send(accepted ? Create(AUTH_SESSION_MSG_TYPE.Complete, userInfo.UserName)
                                              : WindowsAuthenticationMessage.CreateCloseMessage(0, AccessDenied));
                    Report(accepted, userInfo);
                    return;
                }
                // A reply counts only at the client end, and only to its own pending request.
                if (m_validator != null || m_pending == null)
                {
                    return;
                }
                Report(message.Type == AUTH_SESSION_MSG_TYPE.Complete, userInfo);
                Task pending = m_pending;
                m_pending = null;
                pending?.Complete();
            }

            private void Report(bool accepted, WindowsUserInfo userInfo)
            {
                UserInfo = accepted ? userInfo : null;
                if (accepted)
                {
                    m_transport.OnAuthenticationCompleted(userInfo);
                }
                else
                {
                    m_transport.OnAuthenticationFailed(userInfo);
                }
            }
        }
    }
}
