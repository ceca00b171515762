using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{

    /// <summary>
    /// Loads historic rows in time-ordered chunks sized from an hourly record-count index, stopping
    /// once MinRows is reached.
    /// </summary>
    class HistoricKeyDataAccess : DataAccess
    {
        #region Fields

        private string _indexTableName;
        private AlarmFields _indexFieldName;
        private string[] _extraConstraints;
        private int _granuleRowLimit;

        private const int DefaultMinimumPlannedSearchSize = 100;    // records
        private const int DefaultMaximumPlannedSearchSize = 1000;   // records
        private const int MaximumPlannedQueryExecDuration = 500;    // milliseconds
        private const int MinimumAssumedQueryExecDuration = 20;     // milliseconds
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        #endregion

        #region Constructor

        internal HistoricKeyDataAccess(ITaskQueue taskQueue, IServerConnector connector, IAlarmFilter filter, int defaultLocaleId, IDataAccessQueryBuilder queryBuilder, int handle, 
            string indexTableName, AlarmFields indexFieldName, int granuleRowLimit)
            : base(taskQueue, connector, filter, defaultLocaleId, queryBuilder, handle)
        {
            _indexTableName = indexTableName;
            _indexFieldName = indexFieldName;
            // The granule limit is never below the default maximum of 1000, so the auto-tuned
            // maximum keeps a sane lower bound.
            _granuleRowLimit = Math.Max(DefaultMaximumPlannedSearchSize, granuleRowLimit);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The resolution of the database is too low (only to tenths of a second) to work with fine grains of records. We therefore take the 
        /// data on an hour by hour basis and split these hours into a series of fake distributions with the same total number of records each
        /// </summary>
        /// <param name="eventDensityHours"></param>
        /// <param name="futureStart"></param>
        /// <param name="timeSortingDirection"></param>
        /// <returns></returns>
        public static IEnumerable<Tuple<int, DateTime, TimeSpan>> SubBlocksFromHourBlocks(IEnumerable<Tuple<int, DateTime>> eventDensityHours, DateTime futureStart, SortingDirection timeSortingDirection)
        {
            foreach (var Row in eventDensityHours)
            {
                var currentHourStart = Row.Item2;
                var currentHourCount = Row.Item1;

                // Minutes covered: up to futureStart within its own hour, 60 otherwise
                var currentHourSeconds = futureStart.Minute != 0 && futureStart.Date == currentHourStart.Date && futureStart.Hour == currentHourStart.Hour
                                            ? futureStart.Minute : 60;
                // Have the result be the right units
                currentHourSeconds *= 60;

                // Always walks all 3600 seconds and keeps only those below the covered span. A
                // descending walk therefore skips the uncovered tail first.
                foreach (var index in Enumerable.Range(0, 60 * 60))
                {
                    // Sort it ascending or descending
                    var sortedIndex = timeSortingDirection == SortingDirection.Ascending ? index : (60 * 60 - 1 - index);

                    if (sortedIndex < currentHourSeconds)
                    {
                        // Lets approximate
                        var currentCount = (currentHourCount * (sortedIndex + 1) / currentHourSeconds) - (currentHourCount * sortedIndex / currentHourSeconds);
                        var currentTime = currentHourStart + TimeSpan.FromSeconds(sortedIndex);
                        yield return Tuple.Create(currentCount, currentTime, TimeSpan.FromSeconds(1));
                    }
                }
            }
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Creates tasks to get the current set of data for the key data view
        /// </summary>
        /// <param name="task">the master refreshtask passed in from which to create sub tasks</param>
        /// <returns>an enumeration of tasks to continue processing</returns>
        protected override IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("HistoricKeyDataAccess.RefreshTasks"),
                LoggedInternals());

            DataReadyType ready = DataReadyType.NoData;

            if (!_isValid)
            {
                OnDataReady(true, null, null, ready, null);
                yield break;
            }

            State = AlarmViewState.Refreshing;

            if (string.IsNullOrEmpty(Query))
            {
                ready = DataReadyType.DataPresent;
                ClearData(ready);
                Logger.Write("", "Query is empty", 0, TraceEventType.Warning, "AlarmServerComms");
                yield break;
            }

            if (Connector == null)
            {
                OnDataReady(true, null, null, ready, null);
                yield break;
            }


            //  We want highly responsive behaviour. Getting the data day by day
            //  would take too much time, so we will use the index table
            //  The index table has entries of X record times per second
            //  So, we can go by quick queries through each block and the
            //  final query through the master data
            var startExecTime = DateTime.Now;
            DateTime startTime;
            DateTime endTime;
            SortingDirection timeSortingDirection;

            var qb = QueryBuilder as IHistoricKeyDataAccessQueryBuilder;
            var tempError = qb.GetTimeRange(Filter, out startTime, out endTime, out timeSortingDirection);
            if (tempError == AlarmError.None)
            {
                //  We will look in blocks of X minutes
                var indexEndTime = endTime;
                var indexStartTime = startTime;

                if (startTime != DateTime.MinValue)
                {
                    // Snap allways to the previous full hour to be sure not miss a value
                    // since GE don't know the local time zone.
                    indexStartTime = startTime.AddTicks(-(startTime.Ticks % TimeSpan.TicksPerHour));
                }

                // To increase the speed when searching for record on server side,
                // instead one query for all hour, execute a query for each small time period (30 days)
                // because often, more recent records are taken.

                // get the total amount of records quickly
                var getIndexCountTask = new Torleren.Platform.Tasks.IterativeTask<int>(TaskQueue, GetIndexCountTask);
                yield return getIndexCountTask;
                var indexQueriesRun = 1;

                Tuple<AlarmError, DataTable> resultIndexQuery;
                // The whole-range index query is used when the count query succeeds. If it fails,
                // the range is split into 30-day fragments instead, but only when both ends are
                // bounded.
                if (getIndexCountTask.Prop1 != -1)
                {
                    // Query all at once
                    var getFileIndexTask = new Torleren.Platform.Tasks.IterativeTask<Tuple<AlarmError, DataTable>>(TaskQueue,
                                            t => GetFileIndexTask(t, indexStartTime, indexEndTime, timeSortingDirection));
                    yield return getFileIndexTask;
                    resultIndexQuery = getFileIndexTask.Prop1;
                }
                else if (indexStartTime != DateTime.MinValue && indexEndTime != DateTime.MaxValue)
                {
                    // Divide query in each small collecting data from time period
                    var getFileIndexTask = new Torleren.Platform.Tasks.IterativeTask<Tuple<AlarmError, DataTable>, int>(TaskQueue,
                                                        t => GetFileIndexBySmallPeriodsTask(t, indexStartTime, indexEndTime, timeSortingDirection));
                    yield return getFileIndexTask;
                    resultIndexQuery = getFileIndexTask.Prop1;
                    indexQueriesRun = getFileIndexTask.Prop2;
                }
                else
                {
                    // Both start and end time are not set, aka the user filtered for everything
                    ClearData(ready);
                    yield break;
                }

                // The view may be invalidated while queries are pending, so validity is rechecked
                // after every yield.
                if (!_isValid)
                {
                    ClearData(ready);
                    yield break;
                }

                DataTable eventFileTable;
                if (resultIndexQuery.Item1 == AlarmError.None)
                {
                    eventFileTable = resultIndexQuery.Item2;
                }
                else
                {
                    ClearData(ready);
                    yield break;
                }
                
                // Log this as it provides information about the characteristics of our data
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Information, "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("HistoricKeyDataAccess.RefreshTasks"),
                    FormatHelper.Create(" this={0:X8} took {1} ms to retrieve {2} data density rows via {3} querie(s) for {4} filter between {5} and {6}.", GetHashCode(), (DateTime.Now - startExecTime).TotalMilliseconds, eventFileTable.Rows.Count, indexQueriesRun, Filter.Type, indexStartTime, indexEndTime));

                // Now get the data from the key table
                var getKeyTask = new Torleren.Platform.Tasks.IterativeTask<AlarmError>(TaskQueue,
                                            t => GetKeyTask(t, startTime, endTime, timeSortingDirection, eventFileTable));
                yield return getKeyTask;

                // Free up the memory taken by the index table in the meantime so the GC has a better chance to reclaim it
                eventFileTable.Dispose();

                if (!_isValid)
                {
                    ClearData(ready);
                    yield break;
                }

                if (getKeyTask.Prop1 != AlarmError.None)
                {
                    ClearData(ready);
                    yield break;
                }

            }
            else if (tempError == AlarmError.InvalidDateRange && startTime == DateTime.MinValue && endTime == DateTime.MaxValue)
            {
                // We don't have a valid timerange in the filter anyway. This is expected when we are showing the historic view
                // but are not in historic mode.
                ClearData(ready);
                yield break;
            }
            else
            {
                var defaultFilterType = Filter != null ? Filter.Type : FilterType.Historic;
                // Without a usable range the filter's own query runs once and all of its rows are
                // taken.
                using (var table = DataAccessCacheHelper.CreateCacheTable(defaultFilterType))
                {
                    ITask<bool> queryTask = Connector.QueryManager.ExecuteQueries(new List<Tuple<string, DataTable>>
                    {
                        new Tuple<string, DataTable>(Query, table)
                    });
                    if (queryTask == null)
                    {
                        ClearData(ready);
                        yield break;
                    }

                    yield return queryTask;

                    if (!_isValid || !queryTask.Prop1)
                    {
                        ClearData(ready);
                        yield break;
                    }
                    ready = DataReadyType.DataPresent;

                    QueryBuilder.FormatTable(table);

                    Data.Clear();

                    foreach (DataRow row in table.Rows)
                    {
                        Data.Add(new AlarmRow(row));
                    }
                }

                OnDataReady(true, null, null, ready, null);
                yield break;
            }

        }

        /// <summary>
        /// Gets the overall number of records in the index table.
        /// </summary>
        /// <param name="parentTask"></param>
        /// <returns></returns>
        private IEnumerator<ITask> GetIndexCountTask(IterativeTask<int> parentTask)
        {
            string query = $"SELECT COUNT(*) FROM {_indexTableName}";
            DataTable countResult = new DataTable { Locale = CultureInfo.InvariantCulture };
            var queries = new List<Tuple<string, DataTable>> { new Tuple<string, DataTable>(query, countResult) };

            var executionTask = Connector.QueryManager.ExecuteQueries(queries);
            if (executionTask == null)
            {
                parentTask.Prop1 = -1;
                yield break;
            }
            yield return executionTask;

            if (!executionTask.Prop1)
            {
                // A count of -1 signals that the query failed, as opposed to an empty table.
                parentTask.Prop1 = -1;
                yield break;
            }

            // The count column is read by its literal name "COUNT(*)". An empty result is treated
            // as zero records.
            parentTask.Prop1 = countResult.Rows.Count > 0 ? (int)countResult.Rows[0]["COUNT(*)"] : 0;
        }

        private IEnumerator<ITask> GetFileIndexBySmallPeriodsTask(IterativeTask<Tuple<AlarmError, DataTable>, int> parentTask, DateTime startTime, DateTime endTime, SortingDirection timeSortingDirection)
        {
            //  We want to query each a small period of time each time
            //  The idea is to get faster records for more recent events

            const int periodInterval = 30;
            DataTable indexTable = null;
            // Fragments are 30 days long and the last one is cut at endTime. A descending search
            // reverses their order so the newest data is queried first.
            var timeFragments = SplitTimePeriod(startTime, endTime, TimeSpan.FromDays(periodInterval));

            if (timeSortingDirection == SortingDirection.Descending)
            {
                timeFragments = timeFragments.Reverse();
            }

            int queriesRun = 0;
            foreach (var fragment in timeFragments)
            {
                DateTime fragmentStartTime = fragment.Item1;
                DateTime fragmentEndTime = fragment.Item2;
                Torleren.Platform.Tasks.IterativeTask<Tuple<AlarmError, DataTable>> getFileIndexTask =
                    new Torleren.Platform.Tasks.IterativeTask<Tuple<AlarmError, DataTable>>(TaskQueue,
                                        t => GetFileIndexTask(t, fragmentStartTime, fragmentEndTime, timeSortingDirection));

                yield return getFileIndexTask;

                var error = getFileIndexTask.Prop1.Item1;
                var table = getFileIndexTask.Prop1.Item2;

                queriesRun++;

                if (error != AlarmError.None)
                {
                    parentTask.Prop1 = new Tuple<AlarmError, DataTable>(error, null);
                    yield break;
                }

                // The first fragment's table becomes the merge target. Later fragments are copied
                // into it by value, so all of them must share one schema.
                if (indexTable == null)
                {
                    indexTable = table;
                    indexTable.BeginLoadData();
                }
                else
                {
                    foreach (DataRow row in table.Rows.OfType<DataRow>())
                        indexTable.Rows.Add(row.ItemArray);
                }
            }

            if (indexTable != null)
            {
                indexTable.EndLoadData();
            }

            // If there were no fragments the table stays null but the call still succeeds.
            parentTask.Prop1 = new Tuple<AlarmError, DataTable>(AlarmError.None, indexTable);
            parentTask.Prop2 = queriesRun;
        }

        #region Planner Tasks

        /// <summary>
        /// Reads the per-hour record counts inside [startTime, endTime) in the requested time
        /// order.
        /// </summary>
        private IEnumerator<ITask> GetFileIndexTask(IterativeTask<Tuple<AlarmError, DataTable>> parentTask, DateTime startTime, DateTime endTime, SortingDirection timeSortingDirection)
        {
            var indexTable = new DataTable() { Locale = CultureInfo.InvariantCulture };
            var indexQuery = new StringBuilder((string.Format("SELECT STARTTIME, SUM(RECORDCOUNT) FROM {0}", _indexTableName)));

            // Each bound is added only when set. MinValue and MaxValue mean the range is open on
            // that side.
            if (startTime != DateTime.MinValue || endTime != DateTime.MaxValue)
            {
                indexQuery.Append(" WHERE");
                if (startTime != DateTime.MinValue)
                {
                    // Seven fractional digits keep the full tick precision in the ODBC timestamp
                    // literal.
                    var startTimeString = startTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                    indexQuery.Append(string.Format(" STARTTIME >= {{TS '{0}'}}", startTimeString));
                }
                if (endTime != DateTime.MaxValue)
                {
                    if (startTime != DateTime.MinValue)
                    {
                        indexQuery.Append(string.Format(" AND"));
                    }
                    var endTimeString = endTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                    // The end bound is exclusive, so adjacent fragments never count the same hour
                    // twice.
                    indexQuery.Append(string.Format(" STARTTIME < {{TS '{0}'}}", endTimeString));
                }
            }
            // Groups by hour start and sums the counts, so there is one density row per hour, in
            // the search order.
            indexQuery.Append(string.Format(" GROUP BY STARTTIME ORDER BY STARTTIME {0}", timeSortingDirection == SortingDirection.Descending ? "DESC" : "ASC"));

            var queries = new List<Tuple<string, DataTable>> {
                new Tuple<string, DataTable>(indexQuery.ToString(), indexTable)
            };

            if (!_isValid)
            {
                parentTask.Prop1 = new Tuple<AlarmError, DataTable>(AlarmError.ConnectionError, null);
                yield break;
            }

            ITask<bool> indexQueryTask = Connector.QueryManager.ExecuteQueries(queries);
            if (indexQueryTask == null)
            {
                parentTask.Prop1 = new Tuple<AlarmError, DataTable>(AlarmError.ConnectionError, null);
                yield break;
            }

            yield return indexQueryTask;

            if (!_isValid || !indexQueryTask.Prop1)
            {
                parentTask.Prop1 = new Tuple<AlarmError, DataTable>(AlarmError.ConnectionError, null);
                yield break;
            }

            parentTask.Prop1 = new Tuple<AlarmError, DataTable>(AlarmError.None, indexTable);
        }


        /// <summary>
        /// Walks the density seconds and queries the key table in chunks until MinRows rows are
        /// loaded, then reports the range it covered.
        /// </summary>
        private IEnumerator<ITask> GetKeyTask(IterativeTask<AlarmError> parentTask, DateTime startTime, DateTime endTime, SortingDirection timeSortingDirection, DataTable eventFileTable)
        {
            var entryTimeForLogging = DateTime.Now;
            int searchedBlocksForLogging = 0;
            long totalRecordsSearched = 0;
            int queriesRun = 0; //  count how many queries run
            DataReadyType ready = DataReadyType.NoData;
            // Seeds the window with the filter bounds so that the log and the reported range stay
            // meaningful on an early exit.
            DateTime keyStartTime = startTime; // Initialized for the logging information should we exit early
            DateTime keyEndTime = endTime;

            // The number of counted records accrued so far but not yet retrieved with a query 
            int count = 0;

            Data.Clear();

            if (!_isValid)
            {
                ClearData(ready);
                parentTask.Prop1 = AlarmError.ConnectionError;
                yield break;
             }

            // Now round off the point we're going to last chunk up to the the point we're
            // going up to now. This is because new records may have occured
            // since we last requested data but which didn't fill a whole hourly
            // bucket
            var now = DateTime.UtcNow;
            // Goes one minute past the current minute, so 14:37:45 becomes 14:38:00. That bucket
            // is treated as covering 38 minutes of records that are still filling up.
            var latestHourPlus = now.Date + TimeSpan.FromHours(now.Hour) + TimeSpan.FromMinutes(now.Minute + 1);

            // Project into tuples for easier processing
            var eventDensityHours = eventFileTable.Rows.Cast<DataRow>().Select(row => Tuple.Create((int)row["SUM(RECORDCOUNT)"], (DateTime)row["STARTTIME"]));
            
            // Project into density in seconds
            var distributedHours = SubBlocksFromHourBlocks(eventDensityHours, latestHourPlus, timeSortingDirection);

            // Trim to time filter
            var trimmedHours = distributedHours.Where(x =>
            {
                var blockStart = x.Item2;
                var blockEnd = blockStart + x.Item3;
                // Keeps the one-second blocks that overlap the filter's half-open range.
                return startTime < blockEnd && blockStart < endTime;
            });

            _extraConstraints = BuildConstraints();

            // Now let's see how many records we are planning to get for each query
            // We need a minimum so queries don't get impracticably small
            // We need a maximum because otherwise query execution times get too gnarly
            // Plan dictates that we will guess how many records we will succeed in retrieving for our given
            // time filter since we don't know a priori how many will match after applying extra filters
            // After each query we tweak the maximum records we imagine the remote server will be able to execute this filter without too much time penalty
            var autoTuneMinMax = _extraConstraints.Any();
            var minimumPlannedSearchSize = DefaultMinimumPlannedSearchSize; // records
            var maximumPlannedSearchSize = DefaultMaximumPlannedSearchSize; // records

            // Search these blocks from their times
            foreach (var Row in trimmedHours)
            {
                searchedBlocksForLogging++;

                int currentCount = Row.Item1;
                DateTime currentTime = Row.Item2;
                TimeSpan currentSpan = Row.Item3;

                // Dism the work to view if we don't have enough data coming in, otherwise final list will be fully enumerated when UI processes "Bound" event
                if (Data.Count < MinRows)
                {
                    count += currentCount;

                    // Now, was there any data which fell within this hour anyway?
                    if (timeSortingDirection == SortingDirection.Descending)
                    {
                        keyStartTime = currentTime;
                    }
                    else
                    {
                        // Ascending searches grow the window upward, and descending searches move
                        // its lower edge down.
                        keyEndTime = currentTime + currentSpan;
                    }

                    // We plan size of the query based on the ratio of records to rows
                    // But on the first hour we don't have any ratio to work off, so we
                    // base it on something which will likely not take more than a second to query
                    // On the first shot we use the defaults for minimum and maximum planned search sizes
                    // On subsequent runs we use the query exec duration to tune the next maximum block we will nominally search
                    long plannedSearchSize = Math.Min(Math.Max(minimumPlannedSearchSize, Data.Count > 0 ? (MinRows - Data.Count) * totalRecordsSearched/ Data.Count : (totalRecordsSearched != 0 ? totalRecordsSearched : MinRows)), maximumPlannedSearchSize);

                    // Keeps accruing seconds until the plan is met. Without extra constraints, it
                    // also flushes early whenever the next second starts a new hour.
                    if ((count < plannedSearchSize) && (autoTuneMinMax || currentTime.Hour == (currentTime + currentSpan).Hour))
                        // Optimization only applies to unfiltered queries
                        // As soon as we know we have record crossing into the next hour, end the current query and move to the next
                        continue;

                    // Counted before the query so the next plan can use the ratio of records
                    // searched to rows found.
                    totalRecordsSearched += count;

                    // After reaching the end of our time filter and only coming up short we ensure that we negate any end time we used
                    if (timeSortingDirection == SortingDirection.Descending && keyEndTime == endTime) keyEndTime = DateTime.MaxValue;

                    // Now query it all in one key query
                    var queryKeyTask = new Torleren.Platform.Tasks.IterativeTask<Tuple<AlarmError, DataTable, double>>(TaskQueue,
                                        t => QueryKeyTask(t, keyStartTime, keyEndTime));
                    yield return queryKeyTask;

                    queriesRun++;
                    if (!_isValid || queryKeyTask.Prop1.Item1 != AlarmError.None)
                    {
                        ClearData(ready);
                        parentTask.Prop1 = AlarmError.ConnectionError;
                        yield break;
                    }


                    using (var dataTable = queryKeyTask.Prop1.Item2)
                    {
                        foreach (DataRow row in dataTable.Rows)
                        {
                            Data.Add(new AlarmRow(row));
                        }
                    }


                    // Reset for next chunk
                    if (timeSortingDirection == SortingDirection.Descending)
                    {
                        // Moves the window edge so the next chunk starts where this one ended,
                        // which keeps queries from overlapping or leaving gaps.
                        keyEndTime = keyStartTime;
                    }
                    else
                    {
                        keyStartTime = keyEndTime;
                    }

                    // Tune pessimistic max planned seek size for next iteration based on measured query execution duration
                    var queryExecDuration = queryKeyTask.Prop1.Item3;
                    // Only filtered queries are tuned, and a NaN duration means no timing is
                    // available.
                    if (autoTuneMinMax && !double.IsNaN(queryExecDuration))
                        maximumPlannedSearchSize = Math.Max(Math.Min((int)(count * MaximumPlannedQueryExecDuration /  Math.Max(MinimumAssumedQueryExecDuration, queryExecDuration)), _granuleRowLimit), DefaultMaximumPlannedSearchSize);

                    // Reset for next chunk
                    count = 0;

                    // Stops as soon as the requested minimum is met. The range reported later then
                    // ends at the last queried chunk.
                    if (Data.Count >= MinRows) //  only query if there's more data to get
                        break;
                }
            }

            // Query any leftovers if we have not yet satisfied the requested minimum
            if (Data.Count < MinRows && count > 0)
            {
                // After reaching the end of our time filter and only coming up short we ensure that we negate any end time we used
                if (timeSortingDirection == SortingDirection.Descending && keyEndTime == endTime) keyEndTime = DateTime.MaxValue;

                // Now query it all in one key query
                var queryKeyTask = new Torleren.Platform.Tasks.IterativeTask<Tuple<AlarmError, DataTable, double>>(TaskQueue,
                                    t => QueryKeyTask(t, keyStartTime, keyEndTime));
                yield return queryKeyTask;
                queriesRun++;

                if (!_isValid || queryKeyTask.Prop1.Item1 != AlarmError.None)
                {
                    ClearData(ready);
                    parentTask.Prop1 = AlarmError.ConnectionError;
                    yield break;
                }

                using (var dataTable = queryKeyTask.Prop1.Item2)
                {
                    foreach (DataRow row in dataTable.Rows)
                    {
                        Data.Add(new AlarmRow(row));
                    }
                }

                // Reset for next chunk
                if (timeSortingDirection == SortingDirection.Descending)
                {
                    keyEndTime = keyStartTime;
                }
                else
                {
                    keyStartTime = keyEndTime;
                }
            }

            // As a last resort, if we've reached the user's date range and have produced no data, we also force a full query as a last chance to find something
            var performedBackstopQuery = true;
            // Widens to the rest of the user's range when the chunks fall short, so that any
            // remaining records are still found.
            if (timeSortingDirection == SortingDirection.Descending && Data.Count < MinRows && startTime < keyEndTime)
            {
                keyStartTime = startTime;
                if (keyEndTime == endTime)
                    keyEndTime = DateTime.MaxValue;
            }
            else if (timeSortingDirection == SortingDirection.Ascending && Data.Count < MinRows && keyStartTime < endTime)
            {
                keyEndTime = endTime;
            }
            else
            {
                performedBackstopQuery = false;
            }

            // This query runs at most once, after chunking has finished.
            if (performedBackstopQuery)
            {
                var queryKeyTask = new Torleren.Platform.Tasks.IterativeTask<Tuple<AlarmError, DataTable, double>>(TaskQueue,
                    t => QueryKeyTask(t, keyStartTime, keyEndTime));
                yield return queryKeyTask;
                queriesRun++;

                if (!_isValid || queryKeyTask.Prop1.Item1 != AlarmError.None)
                {
                    ClearData(ready);
                    parentTask.Prop1 = AlarmError.ConnectionError;
                    yield break;
                }

                using (var dataTable = queryKeyTask.Prop1.Item2)
                {
                    foreach (DataRow row in dataTable.Rows)
                    {
                        Data.Add(new AlarmRow(row));
                    }
                }
            }


            var exitTime = DateTime.Now;
            LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("HistoricKeyDataAccess.GetKeyTask"),
                FormatHelper.Create(" this={0:X8}, elapsed seconds={1}, searched blocks={2}, average per block={3}, returned records={4}, queries run={5}, filter type={6}", GetHashCode(), (exitTime - entryTimeForLogging).TotalSeconds.ToString("F3"), searchedBlocksForLogging, (searchedBlocksForLogging == 0 ? 0 : (exitTime - entryTimeForLogging).TotalSeconds / searchedBlocksForLogging).ToString("F6"), Data.Count, queriesRun, Filter.Type));

            parentTask.Prop1 = AlarmError.None;

            ready = DataReadyType.DataPresent;

            if (timeSortingDirection == SortingDirection.Descending)
            {
                // Clamps the reported range to the filter, because the chunks may extend past the
                // user's range.
                if (keyStartTime < startTime)
                {
                    keyStartTime = startTime;
                }
                OnDataReady(true, null, null, ready, null, keyStartTime, endTime);
            }
            else
            {
                // The reported range runs from the filter start up to the covered end, capped at
                // the filter end.
                if (endTime < keyEndTime)
                {
                    keyEndTime = endTime;
                }
                OnDataReady(true, null, null, ready, null, startTime, keyEndTime);
            }
        }

        private IEnumerator<ITask> QueryKeyTask(IterativeTask<Tuple<AlarmError, DataTable, double>> parentTask, DateTime startTime, DateTime endTime)
        {
            var startExecTime = DateTime.Now;

            // Works on a copy so the view's own filter is never changed by the added time
            // conditions.
            var filterCopyTask = Filter.Copy(TaskQueue);
            yield return filterCopyTask;
            var keyFilter = filterCopyTask.Prop1;

            // Start by converting any existing row filter to a string
            var rowFilters = keyFilter.RowFiltersAsString ?? string.Empty;

            // Second load whatever the index field is
            if (!_isValid)
            {
                parentTask.Prop1 = new Tuple<AlarmError, DataTable, double>(AlarmError.ConnectionError, null, double.NaN);
                yield break;
            }

            var indexFieldName = DataAccessFilterEngineHelper.AlarmFieldToName(_indexFieldName);

            if (startTime != DateTime.MinValue)
            {
                // Times are written as fractional seconds since 1970-01-01, so 1970-01-01 00:01:30
                // becomes 90.
                var startTimeAppendage = startTime.Subtract(Epoch).TotalSeconds.ToString(CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(startTimeAppendage))
                {
                    // Let's add the start time condition to the string row filters
                    var startRowFilterCondition = string.Format("{0}{1}{2}", indexFieldName, ">=", startTimeAppendage);
                    // Conditions are joined with semicolons after any existing row filters.
                    rowFilters = string.IsNullOrEmpty(rowFilters) ? startRowFilterCondition : string.Join(";", rowFilters, startRowFilterCondition);
                }
            }
            if (endTime != DateTime.MaxValue)
            {
                var endTimeAppendage = endTime.Subtract(Epoch).TotalSeconds.ToString(CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(endTimeAppendage))
                {
                    // Let's add the end time condition to the string row filters
                    var endRowFilterCondition = string.Format("{0}{1}{2}", indexFieldName, "<", endTimeAppendage);
                    // The end condition is exclusive, matching the index query, so consecutive
                    // chunks don't return duplicate rows.
                    rowFilters = string.IsNullOrEmpty(rowFilters) ? endRowFilterCondition : string.Join(";", rowFilters, endRowFilterCondition);
                }
            }


            // Has to be lazy otherwise everything explodes because we are creating and updating a filter at the same time
            var args = FilterModifiedEventArgs.CreateBuilder(keyFilter)
                .MaxRows(-1)
                .RowFilters(rowFilters).Args;

            var updateProperties = keyFilter.UpdateProperties(args);
            yield return updateProperties;

            if (!_isValid)
            {
                parentTask.Prop1 = new Tuple<AlarmError, DataTable, double>(AlarmError.ConnectionError, null, double.NaN);
                yield break;
            }

            var keyQuery = string.Empty;
            if (GenerateQuery(keyFilter, out keyQuery))
            {
                // Now query it all in one key query
                var defaultFilterType = keyFilter != null ? keyFilter.Type : FilterType.Historic;
                var keyTable = DataAccessCacheHelper.CreateCacheTable(defaultFilterType);
                    var queryTask = Connector.QueryManager.ExecuteQueries(new List<Tuple<string, DataTable>>
                        {
                            new Tuple<string, DataTable>(keyQuery, keyTable)
                        });
                    if (queryTask == null)
                    {
                        parentTask.Prop1 = new Tuple<AlarmError, DataTable, double>(AlarmError.ConnectionError, null, double.NaN);
                        yield break;
                    }
                    yield return queryTask;

                    // The timing includes the filter copy and update as well as the query. This is
                    // what drives tuning of the next maximum.
                    var queryExecDurationForLogging = (DateTime.Now - startExecTime).TotalMilliseconds;
                    if (!_isValid || !queryTask.Prop1)
                    {
                        parentTask.Prop1 = new Tuple<AlarmError, DataTable, double>(AlarmError.ConnectionError, null, queryExecDurationForLogging);
                        yield break;
                    }

                    QueryBuilder.FormatTable(keyTable);
                    parentTask.Prop1 = new Tuple<AlarmError, DataTable, double>(AlarmError.None, keyTable, queryExecDurationForLogging);
            }
            else
            {
                // A NaN duration tells the caller that nothing was timed.
                parentTask.Prop1 = new Tuple<AlarmError, DataTable, double>(AlarmError.QueryBuilding, null, double.NaN);
            }
        }

        private bool GenerateQuery(IAlarmFilter filter, out string query)
        {
            var success = true;

            query = string.Empty;

            // A query is produced only for filters that target this cluster. Otherwise the caller
            // gets a query-building error.
            if (IsClusterTargeted(filter))
            {
                query = QueryBuilder.GenerateQuery(filter, ClusterName, _connector.AlarmTagCache.QueryBuilderLocalizedDictionary, _extraConstraints);
            }
            else
            {
                success = false;
            }

            return success;
        }

        private IEnumerable<Tuple<DateTime, DateTime>> SplitTimePeriod(DateTime startTime, DateTime endTime, TimeSpan fragmentSize)
        {
            // If the time interval is unreasonable, bail
            if (startTime >= endTime)
            {
                // An empty or reversed range still yields one fragment, so the caller runs exactly
                // one query.
                yield return Tuple.Create(startTime, endTime);

                yield break;
            }

            var fragmentStartTime = startTime;

            while (fragmentStartTime < endTime)
            {
                // Guards the addition so that adding a 30-day fragment near DateTime.MaxValue
                // cannot overflow.
                var fragmentEndTime = fragmentStartTime < DateTime.MaxValue - fragmentSize ? fragmentStartTime + fragmentSize : DateTime.MaxValue;

                if (fragmentEndTime > endTime)
                {
                    fragmentEndTime = endTime;
                }

                yield return Tuple.Create(fragmentStartTime, fragmentEndTime);

                fragmentStartTime = fragmentEndTime;
            }
        }
        #endregion

        #endregion
    }
}
