/*
 * Exposes control operations on a shared server connector through a proxy that is bound to one
 * task queue. Each operation checks the Detached flag inherited from ServerConnectorProxy, throws
 * ProxyDetachedException once the proxy is detached, and otherwise forwards to the underlying
 * connector. Release builds a task whose body detaches the proxy's event handlers. GetProxy
 * creates further proxies on other task queues that share the same connector.
 */
namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Server.Model.Interfaces;
    using JaldeMex.AlmCommon;
    
    internal class ServerConnectorControlProxy : ServerConnectorProxy, IServerConnectorControlProxy
    {
        public ServerConnectorControlProxy(ITaskQueue proxyTaskQueue, IServerConnector connector)
            : base(proxyTaskQueue, connector)
        {
        }

        /// <summary>
        /// This passes connectorProxy.Connector, an IServerConnector, to the base class, so the
        /// base three-argument connector overload runs rather than the proxy-copying one. The new
        /// proxy therefore starts Closed and gets its State from its own snapshot, not from
        /// connectorProxy.
        /// </summary>
        public ServerConnectorControlProxy(ITaskQueue proxyTaskQueue, ServerConnectorProxy connectorProxy, bool reqireConnectionFaultNotify)
            : base(proxyTaskQueue, connectorProxy.Connector, reqireConnectionFaultNotify)
        {
        }

        /// <summary>
        /// The connector itself is returned, because IServerConnector extends IConnectionServices.
        /// </summary>
        public virtual IConnectionServices Connection
        {
            get
            {
                if (this.Detached)
                {
                    throw new ProxyDetachedException("Connection was used after the proxy has been detached.");
                }

                return this.Connector;
            }
        }

        /// <summary>
        /// The explicit interface member forwards to the virtual property, so interface callers
        /// also reach any override and its detach check.
        /// </summary>
        ILocalizable IServerConnectorControlProxy.LocalizationServices
        {
            get
            {
                return this.LocalizationServices;
            }
        }

        /// <summary>
        /// The connector is returned because IServerConnector also extends ILocalizable.
        /// </summary>
        public virtual ILocalizable LocalizationServices
        {
            get
            {
                if (this.Detached)
                {
                    throw new ProxyDetachedException("LocalizationServices were used after the proxy has been detached.");
                }

                return this.Connector;
            }
        }

        /// <summary>
        /// The task is only constructed here, on ProxyTaskQueue, with ReleaseTasks as its body.
        /// Detaching happens when that task runs, not when Release returns.
        /// </summary>
        public virtual ITask Release()
        {
            return new Task(this.ProxyTaskQueue, this.ReleaseTasks);
        }

        public ITask Initialize(IAlarmModelConfiguration configuration, IUserConnectionSession session)
        {
            if (this.Detached)
            {
                throw new ProxyDetachedException("Initialize() was called after the proxy has been dettached.");
            }

            return this.Connector.Initialize(configuration, session);
        }

        public ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            if (this.Detached)
            {
                throw new ProxyDetachedException("UpdateConfiguration() was called after the proxy has been dettached.");
            }

            return this.Connector.UpdateConfiguration(configuration);
        }

        public IServerConnectorControlProxy GetProxy(ITaskQueue newProxyTaskQueue, bool reqireConnectionFaultNotify)
        {
            if (this.Detached)
            {
                throw new ProxyDetachedException("GetProxy() was called after the proxy has been dettached.");
            }

            // The new proxy keeps the same connector and registers its own handlers on
            // newProxyTaskQueue. Releasing one proxy does not detach the other.
            return new ServerConnectorControlProxy(newProxyTaskQueue, this, reqireConnectionFaultNotify);
        }

        /// <summary>
        /// If this runs on an already detached proxy, it throws instead of detaching a second time.
        /// </summary>
        protected virtual void ReleaseTasks(ITask task)
        {
            if (this.Detached)
            {
                throw new ProxyDetachedException("GetProxy() was called after the proxy has been dettached.");
            }

            this.DoDetach();
        }
    }
}
