namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;
    using JaldeMex.Alarm.Server.Model.Interfaces;

    /// <summary>
    /// Deals with the creation of data access objects specific to a particular server connector.
    /// </summary>
    internal class ServerConnectorDataAccessFactory : IDisposable
    {
        #region Instance Fields

        private readonly int _granuleRowLimit;
        private bool _disposed;
        private readonly TaskQueuePool _taskQueuePool;
        private readonly IServerConnector _serverConnector;
        private readonly IAlarmSummarySubscriptionFactory _alarmSummarySubscriptionFactory;

        #endregion

        #region Instance Properties

        /// <summary>
        /// Gets or sets the default locale of data access objects created by this factory
        /// </summary>
        public int DefaultLocaleId { get; set; }

        #endregion

        #region Private Instance Properties

        /// <summary>
        /// Gets the unique identifier of this factory
        /// </summary>
        private string Identifier
        {
            // The identifier comes from the connector on every read, so two factories built on the
            // same connector report the same identifier.
            get { return _serverConnector.Identifier; }
        }

        #endregion

        #region Instance Constructors / Destructors / Clean-up Operations

        /// <summary>
        /// Constructs a new instance of the ServerConnectorDataAccessFactory class
        /// </summary>
        /// <param name="serverConnector">The server connector with which the factory should be associated</param>
        /// <param name="taskManager">The task manager which the factory will use to create it's own task queue pool</param>
        /// <param name="alarmSummarySubscriptionFactory">The unified alarm summary subscription factory to use</param>
        /// <param name="userName">used to create the queue name </param>
        /// <param name="granuleRowLimit">The maximum number of rows to retrieve via individual data access calls on the ISAM</param>
        public ServerConnectorDataAccessFactory(IServerConnector serverConnector, ITaskManager taskManager,
            IAlarmSummarySubscriptionFactory alarmSummarySubscriptionFactory, string userName, int granuleRowLimit)
        {
            _serverConnector = serverConnector;
            // The pool name joins user, cluster and server, e.g. "op:ClusterA:Srv1:DAFactoryPool",
            // so each user and server pair gets its own named pool.
            var name = string.Format("{0}:{1}:{2}:DAFactoryPool", userName, serverConnector.ClusterName, serverConnector.ServerName);
            _taskQueuePool = new TaskQueuePool(name, taskManager);
            _alarmSummarySubscriptionFactory = alarmSummarySubscriptionFactory;
            _granuleRowLimit = granuleRowLimit;
            // A locale of zero is the default until a caller sets DefaultLocaleId; only data
            // access objects created after the change pick up a new value.
            DefaultLocaleId = 0;
        }

        /// <summary>
        /// Releases resources held by this factory when it is finalized
        /// </summary>
        ~ServerConnectorDataAccessFactory()
        {
            // The finalizer passes false, and Dispose(bool) does nothing in that case, so the task
            // queue pool is released only through an explicit Dispose.
            Dispose(false);
        }

        /// <summary>
        /// Called to release resources held by this factory
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Instance Method

        /// <summary>
        /// Creates a subscription with the specified filter. Does NOT apply the filter so you need to call SetFilter on the subscription to make it do something.
        /// </summary>
        /// <param name="filter">The filter to set on this subscription</param>
        /// <param name="handle">A unique handle assigned by the API.</param>
        /// <returns>the new subscription</returns>
        public virtual ISubscription CreateSubscription(IAlarmFilter filter, int handle)
        {
            // Public subscriptions always go through the data access path: no equipment filter and
            // only the connector's single alarm tag cache.
            return CreateSubscription(filter, null, handle, true);
        }

        private ISubscription CreateSubscription(IAlarmFilter filter, string equipment, int handle, bool isDataAccess)
        {
            ISubscription retval = null;
            DataAccessFilterEngine engine = new DataAccessFilterEngine();
            // The filter is validated before any queue is taken, so a rejected filter uses no
            // queue from the pool and yields null instead of throwing.
            AlarmError error = engine.TrySetFilter(filter, isDataAccess);

            if (error == AlarmError.None)
            {
                // Data access subscriptions read the single alarm tag cache, while count
                // subscriptions read every cache in priority order.
                retval = new FilteredSubscriptionProxy(filter, engine, _taskQueuePool.GetNextQueue(),
                    isDataAccess ? new IFilteredAlarmTagCache[] { _serverConnector.AlarmTagCache } : _serverConnector.AlarmTagCachesByPriority, equipment, handle, isDataAccess);
            }
            else
            {
                Logger.Write("Exception", "An error occurred creating a subscription with filter {0}. Error was {1}.", 0, TraceEventType.Error, "AlarmServerComms", (filter == null) ? "<null>" : filter.ToString(), error.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Creates the appropriate data access object with the specified filter.
        /// </summary>
        /// <param name="alarmFilter">The filter to set on this subscription</param>
        /// <param name="handle">A unique handle assigned by the API.</param>
        /// <returns>the new data access</returns>
        public virtual IDataAccess CreateDataAccess(IAlarmFilter alarmFilter, int handle)
        {
            // create the data access
            IDataAccess dataAccess = null;
            try
            {
                switch (alarmFilter.Type)
                {
                    case FilterType.Current:
                    case FilterType.Archive:
                    case FilterType.Configuration:
                    case FilterType.Quality:
                    case FilterType.Reliability:
                    case FilterType.Severity:
                    case FilterType.Indicator:
                    case FilterType.SoeCurrent:
                    case FilterType.SoeArchive:
                        {
                            // Here a null subscription is only logged, and the method returns null
                            // instead of throwing, so callers must check the result.
                            ISubscription subscription = CreateSubscription(alarmFilter, handle);
                            if (subscription != null)
                            {
                                dataAccess = new SubscribedDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, alarmFilter, subscription, handle);
                            }
                            else
                            {
                                Logger.Write("Error", "Could not create data access for filter {0}.", 0, TraceEventType.Warning, "AlarmServerComms", alarmFilter.ToString());
                            }
                        }
                        break;
                    case FilterType.Summary:
                    case FilterType.SummaryArchive:
                        // Summary data access always puts new entries and snapshots at the top,
                        // updates by index, and uses no refresh cache filter.
                        dataAccess = new SummaryDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, alarmFilter, DefaultLocaleId, CreateQueryBuilder(alarmFilter.Type), _alarmSummarySubscriptionFactory.GetSubscription(), null, CacheUpdateMode.ByIndex, CacheInsertPositions.NewEntryAtTop | CacheInsertPositions.SnapshotAtTop, handle);
                        break;
                    case FilterType.SoeArchiveKey:
                    case FilterType.SoeCurrentKey:
                        {
                            DataAccessQueryBuilder queryBuilder = CreateQueryBuilder(alarmFilter.Type);
                            // SOE key lookups read the event file table and key on timestamp and
                            // date, fetching at most the granule row limit per call.
                            dataAccess = new HistoricKeyDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, alarmFilter, DefaultLocaleId, queryBuilder, handle,
                            "CDBEventFile", AlarmFields.TimeStamp | AlarmFields.Date, _granuleRowLimit);
                        }
                        break;
                    case FilterType.SummaryArchiveKey:
                        {
                            DataAccessQueryBuilder queryBuilder = CreateQueryBuilder(alarmFilter.Type);
                            // Archive summary key lookups use the same timestamp and date key as
                            // SOE, but read the alarm summary file table.
                            dataAccess = new HistoricKeyDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, alarmFilter, DefaultLocaleId, queryBuilder, handle,
                            "CDBAlarmSummaryFile", AlarmFields.TimeStamp | AlarmFields.Date, _granuleRowLimit);
                        }
                        break;
                    case FilterType.Previous:
                        dataAccess = new PreviousDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, alarmFilter, handle);
                        break;
                    // Any filter type not listed above gets a plain query-based DataAccess built
                    // with the default query builder.
                    default:
                        {
                            DataAccessQueryBuilder queryBuilder = CreateQueryBuilder(alarmFilter.Type);
                            dataAccess = new DataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, alarmFilter, DefaultLocaleId, queryBuilder, handle);
                        }
                        break;
                }
            }
            catch (ObjectDisposedException ex)
            {
                // If the queue pool has already been disposed, this is logged as a warning and the
                // method returns null.
                Logger.Write("Exception", "An error occurred creating the queue for data access", 0, TraceEventType.Warning, "AlarmServerComms", ex.ToString());
            }
            return dataAccess;
        }

        /// <summary>
        /// Creates the appropriate type updated data access object with the specified filter.
        /// </summary>
        /// <param name="alarmFilter">The filter to set on this subscription</param>
        /// <param name="refreshCacheFilterFactory">For evaluating event eligibility at refresh</param>
        /// <param name="updateMode">for specifying the manner in which cache entries are updated. An instance of CacheUpdateMode.</param>
        /// <param name="insertPositions">for specifying where new entries are normally placed; at the top or the bottom of the cache. A bit-mask of values such as CacheUpdateMode.ByIndex | CacheInsertPositions.NewEntryAtBottom.</param>
        /// <returns>the new data access</returns>
        public virtual IDataAccess CreateDataAccess(IAlarmFilter alarmFilter, IRefreshCacheFilterFactory refreshCacheFilterFactory,
            CacheUpdateMode updateMode, CacheInsertPositions insertPositions)
        {
            // create the data access
            IDataAccess dataAccess = null;
            try
            {
                switch (alarmFilter.Type)
                {
                    case FilterType.Soe:
                    case FilterType.SoeConfiguration:
                        // A handle of -1 marks data access created through this overload, which
                        // takes no handle from the API.
                        dataAccess = new SoeDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, alarmFilter, DefaultLocaleId, CreateQueryBuilder(alarmFilter.Type), -1);
                        break;

                    // summary
                    case FilterType.Summary:
                    case FilterType.SummaryArchive:
                        dataAccess = new SummaryDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, alarmFilter, DefaultLocaleId, CreateQueryBuilder(alarmFilter.Type),
                            _alarmSummarySubscriptionFactory.GetSubscription(), refreshCacheFilterFactory, updateMode, insertPositions, -1);
                        break;

                    // Only SOE and summary types are supported here; any other type is logged as
                    // an error and null is returned.
                    default:
                        Logger.Write("Error", "No UpdatedDataAccess for filter type " + alarmFilter.Type.ToString(), 0, TraceEventType.Error, "AlarmServerComms");
                        break;
                }
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Write("Exception", "An error occurred creating the queue for data access", 0, TraceEventType.Error, "AlarmServerComms", ex.ToString());
            }
            return dataAccess;
        }



        /// <summary>
        /// Creates the appropriate paged data access object
        /// </summary>
        /// <param name="filterType">the type of FilterType to create a paged data access object for</param>
        /// <param name="updateMode">for specifying the manner in which cache entries are updated. An instance of CacheUpdateMode.</param>
        /// <param name="insertPositions">for specifying where new entries are normally placed; at the top or the bottom of the cache. A bit-mask of values such as CacheUpdateMode.ByIndex | CacheInsertPositions.NewEntryAtBottom.</param>
        /// <param name="handle">A unique handle obtained from the Alarm API.</param>
        /// <returns>the new paged data access</returns>
        public virtual IPagedDataAccess CreatePagedDataAccess(FilterType filterType, CacheUpdateMode updateMode, CacheInsertPositions insertPositions, int handle)
        {
            // Only Summary accepts an update mode; for any other filter type a mode other than
            // None makes the method return null before any queue is taken.
            if (filterType != FilterType.Summary)
            {
                if (updateMode != CacheUpdateMode.None)
                {
                    return null;
                }
            }
            switch (filterType)
            {
                case FilterType.Soe:
                case FilterType.SoeConfiguration:
                    return new SoePagedDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, handle);
                case FilterType.SoeArchiveTemplate:
                case FilterType.SoeCurrentTemplate:
                    return new ArchiveKeyDetailsPagedDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, handle);
                case FilterType.SummaryArchive:
                    return new ArchivePagedDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, handle);
                case FilterType.Summary:
                    return new SummaryPagedDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, updateMode, insertPositions, handle);
                default:
                    // Any type not matched above falls back to configuration paging.
                    return new ConfigPagedDataAccess(_taskQueuePool.GetNextQueue(), _serverConnector, handle);
            }
        }

        #endregion Instance Method

        #region Instance Methods

        /// <summary>
        /// Called to release resources held by this factory
        /// </summary>
        /// <param name="disposing">Indicates whether this object is being disposed</param>
        private void Dispose(bool disposing)
        {
            // _disposed is set only when disposing is true, so a finalizer call leaves the object
            // still able to be disposed.
            if (!_disposed)
            {
                if (disposing)
                {
                    _taskQueuePool.Dispose();
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Creates a data access query builder based on filter type
        /// </summary>
        public DataAccessQueryBuilder CreateQueryBuilder(FilterType type)
        {
            switch (type)
            {
                case FilterType.SoeArchiveKey:
                case FilterType.SoeCurrentKey:
                    // Every builder is given the connector's cluster name, so queries are scoped
                    // to that cluster.
                    return new SoeKeyDataAccessQueryBuilder() { ClusterName = _serverConnector.ClusterName };
                case FilterType.SummaryArchiveKey:
                    return new SummaryKeyDataAccessQueryBuilder() {ClusterName = _serverConnector.ClusterName };
                default:
                    return new DataAccessQueryBuilder() {ClusterName = _serverConnector.ClusterName };
            }
        }

        /// <summary>
        /// Creates a new IDataCount
        /// </summary>
        /// <param name="filter">The IAlarmFilter to control the dataccess.  This will be used in a subscription. Can be null.</param>
        /// <param name="countType">The type of count</param>
        /// <param name="equipment">The equipment to filter on.  Specify null to not filter by equipment.</param>
        /// <param name="handle">A unique handle assigned by the API.</param>
        public IDataCount CreateDataCount(IAlarmFilter filter, AlarmCountType countType, string equipment, int handle)
        {
            // The queue is taken before the subscription is created, so a failed subscription
            // still moves the pool's rotation forward.
            ITaskQueue queue = _taskQueuePool.GetNextQueue();
            // Count subscriptions pass isDataAccess false, so they use the caches by priority and
            // may filter by equipment.
            ISubscription subscription = CreateSubscription(filter, equipment, handle, false);
            if (subscription != null && queue != null)
            {
                switch (countType)
                {
                    // The highest priority counts
                    case AlarmCountType.HighestPriorityUnAckUnShelvedCurrentAlarm:
                    case AlarmCountType.HighestPriorityUnAckUnShelvedUnAckedRtnCount:
                    case AlarmCountType.HighestPriorityUnAckUnShelvedRtnUnAckedCount:
                    case AlarmCountType.HighestPriorityUnAckUnShelvedAlarmCount:
                        return new HighestPriorityUnackAlarmCount(queue, subscription, _serverConnector);

                    // The highest priority counts but needs to consider the scada indicator
                    case AlarmCountType.HighestPriorityUnAckUnShelvedCurrentAlarmOnIndicator:
                    case AlarmCountType.HighestPriorityUnAckUnShelvedUnAckedRtnCountOnIndicator:
                    case AlarmCountType.HighestPriorityUnAckUnShelvedRtnUnAckedCountOnIndicator:
                        return new HighestPriorityUnackAlarmCountOnIndicator(queue, subscription, _serverConnector);

                    // Defaults to general alarm count
                    default:
                        return new AlarmCount(queue, subscription, _serverConnector);
                }
            }

            // A null filter is logged as "<null>" so the log call does not throw on
            // filter.ToString().
            Logger.Write("Exception", "Failed to create data count for filter {0}", 0, TraceEventType.Warning, "AlarmServerComms", (filter == null) ? "<null>" : filter.ToString());
            return null;
        }
        #endregion
    }
}
