using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Paged data access for Daily Summary data
    /// </summary>
    internal class SummaryPagedDataAccess : HistoricPagedDataAccess
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SummaryPagedDataAccess"/> class.
        /// </summary>
        /// <param name="taskQueue">The task queue.</param>
        /// <param name="serverConnector">The server connector.</param>
        /// <param name="updateMode">The update mode.</param>
        /// <param name="insertPositions">The new row position.</param>
        /// <param name="handle">The unique handle for interacting with the paged object.</param>
        public SummaryPagedDataAccess(ITaskQueue taskQueue, IServerConnector serverConnector, CacheUpdateMode updateMode, CacheInsertPositions insertPositions, int handle)
            : base(taskQueue, serverConnector, updateMode, insertPositions, handle)
        {
        }

        /// <summary>
        /// Deletes the records according to the available filters.
        /// </summary>
        /// <param name="startIndex">The ordinal index of the first row being deleted.</param>
        /// <param name="count">The number of rows being deleted. Set this to -1 to delete all.</param>
        /// <param name="user">The user.</param>
        /// <param name="address">The address.</param>
        /// <returns>The number of rows deleted.</returns>
        public override ITask<int> Delete(int startIndex, int count, string user, string address)
        {
            // Runs on the sequential completion queue; the row count accumulates in this task's
            // Prop1 and is returned as the deleted count.
            return new IterativeTask<int>(_sequentialCompletionTaskQueue, t => DeleteTasks(t, startIndex, count, user, address));
        }

        /// <summary>
        /// Deletes the rows.
        /// </summary>
        /// <param name="rows">The rows to be deleted.</param>
        /// <param name="user">The user.</param>
        /// <param name="address">The address.</param>
        /// <returns>The number of rows deleted.</returns>
        public override ITask<int> Delete(IList<IAlarmRow> rows, string user, string address)
        {
            // Each row becomes a child task, and the parent's Prop1 counts only the deletes that
            // report Ok.
            return new ForkJoinTask<int>(_sequentialCompletionTaskQueue, t => DeleteTasks(t, rows, user, address));
        }


        private IEnumerator<ITask> DeleteTasks(IterativeTask<int> parentTask, int startIndex, int count, string user, string address)
        {
            if (!_isValid || _dataAccess == null)
            {
                yield break;
            }

            // A count of -1 means all rows, so paging asks for up to int.MaxValue rows from
            // startIndex.
            var countToPage = count == -1 ? int.MaxValue : count;
            var getRowsTask = GetRows(startIndex, countToPage);
            // If GetRows returns no task, nothing is deleted and the result stays at zero.
            if (getRowsTask == null)
            {
                yield break;
            }

            yield return getRowsTask;
            // The object can be invalidated while rows are being fetched; deleting from a stale
            // page is skipped.
            if (!_isValid)
            {
                yield break;
            }

            // Get the rows to be deleted
            var rowsToDelete = getRowsTask.Prop1.ToList();
            // Rows are copied to a list before the deletes start, so removing records cannot
            // change what is being enumerated.
            yield return new ForkJoinTask(_taskQueue, t => DeleteTasks(parentTask, rowsToDelete, user, address));
        }

        private IEnumerator<ITask> DeleteTasks(ITask<int> parentTask, IList<IAlarmRow> rowsToDelete, string user, string address)
        {
            if (!_isValid || _dataAccess == null)
            {
                yield break;
            }

            // A null list deletes nothing; an empty list logs zero records and yields no tasks.
            if (rowsToDelete == null)
            {
                yield break;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(20, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"),
            LoggingHelper.FormattedMethodName("SummaryPagedDataAccess.DeleteTasks"),
            FormatHelper.Create("Deleting {0} records", rowsToDelete.Count));

            foreach (var row in rowsToDelete)
            {
                // Wrap the row in a manual completion task so we can complete
                // it manually when the delete returns a status rather than whilst
                // the delete methods are called.
                yield return new Task<IAlarmRow>(row, _taskQueue, wrapperTask =>
                {
                    // Without manual completion the wrapper would finish as soon as the command
                    // was enqueued, before its status was known, and the parent could finish with
                    // a short count.
                    wrapperTask.CompleteManually = true;
                    var simpleAlarmCommand = new SimpleAlarmCommand(AlarmCommandType.Delete);
                    // One record per command, so a failure affects only that record and is logged
                    // with its id.
                    simpleAlarmCommand.RecordIds = new [] {wrapperTask.Prop1.InvariantRecordId};
                    simpleAlarmCommand.User = user;
                    simpleAlarmCommand.Address = address;
                    var deleteTask = _serverConnector.ExecuteCommand(simpleAlarmCommand);
                    deleteTask.Completed.Register(_taskQueue, t =>
                                {
                                    // Only an Ok status counts; any other status is logged and not
                                    // counted.
                                    if (deleteTask.Prop1 == CommandStatus.Ok)
                                    {
                                        // The increment runs in a completion callback on
                                        // _taskQueue, not on the thread that enqueued the delete.
                                        parentTask.Prop1++;
                                    }
                                    else
                                    {
                                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, System.Diagnostics.TraceEventType.Warning, "AlarmServerComms"),
                                            LoggingHelper.FormattedMethodName("SummaryPagedDataAccess.DeleteTasks"),
                                            FormatHelper.Create("Failed to delete {0}", wrapperTask.Prop1.InvariantRecordId));
                                    }

                                    // Completes the wrapper whether or not the delete succeeded,
                                    // so one failure cannot stall the parent task.
                                    wrapperTask.Complete();
                                }, true);

                    // The callback is registered before enqueueing, so a command that finishes at
                    // once is still seen.
                    deleteTask.Enqueue();
                });
            }
        }
    }
}
