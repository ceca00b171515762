/*
 * Presents an archived alarm query as pages by first fetching only the key rows that match a
 * filter, then loading full rows for a requested page range in batches of keys. Initialize copies
 * the filter, builds a key filter ordered by the row type's primary keys, waits for one refreshed
 * DataReady event, keeps those rows in _keyRows and reports their count. Change slices _keyRows by
 * page and fetches details for each batch through a new data access that is released once its data
 * arrives. Delete sends one delete command per key and drops matching rows from _keyRows on
 * success. Release clears _isValid, which the iterators check after waiting, so work in flight
 * stops at its next check.
 */
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Diagnostics;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    class ArchiveKeyDetailsPagedDataAccess : BasePagedDataAccess
    {
        const string ClassName = "ArchiveKeyDetailsPagedDataAccess";

        /// <summary>
        /// Main queue: runs Initialize and Release, the data-ready waits and every registered
        /// callback.
        /// </summary>
        readonly ITaskQueue _taskQueue;

        readonly IServerConnector _serverConnector;

        /// <summary>
        /// Last page index covered by the latest Change; -1 until Change gets that far.
        /// </summary>
        int _lastPageIndex;

        int _pageSize;

        /// <summary>
        /// Change and Delete run on this queue, which wraps the main queue, instead of on the main
        /// queue itself.
        /// </summary>
        readonly ITaskQueue _sequentialCompletionTaskQueue;

        IAlarmFilter _originalFilter;

        /// <summary>
        /// Key rows from the first qualifying refresh in Initialize; Delete shrinks it and Release
        /// clears it to null.
        /// </summary>
        List<IAlarmRow> _keyRows;

        /// <summary>
        /// Row type of the filter copy; Change returns it as Prop2, and Delete only acts for
        /// AlarmView and AdvisoryView.
        /// </summary>
        FilterType _rowType;
        #region Public Members

        /// <summary>
        /// Both getters throw, so a caller that reads either event to subscribe fails at once.
        /// </summary>
        public override IRegisterTaskCallback<IDataErrorEventArgs> DataError { get { throw new NotSupportedException(); } }

        public override IRegisterTaskCallback<IPagedDataAccess> Connected { get { throw new NotSupportedException(); } }

        public override IRegisterTaskCallback<ChangeNotificationArgs> ChangeNotification { get; protected set; }

        public ArchiveKeyDetailsPagedDataAccess(ITaskQueue taskQueue, IServerConnector serverConnector, int handle) : base(handle)
        {
            _taskQueue = taskQueue;
            _serverConnector = serverConnector;
            _lastPageIndex = -1;
            // The wrapper queue's name joins the main queue's name, "_SEQ" and this instance's
            // hash code.
            _sequentialCompletionTaskQueue = new SequentialCompletionTaskQueue(taskQueue, taskQueue.Name + "_SEQ" + GetHashCode());
            ChangeNotification = new TaskEvent<ChangeNotificationArgs>();
        }

        public override ITask<long> Initialize(IAlarmFilter filter, int pageSize)
        {
            // InitializeTasks resumes after each task it yields completes; Prop1 ends as the
            // number of key rows held.
            return new IterativeTask<long>(_taskQueue, t => InitializeTasks(t, filter, pageSize));
        }

        public override ITask Release()
        {
            // Clearing _isValid here is what the running iterators test after each wait.
            return new Task(_taskQueue, t =>
            {
                _isValid = false;

                if (_keyRows != null)
                {
                    _keyRows.Clear();
                    _keyRows = null;
                }
            });
        }

        public override ITask<IList<IAlarmRow>, FilterType> Change(int startPage, int numberOfPages)
        {
            // Prop1 gets the detail rows for the pages and Prop2 the row type.
            return new IterativeTask<IList<IAlarmRow>, FilterType>(_sequentialCompletionTaskQueue, t => ChangeTasks(t, startPage, numberOfPages));
        }

        public override ITask<int> Delete(int startIndex, int count, string user, string address)
        {
            return new IterativeTask<int>(_sequentialCompletionTaskQueue, t => DeleteTasks(t, startIndex, count, user, address));
        }

        public override ITask<int> Delete(IList<IAlarmRow> rows, string user, string address)
        {
            // Prop1 counts rows removed from _keyRows, which can be less than the number passed if
            // some keys are not held.
            return new ForkJoinTask<int>(_sequentialCompletionTaskQueue, t => DeleteTasks(t, rows, user, address));
        }
        #endregion Public Members

        #region Not implemented

        /// <summary>
        /// SetTime and AddComment are not supported by this access and throw when called.
        /// </summary>
        public override ITask<CommandStatus, IConvertible> SetTime(string cluster, string recordId, DateTime value, TimeType type, string user, string address)
        {
            throw new NotSupportedException();
        }

        public override ITask<CommandStatus, IConvertible> AddComment(string cluster, string recordId, string value, string user, string address)
        {
            throw new NotSupportedException();
        }
        #endregion Not Implemented

        #region Private functions

        #region Initialize

        IEnumerator<ITask> InitializeTasks(IterativeTask<long> parentTask, IAlarmFilter originalfilter, int pageSize)
        {
            // Prop1 is zeroed first so every early exit below reports zero keys.
            _isValid = true;
            parentTask.Prop1 = 0;

            _pageSize = pageSize;
            // Stored even when null, in which case Change returns nothing.
            _originalFilter = originalfilter;

            if (originalfilter == null)
            {
                yield break;
            }

            // Working on a copy leaves the caller's filter unchanged.
            var filterCopyTask = originalfilter.Copy(_taskQueue);
            yield return filterCopyTask;
            IAlarmFilter filterCopy = filterCopyTask.Prop1;

            if(!_isValid || filterCopy == null)
            {
                yield break;
            }

            _rowType = filterCopy.Type;

            string rowFilters = filterCopy.RowFiltersAsString;
            // Primary key fields for the row type are mapped to names and joined with commas, so
            // two key fields give two names with one comma.
            string orderByKeys = string.Join(",", AlarmFilterConstants.PrimaryKeysByType[filterCopy.Type].Select(DataAccessFilterEngineHelper.AlarmFieldToName));

            // The per-request row limit comes from MaxKeysPerRequest.
            IAlarmFilter keyFilter = new AlarmFilter(_taskQueue, _rowType, rowFilters, orderByKeys, filterCopy.OrderbyKeysAsString, filterCopy.ClusterNamesAsString, _pageSize, MaxKeysPerRequest(filterCopy.MaxRows), filterCopy.AreaFilterAsString, filterCopy.CategoryFilterAsString);

            IDataAccess keys = null;

            ITask<IDataAccess> create = _serverConnector.CreateDataAccess(keyFilter);
            if (create != null)
            {
                yield return create;
                
                keys = create.Prop1;
                // If Release ran while the data access was being created, the new access is
                // released straight away.
                if(!_isValid)
                {
                    keys.Release().Enqueue();
                    yield break;
                }
            }

            // Reached when no creation task was returned or it produced no data access.
            if (keys == null)
            {
                yield break;
            }

            var optimizableDataAccess = keys as IOptimizable; 
            // Only optimizable accesses are split; a non-null Prop2 means object ids were
            // separated from the historic filter.
            if(optimizableDataAccess != null)
            {
                var splitTask = keyFilter.SplitToHistoricFilterAndObjectIds(_taskQueue, _serverConnector);
                yield return splitTask;
                if(splitTask.Prop2 != null)
                {
                    //Databases like the oracle one don't like a single row filter of in (value, value, value)
                    keyFilter = splitTask.Prop1;
                    yield return keys.SetFilter(keyFilter); //Depends on IDataAccess and not IOptimizable for historic filtering to happen
                    yield return optimizableDataAccess.ConstrainAlarmObjectIds(splitTask.Prop2);
                }          
            }

            //Request data doesn't return any useful information
            var dataReadyTask = new Task(_taskQueue, t =>
            {
                // The refresh is only started when this task runs; CompleteManually keeps the task
                // pending until the DataReady callback completes it.
                keys.Refresh().Enqueue();
                t.CompleteManually = true;
            });

            // Any DataReady event ends the wait, but rows are kept only from a refresh with
            // updated events while still valid, so a non-refresh event leaves the count at zero.
            TaskCallbackMethod<IDataReadyEventArgs> dataReadyCallback = args =>
            {
                if (_isValid && args != null && args.UpdatedEvents != null && args.IsRefresh && args.ReadyType != DataReadyType.None)
                {
                    // If key rows are already held from an earlier Initialize, they are kept and
                    // the count reflects them.
                    if (_keyRows == null)
                    {
                        Logger.Write(ClassName, "New key rows", 30, TraceEventType.Verbose, "AlarmServerComms");
                        _keyRows = args.UpdatedEvents.ToList();
                    }
                }

                dataReadyTask.Complete();
            };

            // Registering before yielding dataReadyTask means the handler exists before the
            // refresh it triggers can report.
            keys.DataReady.Register(_taskQueue, dataReadyCallback);
            yield return dataReadyTask;
            keys.DataReady.Unregister(dataReadyCallback);
            
            // The key access is released whether or not rows arrived.
            var releaseTask = keys.Release();
            if(releaseTask != null)
            {
                releaseTask.Enqueue();
            }

            if(_keyRows != null)
            {
                parentTask.Prop1 = _keyRows.Count;
            }
        }
        #endregion Initialize

        #region Change

        IEnumerator<ITask> ChangeTasks(IterativeTask<IList<IAlarmRow>, FilterType> parentTask, int startPage, int numberOfPages)
        {
            // A released instance, no stored filter, a negative start page or fewer than one page
            // all return no rows.
            if (!_isValid || _originalFilter == null || startPage < 0 || numberOfPages < 1)
            {
                yield break;
            }

            // The row type is set before any wait, so later early exits still report it.
            parentTask.Prop2 = _rowType;

            var copyTask = _originalFilter.Copy(_taskQueue);
            if (copyTask == null)
            {
                yield break;
            }

            yield return copyTask;

            if (!_isValid)
            {
                yield break;
            }

            IAlarmFilter filter = copyTask.Prop1;

            if (filter == null)
            {
                yield break;
            }

            // For startPage 2, numberOfPages 3 and page size 50 this is page 4, and the keys taken
            // below start at offset 100 with count 150.
            _lastPageIndex = (startPage + numberOfPages) - 1;

            //Get the keys that are required and load them into a filter.
            IList<IAlarmRow> keyRows = ExtractKeys(startPage * _pageSize, numberOfPages * _pageSize);

            if (keyRows == null || !keyRows.Any())
            {
                yield break;
            }

            const int batchSize = 150;
            // Ceiling division: 320 keys give (319 / 150) + 1 = 3 batches of 150, 150 and 20; 150
            // keys give one batch.
            int batches = ((keyRows.Count() - 1) / batchSize) + 1;

            // Each batch's rows are appended lazily and only materialized in the ToList at the
            // end.
            IEnumerable<IAlarmRow> records = new List<IAlarmRow>();

            for (int i = 0; i < batches; i++)
            {
                // The builder carries the row type, this batch's keys, null row filters and the
                // copy's own order-by keys.
                var args = FilterModifiedEventArgs.CreateBuilder(filter)
                                                  .TypeCheckDefault(_rowType)
                                                  .KeysCheckDefault(keyRows.Skip(i * batchSize).Take(batchSize))
                                                  .RowFilters(null)
                                                  .OrderbyKeysCheckDefault(filter.OrderbyKeysAsString)
                                                  .Args;

                // The same filter copy is updated again for each batch.
                var updateFilterTask = filter.UpdateProperties(args);
                if (updateFilterTask == null)
                {
                    yield break;
                }
                yield return updateFilterTask;

                if (!_isValid)
                {
                    yield break;
                }

                var daTask = _serverConnector.CreateDataAccess(filter);

                if (daTask == null)
                {
                    yield break;
                }

                yield return daTask;

                IDataAccess requestData = daTask.Prop1;

                if (requestData == null)
                {
                    yield break;
                }

                // If released during creation, the wait is skipped but the access is still
                // released below.
                if (_isValid)
                {
                    //Request data doesn't return any useful information
                    Task dataReadyTask = new Task(_taskQueue, t => {
                        requestData.Refresh().Enqueue();
                        t.CompleteManually = true;
                    });

                    // Only a valid refresh with updated events adds rows; any event completes the
                    // wait.
                    TaskCallbackMethod<IDataReadyEventArgs> callback = dataReadyArgs =>
                    {
                        if (_isValid && dataReadyArgs != null && dataReadyArgs.UpdatedEvents != null && dataReadyArgs.IsRefresh && dataReadyArgs.ReadyType != DataReadyType.None)
                        {
                            Logger.Write(ClassName, "DataReadyArgs: " + dataReadyArgs.ReadyType.ToString(), 30, TraceEventType.Verbose, "AlarmServerComms");
                            records = records.Concat(dataReadyArgs.UpdatedEvents); //can still contain duplicates if prop events and iterative table are hot data                            
                        }           
                        
                        dataReadyTask.Complete();
                    };

                    requestData.DataReady.Register(_taskQueue, callback);
                    yield return dataReadyTask;
                    requestData.DataReady.Unregister(callback);
                }

                // Each batch's access is released before the next batch starts.
                requestData.Release().Enqueue();
            }

            parentTask.Prop1 = records.ToList();
        }
        #endregion Change

        #region Delete

        IEnumerator<ITask> DeleteTasks(IterativeTask<int> parentTask, int startIndex, int count, string user, string address)
        {
            if (!_isValid || _keyRows == null)
            {
                yield break;
            }

            int start = startIndex;
            int end = _keyRows.Count;

            // A count of -1 means to the end: with 12 key rows, start 10 and count 5 give end 12
            // and two keys; count -1 also gives end 12.
            if(count != -1)
            {
                end = Math.Min(start + count, end);
            }

            end = Math.Min(end, _keyRows.Count);

            // If start is past the end, the count is negative and Take returns an empty list.
            IList<IAlarmRow> keysToDelete = ExtractKeys(start, end - start);

            // Reuses the row-based overload with the same parent task, so removed rows are counted
            // in this task's result.
            yield return new ForkJoinTask(_taskQueue, t => DeleteTasks(parentTask, keysToDelete, user, address));
        }

        IEnumerator<ITask> DeleteTasks(ITask<int> parentTask, IList<IAlarmRow> rowsToDelete, string user, string address)
        {
            var allowDelete = _rowType == FilterType.AlarmView || _rowType == FilterType.AdvisoryView;
            if (!_isValid || _keyRows == null)
            {
                yield break;
            }

            // For other row types nothing is deleted and no count is added.
            if(allowDelete)
            {
                if(rowsToDelete == null)
                {
                    yield break;
                }

                foreach(var key in rowsToDelete)
                {
                    // One wrapper task per key; CompleteManually holds it open until the server
                    // command completes.
                    yield return new Task<IAlarmRow>(key, _taskQueue, wrapperTask =>
                    {
                      wrapperTask.CompleteManually = true;
                        var deleteTask = _serverConnector.ExecuteCommand(new SimpleAlarmCommand(AlarmCommandType.DeleteAlarm) { RecordIds = new[] { wrapperTask.Prop1.InvariantRecordId }, User = user, Address = address });
                        deleteTask.Completed.Register(_taskQueue, t =>
                        {
                            if (deleteTask.Prop1 == CommandStatus.Success)
                            {
                                // RemoveAll drops every held row with that record id, so duplicate
                                // keys add more than one to the count.
                                int removed = _keyRows != null ? _keyRows.RemoveAll(r => r.InvariantRecordId == wrapperTask.Prop1.InvariantRecordId) : 0;
                                parentTask.Prop1 += removed;
                            }
                            wrapperTask.Complete();
                        }, removeAfterCall:true);
                        // The completion handler is registered before enqueueing, so it is in
                        // place before the command can finish.
                        deleteTask.Enqueue();
                    });
                }
            }
        }
        #endregion Delete

        #region Private Functions

        int MaxKeysPerRequest(int maxRows)
        {
            // Takes the smaller of the filter's row limit and the server's browse limit; a limit of
            // zero or less is unset.
            if (maxRows > 0 && _serverConnector.BrowseRowLimit > 0)
            {
                // A row limit of 500 and a browse limit of 1000 give 500.
                return Math.Min(maxRows, _serverConnector.BrowseRowLimit);
            }
            // Reached when either limit is unset: 0 and 1000 give 1000, and both at 0 give 0.
            return Math.Max(maxRows, _serverConnector.BrowseRowLimit);
        }

        IList<IAlarmRow> ExtractKeys(int offset, int count)
        {
            // Returns null when no key rows are held, which Change treats as no rows.
            if (_keyRows != null && _keyRows.Any())
            {
                return _keyRows.Skip(offset).Take(count).ToList();
            }

            return null;
        }
        #endregion Private Functions
        #endregion Private Functions
    }
}
