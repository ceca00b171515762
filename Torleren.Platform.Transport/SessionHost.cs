/*
 * Connects a client session to a peer and keeps it connected, and defines the accepting end a
 * listener creates. Start runs a background thread that tries the added transports in order, does
 * the hello exchange and binds the first link that answers; the thread then sleeps on an
 * auto-reset event until Stop, Start or a lost link wakes it. Whether it connects again after
 * losing the peer depends on the accept flag of the transport that succeeded. A ServerSession only
 * closes its link and, when the link ends, reports Disconnected and raises Lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// A way to reach a peer: opens a stream to it.
    /// </summary>
    public interface ITransport
    {
        string Remote { get; }

        Stream Connect(int timeoutMilliseconds, out string securityDescription);
    }

    /// <summary>
    /// The client end of a session: once started it connects through its transports, in the order they
    /// were added, and keeps trying until a peer answers. When the peer is lost it connects again if the
    /// transport was added with accept (auto reconnect) set, else it stops.
    /// </summary>
    public class SessionHost : SessionBase
    {
        /// <summary>Pause between two rounds of connect attempts.</summary>
        public static int ClientRetryTime = 1000;

        /// <summary>
        /// Each entry pairs a transport with its accept flag, which here means reconnect after the
        /// peer is lost.
        /// </summary>
        private readonly List<KeyValuePair<ITransport, bool>> _transports = new List<KeyValuePair<ITransport, bool>>();
        /// <summary>
        /// Auto-reset: a Set made while the loop is not waiting stays pending and cuts the next
        /// wait short, so Start on a running loop ends a pending retry pause at once.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly object _loopLock = new object();
        private Thread _loop;
        private volatile bool _running;
        private volatile bool _reconnect;

        public SessionHost(string name, ITaskQueue taskQueue, MessageVersion version, IDiagnosticService diagnostics)
            : base(name, taskQueue, version, diagnostics)
        {
        }

        public override void AddTransport(ITransport transport, bool accept)
        {
            lock (_transports)
            {
                _transports.Add(new KeyValuePair<ITransport, bool>(transport, accept));
            }
        }

        public override ITask Start()
        {
            return TaskHelper.Run(TaskQueue, () =>
            {
                lock (_loopLock)
                {
                    // A live loop is re-armed and woken rather than a second connect thread being
                    // started.
                    if (_loop != null && _loop.IsAlive)
                    {
                        _running = true;
                        _wake.Set();
                        return;
                    }
                    _running = true;
                    _loop = new Thread(ConnectLoop) { IsBackground = true, Name = "SessionHost " + Name };
                    _loop.Start();
                }
            });
        }

        public override ITask Stop()
        {
            return TaskHelper.Run(TaskQueue, () =>
            {
                _running = false;
                _wake.Set();
                CloseConnection();
                // The loop also sets Inactive when it exits; SetState skips an unchanged state, so
                // StateChanged fires once.
                SetState(ConnectionState.Inactive);
            });
        }

        internal override void OnConnectionLost(FrameConnection connection)
        {
            // Closed events from a link that has since been replaced are ignored, so they cannot
            // change the state.
            if (IsCurrent(connection))
            {
                SetState(_running && _reconnect ? ConnectionState.Connecting : ConnectionState.Inactive);
                _wake.Set();
            }
        }

        private void ConnectLoop()
        {
            while (_running)
            {
                SetState(ConnectionState.Connecting);
                bool reconnect;
                FrameConnection connection = TryConnect(out reconnect);
                if (connection != null)
                {
                    // Loops because _wake is also set by Start on a live loop; only a stop or a
                    // closed link ends this wait.
                    while (_running && !connection.IsClosed)
                    {
                        _wake.WaitOne();
                    }
                    if (!reconnect)
                    {
                        _running = false;
                    }
                    if (!_running)
                    {
                        break;
                    }
                }
                // After a failed round, or after losing a reconnecting peer, the next attempt
                // comes ClientRetryTime ms later (1000 by default) unless _wake is set earlier.
                _wake.WaitOne(ClientRetryTime);
            }
            SetState(ConnectionState.Inactive);
        }

        private FrameConnection TryConnect(out bool reconnect)
        {
            KeyValuePair<ITransport, bool>[] transports;
            lock (_transports)
            {
                // Snapshot under the lock, so AddTransport during a round is safe; new transports
                // are tried from the next round.
                transports = _transports.ToArray();
            }
            // Stays true when no transport answers, so the outer loop keeps trying.
            reconnect = true;
            foreach (KeyValuePair<ITransport, bool> transport in transports)
            {
                if (!_running)
                {
                    break;
                }
                FrameConnection connection = null;
                try
                {
                    string security;
                    Stream stream = transport.Key.Connect(ClientRetryTime, out security);
                    connection = new FrameConnection(stream, transport.Key.Remote) { SecurityDescription = security };
                    // The client speaks first: it sends its hello, then waits up to
                    // HandshakeTimeout for the peer's.
                    if (!connection.Send(FrameConnection.HelloFrame, HelloPayload(MessageVersion, Name)))
                    {
                        continue;
                    }
                    MessageVersion peerVersion = ReadHello(connection);
                    if (peerVersion == null || !_running)
                    {
                        connection.Close();
                        continue;
                    }
                    // The accept flag of the transport that answered decides reconnecting;
                    // _reconnect is what OnConnectionLost reads.
                    reconnect = transport.Value;
                    _reconnect = reconnect;
                    // Bind comes before StartReceiving so the frame and closed handlers are hooked
                    // before any frame is read.
                    Bind(connection, peerVersion, ConnectionState.Connected);
                    connection.StartReceiving();
                    return connection;
                }
                catch (Exception ex)
                {
                    // Drops the half-open link before the next transport is tried.
                    connection?.Close();
                    // A peer that is not there yet times out; that is the normal wait, not worth a line.
                    if (!(ex is TimeoutException))
                    {
                        Trace(Diagnostics, "Session " + Name + " could not connect to " + transport.Key.Remote + ": " + ex.Message);
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The accepting end of a session, made by a listener for each peer; it does not reconnect.
    /// </summary>
    public class ServerSession : SessionBase
    {
        internal ServerSession(string name, ITaskQueue taskQueue, MessageVersion version, IDiagnosticService diagnostics)
            : base(name, taskQueue, version, diagnostics)
        {
        }

        internal event Action<ServerSession> Lost;

        public override ITask Start()
        {
            return TaskHelper.Run(TaskQueue, () => { });
        }

        public override ITask Stop()
        {
            return TaskHelper.Run(TaskQueue, CloseConnection);
        }

        internal void Close()
        {
            CloseConnection();
        }

        internal override void OnConnectionLost(FrameConnection connection)
        {
            // An accepted session never reconnects, so a lost link is final; Lost lets the
            // listener remove it from its list.
            SetState(ConnectionState.Disconnected);
            Lost?.Invoke(this);
        }
    }
}
