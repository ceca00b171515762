// The platform transport classes that the native runtime's sessions go through (namespace
// Torleren.PelnoVik.PlatformTran): a transport message of native bytes, the client and server
// session proxies with their sign-in, and the manager of the server sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Torleren.Platform.Transport.Authentication;

namespace Torleren.PelnoVik.PlatformTran
{
    /// <summary>A message of the native runtime: its type code, its bytes and the user it is sent for.</summary>
    public class PlatformTranMessage : IMessage, ISelfSerializable
    {
        public PlatformTranMessage()
        {
        }

        public PlatformTranMessage(short type, byte[] data, string userName)
        {
            Type = type;
            Data = data;
            UserName = userName;
        }

        public short Type { get; private set; }

        public byte[] Data { get; private set; }

        public string UserName { get; private set; }

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            bw.Write(Type);
            bw.Write(UserName ?? string.Empty);
            bw.Write(Data.Length);
            bw.Write(Data);
            return Size(version);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            Type = br.ReadInt16();
            UserName = br.ReadString();
            Data = br.ReadBytes(br.ReadInt32());
            if (UserName.Length == 0)
            {
                UserName = null;
            }
            return Size(version);
        }

        public int Size(MessageVersion version)
        {
            int name = SerializationHelper.GetByteCount(UserName ?? string.Empty, System.Text.Encoding.UTF8);
            return 2 + 1 + name + 4 + Data.Length;
        }
    }

    /// <summary>Native callback: a session connected or disconnected.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void PlatformTranStateCallback(void* nativeSession);

    /// <summary>Native callback: a transport message arrived.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void PlatformTranMessageCallback(void* nativeSession, short type, byte* data, int length);

    /// <summary>Native callback: the access level of a session changed, or its sign-in completed (1 accepted, 0 refused).</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void PlatformTranLevelCallback(void* nativeSession, short level);

    /// <summary>
    /// A session of the native runtime: sends its transport messages, hands received ones and the
    /// session's events to the native callbacks, and keeps the sign-in of each credential type.
    /// </summary>
    public class PlatformSessionProxy : SessionProxy
    {
        private readonly HashSet<IUser> _users = new HashSet<IUser>();
        private readonly Dictionary<Type, IAuthenticator> _authenticators = new Dictionary<Type, IAuthenticator>();
        private readonly List<Delegate> _completedHandlers = new List<Delegate>();
        private IntPtr _nativeSession, _connected, _disconnected, _received, _accessChanged, _authenticationCompleted;

        public PlatformSessionProxy(ISession session, ITaskQueue taskQueue)
            : base(session, taskQueue)
        {
            RegisterReceivedMessageHandler(typeof(PlatformTranMessage), OnTranMessage);
            Connected += s => CallState(_connected);
            Disconnected += s => CallState(_disconnected);
            AuthenticationChanged += s => CallLevel(_accessChanged, (short)AuthenticationLevel);
        }

        /// <summary>Ready once the session is linked to its peer.</summary>
        public new ConnectionState State
        {
            get
            {
                ConnectionState state = base.State;
                return state == ConnectionState.Connected || state == ConnectionState.Established ? ConnectionState.Ready : state;
            }
        }

        /// <summary>The native session record handed back to each callback, and the callbacks (0: none).</summary>
        public void SetCallbacks(long nativeSession, long connected, long disconnected, long received, long accessChanged, long authenticationCompleted)
        {
            _nativeSession = (IntPtr)nativeSession;
            _connected = (IntPtr)connected;
            _disconnected = (IntPtr)disconnected;
            _received = (IntPtr)received;
            _accessChanged = (IntPtr)accessChanged;
            _authenticationCompleted = (IntPtr)authenticationCompleted;
        }

        public unsafe byte SendTranMessage(short type, void* data, int length)
        {
            return Send(new PlatformTranMessage(type, Copy(data, length), null)) ? (byte)1 : (byte)0;
        }

        /// <summary>Sends for a user; the session keeps a reference to the user until it is removed.</summary>
        public unsafe byte SendTranMessage(short type, void* data, int length, IUser user)
        {
            lock (_users)
            {
                _users.Add(user);
            }
            return Send(new PlatformTranMessage(type, Copy(data, length), user.UserName), user) ? (byte)1 : (byte)0;
        }

        public void RemoveUserReference(IUser user)
        {
            lock (_users)
            {
                _users.Remove(user);
            }
        }

        public bool Authenticated()
        {
            return AuthenticationLevel == SessionAuthenticationLevel.Authenticated;
        }

        public IAuthenticator<T> GetAuthenticator<T>() where T : ICredential, new()
        {
            lock (_authenticators)
            {
                IAuthenticator authenticator;
                return _authenticators.TryGetValue(typeof(T), out authenticator) ? (IAuthenticator<T>)authenticator : null;
            }
        }

        public void RemoveAuthenticator<T>() where T : ICredential, new()
        {
            IAuthenticator authenticator;
            lock (_authenticators)
            {
                if (!_authenticators.TryGetValue(typeof(T), out authenticator))
                {
                    return;
                }
                _authenticators.Remove(typeof(T));
            }
            ((IDisposable)authenticator).Dispose();
        }

        public void RegisterAuthenticationCompletedEventHandler<T>(EventHandler<AuthenticationCompletedEventArgs<T>> handler) where T : ICredential, new()
        {
            lock (_completedHandlers)
            {
                _completedHandlers.Add(handler);
            }
        }

        public void UnRegisterAuthenticationCompletedEventHandler<T>(EventHandler<AuthenticationCompletedEventArgs<T>> handler) where T : ICredential, new()
        {
            lock (_completedHandlers)
            {
                _completedHandlers.Remove(handler);
            }
        }

        /// <summary>Reports the end of a sign-in to the native side (1 accepted, 0 refused).</summary>
        internal void NotifyAuthenticationCompleted(bool accepted)
        {
            CallLevel(_authenticationCompleted, accepted ? (short)1 : (short)0);
        }

        /// <summary>The sign-in of credential type T on this session, with the validator of a server end (null on a client).</summary>
        protected IAuthenticator<T> CreateAuthenticator<T>(IUserValidator<T> validator) where T : ICredential, new()
        {
            RemoveAuthenticator<T>();
            IAuthenticatorFactory<T> factory = AuthenticatorFactory.GetAuthenticatorFactory<T>();
            IAuthenticator<T> authenticator = factory == null ? null : factory.CreateAuthenticator(new SessionTransportWrapper<T>(this), validator);
            if (authenticator != null)
            {
                lock (_authenticators)
                {
                    _authenticators[typeof(T)] = authenticator;
                }
            }
            return authenticator;
        }

        internal void OnAuthenticationCompleted<T>(SessionAuthenticationLevel level, IUserInfo<T> userInfo) where T : ICredential, new()
        {
            AuthenticationLevel = level;
            var args = new AuthenticationCompletedEventArgs<T>(level, userInfo);
            EventHandler<AuthenticationCompletedEventArgs<T>>[] handlers;
            lock (_completedHandlers)
            {
                handlers = _completedHandlers.OfType<EventHandler<AuthenticationCompletedEventArgs<T>>>().ToArray();
            }
            foreach (var handler in handlers)
            {
                handler(this, args);
            }
        }

        private static unsafe byte[] Copy(void* data, int length)
        {
            var bytes = new byte[length];
            if (length > 0)
            {
                Marshal.Copy((IntPtr)data, bytes, 0, length);
            }
            return bytes;
        }

        private unsafe void OnTranMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var tran = (PlatformTranMessage)message;
            if (_received != IntPtr.Zero)
            {
                fixed (byte* data = tran.Data)
                {
                    Marshal.GetDelegateForFunctionPointer<PlatformTranMessageCallback>(_received)((void*)_nativeSession, tran.Type, data, tran.Data.Length);
                }
            }
        }

        private unsafe void CallState(IntPtr callback)
        {
            if (callback != IntPtr.Zero)
            {
                Marshal.GetDelegateForFunctionPointer<PlatformTranStateCallback>(callback)((void*)_nativeSession);
            }
        }

        private unsafe void CallLevel(IntPtr callback, short level)
        {
            if (callback != IntPtr.Zero)
            {
                Marshal.GetDelegateForFunctionPointer<PlatformTranLevelCallback>(callback)((void*)_nativeSession, level);
            }
        }
    }

    /// <summary>The client end: enabling starts the session; Authenticate sends a credential to the server end.</summary>
    public class PlatformSessionProxyClient : PlatformSessionProxy
    {
        private bool _enabled;

        public PlatformSessionProxyClient(ISession session, ITaskQueue taskQueue)
            : base(session, taskQueue)
        {
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (value)
                {
                    Attach();
                    Session.Start().Enqueue();
                }
                else
                {
                    Session.Stop().Enqueue();
                }
            }
        }

        /// <summary>Starts the sign-in; the outcome comes through the authentication-completed handlers. False when T has no authenticator.</summary>
        public bool Authenticate<T>(T credential) where T : ICredential, new()
        {
            IAuthenticator<T> authenticator = GetAuthenticator<T>() ?? CreateAuthenticator<T>(null);
            if (authenticator == null)
            {
                return false;
            }
            authenticator.Authenticate(credential).Enqueue();
            return true;
        }

        /// <summary>Whether the session to the given server is linked (the member of that name in a redundant host).</summary>
        public unsafe bool ServiceIsConnected(sbyte* clusterName, sbyte* serverName)
        {
            string server = new string(serverName);
            var redundant = Session as RedundantSessionHost;
            IEnumerable<ISession> sessions = redundant != null ? redundant.Sessions : new[] { Session };
            return sessions.Any(s => string.Equals(s.Name, server, StringComparison.OrdinalIgnoreCase)
                && (s.State == ConnectionState.Connected || s.State == ConnectionState.Established));
        }
    }

    /// <summary>The server end of a session accepted by a manager: it answers the sign-in of each credential type the manager validates.</summary>
    public class PlatformSessionProxyServer : PlatformSessionProxy
    {
        private readonly PlatformTranManager _manager;

        public PlatformSessionProxyServer(ISession session, PlatformTranManager manager)
            : base(session, session.TaskQueue)
        {
            _manager = manager;
            UpdateAuthenticators();
        }

        /// <summary>Builds again the authenticators of the manager's credential types.</summary>
        public void UpdateAuthenticators()
        {
            _manager.CreateAuthenticators(this);
        }

        internal IAuthenticator<T> CreateServerAuthenticator<T>(IUserValidator<T> validator) where T : ICredential, new()
        {
            return CreateAuthenticator(validator);
        }

        /// <summary>Closes the session and leaves the manager.</summary>
        public void Shutdown()
        {
            Cleanup();
            _manager.Remove(this);
        }
    }

    /// <summary>
    /// The server ends of the sessions a listener accepts, and the user validator of each credential
    /// type they sign in with.
    /// </summary>
    public class PlatformTranManager
    {
        private static readonly List<PlatformTranManager> Managers = new List<PlatformTranManager>();

        private readonly List<PlatformSessionProxyServer> _proxies = new List<PlatformSessionProxyServer>();
        private readonly Dictionary<Type, Action<PlatformSessionProxyServer>> _authenticatorCreators = new Dictionary<Type, Action<PlatformSessionProxyServer>>();
        protected unsafe void* _highWaterMarkFn;
        protected unsafe void* _lowWaterMarkFn;

        public PlatformTranManager()
        {
            lock (Managers)
            {
                Managers.Add(this);
            }
        }

        /// <summary>Every manager of the process.</summary>
        public static IEnumerable<PlatformTranManager> All
        {
            get
            {
                lock (Managers)
                {
                    return Managers.ToList();
                }
            }
        }

        public IEnumerable<PlatformSessionProxyServer> Sessions
        {
            get
            {
                lock (_proxies)
                {
                    return _proxies.ToList();
                }
            }
        }

        /// <summary>Native callbacks for the send queue of a session running high and low again.</summary>
        public unsafe void SetWaterMarkCallbacks(void* highWaterMarkFn, void* lowWaterMarkFn)
        {
            _highWaterMarkFn = highWaterMarkFn;
            _lowWaterMarkFn = lowWaterMarkFn;
        }

        public void RegisterUserValidator<T>(IUserValidator<T> validator) where T : ICredential, new()
        {
            lock (_authenticatorCreators)
            {
                _authenticatorCreators[typeof(T)] = proxy => proxy.CreateServerAuthenticator(validator);
            }
        }

        /// <summary>Takes the sessions the listener accepts.</summary>
        public void Listen(ISessionListener listener)
        {
            listener.SessionAdded += session => AddSession(session);
        }

        public PlatformSessionProxyServer AddSession(ISession session)
        {
            PlatformSessionProxyServer proxy = CreateSessionProxy(session);
            lock (_proxies)
            {
                _proxies.Add(proxy);
            }
            proxy.Attach();
            return proxy;
        }

        /// <summary>Builds again the authenticators of every server session of every manager.</summary>
        public static void UpdateAllAuthenticators()
        {
            foreach (PlatformTranManager manager in All)
            {
                foreach (PlatformSessionProxyServer proxy in manager.Sessions)
                {
                    proxy.UpdateAuthenticators();
                }
            }
        }

        protected virtual PlatformSessionProxyServer CreateSessionProxy(ISession sender)
        {
            return new PlatformSessionProxyServer(sender, this);
        }

        internal void CreateAuthenticators(PlatformSessionProxyServer proxy)
        {
            Action<PlatformSessionProxyServer>[] creators;
            lock (_authenticatorCreators)
            {
                creators = _authenticatorCreators.Values.ToArray();
            }
            foreach (Action<PlatformSessionProxyServer> create in creators)
            {
                create(proxy);
            }
        }

        internal void Remove(PlatformSessionProxyServer proxy)
        {
            lock (_proxies)
            {
                _proxies.Remove(proxy);
            }
        }
    }

    /// <summary>Carries the sign-in messages of credential type T over a session proxy.</summary>
    internal class SessionTransportWrapper<T> : ITransportWrapper<T> where T : ICredential, new()
    {
        private readonly PlatformSessionProxy _proxy;
        private readonly TaskEvent<AuthenticationMessageEventArgs> _received = new TaskEvent<AuthenticationMessageEventArgs>();

        public SessionTransportWrapper(PlatformSessionProxy proxy)
        {
            _proxy = proxy;
        }

        public IRegisterTaskCallback<AuthenticationMessageEventArgs> AuthenticationMessageReceived
        {
            get { return _received; }
        }

        public void RegisterMessageHandler(Type messageType)
        {
            _proxy.RegisterReceivedMessageHandler(messageType, (s, m, t) => _received.EnqueueCallbackTasks(new AuthenticationMessageEventArgs(s.Session, m)));
        }

        public void UnregisterMessageHandler(Type messageType)
        {
            _proxy.UnregisterReceivedMessageHandler(messageType);
        }

        public bool Send(AuthenticationMessage<T> message)
        {
            return _proxy.Send(message);
        }

        public void OnAuthenticationCompleted(IUserInfo<T> userInfo)
        {
            _proxy.OnAuthenticationCompleted(SessionAuthenticationLevel.Authenticated, userInfo);
        }

        public void OnAuthenticateAnonymousCompleted(IUserInfo<T> userInfo)
        {
            _proxy.OnAuthenticationCompleted(SessionAuthenticationLevel.ViewOnly, userInfo);
        }

        public void OnAuthenticationFailed(IUserInfo<T> userInfo)
        {
            _proxy.OnAuthenticationCompleted(SessionAuthenticationLevel.None, userInfo);
        }
    }
}
