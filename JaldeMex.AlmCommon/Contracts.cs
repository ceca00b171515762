/*
 * Defines the contracts the alarm client uses to query alarms, watch them change and send operator
 * commands, with the event argument types those queries and commands report through. Query objects
 * (data access, paged access, subscriptions, counts) deliver results through IRegisterTaskCallback
 * members and are released through IReleasable. The command classes build a new, filled-in command
 * object on each action call and hand it to Execute or to the session's ExecuteCommand, returning
 * that task or null when nothing runs it. DBCredential keeps one static, locked table that maps
 * one-shot tokens to credentials and is shared by every instance. CacheRow and TranslationTables
 * turn alarm rows and numeric codes into named fields and display text.
 */
namespace JaldeMex.AlmCommon
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using Torleren.PelnoVik.User;
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Server.Model.Interfaces;

    /// <summary>Which server of a redundant pair a connector prefers.</summary>
    public enum Algorithm
    {
        Primary,
        Standby,
        RoundRobin
    }

    public interface IDataErrorEventArgs
    {
        DataErrorType Error { get; }

        string Message { get; }

        string ClusterName { get; }
    }

    /// <summary>
    /// Sender is set here but is not part of IDataErrorEventArgs, so a handler that sees only the
    /// interface cannot read it.
    /// </summary>
    public class DataErrorEventArgs : EventArgs, IDataErrorEventArgs
    {
        public DataErrorEventArgs(object sender, DataErrorType error, string message, string clusterName)
        {
            Sender = sender;
            Error = error;
            Message = message;
            ClusterName = clusterName;
        }

        public object Sender { get; private set; }

        public DataErrorType Error { get; private set; }

        public string Message { get; private set; }

        public string ClusterName { get; private set; }
    }

    public interface IDataReadyEventArgs
    {
        object Sender { get; }

        bool IsRefresh { get; }

        DataReadyType ReadyType { get; }

        int Cookie { get; }

        IEnumerable<IAlarmRow> UpdatedEvents { get; }

        IEnumerable<IAlarmRow> RemovedEvents { get; }

        IEnumerable<string> DataReadyClusters { get; }

        int AvailableRecords { get; }

        DateTime RecordTimeLow { get; }

        DateTime RecordTimeHigh { get; }
    }

    /// <summary>
    /// Every value is fixed at construction; the row and cluster sequences are kept by reference as
    /// passed, and nothing here enumerates them.
    /// </summary>
    public class DataReadyEventArgs : EventArgs, IDataReadyEventArgs
    {
        public DataReadyEventArgs(object sender, bool isRefresh, DataReadyType readyType, int cookie, IEnumerable<IAlarmRow> updatedEvents,
                                  IEnumerable<IAlarmRow> removedEvents, IEnumerable<string> dataReadyClusters, int availableRecords,
                                  DateTime recordTimeLow, DateTime recordTimeHigh)
        {
            Sender = sender;
            IsRefresh = isRefresh;
            ReadyType = readyType;
            Cookie = cookie;
            UpdatedEvents = updatedEvents;
            RemovedEvents = removedEvents;
            DataReadyClusters = dataReadyClusters;
            AvailableRecords = availableRecords;
            RecordTimeLow = recordTimeLow;
            RecordTimeHigh = recordTimeHigh;
        }

        public object Sender { get; private set; }

        public bool IsRefresh { get; private set; }

        public DataReadyType ReadyType { get; private set; }

        public int Cookie { get; private set; }

        public IEnumerable<IAlarmRow> UpdatedEvents { get; private set; }

        public IEnumerable<IAlarmRow> RemovedEvents { get; private set; }

        public IEnumerable<string> DataReadyClusters { get; private set; }

        public int AvailableRecords { get; private set; }

        public DateTime RecordTimeLow { get; private set; }

        public DateTime RecordTimeHigh { get; private set; }
    }

    public interface IDataError
    {
        IRegisterTaskCallback<IDataErrorEventArgs> DataError { get; }
    }

    public interface ILocalizable
    {
        CultureInfo Culture { get; }

        int LocaleId { get; }
    }

    /// <summary>A query whose rows arrive through DataReady.</summary>
    public interface IDataAccess : IDataError, IReleasable
    {
        IRegisterTaskCallback<IDataReadyEventArgs> DataReady { get; }

        FilterType Type { get; }

        ITask<IEnumerable<IAlarmRow>> GetPartOfTable(int offset, int rowCount);

        ITask Refresh();

        ITask SetFilter(IAlarmFilter filter);
    }

    /// <summary>
    /// AvailableRecords is a long here, while the data-ready and subscription arguments carry their
    /// counts as int.
    /// </summary>
    public class ChangeNotificationArgs : EventArgs
    {
        public ChangeNotificationArgs(object sender, long availableRecords, string clusterName, bool isExtension)
        {
            Sender = sender;
            AvailableRecords = availableRecords;
            ClusterName = clusterName;
            IsExtension = isExtension;
        }

        public object Sender { get; private set; }

        public long AvailableRecords { get; private set; }

        public string ClusterName { get; private set; }

        public bool IsExtension { get; private set; }
    }

    /// <summary>A query read page by page.</summary>
    public interface IPagedDataAccess : IReleasable
    {
        int Handle { get; }

        IRegisterTaskCallback<IDataErrorEventArgs> DataError { get; }

        IRegisterTaskCallback<IPagedDataAccess> Connected { get; }

        IRegisterTaskCallback<ChangeNotificationArgs> ChangeNotification { get; }

        ITask<long> Initialize(IAlarmFilter filter, int pageSize);

        ITask<IList<IAlarmRow>, FilterType> Change(int startPage, int numberOfPages);

        ITask<int> Delete(int startIndex, int count, string user, string address);

        ITask<int> Delete(IList<IAlarmRow> rows, string user, string address);

        ITask<CommandStatus, IConvertible> SetTime(string cluster, string recordId, DateTime value, TimeType type, string user, string address);

        ITask<CommandStatus, IConvertible> AddComment(string cluster, string recordId, string value, string user, string address);
    }

    /// <summary>
    /// Unlike the other argument classes, every member is publicly settable, so it is filled with
    /// an object initializer and can be changed by anyone holding it.
    /// </summary>
    public class SubscriptionEventArgs : EventArgs
    {
        public object Sender { get; set; }

        public SubscriptionEventNotifyType NotifyType { get; set; }

        public SubscriptionEventSourceType SourceType { get; set; }

        public IEnumerable<IAlarmRow> UpdatedEvents { get; set; }

        /// <summary>
        /// RemovedEvents is a public field, not a property, so code that looks only at properties
        /// (such as reflection through GetProperties) will not find it.
        /// </summary>
        public IEnumerable<IAlarmRow> RemovedEvents;

        public int AvailableRecordsCount { get; set; }
    }

    /// <summary>A live subscription to changing alarm rows.</summary>
    public interface ISubscription : IReleasable
    {
        int Handle { get; }

        IRegisterTaskCallback<SubscriptionEventArgs> SubscriptionChanged { get; }

        ITask Refresh();

        ITask<AlarmError> SetFilter(IAlarmFilter filter);
    }

    public interface IDataCountChangedEventArgs
    {
        IDataCount Sender { get; }

        int NewCount { get; }

        int OldCount { get; }

        AlarmPriority? HighestPriority { get; }

        DataCountState State { get; }
    }

    /// <summary>A count of the alarms a filter matches.</summary>
    public interface IDataCount : IReleasable
    {
        int Handle { get; }

        IRegisterTaskCallback<IDataCountChangedEventArgs> CountChanged { get; }

        ITask Initialize(IAlarmFilter filter);

        ITask SetFilter(IAlarmFilter filter);

        ITask Refresh();
    }

    /// <summary>
    /// The priority of an alarm with its state, ordered as the priority algorithm says.
    /// </summary>
    public struct AlarmPriority : IComparable<AlarmPriority>, IComparable
    {
        /// <summary>
        /// Chaining to this() zeroes every field first; a struct must be fully assigned before its
        /// auto-property setters may be called in the constructor body.
        /// </summary>
        public AlarmPriority(IAlarmRow row, Algorithm priorityAlgorithm)
            : this()
        {
            Priority = (short)row.Priority;
            Active = row.FieldValue<bool>(AlarmFields.Active);
            Acknowledged = row.FieldValue<bool>(AlarmFields.Acknowledged);
            Disabled = row.FieldValue<bool>(AlarmFields.Disabled);
            PriorityAlgorithm = priorityAlgorithm;
        }

        public short Priority { get; private set; }

        public bool Active { get; private set; }

        public bool Acknowledged { get; private set; }

        public bool Disabled { get; private set; }

        /// <summary>
        /// Stored with the priority but read by neither Off nor CompareTo, so the ordering is the
        /// same whatever algorithm is given.
        /// </summary>
        public Algorithm PriorityAlgorithm { get; private set; }

        /// <summary>An inactive or disabled alarm has no priority to show.</summary>
        public bool Off
        {
            // Example: Active true and Disabled false gives Off false; Active false gives Off true
            // whatever Disabled is.
            get { return Disabled || !Active; }
        }

        /// <summary>A lower number comes first (the higher priority); at one number an unacknowledged alarm comes first.</summary>
        public int CompareTo(AlarmPriority other)
        {
            // Example: priorities 3 and 7 give 3.CompareTo(7), a negative result, so 3 sorts
            // first; at 3 and 3, unacknowledged (false) against acknowledged (true) gives
            // false.CompareTo(true) = -1. Active and Disabled take no part, so two priorities
            // differing only there compare as 0.
            return Priority != other.Priority ? Priority.CompareTo(other.Priority) : Acknowledged.CompareTo(other.Acknowledged);
        }

        int IComparable.CompareTo(object obj)
        {
            // Unboxes obj: a null obj throws NullReferenceException and an object of another type
            // throws InvalidCastException, instead of giving a sort order.
            return CompareTo((AlarmPriority)obj);
        }
    }

    public interface IDataParser
    {
        AlarmError Parse(string parsedRowFilter, string clusterName, out HashSet<string> usedDatabaseFields, out HashSet<AlarmFields> usedClientFields, out string sqlClause);
    }

    /// <summary>Where a field of the alarm model is found in the alarm database.</summary>
    public interface IDataPath
    {
        string Name { get; }

        List<string> NameList { get; }

        bool HasTable { get; }

        TypeCode Type { get; }
    }

    public interface IDBCredential
    {
        string UserName { get; }

        string Password { get; }

        string GetOneShotPassword();
    }

    /// <summary>
    /// A user's alarm database credential. Each connection gets a one-shot password that stands for
    /// the real one and is taken back when the connection is closed.
    /// </summary>
    public class DBCredential : IDBCredential
    {
        /// <summary>
        /// Static, so one table is shared by every DBCredential in the process; each read and write
        /// below locks on the dictionary itself so concurrent issuing and removal do not
        /// interleave.
        /// </summary>
        private static readonly Dictionary<string, DBCredential> OneShotPasswords = new Dictionary<string, DBCredential>();

        /// <summary>A credential checked by user name only.</summary>
        public DBCredential(string userName)
            : this(userName, null)
        {
        }

        public DBCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public string GetOneShotPassword()
        {
            // The "N" format writes the Guid as 32 hex digits with no hyphens, and each call makes
            // a new Guid, so each call gives a new token.
            string oneShot = Guid.NewGuid().ToString("N");
            lock (OneShotPasswords)
            {
                // The indexer sets rather than adds, so a repeated token would replace its entry
                // instead of throwing; the token maps back to this credential object, not to a
                // copy of the password.
                OneShotPasswords[oneShot] = this;
            }
            return oneShot;
        }

        /// <summary>
        /// Looks up and removes a token in one locked step, so a token can be redeemed once: a
        /// second call with the same token finds nothing and returns false.
        /// </summary>
        public static bool TryRemoveOneShotPassword(string oneShot, out DBCredential credential)
        {
            credential = null;
            // Dictionary.TryGetValue throws on a null key, so null is answered with false here,
            // credential left null.
            if (oneShot == null)
            {
                return false;
            }
            lock (OneShotPasswords)
            {
                // The && short-circuits, so Remove runs only when the token was found; an unknown
                // token returns false with credential set to null by TryGetValue.
                return OneShotPasswords.TryGetValue(oneShot, out credential) && OneShotPasswords.Remove(oneShot);
            }
        }
    }

    /// <summary>The credential of a session with no logged-in user.</summary>
    public class GuestDBCredential : DBCredential
    {
        /// <summary>
        /// Both user name and password are null, which sets it apart from the user-name-only
        /// credential, where only the password is null.
        /// </summary>
        public GuestDBCredential()
            : base(null, null)
        {
        }
    }

    /// <summary>An operator command on alarms.</summary>
    public interface IAlarmCommand
    {
        AlarmCommandType TypeofCommand { get; }

        IAlarmFilter Filter { get; }

        string Comment { get; }

        string Message { get; }

        string[] RecordIds { get; }

        string SummaryId { get; }

        string Tag { get; }

        DateTimeOffset Time { get; }

        DateTime AlarmTime { get; }

        int AlarmTimeMs { get; }

        TimeType AlarmTimeType { get; }

        int AlarmState { get; }

        string User { get; }

        string Address { get; }

        bool AutoAcknowledge { get; }

        bool ForwardToMain { get; }

        bool ReplicatedInternally { get; }

        ITask<CommandStatus, IConvertible> Acknowledge(IAlarmFilter filter);

        ITask<CommandStatus, IConvertible> Disable(IAlarmFilter filter, DateTime endTime, string comment);

        ITask<CommandStatus, IConvertible> Enable(IAlarmFilter filter, bool acknowledge);

        ITask<CommandStatus, IConvertible> Unlatch(IAlarmFilter filter);

        ITask<CommandStatus, IConvertible> Delete(IAlarmFilter filter, string user, string address, string[] recordIds);

        ITask<CommandStatus, IConvertible> AddComment(IAlarmFilter filter, string recordId, string comment, string user, string address);

        ITask<CommandStatus, IConvertible> Split(IAlarmFilter filter, string recordId, DateTime time, string user, string address);

        ITask<CommandStatus, IConvertible> AddEvent(IAlarmFilter filter, DateTimeOffset time, string message, string tag, string user, string address);
    }

    /// <summary>
    /// An operator command as data; its action methods describe a command of their type and hand it to
    /// Execute, which a command bound to a session (AlarmCommand) runs there. An unbound command runs
    /// nowhere (null task).
    /// </summary>
    public class SimpleAlarmCommand : IAlarmCommand
    {
        /// <summary>
        /// The default runs nothing and returns null; a subclass overrides it to send the built
        /// command somewhere.
        /// </summary>
        protected virtual ITask<CommandStatus, IConvertible> Execute(SimpleAlarmCommand command)
        {
            return null;
        }

        /// <summary>
        /// Builds a fresh command instead of changing this one, so the issuing object keeps its own
        /// state and each call sends an independent command.
        /// </summary>
        private ITask<CommandStatus, IConvertible> Run(AlarmCommandType type, IAlarmFilter filter, Action<SimpleAlarmCommand> fill)
        {
            // Only Filter, User, Address and ForwardToMain are carried over from this object; Time
            // is stamped with the local time of the call, and every other member starts at its
            // default unless fill sets it.
            var command = new SimpleAlarmCommand(type) { Filter = filter, User = User, Address = Address, ForwardToMain = ForwardToMain, Time = DateTimeOffset.Now };
            // fill runs after the defaults, so what it sets overrides them; a null fill
            // (Acknowledge, Unlatch) leaves the built command as it stands.
            fill?.Invoke(command);
            return Execute(command);
        }

        public ITask<CommandStatus, IConvertible> Acknowledge(IAlarmFilter filter)
        {
            return Run(AlarmCommandType.Acknowledge, filter, null);
        }

        public ITask<CommandStatus, IConvertible> Disable(IAlarmFilter filter, DateTime endTime, string comment)
        {
            // Disable keeps the end time in AlarmTime, the same member Split uses for its split
            // time.
            return Run(AlarmCommandType.Disable, filter, c => { c.AlarmTime = endTime; c.Comment = comment; });
        }

        public ITask<CommandStatus, IConvertible> Enable(IAlarmFilter filter, bool acknowledge)
        {
            return Run(AlarmCommandType.Enable, filter, c => c.AutoAcknowledge = acknowledge);
        }

        public ITask<CommandStatus, IConvertible> Unlatch(IAlarmFilter filter)
        {
            return Run(AlarmCommandType.Unlatch, filter, null);
        }

        public ITask<CommandStatus, IConvertible> Delete(IAlarmFilter filter, string user, string address, string[] recordIds)
        {
            // A null user or address keeps the value copied from this object: with User "op1" and
            // user null the command goes out as "op1", with user "op2" it goes out as "op2".
            // RecordIds is taken as given, null included.
            return Run(AlarmCommandType.Delete, filter, c => { c.User = user ?? c.User; c.Address = address ?? c.Address; c.RecordIds = recordIds; });
        }

        public ITask<CommandStatus, IConvertible> AddComment(IAlarmFilter filter, string recordId, string comment, string user, string address)
        {
            // The single recordId is wrapped in a one-element array, so RecordIds has exactly one
            // entry here, even when recordId is null.
            return Run(AlarmCommandType.Comment, filter, c => { c.RecordIds = new[] { recordId }; c.Comment = comment; c.User = user ?? c.User; c.Address = address ?? c.Address; });
        }

        public ITask<CommandStatus, IConvertible> Split(IAlarmFilter filter, string recordId, DateTime time, string user, string address)
        {
            return Run(AlarmCommandType.Split, filter, c => { c.RecordIds = new[] { recordId }; c.AlarmTime = time; c.User = user ?? c.User; c.Address = address ?? c.Address; });
        }

        public ITask<CommandStatus, IConvertible> AddEvent(IAlarmFilter filter, DateTimeOffset time, string message, string tag, string user, string address)
        {
            return Run(AlarmCommandType.Add, filter, c =>
            {
                // Time takes the caller's value with its offset, replacing the stamp Run set;
                // AlarmTime takes the DateTime part of the same moment, which drops the offset
                // (10:00 +02:00 gives 10:00 with Kind Unspecified).
                c.Time = time;
                c.AlarmTime = time.DateTime;
                c.Message = message;
                c.Tag = tag;
                c.User = user ?? c.User;
                c.Address = address ?? c.Address;
            });
        }

        /// <summary>
        /// TypeofCommand has a private setter and is set only here, so a command's type is fixed
        /// once it is built.
        /// </summary>
        public SimpleAlarmCommand(AlarmCommandType typeofCommand)
        {
            TypeofCommand = typeofCommand;
            // ForwardToMain starts true and Run copies it into each command this object builds, so
            // changing it on this object affects every later action call.
            ForwardToMain = true;
        }

        public AlarmCommandType TypeofCommand { get; private set; }

        public IAlarmFilter Filter { get; set; }

        public string Comment { get; set; }

        public string Message { get; set; }

        public string[] RecordIds { get; set; }

        public string SummaryId { get; set; }

        public string Tag { get; set; }

        public DateTimeOffset Time { get; set; }

        public DateTime AlarmTime { get; set; }

        public int AlarmTimeMs { get; set; }

        public TimeType AlarmTimeType { get; set; }

        public int AlarmState { get; set; }

        public string User { get; set; }

        public string Address { get; set; }

        public bool AutoAcknowledge { get; set; }

        public bool ForwardToMain { get; set; }

        public bool ReplicatedInternally { get; set; }
    }

    /// <summary>Archive, mount or dismount of an alarm archive volume.</summary>
    public interface IArchiveCommand
    {
        ArchiveCommandType TypeofCommand { get; }

        string ObjectName { get; }

        string ArchivePath { get; }

        string MountPath { get; }

        IAlarmFilter Filter { get; }

        ITask<CommandStatus, IConvertible> Archive(string objectName, string archivePath, IAlarmFilter filter);

        ITask<CommandStatus, IConvertible> Mount(string objectName, string mountPath, IAlarmFilter filter);

        ITask<CommandStatus, IConvertible> Dismount(string objectName, IAlarmFilter filter);
    }

    /// <summary>An archive command run through a user's session.</summary>
    public class ArchiveCommand : IArchiveCommand
    {
        /// <summary>
        /// May be null; Run then returns null instead of a task.
        /// </summary>
        private readonly IUserConnectionSession _session;

        public ArchiveCommand(IUserConnectionSession session)
        {
            _session = session;
        }

        public ArchiveCommandType TypeofCommand { get; private set; }

        public string ObjectName { get; private set; }

        public string ArchivePath { get; private set; }

        public string MountPath { get; private set; }

        public IAlarmFilter Filter { get; private set; }

        /// <summary>
        /// Each call builds a new command bound to the same session; the properties have private
        /// setters, so only this method fills them and the issuing object keeps its defaults.
        /// </summary>
        private ITask<CommandStatus, IConvertible> Run(ArchiveCommandType type, string objectName, string archivePath, string mountPath, IAlarmFilter filter)
        {
            var command = new ArchiveCommand(_session) { TypeofCommand = type, ObjectName = objectName, ArchivePath = archivePath, MountPath = mountPath, Filter = filter };
            // With no session the command built above is dropped and null is returned.
            return _session == null ? null : _session.ExecuteCommand(command);
        }

        public ITask<CommandStatus, IConvertible> Archive(string objectName, string archivePath, IAlarmFilter filter)
        {
            // Archive passes only archivePath and Mount only mountPath; the other path is null,
            // and Dismount passes neither.
            return Run(ArchiveCommandType.Archive, objectName, archivePath, null, filter);
        }

        public ITask<CommandStatus, IConvertible> Mount(string objectName, string mountPath, IAlarmFilter filter)
        {
            return Run(ArchiveCommandType.Mount, objectName, null, mountPath, filter);
        }

        public ITask<CommandStatus, IConvertible> Dismount(string objectName, IAlarmFilter filter)
        {
            return Run(ArchiveCommandType.Dismount, objectName, null, null, filter);
        }
    }

    public enum ArchiveCommandType
    {
        Archive,
        Mount,
        Dismount
    }

    /// <summary>What a connection to alarm servers offers.</summary>
    public interface IConnectionServices
    {
        ITask Connect(string cluster);

        ITask Disconnect(string cluster);

        ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter);

        ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter, int handle);

        ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter, IRefreshCacheFilterFactory refreshCacheFilterFactory, CacheUpdateMode updateMode,
                                            CacheInsertPositions insertPositions);

        ITask<IPagedDataAccess> CreatePagedDataAccess(FilterType filterType, CacheUpdateMode updateMode, CacheInsertPositions insertPositions, int handle);

        ITask<CommandStatus, IConvertible> ExecuteCommand(IArchiveCommand command);

        ITask<IDataCount> CreateDataCount(IAlarmFilter alarmFilter, AlarmCountType countType, string equipment);

        ITask<IDataCount> CreateDataCount(IAlarmFilter alarmFilter, AlarmCountType countType, string equipment, int handle);

        ITask<IPagedDataAccess> CreatePagedDataAccess(IAlarmFilter alarmFilter, CacheUpdateMode updateMode, CacheInsertPositions insertPositions);

        ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter);

        ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter, int handle);

        ITask<CommandStatus, IConvertible> ExecuteCommand(IAlarmCommand command);
    }

    /// <summary>A row of the live alarm tag cache.</summary>
    public class CacheRow : CacheRowScratch
    {
        public CacheRow()
        {
        }

        /// <summary>A copy of a row's fields, with the state text from the translation tables.</summary>
        public CacheRow(IAlarmRow row, TranslationTables tables)
        {
            // Walks every value of AlarmFields and stores each one under the name AlarmFieldToName
            // gives it.
            foreach (AlarmFields field in Enum.GetValues(typeof(AlarmFields)))
            {
                object value = row.FieldValue<object>(field);
                // Fields whose value is null are skipped, so SetValue is never called with null.
                if (value != null)
                {
                    SetValue(DataAccessFilterEngineHelper.AlarmFieldToName(field), value);
                }
            }
            string stateText;
            // Needs the tables and their AlarmStates map to be present and to hold the numeric
            // state cast to byte; if any of these fails, the State value copied in the loop stays.
            if (tables != null && tables.AlarmStates != null && tables.AlarmStates.TryGetValue((byte)row.StateNumeric, out stateText))
            {
                // Runs after the loop so the translated text replaces the State value the loop
                // copied: a StateNumeric found in AlarmStates leaves State holding that entry's
                // text.
                SetValue(DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFields.State), stateText);
            }
        }

        public short Area { get { return FieldValue<short>(AlarmFields.AlarmArea); } }

        public bool Active { get { return FieldValue<bool>(AlarmFields.Active); } }

        public bool Acknowledged { get { return FieldValue<bool>(AlarmFields.Acknowledged); } }

        public bool Disabled { get { return FieldValue<bool>(AlarmFields.Disabled); } }

        public bool Latched { get { return FieldValue<bool>(AlarmFields.IsLatched); } }

        public bool ShowOnActive { get { return FieldValue<bool>(AlarmFields.ShowOnActive); } }
    }

    public class AlarmsChangedEventArgs : EventArgs
    {
        public AlarmsChangedEventArgs(List<CacheRow> rows, bool isCacheComplete)
        {
            Rows = rows;
            IsCacheComplete = isCacheComplete;
        }

        public List<CacheRow> Rows { get; private set; }

        public bool IsCacheComplete { get; private set; }
    }

    public class CacheUpdatedEventArgs : EventArgs
    {
        public CacheUpdatedEventArgs(IEnumerable<IAlarmRow> newRows, IEnumerable<IAlarmRow> removedRows, bool refresh, SubscriptionEventSourceType sourceType)
        {
            NewRows = newRows;
            RemovedRows = removedRows;
            Refresh = refresh;
            SourceType = sourceType;
        }

        public IEnumerable<IAlarmRow> NewRows { get; private set; }

        public IEnumerable<IAlarmRow> RemovedRows { get; private set; }

        public bool Refresh { get; private set; }

        public SubscriptionEventSourceType SourceType { get; private set; }
    }

    public class QueryEventTaskCompletedArgs : EventArgs
    {
        public QueryEventTaskCompletedArgs(IEnumerable<IAlarmRow> rows, ISet<int> availableRecords)
        {
            QueryResult = rows;
            AvailableRecords = availableRecords;
        }

        public IEnumerable<IAlarmRow> QueryResult { get; private set; }

        public ISet<int> AvailableRecords { get; private set; }
    }

    public class AlarmSummaryChangedEventArgs : EventArgs
    {
        public AlarmSummaryChangedEventArgs(IEnumerable<string> addedRecords, IEnumerable<string> changedRecords, IEnumerable<string> removedRecords)
        {
            AddedRecords = addedRecords;
            ChangedRecords = changedRecords;
            RemovedRecords = removedRecords;
        }

        public IEnumerable<string> AddedRecords { get; private set; }

        public IEnumerable<string> ChangedRecords { get; private set; }

        public IEnumerable<string> RemovedRecords { get; private set; }
    }

    public class IsReadyEventArgs : EventArgs
    {
        public IsReadyEventArgs(bool isReady)
        {
            IsReady = isReady;
        }

        public bool IsReady { get; private set; }
    }

    public class GetNextRecordNumberArgs : EventArgs
    {
        public GetNextRecordNumberArgs(int currentRecord, int nextRecord)
        {
            CurrentRecord = currentRecord;
            NextRecord = nextRecord;
        }

        public int CurrentRecord { get; private set; }

        /// <summary>
        /// NextRecord alone has a public setter, so it can be changed after construction;
        /// CurrentRecord cannot.
        /// </summary>
        public int NextRecord { get; set; }
    }

    /// <summary>Looks up localized strings by their @-key.</summary>
    public interface ILocalizedStringLookup
    {
        string GetLocalizedString(string key);
    }

    /// <summary>
    /// The translation tables of a culture: alarm state, logged state, time quality and alarm type
    /// codes to their text, and the localized strings by key.
    /// </summary>
    public class TranslationTables : ILocalizedStringLookup
    {
        private readonly Dictionary<string, string> _localizedStrings;

        public TranslationTables(Dictionary<byte, string> alarmStates, Dictionary<byte, string> alarmLogStates, Dictionary<byte, string> timeQualities,
                                 Dictionary<short, string> alarmTypes, Dictionary<string, string> localizedStrings)
        {
            AlarmStates = alarmStates;
            AlarmLogStates = alarmLogStates;
            TimeQualities = timeQualities;
            AlarmTypes = alarmTypes;
            // A null table becomes an empty one so GetLocalizedString can look up keys without a
            // null check; the four code maps are stored as given and may be null.
            _localizedStrings = localizedStrings ?? new Dictionary<string, string>();
        }

        public Dictionary<byte, string> AlarmStates { get; private set; }

        public Dictionary<byte, string> AlarmLogStates { get; private set; }

        public Dictionary<byte, string> TimeQualities { get; private set; }

        public Dictionary<short, string> AlarmTypes { get; private set; }

        /// <summary>
        /// Returns this same object, seen through its ILocalizedStringLookup interface.
        /// </summary>
        public ILocalizedStringLookup LocalizedStringLookup
        {
            get { return this; }
        }

        /// <summary>
        /// The localized text of a key; a key with no entry gives its own text, "@CS_ONLY_X" giving "X".
        /// </summary>
        public string GetLocalizedString(string key)
        {
            string text;
            // key is checked for null first because Dictionary.TryGetValue throws on a null key; a
            // found entry is returned as stored, skipping the fallback below.
            if (key != null && _localizedStrings.TryGetValue(key, out text))
            {
                return text;
            }
            // TrimStart removes every leading '@', so "@@Name" and "@Name" both fall back to
            // "Name"; a null key gives null.
            text = key == null ? null : key.TrimStart('@');
            // The prefix check is ordinal and case-sensitive: "@CS_ONLY_Reset" gives "Reset",
            // while "@cs_only_Reset" stays "cs_only_Reset".
            return text != null && text.StartsWith("CS_ONLY_", StringComparison.Ordinal) ? text.Substring("CS_ONLY_".Length) : text;
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>The first element of each key.</summary>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            // The set is created when Distinct is called and filled as the result is enumerated;
            // HashSet.Add returns false for a key already seen, so Where drops that item. Example:
            // items with keys a, b, a keep the first two and drop the third.
            var seen = new HashSet<TKey>();
            return source.Where(item => seen.Add(keySelector(item)));
        }
    }

    public class AlarmModelException : Exception
    {
        /// <summary>
        /// The AlarmError code travels with the message and is read back through the AlarmError
        /// property.
        /// </summary>
        public AlarmModelException(string message, AlarmError error)
            : base(message)
        {
            AlarmError = error;
        }

        public AlarmError AlarmError { get; private set; }
    }

    /// <summary>A user's session on the alarm servers.</summary>
    public interface IUserConnectionSession : IReleasable, ILocalizable
    {
        IDBCredential UserCredential { get; }

        bool IsGuestUserSession { get; }

        ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter);

        ITask Disconnect(string clusterName = null);

        ITask<int> GetRecordNumberByTag(string tag, string cluster);

        ITask Initialize(IAlarmModelConfiguration configuration);

        ITask<int> LogIn(TorlerenUser user, short hClient, bool isClient, string sUserLocation);

        ITask<int> LogOut(short hClient, bool isClient, string sUserLocation);

        ITask UpdateConfiguration(IAlarmModelConfiguration configuration);

        ITask UpdateSubscriptions(BitArray areaBitArray);

        ITask<CommandStatus, IConvertible> ExecuteCommand(IAlarmCommand command);

        ITask<CommandStatus, IConvertible> ExecuteCommand(IArchiveCommand command);
    }
}
