// Stands in for the services of the alarm server host process (not in the repository) that the
// alarm data-access layer (part 005) is given: the live alarm tag cache per culture, the main/standby
// status of the redundant pair, and the alarm system configuration.
namespace AlarmModel
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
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
    }

    /// <summary>One alarm tag cache per culture, made on first use.</summary>
    public class AlarmTagCacheFactory : IAlarmTagCacheFactory
    {
        private readonly Dictionary<CultureInfo, AlarmTagCache> _caches = new Dictionary<CultureInfo, AlarmTagCache>();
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
                return cache;
            }
        }

        public void ReleaseTagCache(CultureInfo culture)
        {
            lock (_caches)
            {
                _caches.Remove(culture);
            }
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

    public class ServerConfiguration : IAlarmServerConfiguration
    {
        public string ServerName { get; set; }

        public int Priority { get; set; }

        public int ListenerInterval { get; set; }

        public int BackoffTime { get; set; }

        public int MaxBackoffTime { get; set; }
    }
}
