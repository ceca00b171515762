using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Torleren.Platform.Logging;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// A separate set of data access methods from the old version so as not to interfere with that code base.
    /// </summary>
    /// <seealso cref="JaldeMex.Alarm.Server.Connection.Manager.BaseDataAccess" />
    /// <seealso cref="JaldeMex.AlmCommon.IOptimizable" />
    internal class DataAccess : BaseDataAccess, IOptimizable
    {
        /// <summary>
        /// The server connector.
        /// </summary>
        protected IServerConnector _connector;

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="DataAccess"/> class.
        /// </summary>
        /// <param name="taskQueue">The task queue.</param>
        /// <param name="connector">The connector.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="defaultLocaleId">The default locale id.</param>
        /// <param name="queryBuilder">The query builder.</param>
        /// <param name="handle">The handle.</param>
        internal DataAccess(Torleren.Platform.Tasks.ITaskQueue taskQueue, IServerConnector connector,
            JaldeMex.AlmCommon.IAlarmFilter filter, int defaultLocaleId, IDataAccessQueryBuilder queryBuilder, int handle)
            : base(taskQueue, connector, filter, handle)
        {
            QueryBuilder = queryBuilder;
            _connector = connector;
            // ClusterName must be set before GenerateQuery, because the query is built for this
            // cluster.
            ClusterName = connector.ClusterName;
            // ListOfAlarmObjectIds is still null here, so the first query carries no id limits.
            GenerateQuery();
        }

        #endregion

        #region Overridable Members

        /// <summary>
        /// Gets the name of the cluster.
        /// </summary>
        /// <value>
        /// The name of the cluster.
        /// </value>
        public virtual string ClusterName { get; private set; }

        /// <summary>
        /// Gets or sets the query.
        /// </summary>
        /// <value>
        /// The query.
        /// </value>
        protected string Query { get; set; }

        /// <summary>
        /// Gets the query builder.
        /// </summary>
        /// <value>
        /// The query builder.
        /// </value>
        protected IDataAccessQueryBuilder QueryBuilder { get; private set; }

        /// <summary>
        /// Gets or sets the list of alarm object ids.
        /// </summary>
        /// <value>
        /// The list of alarm object ids.
        /// </value>
        protected IReadOnlyCollection<IReadOnlyCollection<int>> ListOfAlarmObjectIds { get; set; }

        /// <summary>
        /// Constrains the alarm object ids.
        /// </summary>
        /// <param name="listOfAlarmObjectIds">A list of list of alarm object ids.</param>
        /// <returns></returns>
        public virtual ITask ConstrainAlarmObjectIds(IReadOnlyCollection<IReadOnlyCollection<int>> listOfAlarmObjectIds)
        {
            // The update runs on the task queue, so it is ordered with refresh and filter tasks
            // rather than racing them.
            return new Task(TaskQueue, t =>
            {
                // This is a reference comparison. Passing the same collection instance again skips
                // the rebuild, even if its contents have changed.
                if (listOfAlarmObjectIds != ListOfAlarmObjectIds)
                {
                    ListOfAlarmObjectIds = listOfAlarmObjectIds;
                    GenerateQuery();
                }
            });
        }

        /// <summary>
        /// Refreshes the tasks.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <returns></returns>
        protected override IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            // Logging
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("DataAccess.Refresh"),
                LoggedInternals());

            var ready = DataReadyType.Unknown;
            if (!_isValid)
            {
                // This runs before State is set to Refreshing. The override below forwards it only
                // if State is already Refreshing.
                OnDataReady(true, null, null, ready, new[] { ClusterName });
                yield break;
            }

            State = AlarmViewState.Refreshing;

            if (!string.IsNullOrEmpty(Query))
            {
                if (Connector == null)
                {
                    OnDataReady(true, null, null, ready, new[] { ClusterName });
                    yield break;
                }

                // A null filter falls back to the alarm-summary table layout.
                var filterType = Filter != null ? Filter.Type : FilterType.AlarmSummaries;
                // The cache table is disposed when this block ends, after its rows have been
                // wrapped into Data.
                using (var table = DataAccessCacheHelper.CreateCacheTable(filterType))
                {
                    var queries = new List<Tuple<string, DataTable>>();
                    queries.Add(new Tuple<string, DataTable>(Query, table));
                    var queryTask = Connector.QueryManager.ExecuteQueries(queries);
                    // A null task means the query could not be started, so the view is cleared
                    // rather than left with old rows.
                    if (queryTask == null)
                    {
                        ClearData(ready);
                        yield break;
                    }

                    yield return queryTask;

                    // Prop1 is read as the success flag of the query run. A failed run or an
                    // invalid view clears the data instead of showing partial rows.
                    if (!_isValid || !queryTask.Prop1)
                    {
                        ClearData(ready);
                        yield break;
                    }

                    // This is set only after a successful query, so early exits report Unknown.
                    ready = DataReadyType.FromServer;

                    //Formats values in table (eg, value Severity = 254 becomes "Acknowledged")
                    QueryBuilder.FormatTable(table);

                    // Update our base collection
                    Data.Clear();
                    // Data is rebuilt in full from this result. Rows missing from the new result
                    // are dropped.
                    foreach (DataRow r in table.Rows)
                    {
                        Data.Add(new AlarmRow(r));
                    }
                }

                OnDataReady(true, null, null, ready, new[] { ClusterName });
            }
            else
            {
                // An empty query still counts as a server result. The view is cleared and marked
                // FromServer rather than Unknown.
                ready = DataReadyType.FromServer;
                ClearData(ready);

                // Logging
                Logger.Write(string.Empty, "Query is empty", 0, TraceEventType.Warning, "AlarmServerComms");
            }
        }

        /// <summary>
        /// Generates the query.
        /// </summary>
        private void GenerateQuery()
        {
            // Query is cleared first. An untargeted filter then leaves it null, and a refresh
            // takes the empty-query branch, which clears the data.
            Query = null;

            if (IsClusterTargeted(Filter))
            {
                Query = QueryBuilder.GenerateQuery(Filter, ClusterName, _connector.AlarmTagCache.QueryBuilderLocalizedDictionary,
                    BuildConstraints());
            }
        }

        /// <summary>
        /// Sets the filter task.
        /// </summary>
        /// <param name="originalFilter">The original filter.</param>
        /// <param name="cookie">The cookie.</param>
        /// <returns></returns>
        protected override IEnumerator<ITask> SetFilterTask(IterativeTask parentTask, IAlarmFilter originalFilter, int cookie)
        {
            IAlarmFilter copiedFilter = null;
            if (originalFilter != null)
            {
                var filterCopyTask = originalFilter.Copy(TaskQueue);
                yield return filterCopyTask;

                copiedFilter = filterCopyTask.Prop1;
                // If the copy fails or the view became invalid during the wait, the method stops.
                // The filter and query stay unchanged.
                if (!_isValid || copiedFilter == null)
                {
                    yield break;
                }
            }

            // Logging
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("DataAccess.SetFilter"),
                LoggedInternals(),
                FormatHelper.Create(" filter=({0}:{1})", copiedFilter != null ? copiedFilter.Type : unchecked((FilterType)(-1)), copiedFilter != null ? copiedFilter.RowFiltersAsString : "<null>"));

            // Validity is checked again after every yield, because the view can be invalidated
            // while a task is pending.
            if (!_isValid)
            {
                yield break;
            }

            // The base filter is replaced before the query is regenerated, because GenerateQuery
            // reads Filter.
            yield return new IterativeTask(TaskQueue, t => base.SetFilterTask(parentTask, copiedFilter, cookie));

            if (!_isValid)
            {
                yield break;
            }

            GenerateQuery();
        }

        /// <summary>
        /// Determines whether the specified filter's rows include this view's cluster.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns></returns>
        internal bool IsClusterTargeted(IAlarmFilter filter)
        {
            int numRowsMatchingCluster = -1;
            // Filter being null means that none of the rows match the filter BADLY, so we'll pass it on to the engine so it can figure that out
            if (filter != null && filter.Keys != null && filter.Keys.Any())
            {
                // Keys are compared with the connector's cluster name. A count of 0 means the
                // filter names other clusters only, so this view is not targeted.
                numRowsMatchingCluster = filter.Keys.Where(key => key.Cluster == Connector.ClusterName).Count();
            }

            // The -1 start value covers a null filter, null keys or no keys. All of these count as
            // targeted, so the query still runs and the engine decides what matches.
            return numRowsMatchingCluster != 0;
        }

        /// <summary>
        /// Called when [data ready].
        /// </summary>
        /// <param name="isRefresh">if set to <c>true</c> [is refresh].</param>
        /// <param name="updatedEvents">The updated events.</param>
        /// <param name="removedEvents">The removed events.</param>
        /// <param name="ready">The ready.</param>
        /// <param name="dataReadyClusters">The data ready clusters.</param>
        protected override void OnDataReady(bool isRefresh, IEnumerable<IAlarmRow> updatedEvents, IEnumerable<IAlarmRow> removedEvents,
            DataReadyType ready, IEnumerable<string> dataReadyClusters, DateTime resultsStartTime, DateTime resultsEndTime)
        {
            // Only a call made while State is Refreshing is forwarded, and it moves State to
            // Refreshed. Later calls in the same cycle are dropped.
            if (State == AlarmViewState.Refreshing)
            {
                State = AlarmViewState.Refreshed;

                // Whatever clusters the caller passed, only this view's own cluster is reported.
                base.OnDataReady(isRefresh, updatedEvents, removedEvents, ready, new[] { ClusterName }, resultsStartTime,
                    resultsEndTime);
            }
        }

        /// <summary>
        /// Builds the constraints.
        /// </summary>
        /// <returns></returns>
        protected virtual string[] BuildConstraints()
        {
            // A null list means no limits at all. An outer list holding one empty inner list
            // instead excludes every row.
            if (ListOfAlarmObjectIds == null)
            {
                return Array.Empty<string>();
            }

            var constraints = new List<string>();
            foreach (var idList in ListOfAlarmObjectIds)
            {
                if (!idList.Any())
                {
                    // An empty id list must match no rows. "1 = 0" is always false, and it avoids
                    // an empty "IN ()" list.
                    constraints.Add("1 = 0");
                }
                else
                {
                    // We're going to cheat a little here, as we know that the AlarmObjectIds are consistent on a per-type basis already, and the query builder doesn't provide us with an easy mechanism
                    // to determine the table name of one of the results.  Since we only ever pass types which have these constraints to the query builder (which requires AlarmObjectIds), we can 
                    // just figure out what table we're working with by filter type alone.
                    var tableName = "CIAlarmObject";
                    // Filter types not listed here keep the CIAlarmObject table. Filter is read
                    // without a null check, so this path assumes a filter is set whenever id
                    // limits are given.
                    switch (Filter.Type)
                    {
                        case FilterType.RecentEvents:
                        case FilterType.AlarmHistory:
                        case FilterType.TodaysEvents:
                        case FilterType.YesterdaysEvents:
                        case FilterType.EventQuery:
                        case FilterType.ViewLocalEvents:
                            tableName = "CDBEventJournal";
                            break;
                        case FilterType.DisplayQuery:
                        case FilterType.NowQuery:
                        case FilterType.CDBAlarmSummaryQuery:
                            tableName = "CDBAlarmSummary";
                            break;
                    }
                    // Example: ids {3, 7} with a RecentEvents filter give "CDBEventJournal.Id IN
                    // (3,7)".
                    constraints.Add(tableName + ".Id IN (" + string.Join(",", idList) + ")");
                }
            }

            return constraints.ToArray();
        }

        #endregion
    }
}
