using System;
using System.IO;
using System.Text;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// The state of a session. A client session (<see cref="SessionHost"/>) is Connected, that is
    /// Attached to the peer's session, once the peer has answered the handshake; a session accepted by
    /// a listener is Established. A client that lost its peer goes back to Connecting while it retries;
    /// an accepted session whose peer is gone is Disconnected for good.
    /// </summary>
    public enum ConnectionState
    {
        Inactive,
        Connecting,
        Connected,
        Established,
        Ready,
        Disconnected,
        Attached = Connected
    }

    public delegate void SessionStateChangedHandler(ISession session, ConnectionState state);

    public delegate void SessionMessageReceivedHandler(ISession session, IMessage message);

    /// <summary>
    /// One end of a message link between two processes.
    /// </summary>
    public interface ISession
    {
        string Name { get; }

        ITaskQueue TaskQueue { get; }

        ConnectionState State { get; }

        /// <summary>The lower of the two ends' versions once connected, else this end's own.</summary>
        MessageVersion MessageVersion { get; }

        string SecurityDescription { get; }

        string RemoteAddress { get; }

        SessionAuthenticationLevel AuthenticationLevel { get; set; }

        void AddTransport(ITransport transport, bool accept);

        ITask Start();

        ITask Stop();

        /// <summary>Drops the current link; a client session then connects again.</summary>
        ITask Reset();

        bool Send(IMessage message);

        event SessionStateChangedHandler StateChanged;

        event SessionMessageReceivedHandler MessageReceived;
    }

    /// <summary>
    /// What both kinds of session share: the link, the state and the message frames.
    /// </summary>
    public abstract class SessionBase : ISession
    {
        internal const int HandshakeTimeout = 5000;

        private readonly object _lock = new object();
        private readonly MessageVersion _version;
        private FrameConnection _connection;
        private MessageVersion _negotiated;
        private ConnectionState _state = ConnectionState.Inactive;

        protected SessionBase(string name, ITaskQueue taskQueue, MessageVersion version, IDiagnosticService diagnostics)
        {
            Name = name;
            TaskQueue = taskQueue;
            _version = version ?? MessageVersion.Version1;
            Diagnostics = diagnostics;
        }

        public string Name { get; private set; }

        public ITaskQueue TaskQueue { get; private set; }

        protected IDiagnosticService Diagnostics { get; private set; }

        public ConnectionState State
        {
            get { return _state; }
        }

        public MessageVersion MessageVersion
        {
            get { return _negotiated ?? _version; }
        }

        public string SecurityDescription
        {
            get
            {
                FrameConnection c = _connection;
                return c == null ? string.Empty : c.SecurityDescription;
            }
        }

        public string RemoteAddress
        {
            get
            {
                FrameConnection c = _connection;
                return c == null ? null : c.Remote;
            }
        }

        public SessionAuthenticationLevel AuthenticationLevel { get; set; }

        public event SessionStateChangedHandler StateChanged;

        public event SessionMessageReceivedHandler MessageReceived;

        public virtual void AddTransport(ITransport transport, bool accept)
        {
            throw new NotSupportedException("Session " + Name + " takes no transports.");
        }

        public abstract ITask Start();

        public abstract ITask Stop();

        public virtual ITask Reset()
        {
            return TaskHelper.Run(TaskQueue, CloseConnection);
        }

        public bool Send(IMessage message)
        {
            FrameConnection c = _connection;
            if (c == null || c.IsClosed)
            {
                return false;
            }
            return c.Send(FrameConnection.MessageFrame, MessageSerializer.Write(message, MessageVersion));
        }

        public override string ToString()
        {
            return Name + " (" + State + ")";
        }

        protected void SetState(ConnectionState state)
        {
            lock (_lock)
            {
                if (_state == state)
                {
                    return;
                }
                _state = state;
            }
            StateChanged?.Invoke(this, state);
        }

        protected void CloseConnection()
        {
            FrameConnection c = _connection;
            if (c != null)
            {
                c.Close();
            }
        }

        /// <summary>
        /// Takes over a link whose handshake is done; the session's messages flow once the link receives.
        /// </summary>
        internal void Bind(FrameConnection connection, MessageVersion peerVersion, ConnectionState connectedState)
        {
            lock (_lock)
            {
                _connection = connection;
                _negotiated = peerVersion < _version ? peerVersion : _version;
                AuthenticationLevel = SessionAuthenticationLevel.None;
            }
            connection.FrameReceived += (kind, payload) => OnFrame(connection, kind, payload);
            connection.Closed += () => OnConnectionLost(connection);
            SetState(connectedState);
        }

        /// <summary>Called on the reader thread when the link ends.</summary>
        internal abstract void OnConnectionLost(FrameConnection connection);

        internal bool IsCurrent(FrameConnection connection)
        {
            return ReferenceEquals(_connection, connection);
        }

        private void OnFrame(FrameConnection connection, byte kind, byte[] payload)
        {
            if (kind != FrameConnection.MessageFrame)
            {
                return;
            }
            IMessage message;
            try
            {
                message = MessageSerializer.Read(payload, MessageVersion);
            }
            catch (Exception ex)
            {
                Trace(Diagnostics, "Session " + Name + " dropped a message it could not read: " + ex.Message);
                return;
            }
            MessageReceived?.Invoke(this, message);
        }

        internal static void Trace(IDiagnosticService diagnostics, string text)
        {
            if (diagnostics != null && diagnostics.Logger != null)
            {
                diagnostics.Logger.Write("Transport", text, 0, System.Diagnostics.TraceEventType.Warning, "Transport");
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(text, "Transport");
            }
        }

        internal static byte[] HelloPayload(MessageVersion version, string name)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(version.Packed);
                bw.Write(name ?? string.Empty);
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the peer's hello frame; null when the link ends, times out or sends something else first.
        /// </summary>
        internal static MessageVersion ReadHello(FrameConnection connection)
        {
            using (var timeout = new System.Threading.Timer(_ => connection.Close(), null, HandshakeTimeout, System.Threading.Timeout.Infinite))
            {
                try
                {
                    byte kind;
                    byte[] payload;
                    if (!connection.ReadFrame(out kind, out payload) || kind != FrameConnection.HelloFrame)
                    {
                        return null;
                    }
                    using (var br = new BinaryReader(new MemoryStream(payload), Encoding.UTF8))
                    {
                        return MessageVersion.FromPacked(br.ReadInt32());
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
