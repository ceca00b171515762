// Stands in for the alarm model of the alarm client and server runtime processes, which are not in
// the repository: it holds alarm rows in memory and runs the adaptors' filters (through the alarm
// model's own filter engine), views (window, paging, row navigation, query boundaries), commands
// (acknowledge, disable, enable, unlatch, comment, add event) and user sessions on them; once given
// an alarm configuration, it serves the alarms of the clusters that have an alarm server in it.
namespace AlarmModel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using JaldeMex.AlmCommon;
    using Torleren.PelnoVik.User;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    /// <summary>An alarm row held by the stand-in model; its fields can be changed by commands.</summary>
    public class AlarmRecord : AlarmRowBase
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public AlarmRecord Set(AlarmFields field, object value)
        {
            _values[DataAccessFilterEngineHelper.AlarmFieldToName(field)] = value;
            return this;
        }

        protected override object GetValue(string column)
        {
            object value;
            return _values.TryGetValue(column, out value) ? value : null;
        }

        protected override void WriteValue(string column, object value)
        {
            _values[column] = value;
        }
    }

    public class StandInAlarmModel : IAlarmModel, IConfigurationServices
    {
        private readonly List<AlarmRecord> _rows = new List<AlarmRecord>();
        private List<JaldeMex.Alarm.Server.Model.Interfaces.IAlarmClusterConfiguration> _clusters;

        public StandInAlarmModel(ITaskQueue taskQueue)
        {
            TaskQueue = taskQueue;
        }

        public ITaskQueue TaskQueue { get; private set; }

        /// <summary>The archive, mount and dismount requests made so far.</summary>
        public List<IArchiveCommand> ArchiveRequests { get; } = new List<IArchiveCommand>();

        public AlarmRecord AddAlarm(string cluster, int recNo, string tag)
        {
            // The legacy fields TAG and RECNO are the model's NodeName and ROWID, NAME its Tag (the adaptor's alias table).
            var row = new AlarmRecord().Set(AlarmFields.Cluster, cluster).Set(AlarmFields.Id, recNo).Set(AlarmFields.Tag, tag).Set(AlarmFields.NodeName, tag).Set(AlarmFields.ROWID, recNo)
                                       .Set(AlarmFields.RecordId, recNo.ToString(System.Globalization.CultureInfo.InvariantCulture));
            lock (_rows)
            {
                _rows.Add(row);
            }
            return row;
        }

        /// <summary>The rows a filter selects: its keys, its row filter and clusters, in its order, up to its row limit.</summary>
        internal List<IAlarmRow> Select(IAlarmFilter filter)
        {
            List<IAlarmRow> rows;
            lock (_rows)
            {
                rows = _rows.Cast<IAlarmRow>().ToList();
            }
            if (_clusters != null)
            {
                rows = rows.Where(row => _clusters.Any(c => string.Equals(c.ClusterName, row.Cluster, StringComparison.OrdinalIgnoreCase) && c.Servers.Any())).ToList();
            }
            if (filter == null)
            {
                return rows;
            }
            if (filter.Keys != null)
            {
                var keys = filter.Keys.ToList();
                rows = rows.Where(row => keys.Any(key => key.RecNo == row.RecNo && string.Equals(key.Cluster, row.Cluster, StringComparison.OrdinalIgnoreCase))).ToList();
            }
            var engine = new DataAccessFilterEngine();
            if (engine.TrySetFilter(filter, true) != AlarmError.None)
            {
                return new List<IAlarmRow>();
            }
            IEnumerable<IAlarmRow> matched;
            IEnumerable<IAlarmRow> removed;
            ISet<int> available;
            engine.FilterRows(rows, out matched, out removed, out available, true, true);
            return matched.ToList();
        }

        /// <summary>Takes on the clusters and their alarm servers.</summary>
        public ITask UpdateConfiguration(JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration configuration)
        {
            return new Task(TaskQueue, t => _clusters = configuration.Clusters.ToList());
        }

        public IAlarmFilter CreateFilter(FilterType type, string rowFilters, string fields, string orderbyKeys, string clusterNames, int maxRows = 0,
                                         string areaFilter = null, string categoryFilter = null)
        {
            return new AlarmFilter(TaskQueue, type, rowFilters, fields, orderbyKeys, clusterNames, -1, Math.Max(maxRows, 0), areaFilter, categoryFilter);
        }

        public IAlarmFilter CreateFilter(FilterType type, IEnumerable rows)
        {
            var filter = new AlarmFilter(TaskQueue, type, null, null, null, null);
            filter.SetKeys(rows.Cast<IAlarmRow>().ToList()).Execute();
            return filter;
        }

        public IAlarmFilter CreateWindowFilter(FilterType type, bool startFromOldest, int windowSize, string rowFilters = null, string fields = null)
        {
            return new AlarmFilter(TaskQueue, type, rowFilters, fields, startFromOldest ? "RECORDTIME ASC" : "RECORDTIME DESC", null, maxRows: windowSize);
        }

        public IAlarmView CreateView(IAlarmFilter filter, AlarmViewType viewType, IUserConnectionSession session)
        {
            return new StandInView(this, filter, viewType, session as IUserConnectionSessionProxy);
        }

        public IAlarmCommand CreateCommand(IUserConnectionSession session, bool forwardToMain)
        {
            return new AlarmCommand(session, forwardToMain);
        }

        public IArchiveCommand CreateArchiveCommand(IUserConnectionSession session)
        {
            return new ArchiveCommand(session);
        }

        public IEventQueue CreateEventQueue(IAlarmFilter filter, IUserConnectionSession session)
        {
            return new StandInEventQueue(this, filter, session);
        }

        public IUserConnectionSessionProxy CreateUserSession(TorlerenUser user, IDBCredential credential, bool isClient, string userLocation)
        {
            return new StandInSession(this, user, credential, 0);
        }

        public IUserConnectionSessionProxy CreateUserSession(SessionProxy client, TorlerenUser user, BitArray areaBitArray, IDBCredential credential,
                                                             bool isClient, string userLocation)
        {
            return new StandInSession(this, user, credential, 0);
        }

        /// <summary>Runs an operator command on the rows its filter selects.</summary>
        internal ITask<CommandStatus, IConvertible> Execute(IAlarmCommand command, string userName)
        {
            return new Task<CommandStatus, IConvertible>(TaskQueue, t =>
            {
                List<IAlarmRow> rows = command.Filter == null ? new List<IAlarmRow>() : Select(command.Filter);
                if (command.RecordIds != null && command.RecordIds.Length > 0 && command.TypeofCommand != AlarmCommandType.Delete)
                {
                    rows = Select(null).Where(row => command.RecordIds.Contains(row.RecordId) || command.RecordIds.Contains(row.InvariantRecordId)).ToList();
                }
                foreach (AlarmRecord row in rows.OfType<AlarmRecord>())
                {
                    switch (command.TypeofCommand)
                    {
                        case AlarmCommandType.Acknowledge:
                            row.Set(AlarmFields.Acknowledged, true).Set(AlarmFields.AckTime, DateTime.UtcNow).Set(AlarmFields.User, userName);
                            break;
                        case AlarmCommandType.Disable:
                            row.Set(AlarmFields.Disabled, true).Set(AlarmFields.DisableEndTime, command.AlarmTime).Set(AlarmFields.DisableComment, command.Comment);
                            break;
                        case AlarmCommandType.Enable:
                            row.Set(AlarmFields.Disabled, false);
                            break;
                        case AlarmCommandType.Unlatch:
                            row.Set(AlarmFields.IsLatched, false);
                            break;
                        case AlarmCommandType.Comment:
                            row.Set(AlarmFields.Comment, command.Comment);
                            break;
                        case AlarmCommandType.Delete:
                            lock (_rows)
                            {
                                _rows.Remove(row);
                            }
                            break;
                    }
                }
                if (command.TypeofCommand == AlarmCommandType.Add)
                {
                    AlarmRecord added = AddAlarm(null, Select(null).Select(r => r.RecNo).DefaultIfEmpty(0).Max() + 1, command.Tag);
                    added.Set(AlarmFields.Message, command.Message).Set(AlarmFields.RecordTime, command.Time.UtcDateTime).Set(AlarmFields.User, command.User);
                    rows.Add(added);
                }
                t.Prop1 = CommandStatus.Success;
                t.Prop2 = rows.Count;
            });
        }
    }

    /// <summary>A view of the rows of a filter: a display window, pages of a browse, a row cursor.</summary>
    public class StandInView : IDisplayView, IBrowseResults, IWindowView, IAlarmQueryBoundaries
    {
        private readonly StandInAlarmModel _model;
        private readonly TaskEvent<ViewReadyEventArgs> _viewReady = new TaskEvent<ViewReadyEventArgs>();
        private readonly TaskEvent<IDataErrorEventArgs> _dataError = new TaskEvent<IDataErrorEventArgs>();
        private List<IAlarmRow> _all = new List<IAlarmRow>();
        private QueryBoundaries _boundaries;

        public StandInView(StandInAlarmModel model, IAlarmFilter filter, AlarmViewType viewType, IUserConnectionSessionProxy session)
        {
            _model = model;
            Filter = filter;
            ViewType = viewType;
            Session = session;
            State = AlarmViewState.Initialising;
            CurrentIndex = -1;
        }

        public IAlarmFilter Filter { get; private set; }

        public AlarmViewType ViewType { get; private set; }

        public AlarmViewState State { get; private set; }

        public IUserConnectionSessionProxy Session { get; set; }

        public int RowOffset { get; set; }

        public int RowCount { get; set; }

        public int AutoRefreshPageCount { get; set; }

        public int PageIndex { get; private set; }

        private int PageSize
        {
            get { return RowCount > 0 ? RowCount : Math.Max(_all.Count, 1); }
        }

        public int TotalPages
        {
            get { return Math.Max(1, (_all.Count + PageSize - 1) / PageSize); }
        }

        public long TotalNumberOfRecords
        {
            get { return _all.Count; }
        }

        /// <summary>The rows of the current page (the display window).</summary>
        public IList<IAlarmRow> Rows
        {
            get { return _all.Skip(PageIndex * PageSize + RowOffset).Take(PageSize).ToList(); }
        }

        public IAlarmRow this[int rowNo]
        {
            get { return Rows[rowNo]; }
        }

        public IRegisterTaskCallback<ViewReadyEventArgs> ViewReady
        {
            get { return _viewReady; }
        }

        public IRegisterTaskCallback<IDataErrorEventArgs> DataError
        {
            get { return _dataError; }
        }

        public IAlarmRow Current
        {
            get { return CurrentIndex >= 0 && CurrentIndex < _all.Count ? _all[CurrentIndex] : null; }
        }

        public int CurrentIndex { get; private set; }

        public int GetAvailableRecords(ref bool dataReady)
        {
            dataReady = State == AlarmViewState.Ready;
            return _all.Count;
        }

        public ICollection<string> GetDataReadyClusters()
        {
            return State == AlarmViewState.Ready ? _all.Select(r => r.Cluster).Where(c => c != null).Distinct().ToList() : new List<string>();
        }

        public IEnumerable<IAlarmRow> PickRows(int rowNo, int count)
        {
            return Rows.Skip(rowNo).Take(count).ToList();
        }

        public ITask<RefreshCompletedArgs> Refresh()
        {
            return new Task<RefreshCompletedArgs>(_model.TaskQueue, t =>
            {
                Load();
                t.Prop1 = new RefreshCompletedArgs(this, _all.Count);
            });
        }

        private void Load()
        {
            IEnumerable<IAlarmRow> rows = _model.Select(Filter);
            if (_boundaries != null)
            {
                rows = rows.Where(r => (_boundaries.TagName == null || r.Tag == _boundaries.TagName) &&
                                       r.RecordTime >= _boundaries.Begin && r.RecordTime <= _boundaries.End);
            }
            _all = rows.ToList();
            PageIndex = Math.Min(PageIndex, TotalPages - 1);
            State = AlarmViewState.Ready;
            _viewReady.EnqueueCallbackTasks(new ViewReadyEventArgs(this, _all.Count > 0 ? DataReadyType.DataPresent : DataReadyType.NoData));
        }

        private ITask Page(Func<int> pageIndex)
        {
            return new Task(_model.TaskQueue, t =>
            {
                PageIndex = Math.Max(0, Math.Min(pageIndex(), TotalPages - 1));
                _viewReady.EnqueueCallbackTasks(new ViewReadyEventArgs(this, DataReadyType.DataPresent));
            });
        }

        public ITask ChangePage(int pageIndex)
        {
            return Page(() => pageIndex);
        }

        public ITask LoadFirstPage()
        {
            return Page(() => 0);
        }

        public ITask LoadLastPage()
        {
            return Page(() => TotalPages - 1);
        }

        public ITask LoadNextPage()
        {
            return Page(() => PageIndex + 1);
        }

        public ITask LoadPreviousPage()
        {
            return Page(() => PageIndex - 1);
        }

        public ITask<int> DeleteRows(int rowNo, int count)
        {
            var command = new SimpleAlarmCommand(AlarmCommandType.Delete) { Filter = _model.CreateFilter(Filter.Type, PickRows(rowNo, count).ToList()) };
            var task = _model.Execute(command, null);
            return new IterativeTask<int>(_model.TaskQueue, t => Delete(t, task));
        }

        private IEnumerator<ITask> Delete(IterativeTask<int> task, ITask<CommandStatus, IConvertible> delete)
        {
            yield return delete;
            task.Prop1 = Convert.ToInt32(delete.Prop2);
            Load();
        }

        public ITask<CommandStatus, IConvertible> SetTime(string cluster, string recordId, DateTime time, TimeType type)
        {
            return Edit(recordId, row => row.Set(type == TimeType.DEACTIVATION || type == TimeType.Clear ? AlarmFields.ClearedTime : AlarmFields.EventTime, time));
        }

        public ITask<CommandStatus, IConvertible> AddComment(string cluster, string recordId, string comment)
        {
            return Edit(recordId, row => row.Set(AlarmFields.Comment, comment));
        }

        private ITask<CommandStatus, IConvertible> Edit(string recordId, Action<AlarmRecord> edit)
        {
            return new Task<CommandStatus, IConvertible>(_model.TaskQueue, t =>
            {
                var rows = _all.OfType<AlarmRecord>().Where(r => r.RecordId == recordId || r.InvariantRecordId == recordId).ToList();
                rows.ForEach(edit);
                t.Prop1 = rows.Count > 0 ? CommandStatus.Success : CommandStatus.Failed;
                t.Prop2 = rows.Count;
            });
        }

        public ITask Commit(IEnumerable<ITask> edits)
        {
            var list = edits.ToList();
            return new IterativeTask(_model.TaskQueue, t => Run(list));
        }

        private IEnumerator<ITask> Run(List<ITask> edits)
        {
            foreach (ITask edit in edits)
            {
                yield return edit;
            }
        }

        public AlarmViewState Next()
        {
            if (CurrentIndex + 1 >= _all.Count)
            {
                return AlarmViewState.Failed;
            }
            CurrentIndex++;
            return AlarmViewState.Ready;
        }

        public AlarmViewState Prev()
        {
            if (CurrentIndex <= 0)
            {
                return AlarmViewState.Failed;
            }
            CurrentIndex--;
            return AlarmViewState.Ready;
        }

        public ITask SetBoundaries(QueryBoundaries boundaries)
        {
            return new Task(_model.TaskQueue, t =>
            {
                _boundaries = boundaries;
                Load();
            });
        }

        public ITask Release()
        {
            return new Task(_model.TaskQueue, t => State = AlarmViewState.Failed);
        }
    }

    /// <summary>The events of a filter, read one at a time.</summary>
    public class StandInEventQueue : IEventQueue
    {
        private readonly Queue<IAlarmRow> _rows;

        public StandInEventQueue(StandInAlarmModel model, IAlarmFilter filter, IUserConnectionSession session)
        {
            _rows = new Queue<IAlarmRow>(model.Select(filter));
            Session = session;
            Model = model;
        }

        private StandInAlarmModel Model { get; set; }

        public bool IsReady
        {
            get { return true; }
        }

        public IUserConnectionSession Session { get; private set; }

        public IAlarmRow Read()
        {
            return _rows.Count > 0 ? _rows.Dequeue() : null;
        }

        public ITask Release()
        {
            return new Task(Model.TaskQueue, t => _rows.Clear());
        }
    }

    /// <summary>A user's session on the stand-in model, shared by reference count.</summary>
    public class StandInSession : IUserConnectionSessionProxy, IConnectionStatus
    {
        private readonly StandInAlarmModel _model;
        private readonly TaskEvent<ConnectionStatusChangedEventArgs> _connectionStatusChanged = new TaskEvent<ConnectionStatusChangedEventArgs>();
        private int _references;
        private static int _countHandles;

        public StandInSession(StandInAlarmModel model, TorlerenUser user, IDBCredential credential, short client)
        {
            _model = model;
            User = user;
            UserCredential = credential;
            Client = client;
        }

        public TorlerenUser User { get; private set; }

        public IDBCredential UserCredential { get; private set; }

        public bool IsGuestUserSession
        {
            get { return UserCredential is GuestDBCredential; }
        }

        public int LocaleId
        {
            get { return User == null ? 0 : User.LocaleId; }
        }

        public System.Globalization.CultureInfo Culture
        {
            get { return new System.Globalization.CultureInfo(LocaleId); }
        }

        public short Client { get; private set; }

        public UserLoginState UserState { get; private set; }

        public IConnectionStatus ConnectionStatus
        {
            get { return this; }
        }

        public IEnumerable<ConnectionStatusChangedEventArgs> Servers
        {
            get { return Enumerable.Empty<ConnectionStatusChangedEventArgs>(); }
        }

        public IRegisterTaskCallback<ConnectionStatusChangedEventArgs> ConnectionStatusChanged
        {
            get { return _connectionStatusChanged; }
        }

        public int AddReference()
        {
            return ++_references;
        }

        public int RemoveReference()
        {
            return --_references;
        }

        public ITask<int> LogIn(TorlerenUser user, short hClient, bool isClient, string sUserLocation)
        {
            return new Task<int>(_model.TaskQueue, t => { UserState = UserLoginState.LoggedIn; t.Prop1 = _references; });
        }

        public ITask<int> LogOut(short hClient, bool isClient, string sUserLocation)
        {
            return new Task<int>(_model.TaskQueue, t => { UserState = UserLoginState.NotLoggedIn; t.Prop1 = _references; });
        }

        public ITask Connect(string clusterName)
        {
            return new Task(_model.TaskQueue, t => { });
        }

        public ITask Disconnect(string clusterName = null)
        {
            return new Task(_model.TaskQueue, t => { });
        }

        public ITask Initialize(JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration configuration)
        {
            return null;
        }

        public ITask<CommandStatus, IConvertible> ExecuteCommand(IAlarmCommand command)
        {
            return _model.Execute(command, User == null ? null : User.UserName);
        }

        public ITask<CommandStatus, IConvertible> ExecuteCommand(IArchiveCommand command)
        {
            return new Task<CommandStatus, IConvertible>(_model.TaskQueue, t =>
            {
                _model.ArchiveRequests.Add(command);
                t.Prop1 = CommandStatus.Success;
            });
        }

        public ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter)
        {
            return null;
        }

        public ITask<IDataCount> CreateDataCount(IAlarmFilter filter, AlarmCountType countType, string equipment)
        {
            return new IterativeTask<IDataCount>(_model.TaskQueue, t => CreateDataCountTasks(t, filter, equipment));
        }

        private IEnumerator<ITask> CreateDataCountTasks(IterativeTask<IDataCount> task, IAlarmFilter filter, string equipment)
        {
            var count = new StandInDataCount(_model, equipment, System.Threading.Interlocked.Increment(ref _countHandles));
            yield return count.Initialize(filter);
            task.Prop1 = count;
        }

        public ITask<GetNextRecordNumberArgs> GetNextRecordNumber(int currentRecord, FilterType type, string filter, string cluster, int cicodeHandle)
        {
            return new Task<GetNextRecordNumberArgs>(_model.TaskQueue, t =>
            {
                var next = _model.Select(_model.CreateFilter(type, filter, null, "RECNO", cluster)).Select(r => r.RecNo).Where(n => n > currentRecord).DefaultIfEmpty(-1).Min();
                t.Prop1 = new GetNextRecordNumberArgs(currentRecord, next);
            });
        }

        public ITask<int> GetRecordNumberByTag(string tag, string cluster)
        {
            return new Task<int>(_model.TaskQueue, t => t.Prop1 = _model.Select(null).Where(r => r.Tag == tag).Select(r => r.RecNo).DefaultIfEmpty(-1).First());
        }

        public ITask<IAlarmRow> GetTagByRecordNumber(int recordNumber, string cluster)
        {
            return new Task<IAlarmRow>(_model.TaskQueue, t => t.Prop1 = _model.Select(null).FirstOrDefault(r => r.RecNo == recordNumber));
        }

        public ITask UpdateConfiguration(JaldeMex.Alarm.Server.Model.Interfaces.IAlarmModelConfiguration configuration)
        {
            return null;
        }

        public ITask UpdateSubscriptions(BitArray areaBitArray)
        {
            return null;
        }

        public ITask Release()
        {
            return new Task(_model.TaskQueue, t => UserState = UserLoginState.NotLoggedIn);
        }
    }
}
