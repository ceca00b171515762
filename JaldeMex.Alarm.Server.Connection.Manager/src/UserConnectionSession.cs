/*
 * Holds one user's session with the alarm server. The constructor builds a tag cache for the
 * user's culture, a client subscription, an event cache and a connector factory. Most public calls
 * return a task created on the session's own queue. Its enumerator yields sub-tasks from the
 * single server connector and copies their results into the parent task's Prop1; once the session
 * is released, the call returns null instead of a task. Initialize creates the connector for the
 * configured cluster and server names, then Connect and Disconnect toggle its connection and the
 * IsConnected flag. LogIn and LogOut keep a reference count that Release only reports on. Release
 * tears everything down once and clears _isValid, so every later step exits early.
 */
using System;
using System.Data;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Diagnostics;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Validity is kept in the inherited _isValid flag. Task bodies re-check it after each yield,
    /// because Release may run on the same queue between two steps of another task.
    /// </summary>
    internal sealed class UserConnectionSession : BaseReleasable, IUserConnectionSession, IServerUserConnectionSession
    {
        /// <summary>
        /// This is the number of LogIn calls minus LogOut calls that ran while the session was
        /// valid. It is changed only inside tasks created on _taskQueue and is read only by
        /// ReleaseTasks, which logs an error when it is still above zero.
        /// </summary>
        private int _refCount;
        /// <summary>
        /// This is the single connector proxy for _clusterName and _serverName. It is null until
        /// AddConnectorTasks creates it and null again after RemoveConnectorTasks or ReleaseTasks,
        /// so every use checks it for null first.
        /// </summary>
        private IServerConnectorControlProxy _serverConnector;
        /// <summary>
        /// Almost every session task is created on this queue, and the filter copies and
        /// ConfigFilter objects built here are bound to it as well.
        /// </summary>
        private readonly ITaskQueue _taskQueue;
        private readonly IServerConnectorFactory _serverConnectorFactory;
        /// <summary>
        /// The factory is kept so ReleaseTagCache can later be called with the same Culture that
        /// CreateTagCache used in the constructor.
        /// </summary>
        private readonly IAlarmTagCacheFactory _alarmTagCacheFactory;
        /// <summary>
        /// This holds the callbacks registered through ConfigurationChanged. It is fired only at
        /// the end of UpdateConfigurationTasks.
        /// </summary>
        private readonly TaskEvent<ConfigurationChangedEventArgs> _configurationChanged;
        /// <summary>
        /// The field is set to null by ReleaseTasks after its release has been enqueued.
        /// </summary>
        private IEventCache _eventCache;
        /// <summary>
        /// The field is cleared by ReleaseTasks only after its release task has finished.
        /// </summary>
        private IClientSubscription _clientSubscription;
        /// <summary>
        /// The cluster name is used both to create the connector and to pick which configured
        /// cluster entry InitializeTasks acts on.
        /// </summary>
        private readonly string _clusterName;
        /// <summary>
        /// The server name is matched against each server entry of the session's cluster in
        /// InitializeTasks and is passed to the factory's Create.
        /// </summary>
        private readonly string _serverName;
        /// <summary>
        /// This cache is created per culture and handed to the client subscription. ReleaseTasks
        /// gives it back to the factory by Culture rather than by reference.
        /// </summary>
        private IUnfilteredAlarmTagCache _unfilteredAlarmTagCache;

        /// <summary>
        /// Only the credential is checked, and a null credential throws ArgumentNullException
        /// before any member is set. The other arguments are used as given, and the order of the
        /// steps matters because later members are built from earlier ones.
        /// </summary>
        internal UserConnectionSession(IDBCredential userCredential, 
                                       ITaskManager         blockingTaskManager,
                                       ITaskManager         nonBlockingTaskManager,
                                       IAlarmTagCacheFactory alarmTagCacheFactory,
                                       IAlarmSubscriptionFactory alarmSubscriptionFactory,
                                       IAlarmSummarySubscriptionFactory alarmSummarySubscriptionFactory,
                                       Int16                hClient,
                                       ITranslationTableCache translationTableCache,
                                       string               clusterName,
                                       string               serverName,
                                       TorlerenUser user,
                                       BitArray             areaBitArray,
                                       ISession             redundantServerSession,
                                       IDBServerStatusMonitor dbServerStatusMonitor,
                                       IUserCommandHost commandHost,
                                       IAlarmCommandProcessor commandProcessor,
                                       int                  granuleRowLimit)
            : base(true)
        {
            if (userCredential == null)
            {
                throw new ArgumentNullException("userCredential");
            }

            UserCredential = userCredential;

            Client = hClient;
            User = user;
            // Culture is built from the user's locale id and also keys the tag cache. It must stay
            // the same until ReleaseTasks passes it back to ReleaseTagCache.
            Culture = new CultureInfo(user.LocaleId);
            IsConnected = false;
            // The session queue comes from the non-blocking manager; the blocking manager is only
            // handed on to the connector factory.
            _taskQueue = nonBlockingTaskManager.CreateQueue("UserConnectionSession");
            _alarmTagCacheFactory = alarmTagCacheFactory;
            // The cache must exist before the client subscription on the next line is built,
            // because the subscription receives it.
            _unfilteredAlarmTagCache = _alarmTagCacheFactory.CreateTagCache(Culture);
            // The subscription gets its own queue, named from this object's ToString followed by
            // ClientSubscription, together with the area bits that limit what it subscribes to.
            _clientSubscription = new ClientSubscription(nonBlockingTaskManager.CreateQueue(String.Format("{0} {1}", this, "ClientSubscription")),
                _unfilteredAlarmTagCache, alarmSubscriptionFactory, areaBitArray);
            // The factory receives the client subscription, user and command objects, so every
            // connector it later builds shares them. It builds nothing until AddConnectorTasks
            // asks for a connector.
            _serverConnectorFactory = new ServerConnectorFactory(UserCredential.UserName, blockingTaskManager, nonBlockingTaskManager, _clientSubscription, alarmSummarySubscriptionFactory, translationTableCache, redundantServerSession, dbServerStatusMonitor, this.User, commandHost, commandProcessor, granuleRowLimit);
            _configurationChanged = new TaskEvent<ConfigurationChangedEventArgs>();
	        // The event cache queue name falls back to Guest when the credential has no user name.
	        _eventCache = new EventCache(this, nonBlockingTaskManager.CreateQueue("EventCache_" + (userCredential.UserName ?? "Guest")));
            _clusterName = clusterName;
            _serverName = serverName;

            // Surveillance logging
            //
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("UserConnectionSession.UserConnectionSession"));
        }

        #region Properties

        /// <summary>
        /// This is true after a ConnectionTasks connect step completes and false after a
        /// disconnect; RemoveConnectorTasks also resets it. While it is true, AddConnectorTasks
        /// will not create a connector.
        /// </summary>
        private bool IsConnected { get; set; }

        public IDBCredential UserCredential { get; private set; }

        public TorlerenUser User { get; private set; }

        public Int16 Client { get; private set; }

        /// <summary>
        /// The value is fixed at false for this session type.
        /// </summary>
        public bool IsClient 
        { 
            get
            {
                return false;
            }
        }

        public string UserLocation { get; private set; }

        /// <summary>
        /// Guest status is decided by the credential's runtime type, not by the user name that
        /// names the event-cache queue.
        /// </summary>
        public bool IsGuestUserSession
        {
            get { return this.UserCredential is GuestDBCredential; }
        }

        /// <summary>
        /// Callers get only the registration side of the event; firing it stays inside
        /// UpdateConfigurationTasks.
        /// </summary>
        public IRegisterTaskCallback<ConfigurationChangedEventArgs> ConfigurationChanged
        {
            get { return _configurationChanged; }
        }

        /// <summary>
        /// The value is read from User on every call, so it tracks the same user object that
        /// Culture was built from.
        /// </summary>
        public int LocaleId
        {
            get { return User.LocaleId; }
        }

        public CultureInfo Culture { get; private set; }

        /// <summary>
        /// The value is set by InitializeTasks and UpdateConfigurationTasks, possibly to null, and
        /// cleared by ReleaseTasks.
        /// </summary>
        public IAlarmModelConfiguration Configuration { get; private set; }

        /// <summary>
        /// Returns the current proxy or null, so callers see null before initialisation and after
        /// removal or release.
        /// </summary>
        public IServerConnectorControlProxy Connector
        {
            get
            {
                return this._serverConnector;
            }
        }

        #endregion

        /// <summary>
        /// The task starts with -1 as its result and keeps it if the session is already released.
        /// Otherwise it returns the new reference count, so the first LogIn yields 1.
        /// </summary>
        public ITask<int> LogIn(TorlerenUser user, Int16 hClient, bool isClient, string sUserLocation)
        {
            Task<int> task = new Task<int>(-1, this._taskQueue, t =>
                {
	                if (!_isValid)
	                {
	                    return;
	                }
	                if (!String.IsNullOrEmpty(sUserLocation))
	                {
                        // Set up client location string if this is a real client
                        //
                        if (isClient)
                        {
                            // The Logged on event is enqueued without waiting for it, so the count
                            // below rises at once, whatever the event's outcome.
                            AddEvent(hClient, "@Logged on", sUserLocation).Enqueue();
                        }
	                }

	                _refCount++;
                    t.Prop1 = _refCount;
                });
            return task;
        }

        /// <summary>
        /// This mirrors LogIn as an iterative task, because it waits for the Logged off event to
        /// finish before lowering the count.
        /// </summary>
        public ITask<int> LogOut(Int16 hClient, bool isClient, string sUserLocation)
        {
			IterativeTask<int> task = new IterativeTask<int>(-1, this._taskQueue, t => this.LogoutTasks(t, hClient, isClient, sUserLocation));
			return task;
        }

        /// <summary>
        /// Only a client call with a non-empty location adds an event, but the count drops either
        /// way: two LogIns then one LogOut give Prop1 = 1. If the session is released while the
        /// event runs, the count is left alone and the result stays -1.
        /// </summary>
        private IEnumerator<ITask> LogoutTasks(IterativeTask<int> t, Int16 hClient, bool isClient, string sUserLocation)
        {
            if (!_isValid)
            {
                yield break;
            }
            if (!String.IsNullOrEmpty(sUserLocation))
            {
                // Remove client location string if this is a real client
                //
                if (isClient)
                { 
                    // Add event
                    //
                    yield return AddEvent(hClient, "@Logged off", sUserLocation);
					if (!_isValid)
					{
						yield break;
					}
                }
            }

            _refCount--;
			t.Prop1 = _refCount;
        }

        /// <summary>
        /// A handle of -1 is used when the caller supplies none.
        /// </summary>
        public ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter)
        {
            return CreateDataAccess(alarmFilter, -1);
        }

        /// <summary>
        /// This returns null rather than a task once released, so callers must check before
        /// enqueuing. alarmFilter must not be null, because its Type and row filters are read for
        /// the log line before the task is built.
        /// </summary>
        public ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter, int handle)
        {
            if (!_isValid)
            {
				return null;
			}

			// Surveillance logging
			//
			LoggingHelper.WriteLog(LoggingConstraint.Create(30,
				TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.CreateDataAccess"),
				FormatHelper.Create(" alarmFilter={0}:{1}", alarmFilter.Type, alarmFilter.RowFiltersAsString));

            IterativeTask<IDataAccess> task = new IterativeTask<IDataAccess>(this._taskQueue, t => this.CreateDataAccessTasks(alarmFilter, handle, t));
            return task;
        }

        /// <summary>
        /// This multi-cluster overload is not available on this session and throws
        /// NotSupportedException.
        /// </summary>
        public ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter, bool waitForAllClusters)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The flow matches the handle overload, but the refresh factory and the cache modes are
        /// passed on to the connector. The cast fits the parameter type of the helper overload.
        /// </summary>
        public ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter,
                                                   IRefreshCacheFilterFactory refreshCacheFilterFactory,
                                                   CacheUpdateMode updateMode,
                                                   CacheInsertPositions insertPositions)
        {
            if (!_isValid)
            {
                return null;
            }

			// Surveillance logging
			//
			LoggingHelper.WriteLog(LoggingConstraint.Create(30,
				TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.CreateDataAccess"),
				FormatHelper.Create(" alarmFilter={0}:{1}, updateMode={2}, insertPositions={3}", 
				alarmFilter.Type, alarmFilter.RowFiltersAsString, updateMode, insertPositions));

            IterativeTask<IDataAccess> task = new IterativeTask<IDataAccess>(this._taskQueue, t => this.CreateDataAccessTasks(alarmFilter,
                                            (ITask<IDataAccess>)t, refreshCacheFilterFactory, updateMode, insertPositions));
            return task;
        }

        public ITask<IList<IRedundancyConnectorStatusProxy>> CreateRedundancyConnectorStatusProxies(ITaskQueue taskQueue)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This overload without a handle throws; the overload below takes the handle and does the
        /// work.
        /// </summary>
        public ITask<IDataCount> CreateDataCount(IAlarmFilter alarmFilter, AlarmCountType countType, string equipment)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A null filter is allowed for the log line, but CreateDataCountTasks then ends without
        /// setting a result. equipment is logged as empty when null.
        /// </summary>
        public ITask<IDataCount> CreateDataCount(IAlarmFilter alarmFilter, AlarmCountType countType, string equipment, int handle)
        {
            if (!_isValid)
            {
                return null;
            }

			// Surveillance logging
			//
			LoggingHelper.WriteLog(LoggingConstraint.Create(30,
				TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.CreateDataCount"),
				alarmFilter != null ? FormatHelper.Create(" alarmFilter={0}:{1}, equipment={2}", 
				alarmFilter.Type, alarmFilter.RowFiltersAsString, equipment ?? String.Empty) :
				FormatHelper.Create(" alarmFilter=(null), equipment={0}", equipment ?? String.Empty));

            IterativeTask<IDataCount> task = new IterativeTask<IDataCount>(this._taskQueue, t => this.CreateDataCountTasks(alarmFilter, countType, equipment, handle, t));
            return task;
        }

        public ITask<IPagedDataAccess> CreatePagedDataAccess(IAlarmFilter alarmFilter, CacheUpdateMode updateMode, CacheInsertPositions insertPositions)
        {
            throw new NotSupportedException();
        }

        public ITask<IPagedDataAccess> CreatePagedDataAccessWithTimeout(IAlarmFilter alarmFilter, CacheUpdateMode updateMode,
                                            CacheInsertPositions insertPositions, int timeout)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No filter is copied here. Only the filter type, the modes and the handle go to the
        /// connector, which builds the paged access itself.
        /// </summary>
        public ITask<IPagedDataAccess> CreatePagedDataAccess(FilterType               filterType,
                                                            CacheUpdateMode           updateMode,
                                                            CacheInsertPositions      insertPositions,
                                                            int                       handle)
        {
            if (!_isValid)
            {
                return null;
            }

            IterativeTask<IPagedDataAccess> task = new IterativeTask<IPagedDataAccess>(this._taskQueue, t => this.CreatePagedDataAccessTasks(filterType,
                                                                        updateMode, insertPositions, handle, t));
            return task;
        }

        /// <summary>
        /// A handle of -1 is used when the caller supplies none.
        /// </summary>
        public ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter)
        {
            return CreateSubscription(alarmFilter, -1);
        }

        /// <summary>
        /// The returned task copies the filter before asking the connector for the subscription.
        /// </summary>
        public ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter, int handle)
        {
            if (!_isValid)
            {
                return null;
            }

			// Surveillance logging
			//
			LoggingHelper.WriteLog(LoggingConstraint.Create(30,
				TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.CreateSubscription"));

            IterativeTask<ISubscription> task = new IterativeTask<ISubscription>(this._taskQueue, t => this.CreateSubscriptionTasks(alarmFilter, handle, t));
            return task;
        }

        /// <summary>
        /// The query runs against the connector's tag cache, not against the unfiltered cache this
        /// session created.
        /// </summary>
        public ITask<IEnumerable<IAlarmRow>> QueryCache(IDataAccessFilterEngine filterEngine)
        {
            if (!_isValid)
            {
                return null;
            }

			// Surveillance logging
			//
			LoggingHelper.WriteLog(LoggingConstraint.Create(30,
				TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.QueryCache"));

            IterativeTask<IEnumerable<IAlarmRow>> task = new IterativeTask<IEnumerable<IAlarmRow>>(this._taskQueue, t => this.QueryCacheTasks(t, filterEngine));
            return task;
        }


        /// <summary>
        /// The result comes from the connector's tag cache, given the filter engine and the record
        /// to start after.
        /// </summary>
        public ITask<int> GetNextRecordNumberFromCache(IDataAccessFilterEngine filterEngine, int currentRecord)
        {
            if (!_isValid)
            {
                return null;
            }

			// Surveillance logging
			//
			LoggingHelper.WriteLog(LoggingConstraint.Create(30,
				TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetNextRecordNumberFromCache"));

            IterativeTask<int> task = new IterativeTask<int>(this._taskQueue, t => this.GetNextRecordNumberFromCacheTasks(t, filterEngine, currentRecord));
			return task;
        }

        /// <summary>
        /// Prop1 is set only after the cache task completes, so with no connector the result keeps
        /// the task's default value.
        /// </summary>
        private IEnumerator<ITask> GetNextRecordNumberFromCacheTasks(ITask<int> parentTask, IDataAccessFilterEngine filterEngine, int currentRecord)
        {
            if (!_isValid)
            {
                yield break;
            }

            // Surveillance logging
            //
            LoggingHelper.WriteLog(LoggingConstraint.Create(0,
                    TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetNextRecordNumberFromCacheTasks"));

            if (_serverConnector != null)
            {
                var getNextRecNoTask = _serverConnector.AlarmTagCache.GetNextRecordNumber(filterEngine, currentRecord);
                yield return getNextRecNoTask;

                parentTask.Prop1 = getNextRecNoTask.Prop1;
            }
        }

        /// <summary>
        /// Unlike GetRecordNumberByTag below, this overload takes no cluster and does not seed the
        /// result with -1.
        /// </summary>
        public ITask<int> GetRecordNumberByTagFromCache(string tag)
        {
            if (!_isValid)
            {
                return null;
            }

            IterativeTask<int> task = new IterativeTask<int>(this._taskQueue, t => this.GetRecordNumberByTagFromCacheTasks(t, tag));
            return task;
        }

        /// <summary>
        /// With no connector, the task ends without a result; otherwise it copies the record number
        /// the tag cache finds for the tag.
        /// </summary>
        private IEnumerator<ITask> GetRecordNumberByTagFromCacheTasks(ITask<int> parentTask, string tag)
        {
            if (!_isValid)
            {
                yield break;
            }

            // Surveillance logging
            //
            LoggingHelper.WriteLog(LoggingConstraint.Create(0,
                    TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetRecordNumberByTagFromCacheTasks"));
            if (_serverConnector != null)
            {
                var getRecNoTask = _serverConnector.AlarmTagCache.GetRecordNumberByTag(tag);
                yield return getRecNoTask;

                parentTask.Prop1 = getRecNoTask.Prop1;
            }
        }

        /// <summary>
        /// Prop1 starts as an empty sequence, so callers get an empty result rather than no value
        /// when there is no connector, the session is released mid-query or the query has no rows.
        /// </summary>
        private IEnumerator<ITask> QueryCacheTasks(ITask<IEnumerable<IAlarmRow>> parentTask, IDataAccessFilterEngine filterEngine)
        {
            if (!_isValid)
            {
                yield break;
            }

            parentTask.Prop1 = Enumerable.Empty<IAlarmRow>();

			// Surveillance logging
			//
			LoggingHelper.WriteLog(LoggingConstraint.Create(0,
				TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("UserConnectionSession.QueryCacheTasks"));
            if (_serverConnector != null)
            {
                var queryTask = _serverConnector.AlarmTagCache.Query(filterEngine, null, true);
                yield return queryTask;
				if (!_isValid)
				{
					yield break;
				}

                // Concatenate the results for each cluster
                //
                if (queryTask.Prop1.QueryResult != null)
                {
                    // Concat is deferred, so the connector's rows are read only when the caller
                    // enumerates the result.
                    parentTask.Prop1 = parentTask.Prop1.Concat(queryTask.Prop1.QueryResult);
                }
            }
        }

        /// <summary>
        /// The proxy is bound to the caller's queue while the creating task runs on the session
        /// queue. With no connector, the result stays unset.
        /// </summary>
        public ITask<IConnectionStatusProxy> CreateConnectionStatusProxy(ITaskQueue taskQueue)
        {
            Task<IConnectionStatusProxy> task = new Task<IConnectionStatusProxy>(this._taskQueue, t =>
                {
                    {
                        if (this._serverConnector != null)
                        {
                            t.Prop1 = new ConnectionStatusProxy(taskQueue, this, this._serverConnector);
                        }
                    }
                });
            return task;
        }

        #region IConnectionServicesMultipleClusters

        /// <summary>
        /// Both branches run ConnectionTasks with connect set to true; they differ only in the task
        /// type, a ForkJoinTask when waiting for all clusters and an IterativeTask through
        /// Connect(clusterName) otherwise.
        /// </summary>
        public ITask Connect(string clusterName, bool waitForAllClusters)
        {
            if (waitForAllClusters)
            {
                // This one is used by all clusters.
                ForkJoinTask task = new ForkJoinTask(this._taskQueue, t => this.ConnectionTasks(clusterName, true));
                return task;
            }
            else
            {
                // overloaded for single cluster
                return Connect(clusterName);
            }
        }
        #endregion

        #region IAlarmCommandExecution Members

        // This property is specific to Event Cache and is not applicable for DB connection
        public bool EventCachePreviousOptimizeMode
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The command runs as an iterative task on the session queue, and the task's status and
        /// value come from the connector.
        /// </summary>
        public ITask<CommandStatus, IConvertible> ExecuteCommand(IAlarmCommand command)
        {
            if (!_isValid)
            {
                return null;
            }

			IterativeTask<CommandStatus, IConvertible> task = new IterativeTask<CommandStatus, IConvertible>(this._taskQueue, t => this.ExecuteCommandTasks(command, t));
            return task;
        }

        /// <summary>
        /// The status defaults to Error. That status is reported when the session is released, when
        /// there is no connector, or when the filter targets other clusters, in which case the
        /// command is not sent. The filter is copied first, so the cluster check uses a snapshot
        /// that the caller cannot change.
        /// </summary>
        private IEnumerator<ITask> ExecuteCommandTasks(IAlarmCommand command, ITask<CommandStatus, IConvertible> task)
        {
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.Error;
                yield break;
            }

            IAlarmFilter alarmFilter = null;
            if (command.Filter != null)
            {
                var filterCopyTask = command.Filter.Copy(this._taskQueue);
                yield return filterCopyTask;
                if (!this._isValid)
                {
                    task.Prop1 = CommandStatus.Error;
                    yield break;
                }
                alarmFilter = filterCopyTask.Prop1;
            } 

            CommandStatus cs = CommandStatus.Error;

            if (_serverConnector != null)
            {
                bool success = true;

                // check if the key is for this cluster. If not then skip executing the command
                // this is also true if no configuration and 0 means command on any servers in the list
                if (alarmFilter != null)
                {
                    // Keys take precedence. If there are any, the command runs only when one key's
                    // Cluster equals the connector's cluster name; without keys, a non-empty
                    // cluster list must contain that name, and an empty or null list lets the
                    // command through. For example, keys for A and B run it on cluster B, while no
                    // keys and a list of only A skip it there.
                    if (alarmFilter.Keys != null && alarmFilter.Keys.Any())
                    {
                        success = alarmFilter.Keys.FirstOrDefault(row => row.Cluster == _serverConnector.ClusterName) != null;
                    }
                    else if (alarmFilter.ClusterNameList != null && alarmFilter.ClusterNameList.Count > 0 && !alarmFilter.ClusterNameList.Contains(_serverConnector.ClusterName))
                    {
                        success = false;
                    }
                }

                // execute only if the filter value contains the ServerName.
                if (success)
                {
                    // Both the status and the value returned with it are copied from the
                    // connector's task.
                    Torleren.Platform.Tasks.ITask<CommandStatus, IConvertible> commandTask = _serverConnector.Connection.ExecuteCommand(command);
                    yield return commandTask;
                    cs = commandTask.Prop1;
                    task.Prop2 = commandTask.Prop2;
                }
            }

			task.Prop1 = cs;
        }

        public ITask<CommandStatus, IConvertible> ExecuteCommand(IArchiveCommand command)
        {
            if (!_isValid)
            {
                return null;
            }

            IterativeTask<CommandStatus, IConvertible> task = new IterativeTask<CommandStatus, IConvertible>(this._taskQueue, t => this.ExecuteCommandTasks(command, t));
            return task;
        }

        /// <summary>
        /// An archive command has no cluster check and goes straight to the connector. Only the
        /// status is copied, so Prop2 is never set here.
        /// </summary>
        public IEnumerator<ITask> ExecuteCommandTasks(IArchiveCommand command, ITask<CommandStatus, IConvertible> task)
        {
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.Error;
                yield break;
            }

            CommandStatus cs = CommandStatus.Error;

            if (_serverConnector != null)
            {
                Torleren.Platform.Tasks.ITask<CommandStatus, IConvertible> clusterTask = _serverConnector.Connection.ExecuteCommand(command);
                yield return clusterTask;
                cs = clusterTask.Prop1;
            }

            task.Prop1 = cs;			
        }

        #endregion

        #region IConnectionServices

        /// <summary>
        /// clusterName is passed through unchanged to the connector's Connect; its default is null.
        /// </summary>
        public ITask Connect(string clusterName = null)
        {
            IterativeTask task = new IterativeTask(this._taskQueue, t => this.ConnectionTasks(clusterName, true));
            return task;
        }

        /// <summary>
        /// This is the disconnect path of ConnectionTasks, wrapped in a ForkJoinTask. It does
        /// nothing unless the session is valid, has a connector and is currently connected.
        /// </summary>
        public ITask Disconnect(string clusterName = null)
        {
            // This one is used by all clusters.
            ForkJoinTask task = new ForkJoinTask(this._taskQueue, t => this.ConnectionTasks(clusterName, false));
            return task;
        }

        public ITask Disconnect()
        {
            return Disconnect((string)null);
        }

        public ITask Connect()
        {
            return Connect((string)null);
        }
        #endregion

        #region IConfigurationServices

		/// <summary>
		/// There is no validity check here, because ReleaseTasks makes a second release a no-op.
		/// </summary>
		public override ITask Release()
        {
            return new IterativeTask(this._taskQueue, t=> this.ReleaseTasks(t));
        }

        /// <summary>
        /// The validity check happens inside InitializeTasks when it runs, not when the task is
        /// built.
        /// </summary>
        public ITask Initialize(IAlarmModelConfiguration configuration)
        {
            IterativeTask task = new IterativeTask(this._taskQueue, t => this.InitializeTasks(configuration));
            return task;
        }

        /// <summary>
        /// This returns null once released; otherwise the configuration is applied by
        /// UpdateConfigurationTasks on the session queue.
        /// </summary>
        public ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            if (!_isValid)
            {
                return null;
            }

			IterativeTask task = new IterativeTask(this._taskQueue, t => this.UpdateConfigurationTasks(configuration));
            return task;
        }

        /// <summary>
        /// The call goes straight to the client subscription and returns its task, so this work is
        /// not queued on the session queue.
        /// </summary>
        public ITask UpdateSubscriptions(BitArray areaBitArray)
        {
            if (!_isValid)
            {
                return null;
            }

            return _clientSubscription.SetActive(areaBitArray);
        }

        #endregion

        #region GetTag from Cache (issued when scrolling in Historical Scenario)

        /// <summary>
        /// The result starts as record -1 with the caller's queryId, so a caller can match the
        /// answer to its query even when no record is found.
        /// </summary>
        public ITask<GetNextRecordNumberArgs> GetNextRecordNumber(int currentRecord, FilterType type, string filterStr, string cluster, int queryId)
        {
            if (!_isValid)
            {
                return null;
            }

            GetNextRecordNumberArgs args = new GetNextRecordNumberArgs(-1, queryId);
            IterativeTask<GetNextRecordNumberArgs> task = new IterativeTask<GetNextRecordNumberArgs>(args, this._taskQueue,
                                                        t => this.GetNextRecordNumberTasks(t, currentRecord, type, filterStr, cluster, queryId));
            return task;
        }

        /// <summary>
        /// A temporary ConfigFilter is built from the filter text, ordered by record number
        /// ascending and asking only for RECNO. It is wrapped in a filter engine, and the
        /// connector's tag cache is asked for the record after currentRecord. The cluster argument
        /// appears only in the error log.
        /// </summary>
        private IEnumerator<ITask> GetNextRecordNumberTasks(ITask<GetNextRecordNumberArgs> getNextRecTask, int currentRecord,
                                                    FilterType type, string filterStr,
                                                    string cluster, int queryId)
        {
            if (!_isValid)
            {
                yield break;
            }
            // Issue Query for that cluster
            //
            if (_serverConnector != null)
            {
                string rowFilters = filterStr;

                // Note: some clients use order by recNo and some us -recNo but really they should all be asc.
                // So we hard-code asc for safety.
                string orderBy = "{RECNO," + SortingDirection.Asc.ToString("d") + "}";

                IAlarmFilter alarmFilter = new ConfigFilter(this._taskQueue);
                // All property changes go into one args object and are applied by a single
                // UpdateProperties task, which must finish before the filter is given to the
                // engine.
                FilterModifiedEventArgs args = FilterModifiedEventArgs.CreateBuilder(alarmFilter)
                                            .TypeCheckDefault(type)
                                            .RowFiltersCheckDefault(rowFilters)
                                            .FieldNamesCheckDefault("RECNO")
                                            .OrderbyKeysCheckDefault(orderBy)
                                            .Args;
                ITask updateTask = alarmFilter.UpdateProperties(args); 
                yield return updateTask;
                if (!this._isValid)
                {
                    yield break;
                }
                IDataAccessFilterEngine filterEngine = new DataAccessFilterEngine();
                // Setting Filter can throw AlarmModelException. That case is logged as a warning
                // and the result stays at record -1.
                try
                {
                    filterEngine.Filter = alarmFilter;
                }
                catch (AlarmModelException ex)
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerComms"),
                        LoggingHelper.FormattedMethodName("UserConnectionSession.GetNextRecordNumber"),
                        FormatHelper.Create("Error establishing filter engine: {0}", ex.AlarmError));
                    yield break;
                }

                var queryTask = _serverConnector.AlarmTagCache.GetNextRecordNumber(filterEngine, currentRecord);
                yield return queryTask;
                if (!this._isValid)
                {
                    yield break;
                }
                // A new args object is built so the found record travels with the same queryId the
                // call started with.
                getNextRecTask.Prop1 = new GetNextRecordNumberArgs(queryTask.Prop1, queryId);
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("UserConnectionSession.GetNextRecordNumber"), FormatHelper.Create("Cluster '{0}' not configured", cluster));
            }
        }

        #endregion

        #region GetTag By Record Number

        /// <summary>
        /// This returns null once released; the lookup itself builds a one-row key filter in
        /// GetTagByRecordNumberTasks.
        /// </summary>
        public ITask<IAlarmRow> GetTagByRecordNumber(int rec, string cluster)
        {
            if (!_isValid)
            {
                return null;
            }

            IterativeTask<IAlarmRow> task = new IterativeTask<IAlarmRow>(this._taskQueue, t => this.GetTagByRecordNumberTasks(rec, cluster, t));
            return task;
        }

        #endregion

        #region GetRecordNumber by Tag

        /// <summary>
        /// The result starts at -1, so a released session or a missing connector reports no record.
        /// </summary>
        public ITask<int> GetRecordNumberByTag(string tag, string cluster)
        {
            if (!_isValid)
            {
                return null;
            }

            IterativeTask<int> task = new IterativeTask<int>(-1, this._taskQueue, t => this.GetRecordNumberByTagTasks(t, cluster, tag));
            return task;
        }

        #endregion

        #region GetEvents

        /// <summary>
        /// The events come from the event cache rather than the connector, and its task is returned
        /// unchanged.
        /// </summary>
        public ITask<IEnumerable<IAlarmRow>> GetEvents(string cluster, string tag, DateTime start, DateTime end)
        {
            if (!_isValid)
            {
                return null;
            }

            return this._eventCache.GetEvents(cluster, tag, start, end);
        }
        #endregion

        #region IEventQuery

        /// <summary>
        /// A single row is looked up by key: a one-row table holding CLUSTER and RECNO becomes the
        /// filter's key list, and MaxRows 1 limits the query. The first returned row, or null,
        /// becomes Prop1. If the engine rejects the filter, the task ends without a result.
        /// </summary>
        private IEnumerator<ITask> GetTagByRecordNumberTasks(int rec, string cluster, ITask<IAlarmRow> task)
        {
            if (!_isValid)
            {
                yield break;
            }
            if (_serverConnector != null)
            {
                string fields = AlarmFilterConstants.AlarmDefaultFields;
                string orderBy = "{RECNO," + SortingDirection.Asc.ToString("d") + "}";

                IAlarmFilter alarmFilter = new ConfigFilter(this._taskQueue);

                // The table is built for the new filter's current Type, so the key row has the
                // columns that filter type expects.
                DataTable cache = DataAccessCacheHelper.CreateCacheTable(alarmFilter.Type);
                DataRow row = cache.NewRow();
                row["CLUSTER"] = cluster;
                row["RECNO"] = rec;
                cache.Rows.Add(row);
                // The AlarmRow wrappers are produced lazily from the table's rows by this LINQ
                // query.
                var rows = from dataRow in cache.AsEnumerable() select new AlarmRow(dataRow);

                FilterModifiedEventArgs args = FilterModifiedEventArgs.CreateBuilder(alarmFilter)
                                                .FieldNamesCheckDefault(fields)
                                                .OrderbyKeysCheckDefault(orderBy)
                                                .ClusterNamesCheckDefault(cluster)
                                                .MaxRowsCheckDefault(1)
                                                .KeysCheckDefault(rows)
                                                .Args;
                ITask updateTask = alarmFilter.UpdateProperties(args);
                yield return updateTask;
                if (!this._isValid)
                {
                    yield break;
                }
                IDataAccessFilterEngine filterEngine = new DataAccessFilterEngine();
                // TrySetFilter reports failure as an AlarmError rather than throwing, unlike the
                // Filter setter used in GetNextRecordNumberTasks.
                AlarmError filterError = filterEngine.TrySetFilter(alarmFilter, true);
                if (filterError != AlarmError.NoError)
                {
                    yield break;
                }
                var queryTask = _serverConnector.AlarmTagCache.Query(filterEngine, null, true);
                yield return queryTask;
                if (queryTask.Prop1 != null)
                {
                    IEnumerable<IAlarmRow> results = queryTask.Prop1.QueryResult;
                    task.Prop1 = results != null ? results.FirstOrDefault() : null;
                }
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("UserConnectionSession.GetTagByRecordNumberTasks"), FormatHelper.Create("Cluster '{0}' not configured", cluster));
            }
        }
		
        /// <summary>
        /// The cluster argument is accepted, but only the tag is sent to the connector's tag cache.
        /// The result stays -1 when there is no connector or the session is released mid-call.
        /// </summary>
        private IEnumerator<ITask> GetRecordNumberByTagTasks(ITask<int> task, string cluster, string tag)
        {
            if (!_isValid)
            {
                yield break;
            }
            if (this._serverConnector != null)
            {
                var getRecordNumberTask = this._serverConnector.AlarmTagCache.GetRecordNumberByTag(tag);
                yield return getRecordNumberTask;
                if (!this._isValid)
                {
                    yield break;
                }
                task.Prop1 = getRecordNumberTask.Prop1;
            }
        }



		#endregion

        #region IRecordQuery

        /// <summary>
        /// The caller's filter is copied first, so later edits to it never reach the connector. The
        /// data access is null when there is no connector.
        /// </summary>
        private IEnumerator<ITask> CreateDataAccessTasks(IAlarmFilter alarmFilter, int handle, ITask<IDataAccess> task)
        {
            if (!_isValid)
            {
                yield break;
            }

            //Note all filters passed to a "CreateXxx" method are copied so they can be independently modified 
            //after the method returns. Once the method is complete only the copies are referenced.
            var filterCopyTask = alarmFilter.Copy(_taskQueue);
            yield return filterCopyTask;
            if (!_isValid)
            {
                yield break;
            }
            var filter = filterCopyTask.Prop1;

            IDataAccess dao = null;
			if (_serverConnector != null)
			{
				var clusterTask = this._serverConnector.Connection.CreateDataAccess(filter, handle);
				yield return clusterTask;
				if (!_isValid)
				{
					yield break;
				}
				dao = clusterTask.Prop1;
			}
            task.Prop1 = dao;
        }

        /// <summary>
        /// This follows the handle overload but forwards the refresh factory and cache modes
        /// instead of a handle.
        /// </summary>
        private IEnumerator<ITask> CreateDataAccessTasks(IAlarmFilter alarmFilter, ITask<IDataAccess> task, 
                                                IRefreshCacheFilterFactory refreshCacheFilterFactory,
                                                CacheUpdateMode updateMode, CacheInsertPositions insertPositions)
        {
            if (!_isValid)
            {
                yield break;
            }

            //Note all filters passed to a "CreateXxx" method are copied so they can be independently modified 
            //after the method returns. Once the method is complete only the copies are referenced.
            var filterCopyTask = alarmFilter.Copy(_taskQueue);
            yield return filterCopyTask;
            if (!_isValid)
            {
                yield break;
            }
            var filter = filterCopyTask.Prop1;

            IDataAccess dao = null;
            if (_serverConnector != null)
            {
                var clusterTask = this._serverConnector.Connection.CreateDataAccess(filter, refreshCacheFilterFactory, updateMode, insertPositions);
				yield return clusterTask;
				if (!_isValid)
				{
					yield break;
				}
				dao = clusterTask.Prop1;
			}
            task.Prop1 = dao;
        }

        /// <summary>
        /// The task ends with no result if the copy task is null or produces no filter. The
        /// validity check happens only after the copy, not before it.
        /// </summary>
        private IEnumerator<ITask> CreateSubscriptionTasks(IAlarmFilter alarmFilter, int handle, ITask<ISubscription> task)
        {
            //Note all filters passed to a "CreateXxx" method are copied so they can be independently modified 
            //after the method returns. Once the method is complete only the copies are referenced.
            var filterCopyTask = alarmFilter.Copy(_taskQueue);
            if (filterCopyTask != null)
            {
                yield return filterCopyTask;
            }

	        if (!_isValid || filterCopyTask == null || filterCopyTask.Prop1 == null)
	        {
		        yield break;
	        }

			var filter = filterCopyTask.Prop1;
            ISubscription aSub = null;
			if (_serverConnector != null)
			{
			    var clusterTask = this._serverConnector.Connection.CreateSubscription(filter, handle);
                yield return clusterTask;
				if (!_isValid)
				{
					yield break;
				}
				aSub = clusterTask.Prop1;
			}
			task.Prop1 = aSub;
        }

        /// <summary>
        /// Without a filter, or if its copy is null, the task ends without a result. countType,
        /// equipment and handle are passed to the connector unchanged.
        /// </summary>
        private IEnumerator<ITask> CreateDataCountTasks(IAlarmFilter alarmFilter, AlarmCountType countType, string equipment, 
                                            int handle, ITask<IDataCount> task)
        {
            if (!_isValid)
            {
                yield break;
            }

            IAlarmFilter filter = null;
            if (alarmFilter != null)
            {
                //Note all filters passed to a "CreateXxx" method are copied so they can be independently modified 
                //after the method returns. Once the method is complete only the copies are referenced.
                var filterCopyTask = alarmFilter.Copy(_taskQueue);
                if (filterCopyTask != null)
                {
                    yield return filterCopyTask;
                    if (!this._isValid)
                    {
                        yield break;
                    }
                    filter = filterCopyTask.Prop1;
                }
            }
            if (filter == null)
            {
                yield break;
            }

            IDataCount dataCount = null;
            if (this._serverConnector != null)
            {
                var clusterTask = this._serverConnector.Connection.CreateDataCount(filter, countType, equipment, handle);
                yield return clusterTask;
                if (!this._isValid)
                {
                    yield break;
                }
                dataCount = clusterTask.Prop1;
            }
            task.Prop1 = dataCount;
        }

        /// <summary>
        /// Only the filter type, the modes and the handle reach the connector; a released session
        /// or a missing connector leaves the result null or unset.
        /// </summary>
        private IEnumerator<ITask> CreatePagedDataAccessTasks(FilterType               filterType,
                                                                CacheUpdateMode           updateMode,
                                                                CacheInsertPositions      insertPositions,
                                                                int                       handle,
                                                                ITask<IPagedDataAccess>   task)
        {
            if (!this._isValid)
            {
                yield break;
            }

			IPagedDataAccess pdao = null;
			if (_serverConnector != null)
			{
				var clusterTask = this._serverConnector.Connection.CreatePagedDataAccess(filterType, updateMode, insertPositions, handle);
				yield return clusterTask;
				if (!_isValid)
				{
					yield break;
				}
				pdao = clusterTask.Prop1;
			}
			task.Prop1 = pdao;
        }

        #endregion

    	/// <summary>
    	/// The teardown runs once: _isValid is cleared first, so a second Release and any task step
    	/// that checks the flag afterwards end early. A positive reference count is only logged as
    	/// an error, and the release still goes ahead.
    	/// </summary>
    	private IEnumerator<ITask> ReleaseTasks(IterativeTask task)
    	{
			if (this._isValid && this._refCount > 0 )
			{
				// Reference Count is still not 0 > print warning
				LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerComms"),  
                        LoggingHelper.FormattedMethodName("UserConnectionSession.ReleaseTasks"), 
                        FormatHelper.Create(" UserName={0}, ReferenceCount={1}", this.UserCredential.UserName, this._refCount));
			}

	        if (this._isValid)
	        {
		        this._isValid = false;

				if (this._serverConnector != null)
				{
					// The connection is captured and the field cleared before yielding, so tasks
					// running during the release see no connector. The proxy is released first,
					// then the connection if it is releasable.
					var connector = this._serverConnector.Connection as IReleasable;
					var serverConnector = this._serverConnector;
					this._serverConnector = null;
					yield return serverConnector.Release();

					if (connector != null)
					{
						yield return connector.Release();
					}
				}

				if (this._eventCache != null)
				{
					// The event cache release is enqueued rather than awaited, unlike the
					// connector and subscription releases around it.
					var eventCacheTask = this._eventCache.Release();
					if (eventCacheTask != null)
					{
						eventCacheTask.Enqueue();
					}
					this._eventCache = null;
				}

		        if (_clientSubscription != null)
		        {
					yield return this._clientSubscription.Release();
					this._clientSubscription = null;
		        }

                if (this._unfilteredAlarmTagCache != null)
                {
                    // The tag cache is handed back to the factory by Culture, matching how the
                    // constructor created it.
                    this._alarmTagCacheFactory.ReleaseTagCache(this.Culture);
                    this._unfilteredAlarmTagCache = null;
                }

                // Clearing Configuration last leaves it readable until the other parts have been
                // released.
                this.Configuration = null;
            }
        }

        #region Connector Management

        /// <summary>
        /// The task returned here is yielded by InitializeTasks, so each add completes before the
        /// next match is tried.
        /// </summary>
        private ITask AddConnector(IAlarmModelConfiguration configuration)
        {
            IterativeTask task = new IterativeTask(this._taskQueue, t => this.AddConnectorTasks(configuration));
            return task;
        }

        /// <summary>
        /// At most one connector is created: the method exits if one already exists or the session
        /// is connected. The connector is built for the session's cluster and server names, wrapped
        /// in a control proxy on the session queue, and initialised with the configuration and this
        /// session.
        /// </summary>
        private IEnumerator<ITask> AddConnectorTasks(IAlarmModelConfiguration configuration)
        {
            if (!_isValid)
            {
                yield break;
            }

            if (_serverConnector != null)
            {
                yield break;
            }

            if (IsConnected)
            {
                yield break;
            }

            IServerConnector serverConnector = this._serverConnectorFactory.Create(this._clusterName, this._serverName);
            // The proxy is stored before initialisation finishes, so tasks that run meanwhile can
            // already see it.
            this._serverConnector = this._serverConnectorFactory.CreateControlProxy(this._taskQueue, serverConnector);

            ITask task = this._serverConnector.Initialize(configuration, this);
            yield return task;

            // The session was released while the connector was initializing, and ReleaseTasks has
            // already run without seeing this connector's work finish. Both the proxy and the
            // underlying connector are released here unless another path has already released them.
            if (!_isValid)
            {
                if (this._serverConnector != null)
                {
                    this._serverConnector.Release().Enqueue();
                    this._serverConnector = null;
                    serverConnector.Release().Enqueue();
                }
                yield break;
            }
        }

        private ITask RemoveConnector()
        {
            IterativeTask task = new IterativeTask(this._taskQueue, t => this.RemoveConnectorTasks());
            return task;
        }

        /// <summary>
        /// The releases are enqueued, not awaited, so the field and IsConnected are cleared at once
        /// and the old connector shuts down without this task waiting for it.
        /// </summary>
        private IEnumerator<ITask> RemoveConnectorTasks()
        {
            if (!_isValid)
            {
                yield break;
            }

            if (_serverConnector == null)
            {
                yield break;
            }
            var connector = this._serverConnector.Connection as IReleasable;
            this._serverConnector.Release().Enqueue();
            this._serverConnector = null;
            this.IsConnected = false;
            if (connector != null)
            {
                connector.Release().Enqueue();
            }
            yield break;
        }

        /// <summary>
        /// Any existing connector is replaced. Then AddConnector is called once for each server
        /// entry named _serverName in a cluster named _clusterName, and since AddConnectorTasks
        /// returns early once a connector exists, at most one is created. For example, one matching
        /// cluster listing that server twice gives two AddConnector calls but one connector.
        /// </summary>
        private IEnumerator<ITask> InitializeTasks(IAlarmModelConfiguration configuration)
        {
            if (!_isValid)
            {
                yield break;
            }

            // The configuration is stored even when it is null, and in that case no connector is
            // created afterwards.
            Configuration = configuration;

            // Clear existing connectors
            //
            if (this._serverConnector != null)
            {
                yield return RemoveConnector();
                if (!_isValid)
                {
                    yield break;
                }
            }

            if (configuration != null)
            {
                // Add new connectors.
                //
                var clusterList = configuration.Clusters;
                if (clusterList != null)
                {
                    // Only add the cluster we are connected to.
                    var ourClusters = clusterList.Where(cluster => cluster.ClusterName == this._clusterName);
                    // The result selector returns the cluster, so each element stands for one
                    // matching server entry, and the loop variable itself is not read.
                    var servers = ourClusters.SelectMany(cluster => cluster.Servers.Where(server => server.ServerName == this._serverName), (cluster, server) => cluster);
                    foreach (var server in servers)
                    {
                        yield return AddConnector(configuration);
                        if (!_isValid)
                        {
                            // The loop stops, rather than ending the method, when the session is
                            // released during an add; nothing follows the loop, so the effect is
                            // the same.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The configuration is stored, the connector applies it, and then ConfigurationChanged
        /// fires. The event is skipped if the session is released during the connector update, but
        /// it still fires when there is no connector.
        /// </summary>
        private IEnumerator<ITask> UpdateConfigurationTasks(IAlarmModelConfiguration configuration)
        {
            if (!_isValid)
            {
                yield break;
            }

            Configuration = configuration;

            if (this._serverConnector != null)
            {
                yield return this._serverConnector.UpdateConfiguration(configuration);
                if (!_isValid)
                {
                    yield break;
                }
            }

            this._configurationChanged.EnqueueCallbackTasks(new ConfigurationChangedEventArgs());
        }


        #endregion

        private IEnumerator<ITask> ConnectionTasks(string clusterName, bool connect)
        {
            if (this._isValid)
            {
                if (_serverConnector != null)
                {
                    // Work happens only when the state would change: connecting while IsConnected
                    // is false or disconnecting while it is true, so a repeated Connect is a
                    // no-op.
                    if (connect ? !IsConnected : IsConnected)
                    {
                        ITask task = connect ? _serverConnector.Connection.Connect(clusterName) : _serverConnector.Connection.Disconnect(clusterName);
                        yield return task;
                        if (!_isValid)
                        {
                            yield break;
                        }
                        // The flag is set only after the connector task completes and the session
                        // is still valid, so a release mid-connect leaves it unchanged.
                        IsConnected = connect;
                    }
                }
            }
        }

        /// <summary>
        /// This builds an event command tagged with the client handle, carrying the current local
        /// server time, the message, this session's user name and the caller's location. It returns
        /// the unstarted task, which LogIn enqueues and LogoutTasks yields.
        /// </summary>
        private ITask<CommandStatus, IConvertible> AddEvent(Int16 hClient, string message, string sUserLocation)
        {
            // Add Server Time, Message, User and Location
            AlarmFilter filter = new AlarmFilter(this._taskQueue);
            AlarmCommand eventCommand = new AlarmCommand(this, true);
            eventCommand.hClient = (int)hClient;
            return eventCommand.AddEvent(filter, DateTime.Now, message, string.Empty, this.User.UserName, sUserLocation);
        }
    }
}
