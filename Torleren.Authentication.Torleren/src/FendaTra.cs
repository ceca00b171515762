/*
 * Registering sets up a factory that builds one Authenticator per transport. The same class acts
 * as the server end when it gets a validator and as the client end when it does not. A client's
 * Authenticate queues a task on a shared, lazily created queue. That task sends a Request and
 * stays open until OnMessage receives the server's Accepted or Refused reply. Every message is a
 * kind byte, two length-prefixed UTF-8 strings and a 32-bit login id. CreateMessage writes them
 * and OnMessage reads them back in the same order.
 */
namespace Torleren.Authentication.Torleren
{
    using global::Torleren.Platform.Tasks;
    using global::Torleren.Platform.Transport.Authentication;
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Password sign-in of a session with a <see cref="TorlerenCredential"/>. The client end sends the
    /// user name, the login id and the password hash (SHA-256 of a plain password as hex, or the hash the
    /// credential holds); the server end hands the user to its IUserValidator and answers accepted or
    /// refused. Both ends report the outcome through the transport wrapper.
    /// </summary>
    public static class FendaTra
    {
        /// <summary>
        /// These are message kinds and make up the first payload byte. Request goes from client to
        /// server, and Accepted or Refused comes back.
        /// </summary>
        private const Byte Request = 1;
        private const Byte Accepted = 2;
        private const Byte Refused = 3;

        private static ITaskQueue s_taskQueue;

        public static void Register()
        {
            AuthenticatorFactory.RegisterAuthenticator<TorlerenCredential>((transport, validator) => new Authenticator(transport, validator));
        }

        internal static String HashPassword(String password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null password is hashed as the empty string.
                return HashDataHelper.BytesToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? String.Empty)));
            }
        }

        private static ITaskQueue TaskQueue
        {
            get
            {
                // The lock makes concurrent first callers share a single queue rather than each
                // creating one.
                lock (typeof(FendaTra))
                {
                    return s_taskQueue ?? (s_taskQueue = TaskManager.Default.CreateQueue("FendaTra"));
                }
            }
        }

        /// <summary>
        /// BinaryWriter puts a 7-bit length before each string, and the id takes four little-endian
        /// bytes. For example, a Request for user "ab" with an empty hash and login id 5 is 01, 02
        /// 'a' 'b', 00, 05 00 00 00, which is nine bytes.
        /// </summary>
        private static TorlerenAuthenticationMessage CreateMessage(Byte kind, String userName, String passwordHash, UInt32 loginId)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(kind);
                bw.Write(userName ?? String.Empty);
                bw.Write(passwordHash ?? String.Empty);
                bw.Write(loginId);
                bw.Flush();
                return new TorlerenAuthenticationMessage(ms.ToArray());
            }
        }

        private sealed class Authenticator : IAuthenticator<TorlerenCredential>
        {
            private readonly ITransportWrapper<TorlerenCredential> m_transport;
            private readonly IUserValidator<TorlerenCredential> m_validator;
            /// <summary>
            /// This is the client's task that is waiting for a reply. It is set in Authenticate and
            /// cleared when the reply arrives or the send fails.
            /// </summary>
            private Task m_pending;

            public Authenticator(ITransportWrapper<TorlerenCredential> transport, IUserValidator<TorlerenCredential> validator)
            {
                m_transport = transport;
                m_validator = validator;
                m_transport.RegisterMessageHandler(typeof(TorlerenAuthenticationMessage));
                // Every authentication message on the transport reaches OnMessage, whichever end
                // sent it.
                m_transport.AuthenticationMessageReceived.Register(null, OnMessage);
            }

            public IUserInfo<TorlerenCredential> UserInfo { get; private set; }

            /// <summary>
            /// Sends the credential; the task completes when the server end has answered.
            /// </summary>
            public ITask Authenticate(TorlerenCredential credential)
            {
                return new Task(FendaTra.TaskQueue, t =>
                {
                    // A credential without a plain password sends its stored hash unchanged;
                    // otherwise the password is hashed here.
                    String hash = credential.PasswordIsNullOrEmpty ? credential.PasswordHash : HashPassword(credential.Password);
                    // A credential without a login id is sent with id 0.
                    UInt32 loginId = credential.LoginId.HasValue ? (UInt32)credential.LoginId.Value : 0U;
                    // This keeps the task open after the lambda returns, so it finishes only on
                    // Complete, either in OnMessage or on the failed send below.
                    t.CompleteManually = true;
                    m_pending = t;
                    if (!m_transport.Send(CreateMessage(Request, credential.UserName, hash, loginId)))
                    {
                        // When the send fails, no reply can come, so the failure is reported and
                        // the task completes at once.
                        m_pending = null;
                        m_transport.OnAuthenticationFailed(new TorlerenUserInfo(credential.UserName, loginId));
                        t.Complete();
                    }
                });
            }

            public void Dispose()
            {
                // This undoes both registrations made in the constructor.
                m_transport.AuthenticationMessageReceived.Unregister(OnMessage);
                m_transport.UnregisterMessageHandler(typeof(TorlerenAuthenticationMessage));
            }

            private void OnMessage(AuthenticationMessageEventArgs e)
            {
                TorlerenAuthenticationMessage message = e.Message as TorlerenAuthenticationMessage;
                // Messages of other authentication kinds are ignored.
                if (message == null)
                {
                    return;
                }
                Byte kind;
                TorlerenUserInfo userInfo;
                using (BinaryReader br = new BinaryReader(new MemoryStream(message.Payload), Encoding.UTF8))
                {
                    kind = br.ReadByte();
                    String userName = br.ReadString();
                    String hash = br.ReadString();
                    // The fields must be read in the order CreateMessage wrote them: kind, name,
                    // hash, id.
                    userInfo = new TorlerenUserInfo(userName, br.ReadUInt32());
                    userInfo.PasswordHash = hash;
                    userInfo.PasswordVersion = PasswordVersionType.Sha256;
                }

                if (kind == Request)
                {
                    // Without a validator, every request is refused.
                    Boolean accepted = m_validator != null && m_validator.Validate(userInfo);
                    // The reply echoes the user name and login id but carries an empty hash.
                    m_transport.Send(CreateMessage(accepted ? Accepted : Refused, userInfo.UserName, String.Empty, userInfo.LoginId));
                    Report(accepted, userInfo);
                }
                else if (m_validator == null && m_pending != null)
                {
                    // A reply counts only at the client end, and only to its own pending request.
                    userInfo.PasswordHash = String.Empty;
                    // Any kind other than Accepted counts as refused.
                    Report(kind == Accepted, userInfo);
                    Task pending = m_pending;
                    m_pending = null;
                    if (pending != null)
                    {
                        pending.Complete();
                    }
                }
            }

            private void Report(Boolean accepted, TorlerenUserInfo userInfo)
            {
                if (accepted)
                {
                    UserInfo = userInfo;
                    m_transport.OnAuthenticationCompleted(userInfo);
                }
                else
                {
                    UserInfo = null;
                    m_transport.OnAuthenticationFailed(userInfo);
                }
            }
        }
    }
}
