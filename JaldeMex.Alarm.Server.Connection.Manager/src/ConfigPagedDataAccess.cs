/*
 * Serves a read-only paged view of alarm rows by loading the key rows once into an in-memory cache
 * and cutting pages out of it. Initialize copies the client filter and turns it into a PagedWindow
 * filter that selects only the primary key fields. It gets a temporary data access from the server
 * connector, refreshes it and waits for the first refresh event to fill the cache. It then
 * releases that data access and reports the row count. Change slices pages from the cache, and
 * Release drops the cache and clears _isValid, which a running initialization checks after each
 * awaited step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class ConfigPagedDataAccess : BasePagedDataAccess
    {
        /// <summary>
        /// Holds the rows from the window data access's first refresh. It is null until
        /// InitializeTasks fills it and again after Release, and ExtractRows reads it for every
        /// Change.
        /// </summary>
        private List<IAlarmRow> _cache;
        private readonly ITaskQueue _taskQueue;
        private readonly IServerConnector _serverConnector;

        /// <summary>
        /// Starts at -1 and is set by Change to the last page index requested, e.g. startPage 2
        /// with numberOfPages 3 gives 4.
        /// </summary>
        private int _lastPageIndex;
        /// <summary>
        /// Rows per page, taken from Initialize and used by Change to turn page numbers into row
        /// offsets.
        /// </summary>
        private int _pageSize;
        private readonly ITaskQueue _sequentialCompletionTaskQueue;

        public override IRegisterTaskCallback<IDataErrorEventArgs> DataError => throw new NotSupportedException();

        public override IRegisterTaskCallback<IPagedDataAccess> Connected => throw new NotSupportedException();

        public override IRegisterTaskCallback<ChangeNotificationArgs> ChangeNotification { get; protected set; }


        public ConfigPagedDataAccess(ITaskQueue taskQueue, IServerConnector serverConnector, int handle) : base(handle)
        {
            _taskQueue = taskQueue;
            _serverConnector = serverConnector;
            _lastPageIndex = -1;
            // The queue name is this queue's name suffixed with this instance's hash code.
            _sequentialCompletionTaskQueue = new SequentialCompletionTaskQueue(taskQueue, $"{taskQueue.Name}_SEQ{GetHashCode()}");
            ChangeNotification = new TaskEvent<ChangeNotificationArgs>();
        }

        public override ITask<long> Initialize(IAlarmFilter filter, int pageSize)
        {
            // The returned task's Prop1 ends as the cached row count, or 0 when there is no filter
            // or any step stops early.
            return new IterativeTask<long>(_taskQueue, t => InitializeTasks(t, filter, pageSize));
        }

        public override ITask Release()
        {
            return new Task(_taskQueue, t =>
            {
                // Clearing _isValid stops an in-progress InitializeTasks at its next check and
                // keeps the data-ready callback from filling the cache.
                _isValid = false;

                if (_cache != null)
                {
                    _cache.Clear();
                    _cache = null;
                }
            });
        }

        public override ITask<IList<IAlarmRow>, FilterType> Change(int startPage, int numberOfPages)
        {
            return new Task<IList<IAlarmRow>, FilterType>(_sequentialCompletionTaskQueue, task =>
            {
                // A negative start or a count of zero or less leaves both results unset. Example:
                // startPage 2, numberOfPages 3 and a page size of 50 take rows 100 to 249 from the
                // cache.
                if (startPage >= 0 && numberOfPages > 0)
                {
                    // Remember how many rows we have for editing purposes
                    _lastPageIndex = startPage + numberOfPages - 1;

                    // Client wants us to change the "window" we send out.
                    task.Prop1 = ExtractRows(startPage * _pageSize, numberOfPages * _pageSize);
                    task.Prop2 = FilterType.PagedWindow;
                }
            });
        }

        public override ITask<int> Delete(int startIndex, int count, string user, string address)
        {
            throw new NotSupportedException();
        }

        public override ITask<int> Delete(IList<IAlarmRow> rows, string user, string address)
        {
            throw new NotSupportedException();
        }

        public override ITask<CommandStatus, IConvertible> SetTime(string cluster, string recordId, DateTime value, TimeType type, string user, string address)
        {
            throw new NotSupportedException();
        }

        public override ITask<CommandStatus, IConvertible> AddComment(string cluster, string recordId, string value, string user, string address)
        {
            throw new NotSupportedException();
        }

        private IEnumerator<ITask> InitializeTasks(IterativeTask<long> parentTask, IAlarmFilter originalfilter, int pageSize)
        {
            // _isValid is set before the first yield, so a Release that arrives during any later
            // wait is seen.
            _isValid = true;
            parentTask.Prop1 = 0;
            _pageSize = pageSize;

            // With no filter the task ends with a count of 0 and no cache.
            if (originalfilter == null)
            {
                yield break; // no need to retrieve anything
            }

            // copy original filter but change to a "window" filter to retrieve the 
            // big rows.
            var filterCopyTask = originalfilter.Copy(_taskQueue);
            yield return filterCopyTask;
            var filter = filterCopyTask.Prop1;
            // Stops if Release ran while the copy was in progress, or if the copy produced
            // nothing.
            if (!_isValid || filter == null)
            {
                yield break;
            }

            var rowFilters = filter.RowFiltersAsString;
            // The window keeps the copied filter's row, order, cluster, area and category
            // settings. Its selected fields are the primary keys for the filter's type, turned
            // into names and joined with commas.
            var windowFilter = new AlarmFilter(
                _taskQueue, // Used for data filter overrides
                FilterType.PagedWindow,
                rowFilters,
                string.Join(",", AlarmFilterConstants.PrimaryKeysByType[filter.Type].Select(DataAccessFilterEngineHelper.AlarmFieldToName)),
                filter.OrderbyKeysAsString,
                filter.ClusterNamesAsString,
                0,
                -1,
                filter.AreaFilterAsString,  // Note: IAlarmFilter client based filtering is not applicable on a window filter
                filter.CategoryFilterAsString);  // Note: IAlarmFilter client based filtering is not applicable on a window filter

            IDataAccess linearWindowDataAccess = null;
            // CreateDataAccess may return null, in which case linearWindowDataAccess stays null
            // and the method ends below.
            var getPreviousAlarmRecordTask = _serverConnector.CreateDataAccess(windowFilter);
            if (getPreviousAlarmRecordTask != null)
            {
                yield return getPreviousAlarmRecordTask;
                linearWindowDataAccess = getPreviousAlarmRecordTask.Prop1;
                if (!_isValid)
                {
                    // A data access that arrives after Release is released at once rather than
                    // left open.
                    linearWindowDataAccess.Release().Enqueue();
                    yield break;
                }
            }

            if (linearWindowDataAccess == null)
            {
                yield break;
            }

            // Retrieve data
            var dataReadyTask = new Task(_taskQueue, t =>
            {
                linearWindowDataAccess.Refresh().Enqueue();
                t.CompleteManually = true;
            });

            var dataReadyCallback = new TaskCallbackMethod<IDataReadyEventArgs>(args =>
            {
                // The cache is filled only from a refresh event that carries rows, has a ReadyType
                // other than None, and finds the cache still empty, so later events cannot
                // overwrite it.
                if (_isValid && args != null && args.UpdatedEvents != null && args.IsRefresh && args.ReadyType != DataReadyType.None && _cache == null)
                {
                    Logger.Write("ConfigPagedDataAccess", "New key rows", 30, TraceEventType.Verbose, "AlarmServerComms");
                    _cache = args.UpdatedEvents.ToList();
                }

                // Any refresh event ends the wait, even one without rows. After Release any event
                // at all ends it, and other events are ignored.
                if (!_isValid || args?.IsRefresh == true)
                {
                    dataReadyTask.Complete();
                }
            });

            // Registering before yielding the task means the event raised by the refresh cannot be
            // missed.
            linearWindowDataAccess.DataReady.Register(_taskQueue, dataReadyCallback);
            yield return dataReadyTask;
            linearWindowDataAccess.DataReady.Unregister(dataReadyCallback);

            // Remove our temp data access.
            var releaseTask = linearWindowDataAccess.Release();
            // Release may return null, hence the conditional enqueue.
            releaseTask?.Enqueue();

            if (_cache != null)
            {
                // The count is reported only when the cache was filled. Otherwise Prop1 stays 0.
                parentTask.Prop1 = _cache.Count;
            }
        }

        private IList<IAlarmRow> ExtractRows(int offset, int count)
        {
            // A null or empty cache gives null rather than an empty list. An offset past the end
            // gives an empty list.
            if (_cache != null && _cache.Any())
            {
                // let's try taking the same amount of rows as the window size from the data we have.
                return _cache.Skip(offset).Take(count).ToList();
            }

            return null;
        }
    }
}
