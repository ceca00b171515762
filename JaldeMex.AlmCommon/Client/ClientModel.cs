/*
 * Keeps client-side alarm counts for filters, a registry of those counts keyed by identity,
 * query-boundary types, and a helper that releases all server sessions. An AlarmCount listens to
 * its filter's Modified and Unsubscribe events and to the CountChanged event of whatever
 * IDataCount AssignNewDataCount gives it. Filter events are wrapped in tasks on the count's
 * TaskQueue and CountChanged is registered with that same queue. Release returns a task that
 * detaches from both sources. AlarmCountManager guards its dictionary with a lock so counts can be
 * added, found and removed from any thread.
 */
namespace JaldeMex.Alarm.Client.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using JaldeMex.AlmCommon;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// A count of the alarms that a filter matches, kept up to date by a data count; the filter's
    /// modified and unsubscribed events reach the derived class.
    /// </summary>
    public abstract class AlarmCount : IReleasable
    {
        /// <summary>
        /// Starts in the Connecting state with a count of 0 and no highest priority until the first
        /// CountChanged event arrives.
        /// </summary>
        private readonly AlarmCountResults _results = new AlarmCountResults();
        private IDataCount _dataCount;

        protected AlarmCount(IAlarmFilter filter, string identity, ITaskQueue taskQueue)
        {
            Filter = filter;
            Identity = identity;
            TaskQueue = taskQueue;
            // Only a filter that is an AlarmFilter is subscribed to; any other IAlarmFilter leaves
            // the count without filter notifications.
            var alarmFilter = filter as AlarmFilter;
            if (alarmFilter != null)
            {
                alarmFilter.Modified += OnFilterModified;
                alarmFilter.Unsubscribe += OnFilterUnsubscribed;
            }
        }

        public IAlarmFilter Filter { get; private set; }

        public string Identity { get; private set; }

        public ITaskQueue TaskQueue { get; private set; }

        public IAlarmCountResults Results
        {
            get { return _results; }
        }

        public bool HasDataCount()
        {
            return _dataCount != null;
        }

        /// <summary>Replaces the data count (null drops it); the old one is released.</summary>
        public void AssignNewDataCount(IDataCount dataCount)
        {
            if (_dataCount != null)
            {
                // The handler is unregistered before the old count is released, so no further
                // changes from it reach this object.
                _dataCount.CountChanged.Unregister(ReceivedCountChangedEvent);
                // The release task may be null; it is enqueued rather than awaited, so the swap
                // does not wait for the old count to finish releasing.
                ITask release = _dataCount.Release();
                if (release != null)
                {
                    release.Enqueue();
                }
            }
            _dataCount = dataCount;
            if (_dataCount != null)
            {
                // Registering with TaskQueue delivers count changes on the same queue as the
                // filter events.
                _dataCount.CountChanged.Register(TaskQueue, ReceivedCountChangedEvent);
            }
        }

        /// <summary>
        /// Results is written only here, so an override that skips this base call leaves Results
        /// unchanged.
        /// </summary>
        protected virtual void ReceivedCountChangedEvent(IDataCountChangedEventArgs args)
        {
            _results.RecordCount = args.NewCount;
            _results.CountState = args.State;
            _results.HighestPriority = args.HighestPriority;
        }

        protected abstract void ReceivedFilterModifiedEvent(FilterModifiedEventArgs args);

        protected abstract void ReceivedFilterUnsubscribedEvent();

        /// <summary>
        /// Builds the task without enqueuing it; when it runs it removes both filter handlers and,
        /// through AssignNewDataCount(null), unregisters and releases the current data count.
        /// </summary>
        public virtual ITask Release()
        {
            return new Task(TaskQueue, t =>
            {
                var alarmFilter = Filter as AlarmFilter;
                if (alarmFilter != null)
                {
                    alarmFilter.Modified -= OnFilterModified;
                    alarmFilter.Unsubscribe -= OnFilterUnsubscribed;
                }
                AssignNewDataCount(null);
            });
        }

        /// <summary>
        /// Handlers only queue work, so the derived class's handler runs on TaskQueue, not on the
        /// thread that raised the event.
        /// </summary>
        private void OnFilterModified(object sender, FilterModifiedEventArgs args)
        {
            new Task(TaskQueue, t => ReceivedFilterModifiedEvent(args)).Enqueue();
        }

        private void OnFilterUnsubscribed(object sender, EventArgs args)
        {
            new Task(TaskQueue, t => ReceivedFilterUnsubscribedEvent()).Enqueue();
        }

        private sealed class AlarmCountResults : IAlarmCountResults
        {
            public AlarmCountResults()
            {
                CountState = DataCountState.Connecting;
            }

            public int RecordCount { get; set; }

            public AlarmPriority? HighestPriority { get; set; }

            public DataCountState CountState { get; set; }
        }
    }

    /// <summary>The alarm counts of a client, found by their identity (filter and equipment).</summary>
    public class AlarmCountManager<T> where T : AlarmCount
    {
        /// <summary>
        /// Keyed by identity with ordinal, case-sensitive comparison; every access happens under a
        /// lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, T> _counts = new Dictionary<string, T>();

        public bool Add(T count)
        {
            lock (_counts)
            {
                // A count with no identity, or with an identity already present, is refused with
                // false and the existing entry stays.
                if (count.Identity == null || _counts.ContainsKey(count.Identity))
                {
                    return false;
                }
                _counts.Add(count.Identity, count);
                return true;
            }
        }

        public T LocateByIdentity(string identity)
        {
            lock (_counts)
            {
                T count;
                return identity != null && _counts.TryGetValue(identity, out count) ? count : null;
            }
        }

        public bool Remove(T count)
        {
            lock (_counts)
            {
                // Removes whatever entry is stored under this count's identity; a null identity
                // returns false.
                return count.Identity != null && _counts.Remove(count.Identity);
            }
        }
    }
}

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    using System;
    using System.Collections.Generic;
    using JaldeMex.AlmCommon;
    using Torleren.Platform.Tasks;

    public interface IAlarmCountResults
    {
        int RecordCount { get; }

        AlarmPriority? HighestPriority { get; }

        DataCountState CountState { get; }
    }

    /// <summary>The time window, tag and areas that a view's query is limited to.</summary>
    public class QueryBoundaries
    {
        public string TagName { get; set; }

        public string Cluster { get; set; }

        public DateTime Begin { get; set; }

        public DateTime End { get; set; }

        public TimeSpan? DeltaTime { get; set; }

        public bool[] ViewableAreas { get; set; }
    }

    /// <summary>A view whose query can be limited to boundaries.</summary>
    public interface IAlarmQueryBoundaries
    {
        ITask SetBoundaries(QueryBoundaries boundaries);
    }

    public interface IAreaFilterable
    {
        ITask<AlarmError> SetAreaFilterAsString(string areaFilter);
    }

    public interface ICategoryFilterable
    {
        string CategoryFilterAsString { get; }

        ITask<AlarmError> SetCategoryFilterAsString(string categoryFilter);
    }
}

