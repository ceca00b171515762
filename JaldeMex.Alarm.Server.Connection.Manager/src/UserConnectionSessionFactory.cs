#region Using directives

using System.Collections;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;
using Torleren.Platform.Logging;
#endregion

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    #region User Connection Session Factory

    /// <summary>
    ///     Factory for UserConnectionSessions
    /// </summary>
    public class UserConnectionSessionFactory : IUserConnectionSessionFactory
    {
        #region Fields

        /// <summary>
        /// All fields are set once in the constructor and shared by every session this factory
        /// creates.
        /// </summary>
        private readonly ITaskManager _blockingTaskManager;
        private readonly ITaskManager _nonBlockingTaskManager;
        private readonly IAlarmSubscriptionFactory _alarmSubscriptionFactory;
        private readonly IAlarmSummarySubscriptionFactory _alarmSummarySubscriptionFactory;
        /// <summary>
        /// This holds the concrete TranslationTableCache type rather than an interface, so callers
        /// must supply that class.
        /// </summary>
        private readonly TranslationTableCache _translationTableCache;
        private readonly IAlarmTagCacheFactory _alarmTagCacheFactory;
        private readonly string _clusterName;
        private readonly string _serverName;
        private readonly ISession _redundantServerSession;
        private readonly IDBServerStatusMonitor _dbServerStatusMonitor;
        private readonly IUserCommandHost _commandHost;
        private readonly IAlarmCommandProcessor _commandProcessor;
        private readonly int _granuleRowLimit;

        #endregion

        #region Construction

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="blockingTaskManager">A task manager performing potentially blocking tasks</param>
        /// <param name="nonBlockingTaskManager">A task manager performing non blocking tasks only</param>
        /// <param name="alarmTagCacheFactory">A factory creating alarm tag caches</param>
        /// <param name="alarmSubscriptionFactory">A factory creating alarm subscriptions</param>
        /// <param name="alarmSummarySubscriptionFactory">A factory creating alarm summary subscriptions</param>
        /// <param name="translationTableCache">A cache of alarm translation tables</param>
        /// <param name="clusterName">The cluster name</param>
        /// <param name="serverName">The current server name</param>
        /// <param name="redundantServerSession">The redundant server session</param>
        /// <param name="dbServerStatusMonitor">The DB Server Status Monitor</param>
        /// <param name="commandHost">The command host</param>
        /// <param name="commandProcessor">The command processor</param>
        /// <param name="granuleRowLimit">The maximum number of rows to be returned per data access</param>
        public UserConnectionSessionFactory(ITaskManager blockingTaskManager,
            ITaskManager nonBlockingTaskManager,
            IAlarmTagCacheFactory alarmTagCacheFactory,
            IAlarmSubscriptionFactory alarmSubscriptionFactory,
            IAlarmSummarySubscriptionFactory alarmSummarySubscriptionFactory,
            TranslationTableCache translationTableCache,
            string clusterName,
            string serverName,
            ISession redundantServerSession,
            IDBServerStatusMonitor dbServerStatusMonitor,
            IUserCommandHost commandHost,
            IAlarmCommandProcessor commandProcessor,
            int granuleRowLimit)
        {
            // No argument is checked here, so a null dependency only surfaces when a session uses
            // it.
            _blockingTaskManager = blockingTaskManager;
            _nonBlockingTaskManager = nonBlockingTaskManager;
            _alarmTagCacheFactory = alarmTagCacheFactory;
            _alarmSubscriptionFactory = alarmSubscriptionFactory;
            _alarmSummarySubscriptionFactory = alarmSummarySubscriptionFactory;
            _translationTableCache = translationTableCache;
            _clusterName = clusterName;
            _serverName = serverName;
            _redundantServerSession = redundantServerSession;
            _dbServerStatusMonitor = dbServerStatusMonitor;
            _commandHost = commandHost;
            _commandProcessor = commandProcessor;
            _granuleRowLimit = granuleRowLimit;
        }

        #endregion

        #region Methods

        #region IUserConnectionSessionFactory Members 

        /// <summary>
        /// The cluster name, server name and shared services come from the factory, while the
        /// credential, client handle, user and area bits are supplied for each session.
        /// </summary>
        public IUserConnectionSession CreateSession(IDBCredential credential, short hClient, TorlerenUser user, BitArray areaBitArray)
        {
            return new UserConnectionSession(credential,
                                             _blockingTaskManager, _nonBlockingTaskManager,_alarmTagCacheFactory,
                                             _alarmSubscriptionFactory,_alarmSummarySubscriptionFactory,
                                             hClient,_translationTableCache, _clusterName, _serverName, user, areaBitArray, 
                                             _redundantServerSession, _dbServerStatusMonitor, _commandHost, _commandProcessor, _granuleRowLimit);
        }

        #endregion
        
        #endregion
    }

    #endregion
}
