/*
 * Keeps a client-side filtered view over several alarm tag caches, and reports it to subscribers
 * as subscription change events carrying updated rows, removed rows and an available-record count.
 * A refresh queries every cache whose priority matches the filter engine. It then rebuilds the set
 * of record numbers that passed filtering and raises one Refresh event. Later cache updates and
 * data errors arrive through handlers registered on the task queue, and incremental updates keep
 * that record set in step. Release unregisters these handlers and turns every later task or
 * handler into a no-op.
 */
using Torleren.Platform.Tasks;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Alarm.Server.Model.Interfaces;
using System;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Wraps a remote subscription object on the client-side, as a filtered subscription.
    /// </summary>
    internal class FilteredSubscriptionProxy : BaseSubscription
    {
        #region - Member Variables -

        /// <summary>
        /// Holds the active filter and its priority; refresh passes it to each cache query, and
        /// incremental updates call its FilterRows directly.
        /// </summary>
        private readonly IDataAccessFilterEngine _filterEngine;
        private readonly IEnumerable<IFilteredAlarmTagCache> _tagCaches;
        /// <summary>
        /// Built from the equipment string; incoming update rows are split by it before the filter
        /// engine sees them.
        /// </summary>
        private readonly IAlarmRowPrefilter _prefilter;
        private readonly bool _isDataAccess;

        // The IDs of all the rows available prior to applying filtering
        private readonly ISet<int> _availableRecords = new HashSet<int>();

        #endregion

        #region - Public Methods -

        #region - Public Methods -

        /// <summary>
        /// Class Constructor.
        /// </summary>
        /// <param name="filter">Alarm filter to initialise the subscription with.</param>
        /// <param name="filterEngine">Data access filter engine used to filter unsubscribed data</param>
        /// <param name="taskQueue">The task queues</param>
        /// <param name="tagCaches">Subscriptions receive data from all of these</param>
        /// <param name="handle">The handle of the query</param>
        /// <param name="isDataAccess">True if we are using DataAccess</param>
        /// <param name="equipment">Equipment to filter alarms to include only those related to these equipment</param>
        internal FilteredSubscriptionProxy(IAlarmFilter filter, IDataAccessFilterEngine filterEngine, ITaskQueue taskQueue, IEnumerable<IFilteredAlarmTagCache> tagCaches, string equipment, int handle, bool isDataAccess)
            : base(taskQueue, handle)
        {
            _isDataAccess = isDataAccess;
            _tagCaches = tagCaches;
            // Handlers are bound to TaskQueue, so cache events are processed on the same queue as
            // the refresh and release tasks that read and clear the shared record set.
            foreach (var tagCache in _tagCaches)
            {
                tagCache.DataError.Register(TaskQueue, DataErrorHandler);
                tagCache.CacheUpdated.Register(TaskQueue, AlarmTagCacheUpdatedHandler);
            }
            _filterEngine = filterEngine;
            // TrySetFilter runs only when the engine does not already hold an equal filter; any
            // result other than NoError makes construction fail.
            var filterError = _filterEngine.Filter == filter ? AlarmError.NoError : _filterEngine.TrySetFilter(filter, _isDataAccess);
            if (filterError != AlarmError.NoError)
            {
                throw new ArgumentException("Tried to construct FilteredSubscriptionProxy with an invalid filter");
            }
            _prefilter = AlarmRowPrefilter.Create(equipment);
        }
        #endregion
        #endregion

        #region - BaseSubscription Overrides -

        protected override IEnumerator<ITask> RefreshTasks(ITask task)
        {
            if (!_isValid)
            {
                yield break;
            }

            // The set is rebuilt from scratch because the loop below only adds to it with
            // UnionWith.
            _availableRecords.Clear();

            IEnumerable<IAlarmRow> queryResult = Enumerable.Empty<IAlarmRow>();
            // Construct a default event so that we can report failures to the calling object when they occur
            var failedArgs = new SubscriptionEventArgs
            {
                NotifyType = SubscriptionEventNotifyType.ResetCache,
                SourceType = SubscriptionEventSourceType.Full,
                UpdatedEvents = new List<IAlarmRow>(),
                RemovedEvents = new List<IAlarmRow>(),
                AvailableRecordsCount = 0
            };


            # region - Read Raw Cache and assemble full event list -

            foreach (var tagCache in _tagCaches)
            {
                // A cache is queried when its priority equals the engine's, or for every cache
                // when the engine covers BothClass.
                if(tagCache.Priority == _filterEngine.Priority || _filterEngine.Priority == PriorityType.BothClass)
                {
                    var queryTask = tagCache.Query(_filterEngine, _prefilter, _isDataAccess);
                    // Execution pauses here until the cache query completes; release or
                    // cancellation in the meantime ends the refresh without raising anything.
                    yield return queryTask;

                    if (!_isValid || task.IsCanceled)
                    {
                        yield break;
                    }

                    // A missing result from any single cache discards rows already gathered from
                    // earlier caches and reports a ResetCache with a zero count instead.
                    if (queryTask.Prop1 == null)
                    {
                        OnSubscriptionChanged(failedArgs);
                        yield break;
                    }

                    if (queryTask.Prop1.QueryResult == null)
                    {
                        OnSubscriptionChanged(failedArgs);
                        yield break;
                    }

                    // Results are chained lazily with Concat, so rows are only enumerated when a
                    // subscriber reads UpdatedEvents.
                    queryResult = queryResult.Concat(queryTask.Prop1.QueryResult);
                    _availableRecords.UnionWith(queryTask.Prop1.AvailableRecords);
                }
            }

          
            #endregion

            // The count is the size of the union, so a record number reported by two caches is
            // counted once.
            var eventArgs = new SubscriptionEventArgs
            {
                NotifyType = SubscriptionEventNotifyType.Refresh,
                UpdatedEvents = queryResult.AsEnumerable(),
                RemovedEvents = new List<IAlarmRow>(),
                SourceType = SubscriptionEventSourceType.Partial,
                AvailableRecordsCount = _availableRecords.Count
            };
            OnSubscriptionChanged(eventArgs);
        }

        protected override IEnumerator<ITask> SetFilterTasks(ITask<AlarmError> task, IAlarmFilter filter)
        {
            if (!_isValid)
            {
                yield break;
            }

            // The filter error is returned through the task's result rather than thrown, unlike
            // the constructor.
            task.Prop1 = _filterEngine.TrySetFilter(filter, _isDataAccess);
        }

        protected override IEnumerator<ITask> ReleaseTasks(ITask task)
        {
            // Clearing the flag first makes a second release do nothing, and stops handlers
            // already queued from raising events.
            if (_isValid)
            {
                _isValid = false;

                foreach (var tagCache in _tagCaches)
                {
                    tagCache.DataError.Unregister(DataErrorHandler);
                    tagCache.CacheUpdated.Unregister(AlarmTagCacheUpdatedHandler);
                }
            }
            yield break;
        }

        #endregion

        #region - Private Methods -

        /// <summary>
        /// Turns a raw cache update into a filtered delta, keeping _availableRecords equal to the
        /// record numbers currently passing the filter, and raises the result with the new count.
        /// </summary>
        void SubscriptionChangedHandler(SubscriptionEventArgs args)
        {
            if (!_isValid)
            {
                return;
            }

            // Refresh notifications are not processed here
            if (args.NotifyType == SubscriptionEventNotifyType.Refresh)
            {
                return;
            }

            var removedEvents = new List<IAlarmRow>();

            if (args.RemovedEvents != null)
            {
                // Clean up the available records registry
                foreach (var row in args.RemovedEvents)
                {
                    // Only removals of rows this view currently counts are forwarded; others never
                    // reached the subscriber.
                    if (_availableRecords.Contains(row.RecNo))
                    {
                        removedEvents.Add(row);
                        _availableRecords.Remove(row.RecNo);
                    }
                }
            }

            IEnumerable<IAlarmRow> updatedEvents;
            // Rows to be updated (pre-filtered in some cases to optimise data transfer)
            List<IAlarmRow> matchedRows;
            // Rows which did not match the pre-filter
            IEnumerable<IAlarmRow> unmatchedRows = Enumerable.Empty<IAlarmRow>();
            if (_filterEngine != null)
            {
                // We are going to filter the rows

                ISet<int> availableRecords;
                if (_prefilter != null)
                {
                    // Execute any pre-filtering on the raw data
                    matchedRows = args.UpdatedEvents.Where(row => row.MatchesPreFilter(_prefilter)).ToList();
                    // Example: updates for records 2 and 3 where only 3 passes the prefilter give
                    // matched {3} and unmatched {2}.
                    unmatchedRows = args.UpdatedEvents.Except(matchedRows);
                }
                else
                {
                    matchedRows = args.UpdatedEvents.ToList();
                }

                // With no matched or removed rows, and no unmatched rows still counted in the
                // registry, nothing is raised.
                if (!matchedRows.Any() && !removedEvents.Any() && !unmatchedRows.Any(row => _availableRecords.Contains(row.RecNo)))
                {
                    // There are been an update event, but no updated of removed rows
                    // so there is nothing to do here.
                    return;
                }

                IEnumerable<IAlarmRow> removedRows;
                // The engine returns the rows to send as updates, rows it rejects, and the record
                // numbers that pass.
                _filterEngine.FilterRows(matchedRows, out updatedEvents, out removedRows, out availableRecords, true, _isDataAccess);

                // Continuing the example: registry {1,2}, engine passes {3}; record 2 is counted
                // but not passing, so it is reported removed, and the union below leaves {1,3}
                // with a count of 2.
                foreach (var row in removedRows.Concat(unmatchedRows))
                {
                    var recNo = row.RecNo;
                    if (_availableRecords.Contains(recNo))
                    {
                        if (!availableRecords.Contains(recNo))
                        {
                            removedEvents.Add(row);
                            _availableRecords.Remove(recNo);
                        }
                    }
                }

                _availableRecords.UnionWith(availableRecords);
            }
            else
            {
                updatedEvents = args.UpdatedEvents;
            }
            var eventArgs = new SubscriptionEventArgs
            {
                NotifyType = args.NotifyType,
                SourceType = args.SourceType,
                UpdatedEvents = updatedEvents,
                RemovedEvents = removedEvents,
                AvailableRecordsCount = _availableRecords.Count
            };

            OnSubscriptionChanged(eventArgs);
        }

        void DataErrorHandler(IDataErrorEventArgs args)
        {
            // Any error other than None makes subscribers drop their cache through a ResetCache
            // event with empty row lists; _availableRecords is left unchanged.
            if (_isValid && args != null && args.Error != DataErrorType.None)
            {
                var eventArgs = new SubscriptionEventArgs
                {
                    NotifyType = SubscriptionEventNotifyType.ResetCache,
                    UpdatedEvents = new List<IAlarmRow>(),
                    RemovedEvents = new List<IAlarmRow>()
                };
                OnSubscriptionChanged(eventArgs);
            }
        }

        void AlarmTagCacheUpdatedHandler(CacheUpdatedEventArgs args)
        {
            if (!_isValid)
            {
                return;
            }

            // Every cache change enters the filtering path as an Update notification, keeping the
            // source type from the cache.
            var eventArgs = new SubscriptionEventArgs
            {
                Sender = this,
                UpdatedEvents = args.NewRows,
                RemovedEvents = args.RemovedRows,
                NotifyType = SubscriptionEventNotifyType.Update,
                SourceType = args.SourceType
            };

            SubscriptionChangedHandler(eventArgs);
        }

        #endregion
    }
}
