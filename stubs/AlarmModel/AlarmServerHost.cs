// Stands in for the services of the alarm server host process (not in the repository) that the
// alarm data-access layer (part 005) is given: the live alarm tag cache per culture, the main/standby
// status of the redundant pair, the alarm system configuration, and its user command host and
// command processor, which change the alarms that the native alarm engine runs commands on.
namespace AlarmModel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using JaldeMex.Alarm.DB.Server;
    using JaldeMex.Alarm.Server.Connection.Manager;
    using JaldeMex.Alarm.Server.Model.Interfaces;
    using JaldeMex.AlmCommon;
    using Torleren.Platform.Tasks;

    /// <summary>The live alarm tags of the server, as rows that change.</summary>
    public class AlarmTagCache : IUnfilteredAlarmTagCache
    {
        private readonly ITaskQueue _taskQueue;
        private readonly List<CacheRow> _rows = new List<CacheRow>();
        private readonly TaskEvent<CacheRow> _alarmRemoved = new TaskEvent<CacheRow>();
        private readonly TaskEvent<AlarmsChangedEventArgs> _alarmsChanged = new TaskEvent<AlarmsChangedEventArgs>();

        public AlarmTagCache(ITaskQueue taskQueue, CultureInfo culture)
        {
            _taskQueue = taskQueue;
            Culture = culture;
        }

        public CultureInfo Culture { get; private set; }

        public IRegisterTaskCallback<CacheRow> AlarmRemoved
        {
            get { return _alarmRemoved; }
        }

        public IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChanged
        {
            get { return _alarmsChanged; }
        }

        /// <summary>Adds or replaces an alarm row; subscribers hear of it.</summary>
        public void Update(CacheRow row)
        {
            lock (_rows)
            {
                _rows.RemoveAll(r => r.RecNo == row.RecNo);
                _rows.Add(row);
            }
            _alarmsChanged.EnqueueCallbackTasks(new AlarmsChangedEventArgs(new List<CacheRow> { row }, true));
        }

        public ITask<TranslationTables, AlarmsChangedEventArgs> Initialize(TranslationTables tables)
        {
            return new Task<TranslationTables, AlarmsChangedEventArgs>(tables, _taskQueue, t =>
            {
                lock (_rows)
                {
                    t.Prop2 = new AlarmsChangedEventArgs(_rows.ToList(), true);
                }
            });
        }

        /// <summary>The alarm rows of the cache.</summary>
        internal List<CacheRow> Rows()
        {
            lock (_rows)
            {
                return _rows.ToList();
            }
        }
    }

    /// <summary>One alarm tag cache per culture, made on first use and dropped when its last user releases it.</summary>
    public class AlarmTagCacheFactory : IAlarmTagCacheFactory
    {
        private readonly Dictionary<CultureInfo, AlarmTagCache> _caches = new Dictionary<CultureInfo, AlarmTagCache>();
        private readonly Dictionary<CultureInfo, int> _users = new Dictionary<CultureInfo, int>();
        private readonly ITaskQueue _taskQueue;

        public AlarmTagCacheFactory(ITaskQueue taskQueue)
        {
            _taskQueue = taskQueue;
        }

        public IUnfilteredAlarmTagCache CreateTagCache(CultureInfo culture)
        {
            lock (_caches)
            {
                AlarmTagCache cache;
                if (!_caches.TryGetValue(culture, out cache))
                {
                    cache = new AlarmTagCache(_taskQueue, culture);
                    _caches.Add(culture, cache);
                }
                int users;
                _users[culture] = (_users.TryGetValue(culture, out users) ? users : 0) + 1;
                return cache;
            }
        }

        public void ReleaseTagCache(CultureInfo culture)
        {
            lock (_caches)
            {
                int users;
                if (_users.TryGetValue(culture, out users) && users > 1)
                {
                    _users[culture] = users - 1;
                    return;
                }
                _users.Remove(culture);
                _caches.Remove(culture);
            }
        }

        /// <summary>The alarms of the server, one row each.</summary>
        internal List<CacheRow> Rows()
        {
            lock (_caches)
            {
                return _caches.Values.SelectMany(cache => cache.Rows()).GroupBy(row => row.RecNo).Select(rows => rows.First()).ToList();
            }
        }

        /// <summary>Changes an alarm in every cache as a transition does: a changed copy of its row replaces it.</summary>
        internal void Change(int recNo, Action<CacheRow> change)
        {
            lock (_caches)
            {
                foreach (AlarmTagCache cache in _caches.Values)
                {
                    foreach (CacheRow row in cache.Rows().Where(r => r.RecNo == recNo))
                    {
                        var changed = new CacheRow(row, null);
                        change(changed);
                        cache.Update(changed);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The alarm server's commands as it hands them to its user sessions: the user check, archive
    /// volumes and previous records run on the transition manager (part 023) over the alarm database;
    /// alarm commands run on 023's command processor, the unfiltered ones (acknowledge a tag or a
    /// summary record, shelve ...) on the alarms they name in the tag caches. Each alarm the native
    /// engine runs a command on changes in the tag caches as the command says.
    /// </summary>
    public class AlarmServerCommands : IUserCommandHost, IAlarmCommandProcessor
    {
        private readonly ITaskQueue _taskQueue;
        private readonly AlarmTransitionManager _transitionManager;
        private readonly IAlarmCommandProcessor _processor;
        private readonly AlarmTagCacheFactory _tagCaches;

        public AlarmServerCommands(ITaskQueue taskQueue, AlarmTransitionManager transitionManager, IAlarmCommandProcessor processor, AlarmTagCacheFactory tagCaches)
        {
            _taskQueue = taskQueue;
            _transitionManager = transitionManager;
            _processor = processor;
            _tagCaches = tagCaches;
            SetAlarmChanged(_alarmChanged = OnAlarmChanged);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate void AlarmChangedHandler(uint objectId, int command, string user, string comment);

        [DllImport("NativeAlarmEngine", EntryPoint = "NativeAlarmEngine_SetAlarmChanged", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetAlarmChanged(AlarmChangedHandler handler);

        // Held here for as long as the engine may call it.
        private static AlarmChangedHandler _alarmChanged;

        private void OnAlarmChanged(uint objectId, int command, string user, string comment)
        {
            var type = (AlarmCommandType)command;
            _tagCaches.Change((int)objectId, row =>
            {
                switch (type)
                {
                    case AlarmCommandType.Acknowledge:
                    case AlarmCommandType.AcknowledgeAlarmSummaryId:
                    case AlarmCommandType.AcknowledgeAll:
                    case AlarmCommandType.AcknowledgeRange:
                    case AlarmCommandType.AcknowledgeTag:
                    case AlarmCommandType.ExceptionAcknowledgeFiltered:
                    case AlarmCommandType.SecondaryAcknowledgeAll:
                    case AlarmCommandType.SecondaryAcknowledgeFiltered:
                        Set(row, AlarmFields.Acknowledged, true);
                        Set(row, AlarmFields.AckTime, DateTime.UtcNow);
                        Set(row, AlarmFields.User, user);
                        break;
                    case AlarmCommandType.ShelveTag:
                    case AlarmCommandType.UnshelveTag:
                        Set(row, AlarmFields.Disabled, type == AlarmCommandType.ShelveTag);
                        break;
                    case AlarmCommandType.AddComment:
                    case AlarmCommandType.RemoveCommentAt:
                        Set(row, AlarmFields.Comment, type == AlarmCommandType.AddComment ? comment : null);
                        break;
                }
            });
        }

        private static void Set(CacheRow row, AlarmFields field, object value)
        {
            row.SetValue(DataAccessFilterEngineHelper.AlarmFieldToName(field), value);
        }

        public ITask<string, bool> UserExists(string userName)
        {
            return _transitionManager.UserExists(userName);
        }

        public ITask<string, bool> Archive(string userName, string objectName, string volumePath)
        {
            var request = _transitionManager.Archive(userName, objectName, volumePath);
            return new IterativeTask<string, bool>(userName, _taskQueue, t => Run(request, () => t.Prop2 = request.Prop2));
        }

        public ITask<string, bool> Mount(string userName, string objectName, string volumePath)
        {
            var request = _transitionManager.Mount(userName, objectName, volumePath);
            return new IterativeTask<string, bool>(userName, _taskQueue, t => Run(request, () => t.Prop2 = request.Prop2));
        }

        public ITask<string, bool> Dismount(string userName, string objectName)
        {
            var request = _transitionManager.Dismount(userName, objectName);
            return new IterativeTask<string, bool>(userName, _taskQueue, t => Run(request, () => t.Prop2 = request.Prop2));
        }

        public ITask<int, object[]> GetPreviousAlarmRecord(string userName, int recNo, DateTime endTime)
        {
            var request = _transitionManager.GetPreviousAlarmRecord(userName, recNo, endTime);
            return new IterativeTask<int, object[]>(recNo, _taskQueue, t => Run(request, () => t.Prop2 = request.Prop2));
        }

        public ITask<int> ExecuteCommand(IAlarmCommand command, IEnumerable<int> objectIds)
        {
            return _processor.ExecuteCommand(command, objectIds);
        }

        public ITask<CommandStatus, IConvertible> ExecuteCommand(IAlarmCommand command)
        {
            return _processor.ExecuteCommand(command) ?? new IterativeTask<CommandStatus, IConvertible>(_taskQueue, t => ExecuteOnRecords(t, command));
        }

        /// <summary>The alarms a command names: its summary record, its records, its tag, its filter, else every alarm.</summary>
        private List<int> RecordsOf(IAlarmCommand command)
        {
            IEnumerable<CacheRow> rows = _tagCaches.Rows();
            if (!string.IsNullOrEmpty(command.SummaryId))
            {
                rows = rows.Where(r => r.RecordId == command.SummaryId);
            }
            else if (command.RecordIds != null && command.RecordIds.Length > 0)
            {
                rows = rows.Where(r => command.RecordIds.Contains(r.RecordId));
            }
            else if (!string.IsNullOrEmpty(command.Tag))
            {
                rows = rows.Where(r => string.Equals(r.Tag, command.Tag, StringComparison.OrdinalIgnoreCase));
            }
            else if (command.Filter != null)
            {
                var engine = new DataAccessFilterEngine { Filter = command.Filter };
                rows = command.Filter.Keys != null ? rows.Where(r => command.Filter.Keys.Any(k => k.RecNo == r.RecNo)) : rows.Where(engine.IsMatchingRow);
            }
            return rows.Select(r => r.RecNo).ToList();
        }

        private IEnumerator<ITask> ExecuteOnRecords(ITask<CommandStatus, IConvertible> task, IAlarmCommand command)
        {
            List<int> records = RecordsOf(command);
            ITask<int> run = _processor.ExecuteCommand(command, records);
            yield return run;
            task.Prop1 = records.Count > 0 && run.Prop1 == records.Count ? CommandStatus.Successful : CommandStatus.Failed;
        }

        private static IEnumerator<ITask> Run(ITask request, Action done)
        {
            yield return request;
            done();
        }
    }

    /// <summary>A server with no redundant peer: it is always the main one.</summary>
    public class ServerStatusMonitor : IDBServerStatusMonitor
    {
        private readonly ITaskQueue _taskQueue;
        private readonly TaskEvent<bool> _localServerIsMainChanged = new TaskEvent<bool>();
        private readonly TaskEvent<bool> _peerServerIsMainChanged = new TaskEvent<bool>();

        public ServerStatusMonitor(ITaskQueue taskQueue)
        {
            _taskQueue = taskQueue;
        }

        public IRegisterTaskCallback<bool> LocalServerIsMainChanged
        {
            get { return _localServerIsMainChanged; }
        }

        public IRegisterTaskCallback<bool> PeerServerIsMainChanged
        {
            get { return _peerServerIsMainChanged; }
        }

        public ITask<bool, bool> GetServerMainFlags()
        {
            return new Task<bool, bool>(_taskQueue, t =>
            {
                t.Prop1 = true;
                t.Prop2 = false;
            });
        }
    }

    /// <summary>The alarm system configuration: its clusters and their servers.</summary>
    public class AlarmModelConfiguration : IAlarmModelConfiguration
    {
        public List<ClusterConfiguration> ClusterList { get; } = new List<ClusterConfiguration>();

        public IEnumerable<IAlarmClusterConfiguration> Clusters
        {
            get { return ClusterList; }
        }

        public IAlarmClusterConfiguration FindCluster(string clusterName)
        {
            return ClusterList.FirstOrDefault(c => c.ClusterName == clusterName);
        }

        public string SystemXmlPath { get; set; }

        public int BrowseRowLimit { get; set; }

        public int DefaultLocaleId { get; set; }

        public Algorithm ServerAlgorithm { get; set; }

        public IEnumerable<DBClientLogParameter> DBClientLogParameters { get; set; }
    }

    public class ClusterConfiguration : IAlarmClusterConfiguration
    {
        public string ClusterName { get; set; }

        public List<ServerConfiguration> ServerList { get; } = new List<ServerConfiguration>();

        public IEnumerable<IAlarmServerConfiguration> Servers
        {
            get { return ServerList; }
        }

        public IAlarmServerConfiguration FindServer(string serverName)
        {
            return ServerList.FirstOrDefault(s => s.ServerName == serverName);
        }
    }
}
