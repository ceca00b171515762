using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class UnfilteredAlarmTagCache : BaseReleasable, IUnfilteredAlarmTagCache
    {
        private AlarmEngine _alarmEngine;
        private TranslationTables _translationTables;

        private ITaskQueue _taskQueue;
        private CultureInfo _culture;

        private TaskEvent<AlarmsChangedEventArgs> m_alarmsChanged;
        private TaskEvent<CacheRow> m_alarmRemoved;

        private Dictionary<int, CacheRow> _cache;


        /// <summary>
        /// Handles a batch of changed rows from the engine. Rows are ignored until the cache is
        /// initialized, and the completion callback is skipped then too.
        /// </summary>
        private void OnAlarmsChanged(IEnumerable<IAlarmRow> changedAlarmRows, AlarmEngine.UpdatesCompleted updatesCompleted)
        {
            if (_isValid)
            {
                var totalChangedRows = new Dictionary<int, CacheRow>();
                foreach (var newRow in changedAlarmRows)
                {
                    var cacheRow = new CacheRow(newRow, _translationTables);
                    UpdateCacheRow(cacheRow);
                    // A batch may carry the same RecNo twice. Flushing the rows gathered so far
                    // before storing the newer row keeps both states, in order, instead of the
                    // later one silently overwriting the earlier.
                    if (totalChangedRows.ContainsKey(cacheRow.RecNo))
                    {
                        // if we have an existing record in the total changed rows we must raise the event for these records before replacing with the new value.
                        if (m_alarmsChanged.HasRegisteredCallbacks)
                        {
                            // The flush is skipped with no subscribers, but the rows are still
                            // cleared, so nothing is queued later.
                            m_alarmsChanged.EnqueueCallbackTasks(new AlarmsChangedEventArgs(totalChangedRows.Values.ToList(), _alarmEngine.IsSubscribed));
                        }
                        totalChangedRows.Clear();
                    }
                    totalChangedRows[cacheRow.RecNo] = cacheRow;
                }
                // An empty batch raises no event.
                if (totalChangedRows.Any() && m_alarmsChanged.HasRegisteredCallbacks)
                {
                    m_alarmsChanged.EnqueueCallbackTasks(new AlarmsChangedEventArgs(totalChangedRows.Values.ToList(), _alarmEngine.IsSubscribed));
                }
                // Null when called during initialization, where no completion is expected.
                updatesCompleted?.Invoke();
            }
            GC.KeepAlive(this);
        }

        private void UpdateCacheRow(CacheRow newRow)
        {
            _cache[newRow.RecNo] = newRow;
            GC.KeepAlive(this);
        }

        private void RemoveCacheRow(IAlarmRow removedRow)
        {
            _cache.Remove(removedRow.RecNo);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs on the task queue, so it is serialized with change handling and release. A second
        /// call while initialized returns a snapshot of the current cache instead of subscribing
        /// again.
        /// </summary>
        private void InitializeTask(Task<TranslationTables, AlarmsChangedEventArgs> task)
        {
            if (!_isValid)
            {
                // Subscribing before reading the evaluators means a change arriving meanwhile is
                // caught. _isValid must be true before the OnAlarmsChanged call below, or the
                // existing rows would be dropped.
                _alarmEngine.OnAlarmsChanged += OnAlarmsChanged;
                _alarmEngine.OnAlarmRemoved += OnAlarmRemoved;
                _isValid = true;
                _translationTables = task.Prop1;
                _cache.Clear();
                var exsistingRows = new List<IAlarmRow>();
                foreach (var evaluator in _alarmEngine.Evaluators)
                {
                    exsistingRows.Add(evaluator.ToAlarmRow());
                }
                // Existing alarms are delivered to subscribers through the AlarmsChanged event, so
                // the task result carries an empty list to avoid handing them over twice.
                OnAlarmsChanged(exsistingRows, null);
                task.Prop2 = new AlarmsChangedEventArgs(new List<CacheRow>(), _alarmEngine.IsSubscribed);
            }
            else
            {
                task.Prop2 = new AlarmsChangedEventArgs(_cache.Values.ToList(), _alarmEngine.IsSubscribed);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Releasing twice does nothing the second time. Handlers are detached after _isValid goes
        /// false, so a late change is ignored instead of refilling the cleared cache.
        /// </summary>
        private void ReleaseTask(Task task)
        {
            if (_isValid)
            {
                _isValid = false;
                _cache.Clear();
                _alarmEngine.OnAlarmsChanged -= OnAlarmsChanged;
                _alarmEngine.OnAlarmRemoved -= OnAlarmRemoved;
            }
            GC.KeepAlive(this);
        }

        /// <summary>Create new instance of UnfilteredAlarmTagCache</summary>
        /// <param name="culture">Culture information used by the connection to the alarm engine</param>
        public UnfilteredAlarmTagCache(AlarmEngine alarmEngine, CultureInfo culture) : base(false)
        {
            _alarmEngine = alarmEngine;
            _taskQueue = alarmEngine.TaskQueue;

            _culture = culture;
            _cache = new Dictionary<int, CacheRow>();

            m_alarmsChanged = new TaskEvent<AlarmsChangedEventArgs>();
            m_alarmRemoved = new TaskEvent<CacheRow>();
        }

        /// <summary>The taskque used by the alarm cache.</summary>
        public virtual ITaskQueue TaskQueue
        {
            get
            {
                return _taskQueue;
            }
        }

        /// <summary>An event that occurs when one or more alarms change in the cache.</summary>
        public virtual IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChanged
        {
            get
            {
                return m_alarmsChanged;
            }
        }

        /// <summary>An event that occurs when an alarm is removed from the cache.</summary>
        public virtual IRegisterTaskCallback<CacheRow> AlarmRemoved
        {
            get
            {
                return m_alarmRemoved;
            }
        }

        /// <summary>The language used for alarm text.</summary>
        public virtual CultureInfo Culture
        {
            get
            {
                return _culture;
            }
        }

        /// <summary>Initialize the alarm cache for use. The <see cref="AlarmsChanged" /> event will be raised with all initial alarm states only after this method has been called.</summary>
        /// <param name="tables">The translation tables loaded when the channel was connected.</param>
        /// <returns>An asynchronous task that, when finished, indicates the alarm cache is ready for use.</returns>
        public virtual ITask<TranslationTables, AlarmsChangedEventArgs> Initialize(TranslationTables tables)
        {
            return new Task<TranslationTables, AlarmsChangedEventArgs>(tables, _taskQueue, InitializeTask);
        }

        /// <summary>Stop using the alarm cache.</summary>
        /// <returns>An asynchronous task that, when finished, indicates that the alarm cache has been shutdown.</returns>
        public override ITask Release()
        {
            return new Task(_taskQueue, ReleaseTask);
        }

    }
}