namespace JaldeMex.Alarm.Server.Model.Interfaces
{
    /// <summary>The server model's name for the client model's query boundaries.</summary>
    public class QueryBoundaries : JaldeMex.Alarm.Client.Model.Interfaces.QueryBoundaries
    {
    }

    public interface IAlarmQueryBoundaries : JaldeMex.Alarm.Client.Model.Interfaces.IAlarmQueryBoundaries
    {
    }
}

namespace JaldeMex.Alarm.Server.Model
{
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.AlmCommon;
    using Torleren.Platform.Tasks;

    /// <summary>Operations on all the sessions of an alarm model.</summary>
    public static class AlarmModel
    {
        /// <summary>
        /// Releases every session; the returned fork-join task completes when all are released.
        /// </summary>
        public static ITask ReleaseAllSessions(ITaskQueue taskQueue, IEnumerable<IEnumerable<IUserConnectionSessionProxy>> sessionLists)
        {
            // The lists are flattened when this method is called, so later changes to them do not
            // change which sessions are released.
            var sessions = sessionLists.SelectMany(list => list).ToList();
            return new ForkJoinTask<Task>(taskQueue, t => Release(sessions));
        }

        /// <summary>
        /// The iterator is lazy: each session's Release is called only when the fork-join task asks
        /// for the next element, and sessions whose Release returns null are skipped.
        /// </summary>
        private static IEnumerator<ITask> Release(List<IUserConnectionSessionProxy> sessions)
        {
            foreach (IUserConnectionSessionProxy session in sessions)
            {
                ITask release = session.Release();
                if (release != null)
                {
                    yield return release;
                }
            }
        }
    }
}
