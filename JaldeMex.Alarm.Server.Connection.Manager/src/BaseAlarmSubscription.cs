/*
 * Filters a shared unfiltered alarm tag cache down to one area and re-raises the result on this
 * object's own events. Initialize runs an iterative task on the task queue that hooks the cache's
 * change and removal events on first use, initializes the cache with the given tables and returns
 * its initial rows passed through the subclass's FilterAlarms. Later cache notifications go
 * through the same filter while the subscription is valid. Release unhooks from the cache.
 */
using System.Collections.Generic;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    public abstract class BaseAlarmSubscription : BaseReleasable, IAlarmSubscription
    {
        public abstract short Area { get; }

        protected ITaskQueue _taskQueue;
        protected IUnfilteredAlarmTagCache _alarmTagCache;

        private readonly TaskEvent<AlarmsChangedEventArgs> _alarmsChanged;
        private readonly TaskEvent<CacheRow> _alarmRemoved;

        public BaseAlarmSubscription(ITaskQueue taskQueue, IUnfilteredAlarmTagCache alarmTagCache) : base(false)
        {
            _taskQueue = taskQueue;
            _alarmTagCache = alarmTagCache;
            _alarmsChanged = new TaskEvent<AlarmsChangedEventArgs>();
            _alarmRemoved = new TaskEvent<CacheRow>();
        }

        public IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChanged
        {
            get
            {
                return _alarmsChanged;
            }
        }

        public IRegisterTaskCallback<CacheRow> AlarmRemoved
        {
            get
            {
                return _alarmRemoved;
            }
        }

        public ITask<TranslationTables, AlarmsChangedEventArgs> Initialize(TranslationTables tables)
        {
            return new IterativeTask<TranslationTables, AlarmsChangedEventArgs>(tables, _taskQueue, InitializeTasks);
        }

        protected virtual IEnumerator<ITask> InitializeTasks(IterativeTask<TranslationTables, AlarmsChangedEventArgs> task)
        {
            // Only the first Initialize after construction or Release registers the handlers, so
            // calling it again re-initializes the cache without adding duplicate handlers.
            if (!_isValid)
            {
                _isValid = true;

                _alarmTagCache.AlarmsChanged.Register(_taskQueue, OnAlarmsChanged);
                _alarmTagCache.AlarmRemoved.Register(_taskQueue, OnAlarmRemoved);
            }

            var initializeTask = _alarmTagCache.Initialize(task.Prop1);
            yield return initializeTask;
            // A Release that runs while the cache initializes clears the flag, so this ends the
            // task with Prop2 left unset.
            if (!_isValid)
            {
                yield break;
            }

            task.Prop2 = new AlarmsChangedEventArgs(FilterAlarms(initializeTask.Prop2.Rows), initializeTask.Prop2.IsCacheComplete);
        }

        public override ITask Release()
        {
            return new Task(_taskQueue, ReleaseTask);
        }

        protected virtual void ReleaseTask(Task task)
        {
            if (!_isValid)
            {
                return;
            }

            _isValid = false;

            _alarmTagCache.AlarmsChanged.Unregister(OnAlarmsChanged);
            _alarmTagCache.AlarmRemoved.Unregister(OnAlarmRemoved);
        }

        protected virtual void OnAlarmsChanged(AlarmsChangedEventArgs args)
        {
            if (!_isValid)
            {
                return;
            }

            var rows = FilterAlarms(args.Rows);
            // Batches with no matching rows are dropped, even when they carry the cache-complete
            // flag.
            if (rows.Count > 0)
            {
                _alarmsChanged.EnqueueCallbackTasks(new AlarmsChangedEventArgs(rows, args.IsCacheComplete));
            }
        }

        protected virtual void OnAlarmRemoved(CacheRow removedRow)
        {
            if (!_isValid)
            {
                return;
            }

            // The removed row is wrapped in a one-item list so the same filter decides, and the
            // original row is what gets forwarded.
            var rows = new List<CacheRow>() { removedRow };
            var filteredRows = FilterAlarms(rows);
            if (filteredRows.Count > 0)
            {
                _alarmRemoved.EnqueueCallbackTasks(removedRow);
            }
        }

        /// <summary>
        /// Callers read Count on the result, so implementations return a list, empty when nothing
        /// matches.
        /// </summary>
        protected abstract List<CacheRow> FilterAlarms(List<CacheRow> rows);
    }
}
