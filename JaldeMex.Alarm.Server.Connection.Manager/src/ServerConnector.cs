/*
 * Keeps one user's connection to one alarm server of a cluster. It owns the alarm tag caches, the
 * query manager and the data access objects for that server, and it runs alarm and archive
 * commands either locally or by forwarding them to a redundant peer server. Public methods only
 * build tasks, which run on a queue named after the user, cluster and server. Initialize must
 * complete first, because nearly every step checks _isValid, and Initialize is what sets it.
 * Connect then starts a repeating listener that initializes the caches and moves State to Open.
 * Commands wait until either this server is main and Open, or the peer can take messages, and
 * Release undoes the subscriptions and frees the caches.
 */
using Torleren.Platform.Transport;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.PlatformMessages;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using ConnectionState = System.Data.ConnectionState;

namespace JaldeMex.Alarm.Server.Connection.Manager {
  /// <summary>
  /// Passes itself to each FilteredAlarmTagCache as its refresh-services object, and to the data
  /// access factory as the connector the factory works for.
  /// </summary>
  internal class ServerConnector : BaseReleasable, IServerConnector, IAlarmTagCacheRefreshServices {
    #region Constructors

    // this is only way to create a new connector. So this is only way to create a ALM direct connection
    // So we need to track the user and hostname , to use them later. 
    internal ServerConnector(IQueryManager queryManager, string clusterName, string serverName, string userName,
      ITaskManager blockingTaskManager, ITaskManager nonBlockingTaskManager, IClientSubscription clientSubscription,
      IAlarmSummarySubscriptionFactory alarmSummarySubscriptionFactory, ITranslationTableCache translationTableCache,
      ISession redundServerSession, IDBServerStatusMonitor dbServerStatusMonitor, Torleren.PelnoVik.User.TorlerenUser user,
      IUserCommandHost commandHost, IAlarmCommandProcessor commandProcessor, int granuleRowLimit) : base(false) { 
      this.ClusterName = clusterName;
      this.ServerName = serverName;

      // Builds a queue name such as "userA:ClusterA:Server1". Every public operation below runs
      // its work on this queue.
      var taskQueueName = $"{userName}:{clusterName}:{serverName}";
      _taskQueue = nonBlockingTaskManager.CreateQueue(taskQueueName);

      // The public constructor passes null here, so a query manager is built on a blocking queue
      // named "<server>QueryManager". This relies on ServerName having been assigned just above.
      _queryManager = queryManager ?? new QueryManager(
          this, blockingTaskManager.CreateQueue($"{ServerName}QueryManager"));

      _clientSubscription = clientSubscription;
      // These are defaults until UpdateConfigurationTask copies the values from the matching
      // server configuration. _bCanConnect stays false until then, so ConnectTasks does nothing
      // before a configuration has been applied.
      this.Priority = 1;
      this.Cost = 10;
      _bCanConnect = false;
      // _originalListenerInterval holds the configured interval. ListenerInterval is the working
      // value that DelayRetryConnection grows after each fault.
      _originalListenerInterval = 1000;
      this.ListenerInterval = 1000;
      // A BackoffTime of 0 means retries do not slow down until a configuration supplies a step.
      this.BackoffTime = 0;
      this.MaxBackoffTime = 1000;

      // This cache is used to manage all the alarm tags for the server.
      _alarmTagCache = new FilteredAlarmTagCache(nonBlockingTaskManager.CreateQueue("AlarmTagCache" + serverName), _clientSubscription, this, translationTableCache, PriorityType.PriorityAll);

      // Four more caches used to handle alarms in priority lists.
      _alarmTagCachePriority1 = new FilteredAlarmTagCache(nonBlockingTaskManager.CreateQueue("AlarmTagCache_1" + serverName), _clientSubscription, this, translationTableCache, PriorityType.Priority1);
      // The four priority caches are reached through AlarmTagCachesByPriority. They are
      // initialized and released after the all-priority cache above, which is also the one queried
      // for filtered commands.
      _alarmTagCachePriority2 = new FilteredAlarmTagCache(nonBlockingTaskManager.CreateQueue("AlarmTagCache_2" + serverName), _clientSubscription, this, translationTableCache, PriorityType.Priority2);
      _alarmTagCachePriority3 = new FilteredAlarmTagCache(nonBlockingTaskManager.CreateQueue("AlarmTagCache_3" + serverName), _clientSubscription, this, translationTableCache, PriorityType.Priority3);
      _alarmTagCachePriorityOther = new FilteredAlarmTagCache(nonBlockingTaskManager.CreateQueue("AlarmTagCache_Other" + serverName), _clientSubscription, this, translationTableCache, PriorityType.PriorityOther);


      // The factory receives the user name and the granule row limit, and creates every data
      // access, subscription, paged access and count object handed out below.
      _dataAccessFactory = new ServerConnectorDataAccessFactory(
        this, nonBlockingTaskManager, alarmSummarySubscriptionFactory, userName,
        granuleRowLimit);

      _dbServerStatusMonitor = dbServerStatusMonitor;
      _user = user;
      _commandHost = commandHost;
      _commandProcessor = commandProcessor;

      // Without a peer session, PeerIsConnected is false. As a result, ShouldExecuteCommandLocally
      // always returns true and no peer handlers are attached.
      if (redundServerSession != null) {
        _redundServerSession = new SessionProxy(redundServerSession, _taskQueue);
      }

      // The log shows "<n/a>" when no peer session was given.
      LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
      LoggingHelper.FormattedMethodName("ServerConnector.ServerConnector"),
      FormatHelper.Create("Created - {0}, redundant session proxy - {1}", taskQueueName,
        redundServerSession != null ? _redundServerSession.RemoteAddress : "<n/a>"));
    }

    /// <summary>
    /// Delegates with a null query manager so that the internal constructor builds its own.
    /// </summary>
    public ServerConnector(string clusterName, string serverName, string userName,
      ITaskManager blockingTaskManager, ITaskManager nonBlockingTaskManager, IClientSubscription clientSubscription,
      IAlarmSummarySubscriptionFactory alarmSummarySubscriptionFactory, ITranslationTableCache translationTableCache,
      ISession redundServerSession, IDBServerStatusMonitor dbServerStatusMonitor, Torleren.PelnoVik.User.TorlerenUser user,
      IUserCommandHost commandHost, IAlarmCommandProcessor commandProcessor, int granuleRowLimit) :
      this((IQueryManager)null, clusterName, serverName, userName, blockingTaskManager, nonBlockingTaskManager, clientSubscription,
        alarmSummarySubscriptionFactory, translationTableCache, redundServerSession, dbServerStatusMonitor,
        user, commandHost, commandProcessor, granuleRowLimit) { }

    #endregion

    #region Initialization & Configuration

    public ITask Initialize(IAlarmModelConfiguration configuration, IUserConnectionSession session) {
      // Only builds the task; nothing is initialized until the caller runs it.
      return new IterativeTask(_taskQueue, t => InitializeTasks(configuration, session));
    }

