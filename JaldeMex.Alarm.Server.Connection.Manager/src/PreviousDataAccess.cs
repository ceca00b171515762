/*
 * Fetches one previous alarm record from the server connector and exposes it as a single AlarmRow.
 * A DataAccessFilterEngine holds the current filter: it is set in the constructor and again after
 * each SetFilter. A refresh reads the record number and record time from it to ask the connector
 * for the previous record. The returned object array is copied into a new row shaped by the
 * PreviousAlarm cache table and tagged with the connector's cluster name. Every refresh path ends
 * with exactly one OnDataReady refresh for that cluster: with ReadyType None before the request is
 * made, and InitialData after.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;


namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class PreviousDataAccess : BaseDataAccess
    {
        /// <summary>
        /// Captured once at construction and stamped on every row and data-ready call.
        /// </summary>
        private readonly string _clusterName;
        private readonly IDataAccessFilterEngine _filterEngine = new DataAccessFilterEngine();
        /// <summary>
        /// A single table supplies the schema for all rows. NewRow creates a row with the table's
        /// columns but does not add it to the table.
        /// </summary>
        private readonly DataTable _dataTable = DataAccessCacheHelper.CreateCacheTable(FilterType.PreviousAlarm);

        public PreviousDataAccess(ITaskQueue taskQueue, IServerConnector connector, IAlarmFilter filter, int handle)
            : base(taskQueue, connector, filter, handle)
        {
            _clusterName = connector.ClusterName;
            _filterEngine.TrySetFilter(Filter, true);
        }

        protected override IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("PreviousDataAccess.Refresh"), LoggedInternals());

            var ready = DataReadyType.None;
            // Without a valid state, connector or filter, a None refresh is raised and Data is
            // left unchanged.
            if (!_isValid || Connector == null || Filter == null)
            {
                OnDataReady(true, null, null, ready, new[] { _clusterName });
                yield break;
            }

            State = AlarmViewState.Retrieving;
            // Retrieve the previous alarm record
            var recno = _filterEngine.GetRecNo();
            var recTime = _filterEngine.GetRecordTime();
            var getPreviousAlarmRecordTask = Connector.GetPreviousAlarmRecord(recno, recTime);
            // A null request also raises a None refresh without touching Data.
            if (getPreviousAlarmRecordTask == null)
            {
                OnDataReady(true, null, null, ready, new[] { _clusterName });
                yield break;
            }

            // Data is cleared only once a request exists, so a request that fails afterwards
            // reports InitialData with an empty Data.
            Data.Clear();
            ready = DataReadyType.InitialData;

            yield return getPreviousAlarmRecordTask;
            if (!_isValid || getPreviousAlarmRecordTask.Prop1 == null)
            {
                OnDataReady(true, null, null, ready, new[] { _clusterName });
                yield break;
            }

            var row = getPreviousAlarmRecordTask.Prop1;
            // Data holds at most this one row after a refresh.
            Data.Add(PopulateAlarmRow(row));
            OnDataReady(true, null, null, ready, new[] { _clusterName });
        }

        protected override IEnumerator<ITask> SetFilterTask(IterativeTask parentTask, IAlarmFilter filter, int cookie)
        {
            IAlarmFilter copiedFilter = null;
            // A null filter is passed to the base as null. A failed copy, or a Release during the
            // copy, ends the call without changing the filter.
            if (filter != null)
            {
                var filterCopyTask = filter.Copy(TaskQueue);
                yield return filterCopyTask;
                copiedFilter = filterCopyTask.Prop1;
                if (!_isValid || copiedFilter == null)
                {
                    yield break;
                }
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("PreviousDataAccess.SetFilter"), LoggedInternals(),
                FormatHelper.Create(" filter=({0}:{1})", copiedFilter != null ? copiedFilter.Type : FilterType.Unknown, copiedFilter != null ? copiedFilter.RowFiltersAsString : "<null>"));
            if (!_isValid)
            {
                yield break;
            }

            // NOTE: call common setfilter implementation on the base class
            yield return new IterativeTask(TaskQueue, t => base.SetFilterTask(parentTask, copiedFilter, cookie));

            if (!_isValid)
            {
                yield break;
            }

            // The engine is re-read from Filter after the base step, so the next refresh uses the
            // new record number and time.
            _filterEngine.TrySetFilter(Filter, true);
        }

        #region data

        /// <summary>
        /// The array must have at least 10 elements. Elements 1 and 7 are unboxed to DateTime,
        /// which throws if they hold null or another type. Elements 0 to 9 map in order to the
        /// record id, record time, sequence number, comment number, message, numeric state, record
        /// number, receipt time, classification and state description.
        /// </summary>
        private IAlarmRow PopulateAlarmRow(object[] objects)
        {
            var row = _dataTable.NewRow();
            row["CLUSTER"] = _clusterName;
            row["RECORDID"] = objects[0];
            row["RECORDTIME"] = (DateTime)objects[1];
            row["SEQNO"] = objects[2];
            row["COMMENTNO"] = objects[3];
            row["MESSAGE"] = objects[4];
            row["STATENUMERIC"] = objects[5];
            row["RECNO"] = objects[6];
            row["RECEIPTTIME"] = (DateTime)objects[7];
            row["CLASSIFICATION"] = objects[8];
            row["STATEDESC"] = objects[9];

            return new AlarmRow(row);
        }

        #endregion
    }
}
