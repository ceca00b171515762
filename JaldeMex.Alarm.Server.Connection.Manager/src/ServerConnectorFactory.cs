/*
 * Builds server connectors and their control proxies from one set of shared dependencies captured
 * at construction, so connectors differ only in the cluster and server names passed to Create. The
 * assembly attributes below make this assembly's internal types visible to the unit test assembly
 * and to the ThriftClient assembly.
 */
#region Using directives

using System;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using JaldeMex.Alarm.Server.Model.Interfaces;
using System.Runtime.CompilerServices;
using JaldeMex.Alarm.Common;

[assembly: InternalsVisibleTo("MELSALIO.Alarm.Server.UnitTest", AllInternalsVisible = true)]
[assembly: InternalsVisibleTo("ThriftClient")]
#endregion

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    #region Server connector factory

    /// <summary>
    ///     A factory to support the creation of a connector
    /// </summary>
    internal class ServerConnectorFactory : IServerConnectorFactory
    {
        #region Private fields

        /// <summary>
        /// Captured once and passed unchanged to every connector from Create, so all connectors
        /// share the same task managers, caches, session, status monitor and command handling.
        /// </summary>
        private readonly ITaskManager _blockingTaskManager;
        private readonly ITaskManager _nonBlockingTaskManager;
        private readonly string _userName;
        private readonly IClientSubscription _clientSubscription;
        private readonly IAlarmSummarySubscriptionFactory _alarmSummarySubscriptionFactory;
        private readonly ITranslationTableCache _translationTableCache;
        private readonly ISession _redundServerSession;
        private readonly IDBServerStatusMonitor _dbServerStatusMonitor;
        private readonly TorlerenUser _user;
        private readonly IUserCommandHost _commandHost;
        private readonly IAlarmCommandProcessor _commandProcessor;
        /// <summary>
        /// Passed to each connector as the maximum number of rows per data access; it is not
        /// range-checked here, so zero or negative values go through as given.
        /// </summary>
        private readonly int _granuleRowLimit;
        
        #endregion

        #region Construction

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="userName">The user name</param>
        /// <param name="blockingTaskManager"> A task manager performing potentially blocking tasks</param>
        /// <param name="nonBlockingTaskManager"> A task manager performing non blocking tasks only</param>
        /// <param name="clientSubscription">The client subscription</param>
        /// <param name="alarmSummarySubscriptionFactory">A factory creating alarm summary subscriptions</param>
        /// <param name="translationTableCache">A cache of alarm translation tables</param>
        /// <param name="redundServerSession">The redundant server session</param>
        /// <param name="dbServerStatusMonitor">database server status monitor</param>
        /// <param name="user">torleren user</param>
        /// <param name="commandHost">The command host</param>
        /// <param name="commandProcessor">The command processor</param>
        /// <param name="granuleRowLimit">The maximum number of rows to be returned per data access</param>
        public ServerConnectorFactory(string userName,
                                      ITaskManager blockingTaskManager,
                                      ITaskManager nonBlockingTaskManager,
                                      IClientSubscription clientSubscription,
                                      IAlarmSummarySubscriptionFactory alarmSummarySubscriptionFactory,
                                      ITranslationTableCache translationTableCache,
                                      ISession redundServerSession,
                                      IDBServerStatusMonitor dbServerStatusMonitor,
                                      TorlerenUser user,
                                      IUserCommandHost commandHost,
                                      IAlarmCommandProcessor commandProcessor,
                                      int granuleRowLimit)
        {
            // Only the two task managers are required. Every other dependency, including userName
            // and user, is stored as given and may be null, in which case the failure surfaces
            // only where a connector uses it.
            if ((blockingTaskManager == null) || (nonBlockingTaskManager == null))
            {
                throw new System.ArgumentNullException();
            }
            
            _blockingTaskManager = blockingTaskManager;
            _nonBlockingTaskManager = nonBlockingTaskManager;
            _userName = userName;
            _clientSubscription = clientSubscription;
            _alarmSummarySubscriptionFactory = alarmSummarySubscriptionFactory;
            _translationTableCache = translationTableCache;
            _redundServerSession = redundServerSession;
            _dbServerStatusMonitor = dbServerStatusMonitor;
            _user = user;
            _commandHost = commandHost;
            _commandProcessor = commandProcessor;
            _granuleRowLimit = granuleRowLimit;
        }
        #endregion
        
        #region Methods

        #region IServerConnectorFactory Members 

        /// <summary>
        /// Returns a new connector on every call and caches nothing, so two calls with the same
        /// names give two independent connectors sharing the same dependencies. Being virtual, it
        /// can be overridden to return a different connector.
        /// </summary>
        public virtual IServerConnector Create(string clusterName, string serverName)
        {
            return new ServerConnector(
                clusterName, serverName, _userName,_blockingTaskManager,_nonBlockingTaskManager,_clientSubscription,
                _alarmSummarySubscriptionFactory,_translationTableCache, _redundServerSession, _dbServerStatusMonitor, 
                _user, _commandHost, _commandProcessor, _granuleRowLimit);
        }
        
        /// <summary>
        /// The connector is required; proxyTaskQueue is not checked here and is handed to the proxy
        /// as given.
        /// </summary>
        public virtual IServerConnectorControlProxy CreateControlProxy(ITaskQueue proxyTaskQueue,
                                                                         IServerConnector connector)
        {
            if (connector == null)
            {
                throw new ArgumentNullException("connector");
            }
            return new ServerConnectorControlProxy(proxyTaskQueue, connector);
        }

        #endregion
        
        #endregion
    }
    #endregion
}