    private IEnumerator<ITask> InitializeTasks(IAlarmModelConfiguration configuration,
      IUserConnectionSession session) {

      // A second Initialize after a successful one does nothing, so handlers and the timer are not
      // registered twice.
      if (_isValid) {
        yield break;
      }

      // Every 1000 ms, CheckCommandsForTimeout releases waiting commands whose deadline has
      // passed.
      _commandsTimeoutTask = new TimerTask(1000, 1000, _taskQueue, CheckCommandsForTimeout);

      if (_redundServerSession != null) { // support is determined by message version
        // Attach comes before the event subscriptions, and ReleaseTasks undoes them in reverse,
        // ending with Detach. Completed-command messages from the peer finish forwarded command
        // tasks in AlarmCommandCompletedMessageHandler.
        _redundServerSession.Attach();
        _redundServerSession.Connected += RedundServerSessionConnectedHandler;
        _redundServerSession.Disconnected += RedundServerSessionDisconnectedHandler;
        _redundServerSession.AuthenticationChanged += RedundServerSessionAuthenticationChangedHandler;
        _redundServerSession.RegisterReceivedMessageHandler(typeof(AlarmCommandCompletedMessage), AlarmCommandCompletedMessageHandler);
      }

      // Registers for later changes first, then reads the current flags once. The current values
      // are fed through the same handlers, so both flags and any waiting commands start from the
      // present state.
      _dbServerStatusMonitor.LocalServerIsMainChanged.Register(_taskQueue, (TaskCallbackMethod<bool>)LocalServerIsMainChangedHandler);
      _dbServerStatusMonitor.PeerServerIsMainChanged.Register(_taskQueue, (TaskCallbackMethod<bool>)PeerServerIsMainChangedHandler);
      var mainFlagsTask = _dbServerStatusMonitor.GetServerMainFlags();
      yield return mainFlagsTask;
      // Prop1 carries the local main flag and Prop2 the peer main flag.
      LocalServerIsMainChangedHandler(mainFlagsTask.Prop1);
      PeerServerIsMainChangedHandler(mainFlagsTask.Prop2);

      // Create the credentials from the user session.
      Credentials = session.UserCredential;

      // Set the configuration.
      UpdateConfigurationTask(configuration);

      // If we have not changed Locale then do not request the driver to set the
      // new Locale as this will cause all numeric tags to be invalidated. 
      var culture = ((ILocalizable)session).Culture;
      // The first initialization always sets the locale, because Culture is still null. Later
      // calls set it only when the LCID differs and is positive. For example, with Culture 1033, a
      // session LCID of 1031 triggers SetLocaleId, while an LCID of 0 or 1033 skips it and keeps
      // the existing culture.
      if (Culture == null || (culture.LCID != Culture.LCID && culture.LCID > 0)) {
        var task = _queryManager.SetLocaleId(culture.LCID);
        yield return task;
        Culture = culture;
      }

      // Set only after credentials, configuration and locale are in place. Until then, other
      // operations see the connector as invalid and return early or report Failed.
      _isValid = true;
      LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose,
        "AlarmServerComms"),
      LoggingHelper.FormattedMethodName("ServerConnector.InitializeTasks"),
      FormatHelper.Create("Initialised"));
    }

    public ITask UpdateConfiguration(IAlarmModelConfiguration configuration) {
      // Returns null rather than a task before initialization, so callers must allow for a null
      // result.
      if (!_isValid) {
        return null;
      }

      return new Task(_taskQueue, t => UpdateConfigurationTask(configuration));
    }

    private void UpdateConfigurationTask(IAlarmModelConfiguration configuration) {
      // A null configuration changes nothing, not even _bCanConnect.
      if (configuration == null) {
        return;
      }

      // Update DataAccessFactory.
      _dataAccessFactory.DefaultLocaleId = configuration.DefaultLocaleId;
      BrowseRowLimit = configuration.BrowseRowLimit;

      // Update QueryManager.
      if (_systemXmlPath != configuration.SystemXmlPath) {
        _systemXmlPath = configuration.SystemXmlPath;
        var task = _queryManager.SetSystemXmlPath(_systemXmlPath);
        if (task != null) task.Enqueue();
      }

      // Update Server Connection Parameters.
      var cluster = configuration.FindCluster(this.ClusterName);
      // When the cluster is not found, the server list and connection parameters keep their
      // previous values, but _bCanConnect still becomes true below.
      if (cluster != null) {
        _serversInCluster.Clear();
        _serversInCluster.AddRange(cluster.Servers.Select(serverConf => serverConf.ServerName));
        var server = cluster.FindServer(this.ServerName);
        if (server != null) {
          Priority = server.Priority;
          // - Check if the ListenerInterval was modified
          if (_originalListenerInterval != server.ListenerInterval) {
            _originalListenerInterval = server.ListenerInterval;
            ListenerInterval = server.ListenerInterval;
          }
          BackoffTime = server.BackoffTime;
          MaxBackoffTime = server.MaxBackoffTime;
        }
      }

      // From here on, ConnectTasks is allowed to start the listener.
      _bCanConnect = true;
      ServerAlgorithm = configuration.ServerAlgorithm;
      // Subscribers receive the new Priority and the unchanged Cost.
      OnConfigurationChanged();
    }

    #endregion

    #region Raw data access

    public ITask<IDictionary<string, DataTable>> GetRawDataTables(IEnumerable<string> tableNames) {
      // The result dictionary starts empty and is replaced only after a successful query.
      return new IterativeTask<IDictionary<string, DataTable>>(
        new Dictionary<string, DataTable>(), _taskQueue, t => GetRawDataTablesTasks(t, tableNames));
    }

    /// <summary>
    /// Creates raw data collection tasks.
    /// </summary>
    /// <param name="parentTask">The parent task.</param>
    /// <param name="tableNames">The table names.</param>
    /// <returns>The resultant task.</returns>
    IEnumerator<ITask> GetRawDataTablesTasks(IterativeTask<IDictionary<string, DataTable>> parentTask,
      IEnumerable<string> tableNames) {

      if (!_isValid) {
        yield break;
      }

      // Each name becomes a pair of query text and empty table. For example, "Alarms" gives
      // "SELECT * FROM Alarms" with a DataTable named "Alarms" that uses the invariant culture.
      // The query manager fills each table in place.
      var queries = tableNames.Select(tableName => new { tableName, query = $"SELECT * FROM {tableName}" }).Select(b => new { b, queryResult = new DataTable { TableName = b.tableName, Locale = System.Globalization.CultureInfo.InvariantCulture } })
        .Select(b => new Tuple<string, DataTable>(b.b.query, b.queryResult))
        .ToList();

      var queryTask = _queryManager.ExecuteQueries(queries);
      yield return queryTask;

      // If the query manager reports failure, a FailedToConnect data error is raised and the
      // caller gets the empty dictionary.
      if (!queryTask.Prop1) {
        OnDataError(new DataErrorEventArgs(this, DataErrorType.FailedToConnect, null, ClusterName));
        yield break;
      }

      // Tables are keyed by name. Duplicate table names make ToDictionary throw an
      // ArgumentException.
      parentTask.Prop1 = queries.ToDictionary(tuple => tuple.Item2.TableName, tuple => tuple.Item2);
    }

    public virtual IRegisterTaskCallback<IDataErrorEventArgs> DataError {
      get { return _dataError; }
    }
    protected virtual void OnDataError(IDataErrorEventArgs args) {
      // Callbacks are queued only when the connector is valid, someone has registered, and args is
      // not null.
      if (_isValid && _dataError.HasRegisteredCallbacks && args != null) {
        _dataError.EnqueueCallbackTasks(args);
      }
    }
    #endregion

    #region Connection

    public ITask Connect(string cluster) {
      return new IterativeTask(_taskQueue, ConnectTasks);
    }

    /// <summary>
    /// Connecting only starts from Closed. Any other state, or a connector that is not initialized
    /// or configured, leaves things as they are.
    /// </summary>
    private IEnumerator<ITask> ConnectTasks(IterativeTask parentTask) {
      if (!_isValid || !_bCanConnect) {
        yield break;
      }

      if (State == ConnectionState.Closed) {
        State = ConnectionState.Connecting; 
        // The first listener pass runs inline. OpcAEListenerMethod returns null when a pass is
        // already running.
        var opcAEListenerTasks = OpcAEListenerMethod();
        if (opcAEListenerTasks != null)  
          yield return opcAEListenerTasks;
        // A Disconnect during the first pass leaves the connector closed, with no timer.
        if (State == ConnectionState.Closed) {
          yield break;
        }
        // Create a timer task for the listener.
        _listenerTimerTask = new TimerTask(ListenerInterval, ListenerInterval, _taskQueue, t => {
          var task = OpcAEListenerMethod();
          if (task != null) task.Enqueue();
        });
      }
    }

    /// <summary>
    /// Setting State to Closed also releases any waiting commands that are now ready. It also stops
    /// a listener pass in progress from switching to Open.
    /// </summary>
    public ITask Disconnect(string cluster) {
      //when disconnected , release the timer task.
      return new Task(_taskQueue, t => {
        if (!_isValid) {
          return;
        }
        
        State = ConnectionState.Closed;
        if (_listenerTimerTask != null) {
          _listenerTimerTask.Dispose();
          _listenerTimerTask = null;
        }
      });
    }

    public ITask Disconnect() {
      // AlarmModelRefreshImpl disconnects from all servers, so it is important to pass null as the cluster!!!
      return Disconnect((string)null);
    }

    public ITask Connect() {
      return Connect((string)null);
    }

    #endregion Connection

    #region Commands

    public ITask<CommandStatus, IConvertible> ExecuteCommand(IAlarmCommand command) {
      return new IterativeTask<CommandStatus, IConvertible>(_taskQueue, t => ExecuteCommandTasks(command, t));
    }

    public ITask<CommandStatus, IConvertible> ExecuteCommand(IArchiveCommand command) {
      return new IterativeTask<CommandStatus, IConvertible>(_taskQueue, t => ExecuteCommandTasks(command, t));
    }

    IEnumerator<ITask> ExecuteCommandTasks(IAlarmCommand command, IterativeTask<CommandStatus, IConvertible> task) {
      // A null command or an invalid connector fails at once.
      if (!_isValid || command == null) {
        task.Prop1 = CommandStatus.Failed;
        yield break;
      }

      if (!ReadyToProcessCommands) {
        // Waits up to 60 seconds. CheckCommandsForTimeout ends the wait when the deadline passes,
        // so readiness is checked again before continuing.
        yield return WaitTillReadyToProcessCommands(60000);
        if (!_isValid || !ReadyToProcessCommands) {
          task.Prop1 = CommandStatus.Failed;
          yield break;
        }
      }

      if (ShouldExecuteCommandLocally(command)) {
        var filter = command.Filter;
        if (filter != null) {
          // Narrows the filter to this cluster. A null copy means the user may see nothing in this
          // cluster, which is reported as NoAppropriatePermissions.
          var copyTask = filter.GetFilterForSingleCluster(_taskQueue, ClusterName);
          if (copyTask != null) {
            yield return copyTask;
            if (!_isValid) {
              task.Prop1 = CommandStatus.Failed;
              yield break;
            }
            filter = copyTask.Prop1;
            if (filter == null) {
              task.Prop1 = CommandStatus.NoAppropriatePermissions;
              yield break;
            }
            // QUERY
            // We do not want everything from the backends although they may contain data. But for now we just want
            // the RecNo. Hence we override the Field Names here. The DataAccessFilterEngine will check for NULL
            // FieldNames and assume default which currently is all backend fields.
            // With these having multiple fields names will only affect what is fetched from the backends not the 
            // alarm summary values.
            var args = FilterModifiedEventArgs.CreateBuilder(filter)
                .FieldNames("RECNO").Args;
            // The field update must finish before the filter is used to query the cache in
            // ExecuteFilteredCommandTasks.
            yield return filter.UpdateProperties(args);
            if (!_isValid) {
              task.Prop1 = CommandStatus.Failed;
              yield break;
            }
          }
        }

        LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose,
          "AlarmServerComms"),
        LoggingHelper.FormattedMethodName("ServerConnector.ExecuteCommandTasks"),
        FormatHelper.Create("Attempting alarm command - {0}, user - {1}, address - {2}", command.TypeofCommand,
        command.User, command.Address));
        ITask<CommandStatus, IConvertible> commandTask = null;
        // Filtered commands act on the records that match the narrowed filter. The others go
        // straight to the command processor. Any command type not listed leaves commandTask null
        // and ends as Failed.
        switch (command.TypeofCommand) {
          case AlarmCommandType.AddComment:
          case AlarmCommandType.AcknowledgeRange:
          case AlarmCommandType.AcknowledgeAll:
          case AlarmCommandType.SecondaryAcknowledgeFiltered: {
            commandTask = ExecuteFilteredCommand(command, filter);
            break;
          }

          case AlarmCommandType.AcknowledgeAlarmSummaryId:
          case AlarmCommandType.AcknowledgeTag:
          case AlarmCommandType.ShelveTag:
          case AlarmCommandType.RemoveCommentAt:
          case AlarmCommandType.UnshelveTag:
          case AlarmCommandType.SecondaryAcknowledgeAll:
          case AlarmCommandType.ExceptionAcknowledgeFiltered: {
            commandTask = ExecuteUnfilteredCommand(command);
            break;
          }
        }
        if (commandTask != null) {
          // While the inner command runs, callers see ExecutionInProgress. The inner status and
          // value are then copied over.
          task.Prop1 = CommandStatus.ExecutionInProgress;
          yield return commandTask;
          task.Prop1 = commandTask.Prop1;
          task.Prop2 = commandTask.Prop2;
        } else {
          task.Prop1 = CommandStatus.Failed;
        }
        // Failures are logged as warnings and everything else as verbose.
        var logConstraint = task.Prop1 == CommandStatus.Failed
          ? LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerComms")
          : LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms");
        LoggingHelper.WriteLog(logConstraint,
        LoggingHelper.FormattedMethodName("ServerConnector.ExecuteCommandTasks"),
        FormatHelper.Create("Command task - {0}, status - {1}, value - {2}", command.TypeofCommand, task.Prop1, task.Prop2 ?? "<null>"));
      } else {
        // This runs when another server is main and the peer accepts platform messages. A peer
        // that does not support them fails the command here.
        var peerCommandTask = new Task<CommandStatus, IConvertible>(_taskQueue, t => {
          LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose,
            "AlarmServerComms"),
          LoggingHelper.FormattedMethodName("ServerConnector.ExecuteCommandTasks"),
          FormatHelper.Create("Attempting alarm command to peer - {0}, ready - {1}", command.TypeofCommand, ReadyToProcessCommands));
          if (!PeerSupportsPlatformMessages) {
            t.Prop1 = CommandStatus.Failed;
          } else {
            var messageId = _redundServerSession.NextMessageId();
            var commandMessage = new AlarmCommandMessage(
              messageId, -1, command.TypeofCommand, new AlarmFilterMessage(messageId, -1, command.Filter),
              command.Comment, command.Message, command.RecordIds, command.SummaryId, command.Tag, command.Time,
              command.AlarmTimeType, command.AlarmTimeMs, command.AlarmState, command.User, command.Address,
              command.AutoAcknowledge, false, true);
            // The user is attached only for peers whose message version needs it.
            // HandleDisconnectEvent fails the task if the session drops before a reply arrives.
            _redundServerSession.SendAsyncRequest(commandMessage, t,
              HandleDisconnectEvent, PeerRequiresCommandsWithUser ? _user : null);
            // The task stays open after this callback returns. AlarmCommandCompletedMessageHandler
            // or HandleDisconnectEvent completes it.
            t.CompleteManually = true;
          }
        });
        task.Prop1 = CommandStatus.ExecutionInProgress;
        yield return peerCommandTask;
        task.Prop1 = peerCommandTask.Prop1;
        task.Prop2 = peerCommandTask.Prop2;
        var logConstraint = task.Prop1 == CommandStatus.Failed
        ? LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerComms")
        : LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms");
        LoggingHelper.WriteLog(logConstraint,
        LoggingHelper.FormattedMethodName("ServerConnector.ExecuteCommandTasks"),
        FormatHelper.Create("Peer command task - {0}, status - {1}, value - {2}",
        command.TypeofCommand, task.Prop1, task.Prop2 ?? "<null>"));
      }
    }

    /// <summary>
    /// The command runs locally when this server is main, when the command is replicated
    /// internally, when it is not marked for forwarding to main, or when the peer cannot take
    /// platform messages. Only if all four checks fall through is it sent to the peer.
    /// </summary>
    bool ShouldExecuteCommandLocally(IAlarmCommand command) {
      if (_localServerIsMain) {
        return true;
      }

      // Always execute lock, user preference and external tag type updates locally.
      if (command.ReplicatedInternally) {
        return true;
      }

      // Execute commands successfully replicated from the remote server. This might not be chosen as the main
      // server during replication. See comments in UpdateAlarmCommand::ReplicationDatabaseHelper for details.
      if (!command.ForwardToMain) {
        return true;
      }

      // Peer does not support platform messages.
      if (!PeerSupportsPlatformMessages) {
        return true;
      }

      return false;
    }

    void HandleDisconnectEvent(ITask task) {
      LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose,
        "AlarmServerComms"),
      LoggingHelper.FormattedMethodName("ServerConnector.HandleDisconnectEvent"),
      FormatHelper.Create("Disconnect event"));
      // The task passed back is the forwarded command task created in ExecuteCommandTasks, so its
      // status becomes Failed before it is completed.
      var commandTask = (Task<CommandStatus, IConvertible>)task;
      commandTask.Prop1 = CommandStatus.Failed;
      commandTask.Complete();
    }

    IEnumerator<ITask> ExecuteCommandTasks(IArchiveCommand command, IterativeTask<CommandStatus, IConvertible> task) {
      if (!_isValid || command == null) {
        task.Prop1 = CommandStatus.Failed;
        yield break;
      }

      var objectName = command.ObjectName;
      // A null or empty object name fails without calling the command host.
      if (string.IsNullOrEmpty(objectName)) {
        task.Prop1 = CommandStatus.Failed;
        yield break;
      }

      LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose,
        "AlarmServerComms"),
      LoggingHelper.FormattedMethodName("ServerConnector.ExecuteCommandTasks"),
      FormatHelper.Create("Attempting archive command - {0}, objName - {1}", command.TypeofCommand, objectName));
      ITask<CommandStatus, IConvertible> commandTask = null;
      switch (command.TypeofCommand) {
        case ArchiveCommandType.Archive: {
          // Archive, Mount and Dismount return null when the connector is invalid, which ends as
          // Failed below.
          commandTask = Archive(objectName, command.ArchivePath);
          break;
        }

        case ArchiveCommandType.Mount: {
          commandTask = Mount(objectName, command.MountPath);
          break;
        }

        case ArchiveCommandType.Dismount: {
          commandTask = Dismount(objectName);
          break;
        }
      }
      if (commandTask != null) {
        task.Prop1 = CommandStatus.ExecutionInProgress;
        yield return commandTask;
        // Archive commands pass back only a status. Prop2 is left unset.
        task.Prop1 = commandTask.Prop1;
      } else {
        task.Prop1 = CommandStatus.Failed;
      }
      var logConstraint = task.Prop1 == CommandStatus.Failed
        ? LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerComms")
        : LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms");
      LoggingHelper.WriteLog(logConstraint,
      LoggingHelper.FormattedMethodName("ServerConnector.ExecuteCommandTasks"),
      FormatHelper.Create("Archive command - {0}, status - {1}", command.TypeofCommand, task.Prop1));
    }

    ITask<CommandStatus, IConvertible> Archive(string objectName, string volumePath) {
      if (_isValid) {
        return new IterativeTask<CommandStatus, IConvertible>(_taskQueue, t => ArchiveTasks(objectName, volumePath, t));
      }
      return null;
    }

    IEnumerator<ITask> ArchiveTasks(string objectName, string volumePath, ITask<CommandStatus, IConvertible> task) {
      if (!_isValid) {
        task.Prop1 = CommandStatus.Failed;
        yield break;
      }

      // Runs under the current user's name. Prop2 of the host task is the success flag mapped to
      // Successful or Failed.
      var archiveTask = _commandHost.Archive(Credentials.UserName, objectName, volumePath);
      yield return archiveTask;
      task.Prop1 = archiveTask.Prop2 ? CommandStatus.Successful : CommandStatus.Failed;
    }

    ITask<CommandStatus, IConvertible> Mount(string objectName, string volumePath) {
      if (_isValid) {
        return new IterativeTask<CommandStatus, IConvertible>(_taskQueue, t => MountTasks(objectName, volumePath, t));
      }
      return null;
    }

    IEnumerator<ITask> MountTasks(string objectName, string volumePath, ITask<CommandStatus, IConvertible> task) {
      if (!_isValid) {
        task.Prop1 = CommandStatus.Failed;
        yield break;
      }

      var mountTask = _commandHost.Mount(Credentials.UserName, objectName, volumePath);
      yield return mountTask;
      task.Prop1 = mountTask.Prop2 ? CommandStatus.Successful : CommandStatus.Failed;
    }

    ITask<CommandStatus, IConvertible> Dismount(string objectName) {
      if (_isValid) {
        return new IterativeTask<CommandStatus, IConvertible>(_taskQueue, t => DismountTasks(objectName, t));
      }
      return null;
    }

    IEnumerator<ITask> DismountTasks(string objectName, ITask<CommandStatus, IConvertible> task) {
      if (!_isValid) {
        task.Prop1 = CommandStatus.Failed;
        yield break;
      }

      var dismountTask = _commandHost.Dismount(Credentials.UserName, objectName);
      yield return dismountTask;
      task.Prop1 = dismountTask.Prop2 ? CommandStatus.Successful : CommandStatus.Failed;
    }

    ITask<CommandStatus, IConvertible> ExecuteFilteredCommand(IAlarmCommand command, IAlarmFilter filter) {
      if (!_isValid) {
        return null;
      }

      return new IterativeTask<CommandStatus, IConvertible>(_taskQueue, t => ExecuteFilteredCommandTasks(t, command, filter));
    }

    IEnumerator<ITask> ExecuteFilteredCommandTasks(ITask<CommandStatus, IConvertible> task, IAlarmCommand command, IAlarmFilter filter) {
      if (!_isValid) {
        task.Prop1 = CommandStatus.Failed;
        yield break;
      }

      // Record keys already on the filter are used directly. Without them, the all-priority cache
      // is queried with this filter to find the matching records.
      var keys = filter != null && filter.Keys != null ? filter.Keys : null;
      if (keys == null) {
        var engine = new DataAccessFilterEngine{ Filter = filter };
        var queryTask = _alarmTagCache.Query(engine, null, true);
        yield return queryTask;
        // A missing query result is treated as failure rather than as an empty match.
        if (!_isValid || queryTask.Prop1 == null || queryTask.Prop1.QueryResult == null) {
          task.Prop1 = CommandStatus.Failed;
          yield break;
        }
        keys = queryTask.Prop1.QueryResult;
      }

      var result = CommandStatus.Failed;
      if (keys != null) {
        // The command processor returns how many records it handled. For example, with 5 record
        // numbers it returns 5 for Successful, 3 for Partial and 0 for Failed. An empty match
        // gives NoAppropriatePermissions instead.
        var results = keys.Select(r => r.RecNo).ToList();
        if (results.Any()) {
          var ackTask = _commandProcessor.ExecuteCommand(command, results);
          yield return ackTask;
          if (ackTask.Prop1 == results.Count) {
            result = CommandStatus.Successful;
          } else if (ackTask.Prop1 > 0) {
            result = CommandStatus.Partial;
          }
        } else {
          result = CommandStatus.NoAppropriatePermissions;
        }
      }

      task.Prop1 = result;
    }

    ITask<CommandStatus, IConvertible> ExecuteUnfilteredCommand(IAlarmCommand command) {
      if (!_isValid) {
        return null;
      }

      return new IterativeTask<CommandStatus, IConvertible>(_taskQueue, t => ExecuteUnfilteredCommandTasks(t, command));
    }

    IEnumerator<ITask> ExecuteUnfilteredCommandTasks(ITask<CommandStatus, IConvertible> task, IAlarmCommand command) {
      if (!_isValid) {
        task.Prop1 = CommandStatus.Failed;
        yield break;
      }

      // A null task from the processor becomes Failed.
      var commandTask = _commandProcessor.ExecuteCommand(command);
      if (commandTask != null) {
        yield return commandTask;
        if (!_isValid) {
          task.Prop1 = CommandStatus.Failed;
          yield break;
        }

        // The processor's status and return value are passed through unchanged.
        task.Prop1 = commandTask.Prop1;
        task.Prop2 = commandTask.Prop2;
      } else {
        task.Prop1 = CommandStatus.Failed;
      }
    }

    #endregion

    #region Access, Count and Count Subscriptions

    public ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter) {
      // A handle of -1 is passed when the caller gives none.
      return CreateDataAccess(alarmFilter, -1);
    }

    public ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter, bool waitForAllClusters) {
      throw new NotSupportedException();
    }

    public ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter, int handle) {
      return new Task<IDataAccess>(_taskQueue,
        t => {
          // When the connector is invalid, the task completes with a null data access.
          if (_isValid) t.Prop1 = _dataAccessFactory.CreateDataAccess(alarmFilter, handle);
        }
      );
    }

    public ITask<IDataAccess> CreateDataAccess(
      IAlarmFilter alarmFilter, IRefreshCacheFilterFactory refreshCacheFilterFactory, CacheUpdateMode updateMode, CacheInsertPositions insertPositions) {
      return new Task<IDataAccess>(_taskQueue,
        t => {
          if (_isValid) t.Prop1 = _dataAccessFactory.CreateDataAccess(alarmFilter, refreshCacheFilterFactory, updateMode, insertPositions);
        }
      );
    }

    public virtual ITask<IDataCount> CreateDataCount(IAlarmFilter alarmFilter, AlarmCountType countType, string equipment) {
      throw new NotSupportedException();
    }

    public virtual ITask<IDataCount> CreateDataCount(IAlarmFilter alarmFilter, AlarmCountType countType, string equipment, int handle) {
      // Unlike the data access methods, counts first wait for command readiness.
      return new IterativeTask<IDataCount>(_taskQueue, t => CreateDataCountTasks(t, alarmFilter, countType, equipment, handle));
    }

    public virtual ITask<IPagedDataAccess> CreatePagedDataAccess(IAlarmFilter alarmFilter, CacheUpdateMode updateMode, CacheInsertPositions insertPositions) {
      throw new NotSupportedException();
    }
    public ITask<IPagedDataAccess> CreatePagedDataAccessWithTimeout(IAlarmFilter alarmFilter, CacheUpdateMode updateMode, CacheInsertPositions insertPositions, int timeout) {
      throw new NotSupportedException();
    }
    public virtual ITask<IPagedDataAccess> CreatePagedDataAccess(
      FilterType filterType, CacheUpdateMode updateMode, CacheInsertPositions insertPositions, int handle) {
      // Works like CreateDataAccess, except the result is null when the connector is invalid.
      return new Task<IPagedDataAccess>(_taskQueue,
        t => {
          if (_isValid)
            t.Prop1 = _dataAccessFactory.CreatePagedDataAccess(filterType, updateMode, insertPositions, handle);
        }
      );
    }

    public ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter) {
      return CreateSubscription(alarmFilter, -1);
    }

    /// <summary>
    /// The subscription is null when the connector is invalid.
    /// </summary>
    public ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter, int handle) {
      return new Task<ISubscription>(_taskQueue,
        t => {
          if (_isValid) t.Prop1 = _dataAccessFactory.CreateSubscription(alarmFilter, handle);
        }
      );
    }
    #endregion

    #region snapshot
    public ITask<ServerConnectorSnapshot> TakeSnapshot() {
      return new Task<ServerConnectorSnapshot>(_taskQueue, TakeSnapshot);
    }

    public string GetOneShotPassword() {
      // Runs directly on the caller's thread rather than as a queued task.
      return Credentials.GetOneShotPassword();
    }

    private void TakeSnapshot(ITask<ServerConnectorSnapshot> snapshotTask) {
      // An invalid connector reports Closed whatever State holds.
      var snapshot = new ServerConnectorSnapshot {
        State = _isValid ? State : ConnectionState.Closed,
        Priority = Priority,
        Cost = Cost
      };
      snapshotTask.Prop1 = snapshot;
    }
    #endregion

    public ITask<object[]> GetPreviousAlarmRecord(int recNo, DateTime endTime) {
      return new IterativeTask<object[]>(_taskQueue, t => GetPreviousAlarmRecordTask(t, recNo, endTime));
    }

    /// <summary>
    /// The result stays null when the connector is invalid, the host returns no task, or the
    /// connector becomes invalid while waiting.
    /// </summary>
    IEnumerator<ITask> GetPreviousAlarmRecordTask(ITask<object[]> task, int recNo, DateTime endTime) {
      if (!_isValid) {
        yield break;
      }

      var getPreviousAlarmRecordTask = _commandHost.GetPreviousAlarmRecord(Credentials.UserName, recNo, endTime);
      if (getPreviousAlarmRecordTask != null) {
        yield return getPreviousAlarmRecordTask;
        if (!_isValid) {
          yield break;
        }

        task.Prop1 = getPreviousAlarmRecordTask.Prop2;
      }
    }

    #region Properties
    /// <summary>
    /// OPC specific LocaleId that is passed to the query manager.
    /// </summary>
    public int LocaleId => Culture == null ? 0 : Culture.LCID;

    /// <summary>
    /// Obtains the CultureInfo object used to initialize the Alm provider.
    /// </summary>
    public System.Globalization.CultureInfo Culture { get; private set; }
    #endregion

    #region BaseReleasable overrides
    public override ITask Release() {
      // The work is done by ReleaseTasks on the connector's queue.
      return new IterativeTask(_taskQueue, ReleaseTasks);
    }
    #endregion

    #region Events and Event Handlers

    void OnConnectionStateChanged() {
      LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose,
        "AlarmServerComms"),
      LoggingHelper.FormattedMethodName("ServerConnector.OnConnectionStateChanged"),
      FormatHelper.Create("Connector - {0}, new state - {1}", ToString(), State.ToString()));
      // The state argument is read at the moment of the call, so each queued callback sees the
      // state that triggered it.
      if (_connectionStateChanged.HasRegisteredCallbacks) {
        var args = new ServerConnectionStateChangedEventArgs(this, State);
        _connectionStateChanged.EnqueueCallbackTasks(args);
      }
    }

    void OnConfigurationChanged() {
      if (_configurationChanged.HasRegisteredCallbacks) {
        // Called after every applied configuration, even when Priority and Cost did not change.
        var args = new ServerConfigurationChangedEventArgs(this, Priority, Cost);
        _configurationChanged.EnqueueCallbackTasks(args);
      }
    }

    void OnConnectionFault(ConnectionState state) {
      if (_connectionFaultNotify.HasRegisteredCallbacks) {
        var args = new ServerConnectionStateChangedEventArgs(this, state);
        _connectionFaultNotify.EnqueueCallbackTasks(args);
      }
      // Each fault, whether or not anyone listens, widens the listener interval for the next
      // retry.
      DelayRetryConnection();
    }

    IEnumerator<ITask> CreateDataCountTasks(IterativeTask<IDataCount> task,
      IAlarmFilter alarmFilter, AlarmCountType countType, string equipment, int handle) {

      // Wait until command processing is ready, may involve delays in shadow mode.
      if (_isValid) {
        // A negative wait means no deadline: the count waits until commands can be processed, or
        // until release marks the connector invalid.
        yield return WaitTillReadyToProcessCommands(-1);
      }
      if (_isValid) {
        task.Prop1 = _dataAccessFactory.CreateDataCount(alarmFilter, countType, equipment, handle);
      }
    }

    /// <summary>
    /// Release internal objects.
    /// </summary>
    /// <param name="task">The task.</param>
    /// <returns></returns>
    IEnumerator<ITask> ReleaseTasks(IterativeTask task) {
      // Everything except disposing the factory is skipped when the connector was never
      // initialized or is already released.
      if (_isValid) {
        _commandsTimeoutTask.Dispose();
        _commandsTimeoutTask = null;

        if (_redundServerSession != null) { // support is determined by message version
          _loginMessageSentToPeer = false;
          _redundServerSession.Connected -= RedundServerSessionConnectedHandler;
          _redundServerSession.Disconnected -= RedundServerSessionDisconnectedHandler;
          _redundServerSession.AuthenticationChanged -= RedundServerSessionAuthenticationChangedHandler;
          _redundServerSession.UnregisterReceivedMessageHandler(typeof(AlarmCommandCompletedMessage));
          _redundServerSession.Detach();
        }
        _dbServerStatusMonitor.LocalServerIsMainChanged.Unregister((TaskCallbackMethod<bool>)LocalServerIsMainChangedHandler);
        _dbServerStatusMonitor.PeerServerIsMainChanged.Unregister((TaskCallbackMethod<bool>)PeerServerIsMainChangedHandler);
        _localServerIsMain = false;
        _peerServerIsMain = false;

        // Clearing _isValid first makes ReadyToProcessCommands true.
        // ResumePendingCommandsIfReadyToProcess therefore completes every waiting command, and
        // each one then sees the connector as invalid and fails.
        _isValid = false;
        ResumePendingCommandsIfReadyToProcess();
        State = ConnectionState.Closed;

        if (_listenerTimerTask != null) {
          _listenerTimerTask.Dispose();
          _listenerTimerTask = null;
        }
        // The all-priority cache is released first, then the priority caches in order, then the
        // query manager. Each release is awaited before the next starts.
        yield return _alarmTagCache.Release();
        foreach (var alarmTagCache in AlarmTagCachesByPriority) {
          yield return alarmTagCache.Release();
        }
        yield return _queryManager.Release();
      }
      // The factory is disposed even if the connector was never valid.
      _dataAccessFactory.Dispose();
    }
    #endregion

    #region LookupTag processing

    /// <summary>
    /// Starts the listener loop if it is not already started.
    /// </summary>
    /// <returns>A task that when executed will start the OPC IO loop.</returns>
    private ITask OpcAEListenerMethod() {
      // _isListenerBusy stops timer ticks from starting a second pass while one is still running.
      if (_isValid && !_isListenerBusy) {
        _isListenerBusy = true;
        return new IterativeTask(_taskQueue, OpcAEListenerTasks);
      }
      return null;
    }
    #endregion

    #region OPCListnerTasks Method

    IEnumerator<ITask> OpcAEListenerTasks(IterativeTask task) {
      if (!_isValid) {
        _isListenerBusy = false;
        yield break;
      }

      // Once Open, a timer tick does no work.
      if (State == ConnectionState.Open) {
        // Then it is already matching the needs of the server, no need to iterate again
        _isListenerBusy = false;
        yield break;
      }

      // Missing credentials count as a fault. The timer retries later with a longer interval.
      if (!IsCredentialReady) {
        // worst case, try and again later. Maybe the credentials have just not been sorted out yet.
        OnConnectionFault(ConnectionState.Connecting);
        _isListenerBusy = false;
        yield break;
      }

      // After this point, we are ready to attempt the initial connection
      if (!string.IsNullOrEmpty(UserName)) {
        var userExistsTask = _commandHost.UserExists(UserName);
        yield return userExistsTask;

        if (!_isValid) {
          yield break;
        }


        if (!userExistsTask.Prop2) {
          OnConnectionFault(ConnectionState.Connecting);
          _isListenerBusy = false;
          yield break;
        }
      }

      var alarmTagCacheInitTask = _alarmTagCache.Initialize();
      yield return alarmTagCacheInitTask;
      if (!_isValid) {
        yield break;
      }

      // The all-priority cache must initialize before the priority caches are tried. A failure
      // reports Broken and waits for the next timer tick.
      if (!alarmTagCacheInitTask.Prop1) {
        // I don't think this should happen with ALM Direct
        OnConnectionFault(ConnectionState.Broken);
        _isListenerBusy = false;
        yield break;
      }

      //initialize each cache above.
      foreach (var alarmTagCache in AlarmTagCachesByPriority) {
        var priorityAlarmTagCacheInitTask = alarmTagCache.Initialize();
        yield return priorityAlarmTagCacheInitTask;
        if (!_isValid) {
          yield break;
        }

        if (!priorityAlarmTagCacheInitTask.Prop1) {
          OnConnectionFault(ConnectionState.Broken);
          _isListenerBusy = false;
          yield break;
        }
      }

        // A Disconnect while this pass was waiting has set Closed, and that state is kept rather
        // than reopened.
        if (State != ConnectionState.Closed) {
          State = ConnectionState.Open;
        }
        _isListenerBusy = false;
  
    }

    private void DelayRetryConnection() {
      // With ListenerInterval 1000, BackoffTime 500 and MaxBackoffTime 3000, successive faults
      // give 1500, 2000, 2500 and 3000, after which growth stops. Because the check happens before
      // adding, a value of 2800 would still grow to 3300.
      if (ListenerInterval < MaxBackoffTime) {
        ListenerInterval += BackoffTime;
        //this will dynamatcally change the time Serverconnnector check the alarm servers' connection.  
        if (_listenerTimerTask != null) {
          _listenerTimerTask.Change(ListenerInterval, ListenerInterval);
        }
      }
    }

    #endregion // OPCListenerDataSourceTasks Methods

    #region Commands To Peer

    Task WaitTillReadyToProcessCommands(long milliseconds) {
      // A task that finds the connector ready completes normally. Otherwise it is parked until a
      // readiness change or a timeout completes it.
      return new Task(_taskQueue, waitTask => {
        if (!ReadyToProcessCommands) {
          waitTask.CompleteManually = true;
          // Stores the deadline in UTC ticks, or -1 for no deadline. For example, 60000 ms adds
          // 600,000,000 ticks to the current time.
          _waitingCommands.Add(new KeyValuePair<Task, long>(waitTask, milliseconds < 0 ? -1 : (DateTime.UtcNow.AddMilliseconds(milliseconds)).Ticks));
        }
      });
    }

    /// <summary>
    /// Nothing happens while the connector is not ready. Once ready, every waiting task is
    /// completed and each one checks for itself whether it can proceed.
    /// </summary>
    void ResumePendingCommandsIfReadyToProcess() {
      if (!ReadyToProcessCommands) {
        return;
      }
      foreach (var item in _waitingCommands) {
        item.Key.Complete();
      }
      _waitingCommands.Clear();
    }

    void AlarmCommandCompletedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask) {
      // A message with no originating task is ignored.
      if (originatingTask == null) {
        return;
      }
      var task = (Task<CommandStatus, IConvertible>)originatingTask;
      var commandMessage = (AlarmCommandCompletedMessage)message;
      // The peer's status and return value become the result of the forwarded command started in
      // ExecuteCommandTasks.
      task.Prop1 = commandMessage.Status;
      task.Prop2 = (IConvertible)commandMessage.ReturnValue;
      task.Complete();
      LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose,
        "AlarmServerComms"),
      LoggingHelper.FormattedMethodName("ServerConnector.AlarmCommandCompletedMessageHandler"),
      FormatHelper.Create("Alarm command completed - {0}, value - {1}", task.Prop1, task.Prop2 ?? "<null>"));
    }

    void RedundServerSessionAuthenticationChangedHandler(SessionProxy sender) {
      LogOnToPeerIfReady();
      // AuthenticationChanged is also called at initialization phase, in which case redundancy proxy has already sent
      // the login message just before the event was raised. But checking for that is not necessary, as login is just
      // performed once per connection, subsequent changes aren't propagated to the host in comments and other commands.
      ResumePendingCommandsIfReadyToProcess();
    }

    /// <summary>
    /// A new peer connection may make the connector ready, so login is attempted first and waiting
    /// commands are then resumed.
    /// </summary>
    void RedundServerSessionConnectedHandler(SessionProxy sender) {
      LogOnToPeerIfReady();
      ResumePendingCommandsIfReadyToProcess();
    }

    void RedundServerSessionDisconnectedHandler(SessionProxy sender) {
      // Clearing the flag lets LogOnToPeerIfReady log in again after the next connection.
      _loginMessageSentToPeer = false;
    }

    void LocalServerIsMainChangedHandler(bool localServerIsMain) {
      _localServerIsMain = localServerIsMain;
      ResumePendingCommandsIfReadyToProcess();
    }

    void PeerServerIsMainChangedHandler(bool peerServerIsMain) {
      _peerServerIsMain = peerServerIsMain;
      ResumePendingCommandsIfReadyToProcess();
    }

    void LogOnToPeerIfReady() {
      // The logon is sent once per connection, and only to an authenticated peer that both needs a
      // user with its commands and supports platform messages.
      if (PeerRequiresCommandsWithUser && PeerSupportsPlatformMessages && !_loginMessageSentToPeer) {
        _loginMessageSentToPeer = true;
        _redundServerSession.Send(new LogonUserMessage(false), _user);
      }
    }

    // Fails waiting commands whose time to wait for a main server has run out.
    void CheckCommandsForTimeout(Task task) {
      var currentTicks = DateTime.UtcNow.Ticks;
      // Walks backwards so that RemoveAt does not shift entries still to be visited. Entries with
      // -1 have no deadline and are skipped. Completing a timed-out task makes its waiter recheck
      // readiness and fail.
      for (int index = _waitingCommands.Count - 1; index >= 0; index--) {
        var item = _waitingCommands[index];
        if (item.Value >= 0 && currentTicks > item.Value) {
          Logger.Write("A command has timed out and failed due to neither server becoming main.", 0,
            TraceEventType.Error, "AlarmServerComms");
          item.Key.Complete();
          _waitingCommands.RemoveAt(index);
        }
      }
    }

    #endregion
    #region Private Data Members
    /// <summary>
    /// These events are handed out through the public registration properties below. Each On...
    /// method queues callbacks on them only when something is registered.
    /// </summary>
    readonly TaskEvent<ServerConnectionStateChangedEventArgs> _connectionStateChanged =
      new TaskEvent<ServerConnectionStateChangedEventArgs>();
    readonly TaskEvent<ServerConfigurationChangedEventArgs> _configurationChanged =
      new TaskEvent<ServerConfigurationChangedEventArgs>();
    readonly TaskEvent<IDataErrorEventArgs> _dataError = new TaskEvent<IDataErrorEventArgs>();
    readonly TaskEvent<ServerConnectionStateChangedEventArgs> _connectionFaultNotify =
      new TaskEvent<ServerConnectionStateChangedEventArgs>();

    /// <summary>
    /// Refilled from the cluster configuration on each update.
    /// </summary>
    private readonly List<string> _serversInCluster = new List<string>();
    readonly ITaskQueue _taskQueue;
    private TimerTask _listenerTimerTask;
    private int _originalListenerInterval;
    private ConnectionState _state;
    private string _systemXmlPath;
    private IFilteredAlarmTagCache _alarmTagCache;
    private readonly IFilteredAlarmTagCache _alarmTagCachePriority1;
    private readonly IFilteredAlarmTagCache _alarmTagCachePriority2;
    private readonly IFilteredAlarmTagCache _alarmTagCachePriority3;
    private readonly IFilteredAlarmTagCache _alarmTagCachePriorityOther;
    private bool _bCanConnect;
    // _credentials is encapsulated by Credentials, use it to ensure the Query Manager has this value set also
    private IDBCredential _credentials;
    private bool _isListenerBusy; //True when the Listener has asked the source for a sample.

    /// <summary>
    /// Pairs each waiting task with its deadline in UTC ticks, or -1 for none. It is filled by
    /// WaitTillReadyToProcessCommands and emptied by a resume, a timeout or a release.
    /// </summary>
    private readonly List<KeyValuePair<Task, long>> _waitingCommands = new List<KeyValuePair<Task, long>>();

    #region For command execution
    readonly IQueryManager _queryManager;
    readonly IClientSubscription _clientSubscription;
    readonly ServerConnectorDataAccessFactory _dataAccessFactory;
    readonly SessionProxy _redundServerSession;
    readonly IDBServerStatusMonitor _dbServerStatusMonitor;
    readonly Torleren.PelnoVik.User.TorlerenUser _user;
    TimerTask _commandsTimeoutTask;
    /// <summary>
    /// These mirror the status monitor's main flags and feed ReadyToProcessCommands and
    /// ReadyToSendMessagesToPeer. Release resets them to false.
    /// </summary>
    bool _localServerIsMain = false;
    bool _peerServerIsMain = false;
    bool _loginMessageSentToPeer = false;

    IUserCommandHost _commandHost;
    IAlarmCommandProcessor _commandProcessor;
    #endregion
    #endregion
    #region IServerConnector


    /// <summary>
    /// Made virtual so it can be replaced by a test cache.
    /// </summary>
    /// <value>The alarm tag cache.</value>
    public virtual IFilteredAlarmTagCache AlarmTagCache {
      get { return _alarmTagCache; }
      private set {
        // The previous cache's release is enqueued, not awaited, before the new cache replaces it.
        _alarmTagCache.Release().Enqueue();
        _alarmTagCache = value;
      }
    }

    public virtual IEnumerable<IFilteredAlarmTagCache> AlarmTagCachesByPriority {
      get {
        // A new array is built on each call, always in the order Priority1, Priority2, Priority3,
        // Other.
        return new IFilteredAlarmTagCache[]{_alarmTagCachePriority1, _alarmTagCachePriority2,
                _alarmTagCachePriority3, _alarmTagCachePriorityOther};
      }
    }

    public string ServerName { get; private set; }

    public string ClusterName { get; private set; }

    public string Identifier {
      get {
        // Gives, for example, "userA:ClusterA", or "Guest:ClusterA" when the user name is empty.
        var userName = string.IsNullOrEmpty(Credentials.UserName) ? "Guest" : Credentials.UserName;
        return $"{userName}:{ClusterName}";
      }
    }

    public IQueryManager QueryManager {
      get {
        return _queryManager;
      }
    }

    /// <summary>
    /// The maximum number of rows the client is prepared to handle. if more
    /// the client should ask for multiple granules
    /// </summary>
    /// <value>The browse row limit.</value>
    public int BrowseRowLimit { get; private set; }

    /// <summary>
    /// Gets the ServerAlgorithm to be used when determining the connector for
    /// a given operation. 
    /// This value is seeded from the model and is not dynamic.
    /// A restart is required by the AM to pick up any changes.
    /// </summary>
    /// <value>The server algorithm.</value>
    public Algorithm ServerAlgorithm { get; private set; }

    protected int Priority { get; private set; }

    protected int Cost { get; private set; }

    /// <summary>
    /// Gets or sets the polling in milliseconds.
    /// </summary>
    /// <value>The polling in ms.</value>
    protected int ListenerInterval { get; private set; }

    protected int BackoffTime { get; private set; }

    protected long MaxBackoffTime { get; private set; }
    #endregion
    #region Events
    /// <summary>
    /// Registers for a notification that the connection state has changed.
    /// </summary>
    /// <returns>A task that when executed will register for the notification.</returns>
    public IRegisterTaskCallback<ServerConnectionStateChangedEventArgs> ConnectionStateChanged {
      get { return _connectionStateChanged; }
    }

    public IRegisterTaskCallback<ServerConfigurationChangedEventArgs> ConfigurationChanged {
      get { return _configurationChanged; }
    }

    public IRegisterTaskCallback<ServerConnectionStateChangedEventArgs> ConnectionFaultNotify {
      get { return _connectionFaultNotify; }
    }
    #endregion

    #region Properties
    IDBCredential Credentials {
      get { return _credentials; }
      // Every assignment also pushes the credential to the query manager. The task is enqueued and
      // not awaited.
      set {
        _credentials = value;
        //whenever we update the credentials , we sent the update to query manager , to update its credentials too.
        var setCredentialTask = _queryManager.SetCredential(value);
        setCredentialTask.Enqueue(); // fire and forget
      }
    }

    string UserName {
      get { return Credentials == null ? null : Credentials.UserName; }
    }

    string UnsecuredPassword {
      get { return Credentials == null ? null : Credentials.Password; }
    }

    bool IsCredentialReady {
      // Credentials count as ready once a password is present. Until then, each listener pass
      // reports a fault.
      get { return UnsecuredPassword != null; }  // only missing at startup until session is established or in OPC AE
    }

    /// <summary>
    /// The peer needs the user attached when it is connected but its message version does not
    /// accept commands from a peer.
    /// </summary>
    bool PeerRequiresCommandsWithUser => PeerIsConnected && !AlarmCommandMessage.IsFromPeerSupported(_redundServerSession.MessageVersion);
    /// <summary>
    /// Forwarding requires the peer to be connected and authenticated, with a message version of at
    /// least V750_REV_0.
    /// </summary>
    bool PeerSupportsPlatformMessages => PeerIsConnected && _redundServerSession.MessageVersion >= Torleren.Platform.Transport.ProductVersion.VERSION_V750_REV_0;
    bool PeerIsConnected => _redundServerSession != null && _redundServerSession.State == Torleren.Platform.Transport.ConnectionState.Connected && _redundServerSession.AuthenticationLevel == SessionAuthenticationLevel.Authenticated;
    /// <summary>
    /// A peer older than V750_REV_0 counts as ready whether or not it is main.
    /// ShouldExecuteCommandLocally still runs commands locally for it, because it lacks platform
    /// message support.
    /// </summary>
    bool ReadyToSendMessagesToPeer => PeerIsConnected && (_redundServerSession.MessageVersion < Torleren.Platform.Transport.ProductVersion.VERSION_V750_REV_0 || _peerServerIsMain);
    /// <summary>
    /// An invalid connector counts as ready, so waits end on release. Otherwise the connector must
    /// be Open with this server main, or the peer must be ready to receive messages.
    /// </summary>
    bool ReadyToProcessCommands => !_isValid || (_localServerIsMain && State == ConnectionState.Open) || ReadyToSendMessagesToPeer;

    protected ConnectionState State {
      get { return _state; }
      set {
        // Repeated assignments of the same state neither resume commands nor notify subscribers.
        // On a change, waiting commands are resumed before subscribers are told.
        if (_state != value) {
          _state = value;
          ResumePendingCommandsIfReadyToProcess();
          OnConnectionStateChanged();
        }
      }
    }

    public string ClearScadaVersion { get; private set; }
    #endregion
    public override string ToString() {
      // Gives, for example, "ServerConnector(userA:ClusterA|Server1)".
      return $"ServerConnector({Identifier}|{ServerName})";
    }
  }
}
