/*
 * Accepts incoming session links and turns each one that completes the hello exchange into a
 * ServerSession. Start hands the Accept callback to every transport listener; Accept runs per
 * stream, binds the new session, keeps it in a list until its link ends, and announces it on the
 * task queue. Stop stops the transport listeners and closes every session still in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// Accepts sessions from other processes.
    /// </summary>
    public interface ISessionListener
    {
        /// <summary>Raised on the listener's queue for each accepted session, before its messages flow.</summary>
        event SessionAddedEventHandler SessionAdded;

        ITask Start();

        /// <summary>Stops accepting and closes the sessions it accepted.</summary>
        ITask Stop();
    }

    /// <summary>
    /// Accepts sessions through its transport listeners: each peer that completes the handshake becomes a
    /// <see cref="ServerSession"/> in state Established.
    /// </summary>
    public class SessionHostListener : ISessionListener
    {
        private readonly string _name;
        private readonly ITaskQueue _taskQueue;
        private readonly MessageVersion _version;
        private readonly IDiagnosticService _diagnostics;
        private readonly List<ITransportListener> _listeners = new List<ITransportListener>();
        private readonly List<ServerSession> _sessions = new List<ServerSession>();

        public SessionHostListener(string name, ITaskQueue taskQueue, ITaskManager taskManager, MessageVersion version, IDiagnosticService diagnostics)
        {
            _name = name;
            _taskQueue = taskQueue;
            // A null version falls back to Version1, as in SessionBase.
            _version = version ?? MessageVersion.Version1;
            _diagnostics = diagnostics;
        }

        public event SessionAddedEventHandler SessionAdded;

        public void AddTransportListener(ITransportListener listener)
        {
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
        }

        public ITask Start()
        {
            return TaskHelper.Run(_taskQueue, () =>
            {
                lock (_listeners)
                {
                    foreach (ITransportListener listener in _listeners)
                    {
                        // Only transport listeners added before this runs are started here.
                        listener.Start(Accept);
                    }
                }
            });
        }

        public ITask Stop()
        {
            return TaskHelper.Run(_taskQueue, () =>
            {
                lock (_listeners)
                {
                    foreach (ITransportListener listener in _listeners)
                    {
                        listener.Stop();
                    }
                }
                ServerSession[] sessions;
                lock (_sessions)
                {
                    // Closing a session ends its link, which raises Lost and removes it from
                    // _sessions, so the loop runs over a copy.
                    sessions = _sessions.ToArray();
                }
                foreach (ServerSession session in sessions)
                {
                    session.Close();
                }
            });
        }

        /// <summary>Runs on a worker thread for each stream a transport listener accepted.</summary>
        private void Accept(Stream stream, string remote, string securityDescription)
        {
            var connection = new FrameConnection(stream, remote) { SecurityDescription = securityDescription };
            // The server waits first: it reads the client's hello, up to HandshakeTimeout, and
            // only then answers with its own name and version.
            MessageVersion peerVersion = SessionBase.ReadHello(connection);
            if (peerVersion == null || !connection.Send(FrameConnection.HelloFrame, SessionBase.HelloPayload(_version, _name)))
            {
                connection.Close();
                return;
            }
            var session = new ServerSession(_name, _taskQueue, _version, _diagnostics);
            // Runs when the link ends, keeping _sessions to the live sessions that Stop must
            // close.
            session.Lost += s =>
            {
                lock (_sessions)
                {
                    _sessions.Remove(s);
                }
            };
            lock (_sessions)
            {
                _sessions.Add(session);
            }
            // Bind hooks the link's events but does not start reading frames, so no message
            // arrives before SessionAdded.
            session.Bind(connection, peerVersion, ConnectionState.Established);
            TaskHelper.Run(_taskQueue, () =>
            {
                try
                {
                    SessionAdded?.Invoke(session);
                }
                finally
                {
                    // Receiving starts only after SessionAdded subscribers could attach, and sits
                    // in finally so a throwing handler still lets messages flow.
                    connection.StartReceiving();
                }
            }).Enqueue();
        }
    }
}
