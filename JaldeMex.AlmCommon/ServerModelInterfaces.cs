/*
 * Declares the contracts of the alarm server model: cluster and server configuration, tag caches
 * and subscriptions that report alarm changes through registered callbacks, command hosts for
 * alarm summary and event journal edits, and the main/peer server status. The command argument
 * classes carry a command's inputs one way and its status and result value the other.
 * SequentialCompletionTaskQueue wraps another ITaskQueue. Plain tasks go straight to the wrapped
 * queue. Iterative, manual-completion and fork-join tasks run one at a time, each started from the
 * completion callback of the one before. The wrapper's shared state is the waiting queue and the
 * running slot, both guarded by one lock.
 */
namespace JaldeMex.Alarm.Server.Model.Interfaces
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.AlmCommon;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// Carries no data of its own; the event itself signals that the configuration changed.
    /// </summary>
    public class ConfigurationChangedEventArgs : EventArgs
    {
    }

    /// <summary>An alarm server of a cluster as the configuration names it.</summary>
    public interface IAlarmServerConfiguration
    {
        string ServerName { get; }

        int Priority { get; }

        int ListenerInterval { get; }

        int BackoffTime { get; }

        int MaxBackoffTime { get; }
    }

    /// <summary>An alarm server of a cluster with its settings, as a configuration reader fills it in.</summary>
    public class ServerConfiguration : IAlarmServerConfiguration
    {
        public string ServerName { get; set; }

        public int Priority { get; set; }

        public int ListenerInterval { get; set; }

        public int BackoffTime { get; set; }

        public int MaxBackoffTime { get; set; }
    }

    /// <summary>
    /// A named cluster and the servers in it; FindServer looks one of them up by its name.
    /// </summary>
    public interface IAlarmClusterConfiguration
    {
        string ClusterName { get; }

        IEnumerable<IAlarmServerConfiguration> Servers { get; }

        IAlarmServerConfiguration FindServer(string serverName);
    }

    /// <summary>The native DB client's logging settings of one component.</summary>
    public class DBClientLogParameter
    {
        public string Key { get; set; }

        public string FileBase { get; set; }

        public bool Enabled { get; set; }

        public int MaxSize { get; set; }

        public int MaxFiles { get; set; }

        public int OldFiles { get; set; }
    }

    /// <summary>The alarm system's configuration: clusters and their servers, limits and paths.</summary>
    public interface IAlarmModelConfiguration
    {
        IEnumerable<IAlarmClusterConfiguration> Clusters { get; }

        IAlarmClusterConfiguration FindCluster(string clusterName);

        string SystemXmlPath { get; }

        int BrowseRowLimit { get; }

        int DefaultLocaleId { get; }

        Algorithm ServerAlgorithm { get; }

        IEnumerable<DBClientLogParameter> DBClientLogParameters { get; }
    }

    /// <summary>What the alarm tag caches read from the alarm database.</summary>
    public interface IAlarmTagCacheRefreshServices
    {
        /// <summary>
        /// Fetches several tables in one task; the result is a dictionary of DataTable values keyed
        /// by string.
        /// </summary>
        ITask<IDictionary<string, System.Data.DataTable>> GetRawDataTables(IEnumerable<string> tableNames);
    }

    /// <summary>
    /// This and the next four interfaces declare no members and serve only as types.
    /// </summary>
    public interface IServerConnectorStatus
    {
    }

    public interface IRedundancyConnectorStatus
    {
    }

    public interface IRedundancyConnectorStatusProxy
    {
    }

    public interface IConnectionStatusProxy
    {
    }

    public interface IConnectionManager
    {
    }

    /// <summary>Live alarm rows of a subscription.</summary>
    public interface IAlarmSubscription : IReleasable
    {
        short Area { get; }

        /// <summary>
        /// Same shape as IUnfilteredAlarmTagCache.Initialize: it takes translation tables and
        /// yields a task typed on the tables and an AlarmsChangedEventArgs.
        /// </summary>
        ITask<TranslationTables, AlarmsChangedEventArgs> Initialize(TranslationTables tables);

        /// <summary>
        /// AlarmRemoved passes the removed CacheRow; AlarmsChanged passes an
        /// AlarmsChangedEventArgs.
        /// </summary>
        IRegisterTaskCallback<CacheRow> AlarmRemoved { get; }

        IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChanged { get; }
    }

    public interface IAlarmSubscriptionFactory
    {
        ITask<IAlarmSubscription> CreateSubscription(int priority, IUnfilteredAlarmTagCache tagCache);

        ITask ReleaseSubscription(IAlarmSubscription subscription, IUnfilteredAlarmTagCache tagCache);
    }

    /// <summary>The server's cache of every alarm tag, unfiltered.</summary>
    public interface IUnfilteredAlarmTagCache
    {
        /// <summary>The language of the cache's alarm text (the alarm server's subscriptions are shared per area and culture).</summary>
        System.Globalization.CultureInfo Culture { get; }

        IRegisterTaskCallback<CacheRow> AlarmRemoved { get; }

        IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChanged { get; }

        ITask<TranslationTables, AlarmsChangedEventArgs> Initialize(TranslationTables tables);
    }

    public interface IFilteredAlarmTagCache : IReleasable
    {
        IRegisterTaskCallback<CacheUpdatedEventArgs> CacheUpdated { get; }

        IRegisterTaskCallback<IDataErrorEventArgs> DataError { get; }

        PriorityType Priority { get; }

        Dictionary<string, string> QueryBuilderLocalizedDictionary { get; }

        ITask<bool> Initialize();

        ITask<int> GetNextRecordNumber(IDataAccessFilterEngine filterEngine, int currentRecord);

        ITask<int> GetRecordNumberByTag(string tag);

        /// <summary>
        /// Callers may leave out the prefilter (null) and sorting (on by default).
        /// </summary>
        ITask<QueryEventTaskCompletedArgs> Query(IDataAccessFilterEngine filterEngine, IAlarmRowPrefilter prefilter = null, bool sortNeeded = true);
    }

    public interface IClientSubscription : IReleasable
    {
        IRegisterTaskCallback<CacheRow> AlarmRemoved { get; }

        IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChanged { get; }

        /// <summary>
        /// Besides AlarmsChanged, changes are also offered split by priority: 1, 2, 3 and every
        /// other priority.
        /// </summary>
        IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChangedPriority1 { get; }

        IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChangedPriority2 { get; }

        IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChangedPriority3 { get; }

        IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChangedPriorityOther { get; }

        ITask Initialize(TranslationTables tables);

        ITask SetActive(BitArray areaBitArray);
    }

    public interface IAlarmSummarySubscription
    {
        IRegisterTaskCallback<AlarmSummaryChangedEventArgs> AlarmsChanged { get; }

        IRegisterTaskCallback<object> NonMainSynced { get; }
    }

    public interface IAlarmSummarySubscriptionFactory
    {
        IAlarmSummarySubscription GetSubscription();
    }

    public interface IRefreshCacheFilterFactory
    {
        ITask<IAlarmFilter> GetRefreshFilter(IEnumerable<IAlarmRow> data);
    }

    public interface IAlarmCommandProcessor
    {
        ITask<int> ExecuteCommand(IAlarmCommand command, IEnumerable<int> objectIds);

        ITask<CommandStatus, IConvertible> ExecuteCommand(IAlarmCommand command);
    }

    public class AlarmSummaryCommandRequestArgs : EventArgs
    {
        /// <summary>
        /// Leaves Type at its default and AlarmSummarySubscription null; every typed constructor
        /// ends here through the (type, recordId, subscription) form, which passes null for User
        /// and Address.
        /// </summary>
        public AlarmSummaryCommandRequestArgs(string recordId, string user, string address)
        {
            RecordId = recordId;
            User = user;
            Address = address;
        }

        /// <summary>The forms the alarm server's transition manager (part 023) builds, one per command type.</summary>
        public AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType type, string tag, DateTime onTime, DateTime offTime, DateTime ackTime, string comment, string description, IAlarmSummarySubscription subscription)
            : this(type, tag, subscription)
        {
            // Time is not set by this form and keeps DateTime's default; the tag travels into
            // RecordId through the chained constructor.
            OnTime = onTime;
            OffTime = offTime;
            AckTime = ackTime;
            Comment = comment;
            Description = description;
        }

        public AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType type, string recordId, DateTime time, IAlarmSummarySubscription subscription)
            : this(type, recordId, subscription)
        {
            // Example chain: (type, recordId, timeType, time, subscription) runs this form, which
            // runs (type, recordId, subscription), which runs (recordId, null, null); TypeofTime
            // is then set last.
            Time = time;
        }

        public AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType type, string recordId, TimeType timeType, DateTime time, IAlarmSummarySubscription subscription)
            : this(type, recordId, time, subscription)
        {
            TypeofTime = timeType;
        }

        public AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType type, string recordId, TimeType timeType, int milli, IAlarmSummarySubscription subscription)
            : this(type, recordId, subscription)
        {
            TypeofTime = timeType;
            // This form sets TypeofTime and Milli but leaves Time at its default.
            Milli = milli;
        }

        public AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType type, string recordId, string comment, IAlarmSummarySubscription subscription)
            : this(type, recordId, subscription)
        {
            Comment = comment;
        }

        public AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType type, string recordId, IAlarmSummarySubscription subscription)
            : this(recordId, null, null)
        {
            // The core typed form: RecordId comes from the base call, then Type and the
            // subscription are set here.
            Type = type;
            AlarmSummarySubscription = subscription;
        }

        /// <summary>
        /// Commands without a record pass a null RecordId.
        /// </summary>
        public AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType type, IAlarmSummarySubscription subscription)
            : this(type, null, subscription)
        {
        }

        /// <summary>
        /// RecordId, Type and the command values are fixed at construction; only User and Address
        /// have public setters, so they can be filled in after the args are built.
        /// </summary>
        public string RecordId { get; private set; }

        public string User { get; set; }

        public string Address { get; set; }

        public AlarmSummaryCommandType Type { get; private set; }

        /// <summary>The tag (Append) or the invariant record id (the other commands).</summary>
        public string Tag { get { return RecordId; } }

        public DateTime OnTime { get; private set; }

        public DateTime OffTime { get; private set; }

        public DateTime AckTime { get; private set; }

        public DateTime Time { get; private set; }

        public TimeType TypeofTime { get; private set; }

        public int Milli { get; private set; }

        public string Comment { get; private set; }

        public string Description { get; private set; }

        public IAlarmSummarySubscription AlarmSummarySubscription { get; private set; }
    }

    /// <summary>
    /// Status tells how the command ended; CommandResult carries any value it returned, typed only
    /// as IConvertible.
    /// </summary>
    public class AlarmSummaryCommandResultArgs : EventArgs
    {
        public AlarmSummaryCommandResultArgs(CommandStatus status, IConvertible value)
        {
            Status = status;
            CommandResult = value;
        }

        public CommandStatus Status { get; private set; }

        public IConvertible CommandResult { get; private set; }
    }

    public class EventJournalCommandRequestArgs : AlarmSummaryCommandRequestArgs
    {
        public EventJournalCommandRequestArgs(string recordId, string user, string address)
            : base(recordId, user, address)
        {
        }

        /// <summary>
        /// The base sees SetComment and a null subscription; the journal command type is stored in
        /// the hiding Type below.
        /// </summary>
        public EventJournalCommandRequestArgs(EventJournalCommandType type, string invariantRecordId, string comment)
            : base(AlarmSummaryCommandType.SetComment, invariantRecordId, comment, null)
        {
            Type = type;
        }

        /// <summary>
        /// Hides the base Type: code holding the object as EventJournalCommandRequestArgs reads the
        /// journal type, code holding it as AlarmSummaryCommandRequestArgs reads SetComment (or the
        /// default from the other constructor).
        /// </summary>
        public new EventJournalCommandType Type { get; private set; }

        /// <summary>
        /// The same value as RecordId and Tag.
        /// </summary>
        public string InvariantRecordId { get { return RecordId; } }
    }

    public class EventJournalCommandResultArgs : AlarmSummaryCommandResultArgs
    {
        public EventJournalCommandResultArgs(CommandStatus status, IConvertible value)
            : base(status, value)
        {
        }
    }

    /// <summary>Runs alarm summary and event journal edits on the alarm server.</summary>
    public interface IAlarmTransitionManagerCommandHost
    {
        ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> SetComment(string recordId, string comment, IAlarmSummarySubscription subscription, string user, string address);

        ITask<EventJournalCommandRequestArgs, EventJournalCommandResultArgs> AddEventJournalComment(string recordId, string comment, string user, string address);

        ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> Append(string tag, DateTime time, DateTime onTime, DateTime offTime, string comment, string message, IAlarmSummarySubscription subscription, string user, string address);

        ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> Split(string recordId, DateTime time, IAlarmSummarySubscription subscription, string user, string address);

        ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> Delete(string recordId, IAlarmSummarySubscription subscription, string user, string address);

        ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> SetTime(string recordId, TimeType type, DateTime time, IAlarmSummarySubscription subscription, string user, string address);

        ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> SetTimeMs(string recordId, TimeType type, int timeMs, IAlarmSummarySubscription subscription, string user, string address);
    }

    /// <summary>Which server of the redundant pair is main.</summary>
    public interface IDBServerStatusMonitor
    {
        IRegisterTaskCallback<bool> LocalServerIsMainChanged { get; }

        IRegisterTaskCallback<bool> PeerServerIsMainChanged { get; }

        ITask<bool, bool> GetServerMainFlags();
    }

    /// <summary>User-level commands on the alarm server: archive volumes and record lookups.</summary>
    public interface IUserCommandHost
    {
        ITask<string, bool> UserExists(string userName);

        ITask<string, bool> Archive(string userName, string objectName, string volumePath);

        ITask<string, bool> Mount(string userName, string objectName, string volumePath);

        ITask<string, bool> Dismount(string userName, string objectName);

        ITask<int, object[]> GetPreviousAlarmRecord(string userName, int recNo, DateTime endTime);
    }

    /// <summary>
    /// A task queue that runs its tasks on the underlying queue and starts each work task (a task,
    /// iterative or fork-join task) only after the one before it has completed, continuations
    /// included; the completion callbacks that drive a running task pass straight through.
    /// </summary>
    public class SequentialCompletionTaskQueue : ITaskQueue
    {
        /// <summary>
        /// The wrapped queue: every task and every completion callback actually runs on it.
        /// </summary>
        private readonly ITaskQueue _queue;
        /// <summary>
        /// Work tasks enqueued while another is running, in arrival order; also the lock object
        /// guarding _running.
        /// </summary>
        private readonly Queue<ITask> _waiting = new Queue<ITask>();
        /// <summary>
        /// The work task started and not yet completed, or null when idle; read and written only
        /// under lock(_waiting).
        /// </summary>
        private ITask _running;

        public SequentialCompletionTaskQueue(ITaskQueue queue, string name)
        {
            _queue = queue;
            Name = name;
        }

        public string Name { get; private set; }

        public string Type
        {
            get { return "SequentialCompletion"; }
        }

        public int ID
        {
            // The wrapper reports the wrapped queue's ID.
            get { return _queue.ID; }
        }

        public void Enqueue(ITask task)
        {
            // Any other kind of task skips the sequence and runs as soon as the wrapped queue
            // takes it, even while a work task is running.
            if (!(task is BaseIterativeTask || task is BaseManualCompletionTask || task is BaseForkJoinTask))
            {
                _queue.Enqueue(task);
                return;
            }
            // Checking and claiming the running slot under one lock keeps two concurrent callers
            // from both starting a work task.
            lock (_waiting)
            {
                if (_running != null)
                {
                    _waiting.Enqueue(task);
                    return;
                }
                _running = task;
            }
            // Started outside the lock, so registering the callback and enqueuing do not hold it.
            Start(task);
        }

        public void EnqueueAndWait(ITask task)
        {
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                // Registered before enqueuing so that the wait below cannot miss the completion;
                // the wait blocks the calling thread until the callback runs on the wrapped queue.
                task.Completed.Register(_queue, t => done.Set());
                Enqueue(task);
                done.Wait();
            }
        }

        private void Start(ITask task)
        {
            // The callback is in place before the task is handed to the queue, so its completion
            // always frees the slot.
            task.Completed.Register(_queue, OnCompleted);
            _queue.Enqueue(task);
        }

        private void OnCompleted(ITask task)
        {
            ITask next;
            lock (_waiting)
            {
                // The slot passes straight to the next waiting task inside the lock, so a
                // concurrent Enqueue sees it busy and queues behind. Example: A running, B and C
                // arrive, waiting is [B, C]; A completes, B starts; B completes, C starts; C
                // completes, _running becomes null and the next Enqueue starts at once.
                _running = _waiting.Count > 0 ? _waiting.Dequeue() : null;
                next = _running;
            }
            if (next != null)
            {
                Start(next);
            }
        }
    }
}
