// The session kinds of Torleren.Platform.Transport that the platform transport glue (008) opens
// and the transport project lacks: the null session, the named-pipe session and the redundant host.
using System;
using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// A session with no peer: once started it is Connected, and what is sent to it is dropped.
    /// </summary>
    public class NullSession : ISession
    {
        /// <summary>
        /// Starts Inactive; only SetState changes it, between Inactive and Connected.
        /// </summary>
        private ConnectionState _state = ConnectionState.Inactive;

        public NullSession(string name, bool isServer, ITaskQueue taskQueue, MessageVersion version, IDiagnosticService diagnostics)
        {
            Name = name;
            IsServer = isServer;
            TaskQueue = taskQueue;
            MessageVersion = version;
        }

        public string Name { get; private set; }

        public bool IsServer { get; private set; }

        public ITaskQueue TaskQueue { get; private set; }

        public ConnectionState State
        {
            get { return _state; }
        }

        public MessageVersion MessageVersion { get; private set; }

        public string SecurityDescription
        {
            get { return null; }
        }

        public string RemoteAddress
        {
            get { return null; }
        }

        public SessionAuthenticationLevel AuthenticationLevel { get; set; }

        public event SessionStateChangedHandler StateChanged;

        public event SessionMessageReceivedHandler MessageReceived;

        public void AddTransport(ITransport transport, bool accept)
        {
            // A null session has no peer to reach, so every transport is refused.
            throw new InvalidOperationException("A null session has no transport.");
        }

        public ITask Start()
        {
            // The change to Connected, and its StateChanged event, happen on TaskQueue when the
            // returned task runs, not during this call.
            return TaskHelper.Run(TaskQueue, () => SetState(ConnectionState.Connected));
        }

        public ITask Stop()
        {
            return TaskHelper.Run(TaskQueue, () => SetState(ConnectionState.Inactive));
        }

        public ITask Reset()
        {
            // Nothing to reset; an empty task is still returned so callers can enqueue it as for
            // any session.
            return TaskHelper.Run(TaskQueue, () => { });
        }

        public bool Send(IMessage message)
        {
            // True while Connected, yet the message is neither stored nor passed on; before Start
            // or after Stop it is false.
            return _state == ConnectionState.Connected;
        }

        private void SetState(ConnectionState state)
        {
            // StateChanged fires only on a real change, so a second Start raises nothing.
            if (_state != state)
            {
                _state = state;
                StateChanged?.Invoke(this, state);
            }
        }
    }

    /// <summary>A client session that reaches its peer through named pipes only.</summary>
    public class NamedPipeSession : SessionHost
    {
        public NamedPipeSession(string name, ITaskQueue taskQueue, MessageVersion version, IDiagnosticService diagnostics)
            : base(name, taskQueue, version, diagnostics)
        {
        }

        public override void AddTransport(ITransport transport, bool accept)
        {
            // The type is checked before the base class sees the transport, so a refused one is
            // never added.
            if (!(transport is NamedPipeTransport))
            {
                throw new InvalidOperationException("A named-pipe session takes named-pipe transports only.");
            }
            base.AddTransport(transport, accept);
        }
    }

    /// <summary>
    /// A session over several client sessions to redundant peers: messages go through the connected
    /// member of the lowest priority number; its state is the session's state.
    /// </summary>
    public class RedundantSessionHost : ISession
    {
        /// <summary>
        /// Members sorted by ascending priority number (the key); Active relies on this order to
        /// find the preferred member first.
        /// </summary>
        private readonly List<KeyValuePair<int, ISession>> _members = new List<KeyValuePair<int, ISession>>();
        /// <summary>
        /// Holds the state last worked out by OnMemberStateChanged; it stays Inactive until a
        /// member raises StateChanged.
        /// </summary>
        private ConnectionState _state = ConnectionState.Inactive;

        public RedundantSessionHost(string name, ITaskQueue taskQueue)
        {
            Name = name;
            TaskQueue = taskQueue;
        }

        public string Name { get; private set; }

        public ITaskQueue TaskQueue { get; private set; }

        public IEnumerable<ISession> Sessions
        {
            get
            {
                lock (_members)
                {
                    // A copy taken under the lock, so callers can walk it while members are added.
                    return _members.Select(m => m.Value).ToList();
                }
            }
        }

        /// <summary>The connected member of the lowest priority number, else null.</summary>
        public ISession Active
        {
            // Established counts as linked too; with members at priorities 1 and 2 both linked,
            // the one at 1 is chosen.
            get { return Sessions.FirstOrDefault(s => s.State == ConnectionState.Connected || s.State == ConnectionState.Established); }
        }

        public ConnectionState State
        {
            get { return _state; }
        }

        public MessageVersion MessageVersion
        {
            // Falls back to the first member when none is linked, and to Version1 when there are
            // no members.
            get { return (Active ?? Sessions.FirstOrDefault())?.MessageVersion ?? MessageVersion.Version1; }
        }

        public string SecurityDescription
        {
            get { return Active?.SecurityDescription; }
        }

        public string RemoteAddress
        {
            get { return Active?.RemoteAddress; }
        }

        public SessionAuthenticationLevel AuthenticationLevel { get; set; }

        public event SessionStateChangedHandler StateChanged;

        public event SessionMessageReceivedHandler MessageReceived;

        public void AddSession(ISession session, int priority)
        {
            lock (_members)
            {
                // The first larger number marks the slot, so equal numbers keep their adding
                // order: with keys 1 and 3, priority 2 goes to index 1; priority 3 finds none and
                // is appended.
                int at = _members.FindIndex(m => m.Key > priority);
                _members.Insert(at < 0 ? _members.Count : at, new KeyValuePair<int, ISession>(priority, session));
            }
            session.StateChanged += OnMemberStateChanged;
            // Messages from every member, not only the active one, are raised as the host's own.
            session.MessageReceived += (s, m) => MessageReceived?.Invoke(this, m);
        }

        public void AddTransport(ITransport transport, bool accept)
        {
            throw new InvalidOperationException("A redundant session host takes sessions, not transports.");
        }

        public ITask Start()
        {
            // This task only enqueues each member's Start task; the host's own state moves later,
            // through OnMemberStateChanged.
            return TaskHelper.Run(TaskQueue, () => ForEach(s => s.Start()));
        }

        public ITask Stop()
        {
            return TaskHelper.Run(TaskQueue, () => ForEach(s => s.Stop()));
        }

        public ITask Reset()
        {
            // Resets only the active member; with none linked the task does nothing.
            return TaskHelper.Run(TaskQueue, () => Active?.Reset().Enqueue());
        }

        public bool Send(IMessage message)
        {
            ISession active = Active;
            // False when no member is linked; the message is not kept for a later member.
            return active != null && active.Send(message);
        }

        private void ForEach(Func<ISession, ITask> action)
        {
            foreach (ISession session in Sessions)
            {
                action(session).Enqueue();
            }
        }

        private void OnMemberStateChanged(ISession session, ConnectionState state)
        {
            ISession active = Active;
            // The arguments are not used; the state is worked out from all members. With none
            // linked it is the highest ConnectionState value among members by the enumeration's
            // order, or Inactive when there are none.
            ConnectionState now = active != null ? active.State : Sessions.Select(s => s.State).DefaultIfEmpty(ConnectionState.Inactive).Max();
            if (now != _state)
            {
                _state = now;
                StateChanged?.Invoke(this, now);
            }
        }
    }

    internal static class TaskHelper
    {
        /// <summary>A task on the queue that runs the action; the caller enqueues it.</summary>
        public static ITask Run(ITaskQueue taskQueue, Action action)
        {
            // The action is only wrapped, so nothing runs until the task is run on that queue.
            return new Task(taskQueue, t => action());
        }
    }
}
