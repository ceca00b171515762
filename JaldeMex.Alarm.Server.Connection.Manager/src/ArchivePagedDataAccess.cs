/*
 * Serves archived alarm rows page by page from a snapshot held in memory. Initialize copies the
 * caller's filter and builds a bounded filter from it. It then opens a temporary data access
 * through the server connector, refreshes it, waits for its first DataReady, reads part of the
 * table into _cachedRows and releases the temporary access. Change slices that list by page size.
 * Delete, SetTime and AddComment send commands to the server and, when one succeeds, remove or
 * edit the matching cached rows. _isValid is set by Initialize, cleared by Release and checked
 * again after each wait, so work still pending after Release ends without touching the cache.
 */
namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using AlmCommon;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// Implementation of a paged data access interface over archived alarm data.
    /// </summary>
    internal class ArchivePagedDataAccess : BasePagedDataAccess
    {
        /// <summary>
        /// Snapshot filled by Initialize, and null before that and after Release. Change, Delete,
        /// SetTime and AddComment return nothing while it is null, and delete callbacks remove
        /// entries from it.
        /// </summary>
        private List<IAlarmRow> _cachedRows;
        /// <summary>
        /// Row type taken from the filter copy in Initialize. Change returns it as Prop2, and the
        /// list Delete only sends commands when it is ArchivedAlarmOccurrence or ArchivedState.
        /// </summary>
        private FilterType _rowType;

        private readonly ITaskQueue _taskQueue;
        private readonly IServerConnector _serverConnector;

        private int _lastPageIndex;
        /// <summary>
        /// Rows per page, set by Initialize. Change turns page numbers into row offsets with it,
        /// and Initialize caps the filter's row count at it.
        /// </summary>
        private int _pageSize;

        /// <summary>
        /// Backing task queue for the sequential completion task queue, this is to allow data access 
        /// operations to be run concurrently but complete sequentially.
        /// </summary>
        private readonly ITaskQueue _sequentialCompletionTaskQueue;

        /// <summary>
        /// Kept so that each Change call can copy it again. While it is null, Change returns no
        /// rows.
        /// </summary>
        private IAlarmFilter _originalFilter;

        /// <inheritdoc />
        public override IRegisterTaskCallback<IDataErrorEventArgs> DataError
        {
            // The getter throws, so callers cannot subscribe to data errors from this class; the
            // same holds for Connected below.
            get { throw new NotSupportedException(); }
        }

        /// <inheritdoc />
        public override IRegisterTaskCallback<IPagedDataAccess> Connected
        {
            get { throw new NotSupportedException(); }
        }

        /// <inheritdoc />
        public override IRegisterTaskCallback<ChangeNotificationArgs> ChangeNotification { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ArchivePagedDataAccess"/> class.
        /// </summary>
        /// <param name="taskQueue">The task queue.</param>
        /// <param name="serverConnector">The server connector.</param>
        /// <param name="handle">Handle used to pull up the passed in data access from a predicated call</param>
        public ArchivePagedDataAccess(ITaskQueue taskQueue, IServerConnector serverConnector, int handle) : base(handle)
        {
            _taskQueue = taskQueue;
            _serverConnector = serverConnector;

            _lastPageIndex = -1;
            // The queue name is the base queue's name plus "_SEQ" plus this instance's hash code.
            _sequentialCompletionTaskQueue = new Server.Model.Interfaces.SequentialCompletionTaskQueue(taskQueue, taskQueue.Name + "_SEQ" + GetHashCode());
            ChangeNotification = new TaskEvent<ChangeNotificationArgs>();
        }

        /// <inheritdoc />
        public override ITask<long> Initialize(IAlarmFilter filter, int pageSize)
        {
            // The result's Prop1 is the number of rows cached, or 0 when nothing was loaded.
            return new IterativeTask<long>(_taskQueue, t => InitializeTasks(t, filter, pageSize));
        }

        /// <inheritdoc />
        public override ITask Release()
        {
            return new Task(_taskQueue, t =>
            {
                // Cleared before the cache is dropped, so an Initialize, Change, Delete, SetTime
                // or AddComment still in progress stops at its next validity check and does not
                // write into the cache.
                _isValid = false;

                if (_cachedRows != null)
                {
                    _cachedRows.Clear();
                    _cachedRows = null;
                }
            });
        }

        /// <inheritdoc />
        public override ITask<IList<IAlarmRow>, FilterType> Change(int startPage, int numberOfPages)
        {
            // Change runs on the sequential completion queue, as the delete and edit calls do,
            // while Initialize and Release run on the plain queue.
            return new IterativeTask<IList<IAlarmRow>, FilterType>(_sequentialCompletionTaskQueue, (t) => ChangeTasks(t, startPage, numberOfPages));
        }

        /// <inheritdoc />
        public override ITask<int> Delete(int startIndex, int count, string user, string address)
        {
            // The range overload first turns the index range into cached rows, then forks into the
            // list overload below.
            return new IterativeTask<int>(_sequentialCompletionTaskQueue, t => DeleteTasks(t, startIndex, count, user, address));
        }

        /// <inheritdoc />
        public override ITask<int> Delete(IList<IAlarmRow> rows, string user, string address)
        {
            // Every per-row task yielded by the list overload runs under this fork-join task.
            // Prop1 adds up the rows removed from the cache.
            return new ForkJoinTask<int>(_sequentialCompletionTaskQueue, t => DeleteTasks(t, rows, user, address));
        }

        /// <inheritdoc />
        public override ITask<CommandStatus, IConvertible> SetTime(string cluster, string recordId, DateTime value, TimeType type, string user, string address)
        {
            // Only the record id goes into the command; the cluster argument is not passed on.
            return new IterativeTask<CommandStatus, IConvertible>(_sequentialCompletionTaskQueue, t => SetTimeTasks(t, recordId, value, type, user, address));
        }

        /// <inheritdoc />
        public override ITask<CommandStatus, IConvertible> AddComment(string cluster, string recordId, string value, string user, string address)
        {
            return new IterativeTask<CommandStatus, IConvertible>(_sequentialCompletionTaskQueue, t => AddCommentTasks(t, recordId, value, user, address));
        }

        /// <summary>
        /// Initializes the specified page in the specified order
        /// </summary>
        /// <param name="parentTask">The parent task.</param>
        /// <param name="originalfilter">The original filter used to get data, it modified to this one to use.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <returns></returns>
        private IEnumerator<ITask> InitializeTasks(IterativeTask<long> parentTask, IAlarmFilter originalfilter, int pageSize)
        {
            // Setting _isValid here lets a released instance be initialized again. Prop1 starts at
            // 0, so every early exit reports zero rows.
            _isValid = true;
            parentTask.Prop1 = 0;
            _pageSize = pageSize;
            // The filter is stored before the null check, so a null filter leaves Change returning
            // no rows.
            _originalFilter = originalfilter; // store for subsequent Change() calls
            if (originalfilter == null)
            {
                yield break;
            }

            ITask<IAlarmFilter> filterCopyTask = originalfilter.Copy(_taskQueue);
            yield return filterCopyTask;
            IAlarmFilter filter = filterCopyTask.Prop1;
            // If Release ran while the copy was made, or the copy came back null, nothing is
            // loaded and the result stays 0.
            if (!_isValid || filter == null)
            {
                yield break;
            }

            _rowType = filter.Type;
            // For example, with MaxRows 0, a BrowseRowLimit of 500 and a page size of 100, the key
            // limit is 500 and filterMaxrows is Math.Min(100, 500) = 100.
            int maxKeysPerRequest = MaxKeysPerRequest(filter.MaxRows);
            int filterMaxrows = Math.Min(_pageSize, maxKeysPerRequest);
            IAlarmFilter accessFilter = new AlarmFilter(_taskQueue, _rowType, filter.RowFiltersAsString, filter.FieldNamesAsString, filter.OrderbyKeysAsString, filter.ClusterNamesAsString, filterMaxrows, maxKeysPerRequest, filter.AreaFilterAsString, filter.CategoryFilterAsString);

            // we don't wish to disrupt the cache so we do this whole process with a separate data access as archived data access has to be a refresh cache
            IDataAccess archivedDataAccess = null;

            // A null creation task leaves archivedDataAccess null, so the method ends below with
            // no rows.
            ITask<IDataAccess> create = _serverConnector.CreateDataAccess(accessFilter);
            if (create != null)
            {
                yield return create;
                archivedDataAccess = create.Prop1;
                if (!_isValid)
                {
                    // Release happened while the access was being created, so the new access is
                    // released at once rather than used.
                    archivedDataAccess.Release().Enqueue();
                    yield break;
                }
            }

            if (archivedDataAccess == null)
            {
                yield break;
            }

            // CompleteManually keeps this task pending after Refresh is queued, until the
            // DataReady callback calls Complete.
            Task dataReadyTask = new Task(_taskQueue, t =>
            {
                archivedDataAccess.Refresh().Enqueue();
                t.CompleteManually = true;
            });
            // Rows are taken only from a refresh event that carries events with a ReadyType other
            // than None, and only while the cache is empty. Complete is called in every case, even
            // for null args or after Release, so Initialize cannot wait forever on this event.
            TaskCallbackMethod<IDataReadyEventArgs> dataReadyCallback = args =>
            {
                if (_isValid && args != null)
                {
                    // if we haven't dodged the bullet there could be records to show
                    if (args.UpdatedEvents != null && args.IsRefresh && args.ReadyType != DataReadyType.None)
                    {
                        if (_cachedRows == null)
                        {
                            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                                LoggingHelper.FormattedMethodName("ArchivePagedDataAccess.InitializeTasks"),
                                FormatHelper.Create("Data access initialized. Page size = {0}, Available records = {1}", pageSize, args.AvailableRecords));

                            _cachedRows = args.UpdatedEvents.ToList();
                        }
                    }
                }

                dataReadyTask.Complete();
            };
            // The callback is registered before the task that queues Refresh is yielded, so the
            // first DataReady cannot arrive unobserved. It is unregistered once that task
            // completes.
            archivedDataAccess.DataReady.Register(_taskQueue, dataReadyCallback);
            yield return dataReadyTask;
            archivedDataAccess.DataReady.Unregister(dataReadyCallback);

            // Reads from row 0, up to the access filter's MaxRows rows, on the temporary access.
            ITask<IEnumerable<IAlarmRow>> initializeSnaphotTask = archivedDataAccess.GetPartOfTable(0, accessFilter.MaxRows);
            yield return initializeSnaphotTask;

            // dispose of the access
            ITask releaseTask = archivedDataAccess.Release();
            if (releaseTask != null)
            {
                releaseTask.Enqueue();
            }

            // check validity again
            if (!_isValid)
            {
                yield break;
            }

            IEnumerable<IAlarmRow> rows = initializeSnaphotTask.Prop1;
            if (rows != null)
            {
                // Replaces any rows stored by the DataReady callback. If the read returned null,
                // those earlier rows stay.
                _cachedRows = rows.Take(accessFilter.MaxRows).ToList();
            }

            // The count reported by Initialize is the final cache size.
            if (_cachedRows != null)
                parentTask.Prop1 = _cachedRows.Count;
        }

        private IEnumerator<ITask> ChangeTasks(IterativeTask<IList<IAlarmRow>, FilterType> parentTask, int startPage, int numberOfPages)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("ArchivePagedDataAccess.ChangeTasks"),
                FormatHelper.Create("Start page = {0}, number of pages = {1} (page size = {2})", startPage, numberOfPages, _pageSize));

            // A negative start page or fewer than one page ends the call with Prop1 unset.
            if (!_isValid || _originalFilter == null || startPage < 0 || numberOfPages < 1)
            {
                yield break;
            }

            // Prop2 is set before any wait, so even an empty result carries the row type.
            parentTask.Prop2 = _rowType;

            // Rows come from the cache, not from this copy. A null copy task, or a copy that comes
            // back null, ends the call with no rows.
            ITask<IAlarmFilter> copyTask = _originalFilter.Copy(_taskQueue);
            if (copyTask == null)
            {
                // can't use archives without the data access
                yield break;
            }

            yield return copyTask;

            // in case the data access was cancelled
            if (!_isValid)
            {
                yield break;
            }

            IAlarmFilter filter = copyTask.Prop1;
            if (filter == null)
            {
                yield break;
            }

            // For example, a start page of 2 with 3 pages stores 4.
            _lastPageIndex = startPage + numberOfPages - 1;

            // With a page size of 50, start page 2 and 3 pages, this asks for 150 rows from offset
            // 100, which is cached rows 100 to 249. A shorter cache yields fewer rows.
            IList<IAlarmRow> rows = ExtractRows(startPage*_pageSize, numberOfPages*_pageSize);
            // An empty slice or an empty cache leaves Prop1 unset instead of returning an empty
            // list.
            if (rows == null || !rows.Any())
            {
                yield break;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("ArchivePagedDataAccess.ChangeTasks"),
                FormatHelper.Create("Returning {0} rows", rows.Count));

            parentTask.Prop1 = rows;
        }

        /// <summary>
        /// Deletes the specified index from the cached set of rows we are server
        /// </summary>
        /// <param name="parentTask">The parent task.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="count">The count.</param>
        /// <param name="user">The user.</param>
        /// <param name="address">The address.</param>
        /// <returns></returns>
        private IEnumerator<ITask> DeleteTasks(IterativeTask<int> parentTask, int startIndex, int count, string user, string address)
        {
            if (!_isValid || _cachedRows == null)
            {
                yield break;
            }

            // A count of -1 means up to the end of the cache. With 40 cached rows and startIndex
            // 10, that extracts 30 rows; with count 5 it extracts rows 10 to 14.
            int start = startIndex;
            int max = _cachedRows.Count;
            if (count != -1)
            {
                max = Math.Min(start + count, max);
            }

            max = Math.Min(max, _cachedRows.Count);
            // ExtractRows returns null for an empty cache, and the list overload then stops
            // without deleting anything.
            IList<IAlarmRow> rowsToDelete = ExtractRows(start, max - start);

            // The same parent task is passed on, so each per-row removal adds to this delete's
            // Prop1.
            yield return new ForkJoinTask(_taskQueue, t => DeleteTasks(parentTask, rowsToDelete, user, address));
        }

        private IEnumerator<ITask> DeleteTasks(ITask<int> parentTask, IList<IAlarmRow> rowsToDelete, string user, string address)
        {
            // For any other row type, nothing is sent and the result stays 0.
            bool deleteArchived = _rowType == FilterType.ArchivedAlarmOccurrence || _rowType == FilterType.ArchivedState;
            if (_isValid && _cachedRows != null)
            {
                if (deleteArchived)
                {
                    if (rowsToDelete == null)
                    {
                        yield break;
                    }

                    LoggingHelper.WriteLog(LoggingConstraint.Create(20, TraceEventType.Information, "AlarmServerComms"),
                        LoggingHelper.FormattedMethodName("ArchivePagedDataAccess.DeleteTasks"),
                        FormatHelper.Create("Deleting {0} records", rowsToDelete.Count));

                    // Each row gets its own task. CompleteManually keeps that task open until the
                    // delete command reports back, so the fork-join result waits for every
                    // command.
                    foreach (IAlarmRow row in rowsToDelete)
                    {
                        // This can take ages, run all the removes simultaneously, but complete manually when we get the command status back
                        yield return new Task<IAlarmRow>(row, _taskQueue, wrapperTask =>
                        {
                            wrapperTask.CompleteManually = true;
                            SimpleAlarmCommand deleteCommand = new SimpleAlarmCommand(AlarmCommandType.Delete)
                            {
                                RecordIds = new[] { wrapperTask.Prop1.InvariantRecordId },
                                User = user,
                                Address = address,
                            };

                            // The callback is registered before the command is enqueued, so its
                            // completion cannot be missed.
                            ITask<CommandStatus, IConvertible> deleteTask = _serverConnector.ExecuteCommand(deleteCommand);
                            deleteTask.Completed.Register(_taskQueue, t =>
                            {
                                if (deleteTask.Prop1 == CommandStatus.Completed)
                                {
                                    // Every cached row with the same invariant id is removed.
                                    // After Release the cache is null and this counts 0.
                                    int numRowRemoved = _cachedRows != null ? _cachedRows.RemoveAll(r => r.InvariantRecordId == wrapperTask.Prop1.InvariantRecordId) : 0;
                                    parentTask.Prop1 += numRowRemoved;
                                }
                                else
                                {
                                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerComms"),
                                        LoggingHelper.FormattedMethodName("ArchivePagedDataAccess.DeleteTasks"),
                                        FormatHelper.Create("Failed to delete {0}", wrapperTask.Prop1.InvariantRecordId));
                                }

                                // The wrapper task completes whether or not the delete succeeded,
                                // so one failed row does not hold up the fork-join task.
                                wrapperTask.Complete();
                            }, true);

                            deleteTask.Enqueue();
                        });
                    }
                }
            }
        }

        private IEnumerator<ITask> SetTimeTasks(ITask<CommandStatus, IConvertible> parentTask, string recordId, DateTime value, TimeType type, string user, string address)
        {
            if (!_isValid || _cachedRows == null)
            {
                yield break;
            }

            SimpleAlarmCommand command = new SimpleAlarmCommand(AlarmCommandType.ChangeTime)
            {
                RecordIds = new [] { recordId },
                Time = new DateTimeOffset(value),
                AlarmTime = value,
                AlarmTimeType = type,
                User = user,
                Address = address,
            };

            ITask<CommandStatus, IConvertible> task = _serverConnector.ExecuteCommand(command);
            yield return task;

            // in case the data access was cancelled
            if (!_isValid)
            {
                yield break;
            }

            // Error is the default. It becomes Completed only when the server succeeds, the row is
            // found in the cache as an AlarmRow, and the type is Acknowledge, Clear or Raise. For
            // example, a server success on a row that is not cached still reports Error.
            parentTask.Prop1 = CommandStatus.Error;

            if (_cachedRows != null)
            {
                // update the cached value
                if (task.Prop1 == CommandStatus.Completed)
                {
                    // A cached row that is not an AlarmRow is treated as not found.
                    AlarmRow foundRow = _cachedRows.Find(r => r.InvariantRecordId == recordId) as AlarmRow;
                    if (foundRow != null)
                    {
                        switch (type)
                        {
                            case TimeType.Acknowledge:
                                foundRow.AckTime = value;
                                parentTask.Prop1 = CommandStatus.Completed;
                                break;
                            case TimeType.Clear:
                                foundRow.OffTime = value;
                                parentTask.Prop1 = CommandStatus.Completed;
                                break;
                            case TimeType.Raise:
                                foundRow.ActiveTime = value;
                                parentTask.Prop1 = CommandStatus.Completed;
                                break;
                        }
                    }
                }
            }

            // Success is logged as Information with category 20; any other result is logged as a
            // Warning with category 0.
            int logCategory = parentTask.Prop1 == CommandStatus.Completed ? 20 : 0;
            TraceEventType traceEventType = parentTask.Prop1 == CommandStatus.Completed ? TraceEventType.Information : TraceEventType.Warning;
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(logCategory, traceEventType, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("ArchivePagedDataAccess.SetTimeTasks"),
                FormatHelper.Create("Result {0}. Id = {1}, value = {2}, type = {3}, user = {4}, address = {5}", parentTask.Prop1, recordId, value.ToString("O"), type, user, address));
        }

        private IEnumerator<ITask> AddCommentTasks(ITask<CommandStatus, IConvertible> parentTask, string recordId, string value, string user, string address)
        {
            if (!_isValid || _cachedRows == null)
            {
                yield break;
            }

            SimpleAlarmCommand command = new SimpleAlarmCommand(AlarmCommandType.Annotate)
            {
                RecordIds = new[] { recordId },
                Comment = value,
                User = user,
                Address = address,
            };

            ITask<CommandStatus, IConvertible> task = _serverConnector.ExecuteCommand(command);
            yield return task;

            if (!_isValid)
            {
                yield break;
            }

            // As in SetTimeTasks, the call reports Completed only if the server succeeds and the
            // row is found in the cache as an AlarmRow.
            parentTask.Prop1 = CommandStatus.Error;

            if (_cachedRows != null)
            {
                if (task.Prop1 == CommandStatus.Completed)
                {
                    AlarmRow foundRow = _cachedRows.Find(r => r.InvariantRecordId == recordId) as AlarmRow;
                    if (foundRow != null)
                    {
                        foundRow.Comment = value;
                        parentTask.Prop1 = CommandStatus.Completed;
                    }
                }
            }

            int logCategory = parentTask.Prop1 == CommandStatus.Completed ? 20 : 0;
            TraceEventType traceEventType = parentTask.Prop1 == CommandStatus.Completed ? TraceEventType.Information : TraceEventType.Warning;
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(logCategory, traceEventType, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("ArchivePagedDataAccess.AddCommentTasks"),
                FormatHelper.Create("Result {0}. Id = {1}, value = {2}, user = {3}, address = {4}", parentTask.Prop1, recordId, value, user, address));
        }

        /// <summary>
        /// Uses the filter's MaxRows if it is positive, otherwise the connector's BrowseRowLimit if
        /// that is positive, otherwise int.MaxValue. For example, MaxRows 0 with a limit of 0 gives
        /// int.MaxValue.
        /// </summary>
        private int MaxKeysPerRequest(int maxRows)
        {
            if (maxRows > 0)
            {
                return maxRows;
            }

            // we are trying to establish max rows per request, so use the limit of the browse block
            if (_serverConnector.BrowseRowLimit > 0)
            {
                return _serverConnector.BrowseRowLimit;
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Returns null for a null or empty cache. Otherwise it returns a new list of up to count
        /// rows from offset, which is empty when offset is past the end.
        /// </summary>
        private IList<IAlarmRow> ExtractRows(int offset, int count)
        {
            if (_cachedRows != null && _cachedRows.Any())
            {
                return _cachedRows.Skip(offset).Take(count).ToList();
            }

            return null;
        }
    }
}
