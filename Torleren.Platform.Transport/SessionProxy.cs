using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// A session as seen by the code that uses it: session events and received messages arrive on the
    /// proxy's task queue, in order. Messages go to the handler registered for their type and to the
    /// registered message dispatchers. A request sent with SendAsyncRequest carries its id in its
    /// TaskId; a message that comes back with the same TaskId (and is not itself a request of the same
    /// type) is its reply and reaches the handlers with the request's task as originatingTask. When the
    /// session is lost, the failure callbacks of the requests still waiting run.
    /// </summary>
    public class SessionProxy
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo> TaskIdProperties = new ConcurrentDictionary<Type, PropertyInfo>();

        private readonly ISession _session;
        private readonly ITaskQueue _taskQueue;
        private readonly Dictionary<Type, ReceivedMessageHandler> _handlers = new Dictionary<Type, ReceivedMessageHandler>();
        private readonly List<DispatcherBinding> _dispatchers = new List<DispatcherBinding>();
        private readonly Dictionary<int, PendingRequest> _pending = new Dictionary<int, PendingRequest>();
        private int _lastMessageId;
        private bool _attached;
        private bool _connected;

        public SessionProxy(ISession session, ITaskQueue taskQueue)
        {
            _session = session;
            _taskQueue = taskQueue;
        }

        public event SessionClientEventHandler Connected;

        public event SessionClientEventHandler Disconnected;

        public event SessionClientEventHandler AuthenticationChanged;

        /// <summary>Raised by <see cref="OnConnectFailed"/>: the session did not connect in its first attempts (it goes on trying).</summary>
        public event SessionClientEventHandler ConnectFailed;

        public ISession Session
        {
            get { return _session; }
        }

        public ITaskQueue TaskQueue
        {
            get { return _taskQueue; }
        }

        public ConnectionState State
        {
            get { return _session.State; }
        }

        public MessageVersion MessageVersion
        {
            get { return _session.MessageVersion; }
        }

        public string RemoteAddress
        {
            get { return _session.RemoteAddress; }
        }

        public SessionAuthenticationLevel AuthenticationLevel
        {
            get { return _session.AuthenticationLevel; }
            set
            {
                if (_session.AuthenticationLevel != value)
                {
                    _session.AuthenticationLevel = value;
                    AuthenticationChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Starts delivering the session's events and messages to this proxy; a session that is
        /// already connected raises Connected at once.
        /// </summary>
        public virtual void Attach()
        {
            if (_attached)
            {
                return;
            }
            _attached = true;
            _session.StateChanged += OnSessionStateChanged;
            _session.MessageReceived += OnSessionMessageReceived;
            ConnectionState state = _session.State;
            if (IsConnectedState(state))
            {
                TaskHelper.Run(_taskQueue, () => StateChangedOnQueue(state)).Enqueue();
            }
        }

        public virtual void Detach()
        {
            if (!_attached)
            {
                return;
            }
            _attached = false;
            _session.StateChanged -= OnSessionStateChanged;
            _session.MessageReceived -= OnSessionMessageReceived;
        }

        /// <summary>Detaches and stops the session.</summary>
        public virtual void Cleanup()
        {
            Detach();
            _session.Stop().Enqueue();
        }

        /// <summary>Raises ConnectFailed; the code that starts the session calls it on the proxy's queue.</summary>
        public void OnConnectFailed()
        {
            ConnectFailed?.Invoke(this);
        }

        public int NextMessageId()
        {
            return Interlocked.Increment(ref _lastMessageId);
        }

        public bool Send(IMessage message)
        {
            return _session.Send(message);
        }

        /// <summary>
        /// Sends a message on behalf of a user; the message itself carries whatever of the user the
        /// receiver needs, the transport sends nothing apart.
        /// </summary>
        public bool Send(IMessage message, IUser user)
        {
            return _session.Send(message);
        }

        /// <summary>
        /// Sends a request whose TaskId (from NextMessageId) names it; originatingTask is handed to the
        /// handler of the reply. If the request cannot be sent, or the session is lost before the reply,
        /// failed runs with the task on this proxy's queue. The user, when given, is the one the request
        /// acts for, as in Send(message, user).
        /// </summary>
        public void SendAsyncRequest(IMessage message, ITask originatingTask, Action<ITask> failed, IUser user = null)
        {
            int? id = GetTaskId(message);
            if (id.HasValue)
            {
                lock (_pending)
                {
                    _pending[id.Value] = new PendingRequest(message.GetType(), originatingTask, failed);
                }
            }
            if (!Send(message))
            {
                if (id.HasValue)
                {
                    lock (_pending)
                    {
                        _pending.Remove(id.Value);
                    }
                }
                if (failed != null)
                {
                    TaskHelper.Run(_taskQueue, () => failed(originatingTask)).Enqueue();
                }
            }
        }

        public void RegisterReceivedMessageHandler(Type messageType, ReceivedMessageHandler handler)
        {
            lock (_handlers)
            {
                _handlers[messageType] = handler;
            }
        }

        public void UnregisterReceivedMessageHandler(Type messageType)
        {
            lock (_handlers)
            {
                _handlers.Remove(messageType);
            }
        }

        public void RegisterMessageDispatcher<T>(T target, MessageDispatcher<T> dispatcher)
        {
            lock (_dispatchers)
            {
                _dispatchers.Add(new DispatcherBinding(dispatcher, (s, m, t) => dispatcher.Dispatch(target, s, m, t)));
            }
        }

        public void UnRegisterMessageDispatcher<T>(MessageDispatcher<T> dispatcher)
        {
            lock (_dispatchers)
            {
                _dispatchers.RemoveAll(b => ReferenceEquals(b.Dispatcher, dispatcher));
            }
        }

        private static bool IsConnectedState(ConnectionState state)
        {
            return state == ConnectionState.Connected || state == ConnectionState.Established;
        }

        private static int? GetTaskId(IMessage message)
        {
            PropertyInfo property = TaskIdProperties.GetOrAdd(message.GetType(), t => t.GetProperty("TaskId", BindingFlags.Instance | BindingFlags.Public));
            object value = property == null ? null : property.GetValue(message, null);
            return value == null ? (int?)null : Convert.ToInt32(value);
        }

        private void OnSessionStateChanged(ISession session, ConnectionState state)
        {
            TaskHelper.Run(_taskQueue, () => StateChangedOnQueue(state)).Enqueue();
        }

        private void OnSessionMessageReceived(ISession session, IMessage message)
        {
            TaskHelper.Run(_taskQueue, () => Dispatch(message)).Enqueue();
        }

        private void StateChangedOnQueue(ConnectionState state)
        {
            if (IsConnectedState(state) && !_connected)
            {
                _connected = true;
                Connected?.Invoke(this);
            }
            else if (!IsConnectedState(state) && _connected)
            {
                _connected = false;
                List<PendingRequest> lost;
                lock (_pending)
                {
                    lost = new List<PendingRequest>(_pending.Values);
                    _pending.Clear();
                }
                foreach (PendingRequest request in lost)
                {
                    request.Failed?.Invoke(request.Task);
                }
                Disconnected?.Invoke(this);
            }
        }

        private void Dispatch(IMessage message)
        {
            ITask originatingTask = null;
            int? id = GetTaskId(message);
            if (id.HasValue)
            {
                lock (_pending)
                {
                    PendingRequest request;
                    if (_pending.TryGetValue(id.Value, out request) && request.RequestType != message.GetType())
                    {
                        _pending.Remove(id.Value);
                        originatingTask = request.Task;
                    }
                }
            }

            ReceivedMessageHandler handler = null;
            lock (_handlers)
            {
                for (Type type = message.GetType(); type != null && handler == null; type = type.BaseType)
                {
                    _handlers.TryGetValue(type, out handler);
                }
            }
            handler?.Invoke(this, message, originatingTask);

            DispatcherBinding[] dispatchers;
            lock (_dispatchers)
            {
                dispatchers = _dispatchers.ToArray();
            }
            foreach (DispatcherBinding binding in dispatchers)
            {
                binding.Dispatch(this, message, originatingTask);
            }
        }

        private sealed class PendingRequest
        {
            public PendingRequest(Type requestType, ITask task, Action<ITask> failed)
            {
                RequestType = requestType;
                Task = task;
                Failed = failed;
            }

            public Type RequestType { get; private set; }
            public ITask Task { get; private set; }
            public Action<ITask> Failed { get; private set; }
        }

        private sealed class DispatcherBinding
        {
            public DispatcherBinding(object dispatcher, Func<SessionProxy, IMessage, ITask, bool> dispatch)
            {
                Dispatcher = dispatcher;
                Dispatch = dispatch;
            }

            public object Dispatcher { get; private set; }
            public Func<SessionProxy, IMessage, ITask, bool> Dispatch { get; private set; }
        }
    }
}
