/*
 * Mirrors the connection state, cost and priority of one IServerConnector for consumers that run
 * on a specific task queue. The constructor registers handlers on the connector's task callbacks
 * and then requests a snapshot to seed the cached values. Later connector events update those
 * values and are raised again as ordinary .NET events, with this proxy as the sender. DoDetach
 * unregisters the same handlers that DoAttach registered, after which the state and configuration
 * handlers ignore further events.
 */
namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Data;
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Server.Model.Interfaces;
    using JaldeMex.AlmCommon;
    
    internal class ServerConnectorProxy : IServerConnectorProxy, IServerConnectorStatus
    {
        public ServerConnectorProxy(ITaskQueue proxyTaskQueue, IServerConnector connector)
            : this(proxyTaskQueue, connector, true)
        {
        }

        public ServerConnectorProxy(ITaskQueue proxyTaskQueue, IServerConnector connector, bool reqireConnectionFaultNotify)
        {
            if (proxyTaskQueue == null)
            {
                throw new ArgumentNullException("proxyTaskQueue");
            }

            if (connector == null)
            {
                throw new ArgumentNullException("connector");
            }


            this.Connector = connector;
            this._reqireConnectionFaultNotify = reqireConnectionFaultNotify;
            // The proxy starts Closed, so IsReady is false until a snapshot or a state event says
            // the connection is Open.
            this.State = ConnectionState.Closed;
            this.ProxyTaskQueue = proxyTaskQueue;
            this.Detached = false;

            // Handlers are registered before the snapshot is requested, so events arrive while the
            // snapshot is pending. Because both run on ProxyTaskQueue, whichever runs later
            // decides the cached values.
            this.DoAttach();

            this.RequestConnectorSnapshot();
        }

        public ServerConnectorProxy(ITaskQueue proxyTaskQueue, ServerConnectorProxy connectorProxy, bool connectionFaultNotifyRequired)
            : this(proxyTaskQueue, connectorProxy.Connector, connectionFaultNotifyRequired)
        {
            // This copies the source proxy's State after the chained constructor has run. When the
            // pending snapshot completes, it can overwrite this value.
            this.State = connectorProxy.State;
        }

        public string Name
        {
            get
            {
                return this.Connector == null ? string.Empty : this.Connector.ServerName;
            }
        }

        public string ClusterName
        {
            get
            {
                return this.Connector == null ? string.Empty : this.Connector.ClusterName;
            }
        }

        public IFilteredAlarmTagCache AlarmTagCache
        {
            get
            {
                return this.Connector == null ? null : this.Connector.AlarmTagCache;
            }
        }

        public ConnectionState State { get; private set; }

        public bool IsReady
        {
            get
            {
                return this.State == ConnectionState.Open;
            }
        }

        public int Priority { get; private set; }

        public int Cost { get; private set; }

        public string ClearScadaVersion
        {
            get
            {
                return this.Connector.ClearScadaVersion;
            }
        }

        protected ITaskQueue ProxyTaskQueue { get; private set; }

        protected internal IServerConnector Connector { get; private set; }

        protected bool Detached { get; private set; }

        public event EventHandler ConnectionStateChanged;

        public event EventHandler ConfigurationChanged;

        protected void DoAttach()
        {
            // Handlers are registered with ProxyTaskQueue, so connector notifications are handled
            // on this proxy's queue.
            this.Connector.ConnectionStateChanged.Register(this.ProxyTaskQueue, this.HandleConnectionStateChangedEvent);
            this.Connector.ConfigurationChanged.Register(this.ProxyTaskQueue, this.HandleConfigurationChangedEvent);

            // The fault notify handler is registered only when the flag is set, and DoDetach
            // checks the same flag before unregistering it.
            if (this._reqireConnectionFaultNotify)
            {
                this.Connector.ConnectionFaultNotify.Register(this.ProxyTaskQueue, this.HandleConnectionFaultNotifyEvent);
            }
        }

        protected void DoDetach()
        {
            // Detaching is allowed only once; a second call throws.
            if (this.Detached)
            {
                throw new ProxyDetachedException("CreateSubscription() was called after the proxy has been detached.");
            }

            this.Connector.ConnectionStateChanged.Unregister(this.HandleConnectionStateChangedEvent);
            this.Connector.ConfigurationChanged.Unregister(this.HandleConfigurationChangedEvent);

            if (this._reqireConnectionFaultNotify)
            {
                this.Connector.ConnectionFaultNotify.Unregister(this.HandleConnectionFaultNotifyEvent);
            }

            // After this point the state and configuration handlers return at once.
            this.Detached = true;
        }

        protected virtual void UpdateConnectionState(ServerConnectionStateChangedEventArgs args)
        {
            this.State = args.State;
        }

        protected virtual void UpdateConfigurationFromEvent(ServerConfigurationChangedEventArgs args)
        {
            this.Cost = args.Cost;
            this.Priority = args.Priority;
        }

        protected virtual void InitializeProxyFromSnapshot(ServerConnectorSnapshot snapshot)
        {
            this.State = snapshot.State;
            this.Cost = snapshot.Cost;
            this.Priority = snapshot.Priority;
        }

        private void RequestConnectorSnapshot()
        {
            var task = this.Connector.TakeSnapshot();

            // The completion callback is registered before the task is enqueued, and it runs
            // InitializeProxy on ProxyTaskQueue with the captured task.
            task.Completed.Register(this.ProxyTaskQueue, (t) => { this.InitializeProxy(task); }, true);

            task.Enqueue();
        }

        private void InitializeProxy(ITask<ServerConnectorSnapshot> snapshotTask)
        {
            // A missing task or a null Prop1 throws instead of leaving State, Cost and Priority
            // unset.
            if (snapshotTask == null || snapshotTask.Prop1 == null)
            {
                throw new ArgumentNullException();
            }

            this.InitializeProxyFromSnapshot(snapshotTask.Prop1);
        }

        private void HandleConnectionStateChangedEvent(ServerConnectionStateChangedEventArgs args)
        {
            if (this.Detached)
            {
                return;
            }

            if (args == null)
            {
                throw new ArgumentNullException("args", "ServerConnector.ConnectionStateChanged sends a null event argument.");
            }

            var sender = args.Sender;

            // This is a reference comparison, so events whose Sender is a different connector are
            // ignored.
            if (this.Connector == sender)
            {
                this.UpdateConnectionState(args);

                this.OnConnectionStateChanged();
            }
        }

        private void HandleConfigurationChangedEvent(ServerConfigurationChangedEventArgs args)
        {
            if (this.Detached)
            {
                return;
            }

            if (args == null)
            {
                throw new ArgumentNullException("args", "ServerConnector.ConfigurationChanged sends a null event argument.");
            }

            var sender = args.Sender;

            if (this.Connector == sender)
            {
                this.UpdateConfigurationFromEvent(args);
                this.OnConfigurationChanged();
            }
        }

        /// <summary>
        /// Unlike the state handler, this handler leaves State unchanged and skips the sender
        /// comparison. It only raises ConnectionStateChanged with the fault's state and this proxy
        /// as the sender.
        /// </summary>
        private void HandleConnectionFaultNotifyEvent(ServerConnectionStateChangedEventArgs args)
        {
            if (args != null)
            {
                var connectionStateChanged = this.ConnectionStateChanged;

                if (connectionStateChanged != null)
                {
                    connectionStateChanged(this, new ServerConnectionStateChangedEventArgs(this, args.State));
                }
            }
        }

        private void OnConnectionStateChanged()
        {
            var connectionStateChanged = this.ConnectionStateChanged;

            if (connectionStateChanged != null)
            {
                connectionStateChanged(this, new ServerConnectionStateChangedEventArgs(this, this.State));
            }
        }

        private void OnConfigurationChanged()
        {
            var configurationChanged = this.ConfigurationChanged;

            if (configurationChanged != null)
            {
                configurationChanged(this, new ServerConfigurationChangedEventArgs(this, this.Priority, this.Cost));
            }
        }

        /// <summary>
        /// This flag is fixed at construction; it controls both registering and unregistering the
        /// fault notify handler.
        /// </summary>
        private readonly bool _reqireConnectionFaultNotify;
    }
}
