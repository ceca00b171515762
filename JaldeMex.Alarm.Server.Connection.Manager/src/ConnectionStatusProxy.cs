namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Server.Model.Interfaces;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// Converts connector state events into ConnectionStatusChanged events that carry the session's
    /// user name, cluster and server, all on TaskQueue.
    /// </summary>
    public class ConnectionStatusProxy : BaseReleasable, IConnectionStatusProxy
    {
        private IUserConnectionSession _session;

        private IServerConnectorControlProxy _serverConnector;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionStatusProxy" /> class
        /// </summary>
        internal ConnectionStatusProxy(ITaskQueue taskQueue, IUserConnectionSession session, IServerConnectorControlProxy serverConnector)
            : base(false)
        {
            this.TaskQueue = taskQueue;
            this.Session = session;
            this._serverConnector = serverConnector;
        }

        /// <summary>
        /// ConnectionStatusChanged event. This event occurs when the server changes its connection status.
        /// </summary>
        public event EventHandler ConnectionStatusChanged;

        /// <summary>
        /// Releases the ConnectionStatusProxy.
        /// </summary>
        /// <returns>Returns an ITask which can be used to track the request.</returns>
        public override ITask Release()
        {
            return new Task(
                this.TaskQueue, 
                t =>
                    {
                        // The _isValid guard makes Release idempotent and stops handlers that are
                        // already queued from using the cleared session.
                        if (this._isValid)
                        {
                            this._isValid = false;
                            this._serverConnector.ConnectionStateChanged -= this.serverConnector_ConnectionStatusChanged;
                            this._serverConnector = null;
                            this._session = null;
                        }
                    });
        }

        /// <summary>
        /// Initializes the ConnectionStatusProxy and connects the event handler
        /// </summary>
        /// <returns>Returns an ITask which can be used to track the request.</returns>
        public virtual ITask Initialize()
        {
            return new Task(
                this.TaskQueue,
                t =>
                    {
                        // Subscribes only once, so calling Initialize repeatedly does not attach
                        // duplicate handlers.
                        if (!this._isValid)
                        {
                            this._serverConnector.ConnectionStateChanged += this.serverConnector_ConnectionStatusChanged;
                            this._isValid = true;
                        }
                    });
        }

        /// <summary>Gets the session.</summary>
        protected IUserConnectionSession Session
        {
            get
            {
                return this._session;
            }

            private set
            {
                this._session = value;
            }
        }

        /// <summary>Gets the Alarm Server Connection Manager's task queue.</summary>
        internal ITaskQueue TaskQueue { get; private set; }

        /// <summary>
        /// Finds the redundancy connector status.
        /// </summary>
        /// <param name="clusterName">Name of the cluster.</param>
        public IRedundancyConnectorStatus FindRedundancyConnectorStatus(string clusterName)
        {
            throw new NotSupportedException();
        }

        /// <summary>Handles the ConnectionStatusChanged event of the _serverConnector control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private void serverConnector_ConnectionStatusChanged(object sender, EventArgs e)
        {
            // Event delivery is moved onto TaskQueue, so _isValid and _session are only read on
            // the same queue that Release uses to clear them.
            var task = new Task(
                this.TaskQueue, 
                t =>
                    {
                        if (this._isValid)
                        {
                            var connectionStatusChanged = this.ConnectionStatusChanged;

                            if (connectionStatusChanged != null)
                            {
                                var proxy = sender as ServerConnectorProxy;
                                var args = e as ServerConnectionStateChangedEventArgs;

                                // Only events from a ServerConnectorProxy carrying state arguments
                                // are passed on; any others are dropped silently.
                                if (proxy != null && args != null)
                                {
                                    var connectionStatusChangedEventArgs = new ConnectionStatusChangedEventArgs(
                                        this._session.UserCredential.UserName, 
                                        proxy.ClusterName, 
                                        proxy.Name, 
                                        args.State);
                                    connectionStatusChanged(sender, connectionStatusChangedEventArgs);
                                }
                            }
                        }
                    });

            task.Enqueue();
        }
    }
}
