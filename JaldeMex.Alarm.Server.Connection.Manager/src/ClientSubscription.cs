/*
 * Merges one client's alarms across areas into a general event and four events split by priority.
 * From a bit array of area flags it holds a single summary subscription under key -1 when every
 * flag is set, or else one subscription per set flag, created and released through a factory over
 * a shared unfiltered cache. Initialize and SetActive run the same iterative routine on the task
 * queue, and SetActive reuses the tables stored by the last run. Each run pushes the initial rows
 * of every subscription it initializes through the same handler that later receives their live
 * changes. Removals are forwarded unchanged. Release unhooks and releases every held subscription.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    public class ClientSubscription : BaseReleasable, IClientSubscription
    {
        private readonly ITaskQueue _taskQueue;
        private readonly IUnfilteredAlarmTagCache _unfilteredAlarmTagCache;
        private readonly IAlarmSubscriptionFactory _alarmSubscriptionFactory;
        /// <summary>
        /// Keyed by each subscription's Area, where -1 is the summary and 0 to Count-1 are single
        /// areas. It is not readonly because ReleaseTasks sets it to null.
        /// </summary>
        private Dictionary<short, IAlarmSubscription> _alarmSubscriptions;
        private TranslationTables _tables;
        /// <summary>
        /// Flag i set means area i is shown. Each run of InitializeTasks replaces it.
        /// </summary>
        private BitArray _areaBitArray;
        private readonly TaskEvent<AlarmsChangedEventArgs> _alarmsChanged;
        private readonly TaskEvent<AlarmsChangedEventArgs> _alarmsChangedPriority1;
        private readonly TaskEvent<AlarmsChangedEventArgs> _alarmsChangedPriority2;
        private readonly TaskEvent<AlarmsChangedEventArgs> _alarmsChangedPriority3;
        private readonly TaskEvent<AlarmsChangedEventArgs> _alarmsChangedPriorityOther;
        private readonly TaskEvent<CacheRow> _alarmRemoved;

        public ClientSubscription(
            ITaskQueue taskQueue,
            IUnfilteredAlarmTagCache unfilteredAlarmTagCache,
            IAlarmSubscriptionFactory alarmSubscriptionFactory,
            BitArray areaBitArray) : base(false)
        {
            _taskQueue = taskQueue;
            _unfilteredAlarmTagCache = unfilteredAlarmTagCache;
            _alarmSubscriptionFactory = alarmSubscriptionFactory;
            _areaBitArray = areaBitArray;
            _alarmsChanged = new TaskEvent<AlarmsChangedEventArgs>();
            _alarmsChangedPriority1 = new TaskEvent<AlarmsChangedEventArgs>();
            _alarmsChangedPriority2 = new TaskEvent<AlarmsChangedEventArgs>();
            _alarmsChangedPriority3 = new TaskEvent<AlarmsChangedEventArgs>();
            _alarmsChangedPriorityOther = new TaskEvent<AlarmsChangedEventArgs>();
            _alarmRemoved = new TaskEvent<CacheRow>();
            _alarmSubscriptions = new Dictionary<short, IAlarmSubscription>();
        }

        public IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChanged
        {
            get
            {
                return _alarmsChanged;
            }
        }

        public IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChangedPriority1
        {
            get
            {
                return _alarmsChangedPriority1;
            }
        }

        public IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChangedPriority2
        {
            get
            {
                return _alarmsChangedPriority2;
            }
        }

        public IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChangedPriority3
        {
            get
            {
                return _alarmsChangedPriority3;
            }
        }

        public IRegisterTaskCallback<AlarmsChangedEventArgs> AlarmsChangedPriorityOther
        {
            get
            {
                return _alarmsChangedPriorityOther;
            }
        }

        public IRegisterTaskCallback<CacheRow> AlarmRemoved
        {
            get
            {
                return _alarmRemoved;
            }
        }

        public ITask Initialize(TranslationTables tables)
        {
            // The area flags are read from the field when the task runs, so they are the
            // constructor's or those of the last SetActive.
            return new IterativeTask(_taskQueue, (task) => InitializeTasks(tables, _areaBitArray));
        }

        public ITask SetActive(BitArray areaBitArray)
        {
            return new IterativeTask(_taskQueue, (task) => InitializeTasks(_tables, areaBitArray));
        }

        private IEnumerator<ITask> InitializeTasks(TranslationTables tables, BitArray areaBitArray)
        {
            // Validity and inputs are stored before the first yield. A Release during any awaited
            // step clears the flag, and the checks after each yield then end the run.
            _isValid = true;
            _tables = tables;
            _areaBitArray = areaBitArray;
            // Any cleared flag selects per-area mode. For flags [true, false, true], areas 0 and 2
            // are subscribed, while area 1 and the summary are released. All set, or an empty
            // array, selects summary mode.
            if (_areaBitArray.Cast<bool>().Any(b => !b))
            {
                // at least one area is not to be shown, so subscribe to individual area

                // remove subscription to summary area
                if (_alarmSubscriptions.TryGetValue(-1, out var subscription))
                {
                    subscription.AlarmsChanged.Unregister(OnAlarmsChanged);
                    subscription.AlarmRemoved.Unregister(OnAlarmRemoved);
                    // Handlers are unhooked before the release task is enqueued without waiting,
                    // so late events from the released subscription are not forwarded.
                    _alarmSubscriptionFactory.ReleaseSubscription(subscription, _unfilteredAlarmTagCache).Enqueue();
                    _alarmSubscriptions.Remove(-1);
                }

                // add or update subscriptions to requested areas
                for (short i = 0; i < _areaBitArray.Count; i++)
                {
                    if (_areaBitArray[i])
                    {
                        // The factory is asked for area i on every run, even when the area is
                        // already held.
                        var createSubscriptionTask = _alarmSubscriptionFactory.CreateSubscription(i, _unfilteredAlarmTagCache);
                        yield return createSubscriptionTask;
                        if (!_isValid)
                        {
                            yield break;
                        }
                        var newSubscription = createSubscriptionTask.Prop1;

                        // Handlers are registered and the subscription stored only when no entry
                        // exists for the returned Area. Running SetActive twice with the same
                        // flags therefore keeps one registration per area.
                        if (!_alarmSubscriptions.TryGetValue(newSubscription.Area, out subscription))
                        {
                            newSubscription.AlarmsChanged.Register(_taskQueue, OnAlarmsChanged);
                            newSubscription.AlarmRemoved.Register(_taskQueue, OnAlarmRemoved);
                            _alarmSubscriptions.Add(newSubscription.Area, newSubscription);
                        }

                        // Even an already-held area is initialized again, and its filtered initial
                        // rows go through OnAlarmsChanged, so listeners get each shown area's
                        // current state after every run, not only changes.
                        var initializeTask = newSubscription.Initialize(_tables);
                        yield return initializeTask;
                        if (!_isValid)
                        {
                            yield break;
                        }

                        OnAlarmsChanged(new AlarmsChangedEventArgs(initializeTask.Prop2.Rows, initializeTask.Prop2.IsCacheComplete));
                    }
                    else
                    {
                        // remove subscription to unwanted areas
                        if (_alarmSubscriptions.TryGetValue(i, out subscription))
                        {
                            subscription.AlarmsChanged.Unregister(OnAlarmsChanged);
                            subscription.AlarmRemoved.Unregister(OnAlarmRemoved);
                            _alarmSubscriptionFactory.ReleaseSubscription(subscription, _unfilteredAlarmTagCache).Enqueue();
                            _alarmSubscriptions.Remove(i);
                        }
                    }
                }
            }
            else
            {
                // Only keys 0 to Count-1 are visited when releasing per-area subscriptions before
                // switching to the summary.
                for (short i = 0; i < _areaBitArray.Count; i++)
                {
                    // remove subscription to individual areas
                    if (_alarmSubscriptions.TryGetValue(i, out var subscription))
                    {
                        subscription.AlarmsChanged.Unregister(OnAlarmsChanged);
                        subscription.AlarmRemoved.Unregister(OnAlarmRemoved);
                        _alarmSubscriptionFactory.ReleaseSubscription(subscription, _unfilteredAlarmTagCache).Enqueue();
                        _alarmSubscriptions.Remove(i);
                    }
                }

                // subscribe to summary area
                var createSummarySubscriptionTask = _alarmSubscriptionFactory.CreateSubscription(-1, _unfilteredAlarmTagCache);
                yield return createSummarySubscriptionTask;
                if (!_isValid)
                {
                    yield break;
                }
                var summarySubscription = createSummarySubscriptionTask.Prop1;

                // Registration happens only if no summary is held yet, which keeps one set of
                // handlers when all flags stay set across runs.
                if (!_alarmSubscriptions.TryGetValue(-1, out _))
                {
                    summarySubscription.AlarmsChanged.Register(_taskQueue, OnAlarmsChanged);
                    summarySubscription.AlarmRemoved.Register(_taskQueue, OnAlarmRemoved);
                    _alarmSubscriptions.Add(summarySubscription.Area, summarySubscription);
                }

                var initializeTask = summarySubscription.Initialize(_tables);
                yield return initializeTask;
                if (!_isValid)
                {
                    yield break;
                }

                // The summary's initial result is forwarded as it came, with no copy.
                OnAlarmsChanged(initializeTask.Prop2);
            }
        }

        private void OnAlarmRemoved(CacheRow args)
        {
            if (!_isValid)
            {
                return;
            }

            // Removals are not split by priority or checked for area here. Each area subscription
            // has already filtered them.
            _alarmRemoved.EnqueueCallbackTasks(args);
        }

        private void OnAlarmsChanged(AlarmsChangedEventArgs args)
        {
            if (!_isValid)
            {
                return;
            }
            // An empty batch still goes out when it carries the cache-complete flag, so listeners
            // learn the cache is complete even with no rows. For rows with priorities 1, 1 and 5,
            // Priority1 gets two rows, Priority2 and Priority3 get empty lists and Other gets one.
            // All five events fire on every forwarded batch.
            if (args.Rows.Any() || args.IsCacheComplete)
            {
                _alarmsChanged.EnqueueCallbackTasks(args);
                // Sort the event by the priority class
                _alarmsChangedPriority1.EnqueueCallbackTasks(new AlarmsChangedEventArgs(args.Rows.FindAll(row => row.Priority == 1), args.IsCacheComplete));
                _alarmsChangedPriority2.EnqueueCallbackTasks(new AlarmsChangedEventArgs(args.Rows.FindAll(row => row.Priority == 2), args.IsCacheComplete));
                _alarmsChangedPriority3.EnqueueCallbackTasks(new AlarmsChangedEventArgs(args.Rows.FindAll(row => row.Priority == 3), args.IsCacheComplete));
                _alarmsChangedPriorityOther.EnqueueCallbackTasks(new AlarmsChangedEventArgs(args.Rows.FindAll(row => row.Priority != 1 && row.Priority != 2 && row.Priority != 3), args.IsCacheComplete));
            }
        }

        public override ITask Release()
        {
            return new IterativeTask(_taskQueue, (task) => ReleaseTasks());
        }

        private IEnumerator<ITask> ReleaseTasks()
        {
            // Returning early makes a second Release do nothing.
            if (!_isValid)
            {
                yield break;
            }
            // Clearing the flag first makes a running InitializeTasks stop at its next check, and
            // both handlers ignore events still queued.
            _isValid = false;

            foreach (var subscription in _alarmSubscriptions.Values)
            {
                subscription.AlarmsChanged.Unregister(OnAlarmsChanged);
                subscription.AlarmRemoved.Unregister(OnAlarmRemoved);
                // The release tasks are enqueued and not awaited, so this task ends before the
                // subscriptions finish releasing.
                _alarmSubscriptionFactory.ReleaseSubscription(subscription, _unfilteredAlarmTagCache).Enqueue();
            }
            _alarmSubscriptions.Clear();
            _alarmSubscriptions = null;
        }
    }
}
