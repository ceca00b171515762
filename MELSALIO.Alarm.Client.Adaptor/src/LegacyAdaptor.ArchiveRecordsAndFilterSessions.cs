/*
 * Bridges handle-based alarm calls onto the alarm model. Each public method takes short view,
 * session or command handles, finds the matching model object and turns the request into an ITask
 * that is enqueued rather than awaited. Results come back through callbacks registered on
 * m_callbackTaskQueue, which recover the caller's context from dictionaries keyed by the task,
 * such as m_commands and m_getTagByRecordNumberTasks. Filter edit sessions are created
 * asynchronously, can be tied to destroy-on conditions, and are committed in chains so that
 * dependant sessions take the parent's complete filter. Named alarm filters live in a
 * case-insensitive dictionary created on first use.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using MELTALIX.ManagedUtilCommon;
    using JaldeMex.Alarm.Client.Connection.Manager;
    using JaldeMex.Alarm.Client.Model;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using JaldeMex.AlmCommon;

    public partial class LegacyAdaptor : IDisposable
    {
        /// <summary>
        /// Applies the given field values to the current row of the alarm view
        /// </summary>
        public short SetFieldValues(short viewHandle, SortedDictionary<int, string> fieldValues, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::SetFieldValues"),
                FormatHelper.Create(" viewHandle={0}", viewHandle));
            // Only views that expose IBrowseResults can be edited; a null view or any other kind
            // yields 274, the same code every failure in this method returns.
            IBrowseResults browseResults = GetView(viewHandle) as IBrowseResults;
            if (browseResults == null)
            {
                return 274;
            }

            // Edits apply to the view's current row; its Cluster and InvariantRecordId address
            // every task built below.
            AlarmData row = GetCurrentRow(viewHandle);

            // Seeds the seconds part of the activation time with the row's existing OffTime, so a
            // key 3 value given alone only supplies milliseconds. When key 2 arrives without key
            // 3, a "0" key 3 is added to the caller's own dictionary so the activation time is
            // still set, and the caller sees that added entry afterwards.
            uint offtime = row.OffTime;

            // DateTime
            if (fieldValues.ContainsKey(2) && (!fieldValues.ContainsKey(3)))
            {
                // If user is sending us just a date then ensure the call still works
                fieldValues.Add(3, "0");
            }

            // DateTime
            if (fieldValues.ContainsKey(4) && (!fieldValues.ContainsKey(5)))
            {
                // If user is sending us just a date then ensure the call still works
                fieldValues.Add(5, "0");
            }

            // Tasks are only collected here and committed together at the end, so an early error
            // return never reaches Commit and none of them are applied.
            List<ITask> tasks = new List<ITask>();
            // Holds the most recently parsed number; it means seconds since the epoch for keys 0
            // and 2 and milliseconds for key 3.
            uint ontimeSecsEpoch = 0;

            // SortedDictionary enumerates keys in ascending order, so key 2 is always parsed into
            // offtime before key 3 combines it with its milliseconds.
            foreach (KeyValuePair<int, string> pair in fieldValues)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::SetFieldValues"),
                    FormatHelper.Create(" Field={0} Value='{1}'", pair.Key.ToString(), pair.Value));
                try
                {
                    // Key 1 carries comment text, so it is the only key not parsed as a number.
                    if (pair.Key != 1)
                    {
                        // int.Parse throws FormatException for text that is not an integer and
                        // OverflowException for text outside the signed 32-bit range; both are
                        // caught below.
                        ontimeSecsEpoch = (uint)int.Parse(pair.Value);
                    }
                    if (pair.Key == 2)
                    {
                        // Key 2's value becomes the base seconds for the key 3 activation time.
                        offtime = ontimeSecsEpoch;
                    }
                }
                catch (FormatException ex)
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmClientAdaptor"),
                        FormattedMethodName("LegacyAdaptor::SetFieldValues"),
                        FormatHelper.Create(" FormatException: Field={0} Value='{1}' Message='{2}'", pair.Key.ToString(), pair.Value, ex.Message));
                    GC.KeepAlive(this);

                    // A non-numeric value aborts the whole call with 274, discarding tasks
                    // gathered for earlier keys.
                    return 274;
                }
                catch (OverflowException oex)
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmClientAdaptor"),
                        FormattedMethodName("LegacyAdaptor::SetFieldValues"),
                        FormatHelper.Create(" OverflowException: Field={0} Value='{1}', Message='{2}'", pair.Key.ToString(), pair.Value, oex.Message));
                    GC.KeepAlive(this);

                    // An out-of-range value aborts the same way, with nothing committed.
                    return 274;
                }

                // The Unix epoch in UTC; every numeric value is an offset from it.
                DateTime converted_d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                switch (pair.Key)
                {
                    case 0:
                        // Key 0 sets the deactivation time straight from its seconds, e.g. "60"
                        // gives the epoch plus one minute.
                        tasks.Add(browseResults.SetTime(row.Cluster, row.InvariantRecordId, converted_d.AddSeconds(ontimeSecsEpoch), TimeType.DEACTIVATION));
                        break;
                    case 1:
                        // We are only supporting one comment
                        tasks.Add(browseResults.AddComment(row.Cluster, row.InvariantRecordId, pair.Value));
                        break;
                    case 2:
                        // Key 2 adds no task of its own; its value was already stored in offtime
                        // for key 3.
                        break;
                    case 3:
                        // Example: key 2 = "1000" and key 3 = "250" give the epoch plus 1000
                        // seconds plus 250 milliseconds, that is 16 minutes 40.250 seconds after
                        // the epoch, set as the ACTIVATION time.
                        DateTime dtOntime = converted_d.AddSeconds(offtime).AddMilliseconds(ontimeSecsEpoch);
                        tasks.Add(browseResults.SetTime(row.Cluster, row.InvariantRecordId, dtOntime, TimeType.ACTIVATION));
                        break;
                    default:
                        // Any key outside 0 to 3 is logged and ends the call with 274; tasks
                        // gathered so far are not committed.
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmClientAdaptor"),
                            FormattedMethodName("LegacyAdaptor::SetFieldValues"),
                            FormatHelper.Create("Unknown field type: {0}", pair.Key));
                        GC.KeepAlive(this);
                        return 274;
                }
            }

            // All edits are bundled into one committed task that is enqueued, not awaited, so the
            // 0 returned means the edits were queued rather than applied. An empty dictionary
            // commits nothing and still returns 0.
            if (tasks.Count > 0)
            {
                browseResults.Commit(tasks).Enqueue();
            }
            // KeepAlive keeps this adaptor reachable up to this point, so it cannot be collected
            // while the call is still using its members.
            GC.KeepAlive(this);

            return 0;
        }

        /// <summary>
        /// Starts an archive command for the given cluster
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Archive(string sVolumePath, string cluster, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::Archive"),
                FormatHelper.Create(" VolumePath={0} Cluster={1}", sVolumePath, cluster));

            ITask task;
            CommandStatus status = CommandStatus.Failed;

            // The filter passes only the cluster as a criterion; it is built even when no archive
            // command could be created.
            IArchiveCommand archiveCommand = m_alarmModel.CreateArchiveCommand(m_userSession);
            string dummy = "";
            var filter = m_alarmModel.CreateFilter(FilterType.Query, dummy, null, null, cluster, -1, dummy, null);

            if (null != archiveCommand)
            {
                // A null volume path selects the default archive object; any other path is
                // archived through the user archive object.
                if (sVolumePath == null)
                {
                    task = archiveCommand.Archive("TorlerenArchiveObject", null, filter);
                }
                else
                {
                    task = archiveCommand.Archive("TorlerenUserArchiveObject", sVolumePath, filter);
                }

                if (task != null)
                {
                    // Keying the task to hCommandCode lets CommandCallBack map the finished task
                    // back to the caller's command code.
                    m_commands.Add(task, hCommandCode);
                    // The callback is attached before Enqueue, so it is in place by the time the
                    // task can run.
                    task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                    task.Enqueue();
                    // Success only means the command was queued; its outcome arrives later through
                    // CommandCallBack.
                    status = CommandStatus.Success;
                }
            }
            GC.KeepAlive(this);
            // Returns false when either the archive command or its task could not be created.
            return (status == CommandStatus.Success);
        }

        /// <summary>
        /// Starts a mount command for the given volume and cluster
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Mount(string sVolumePath, string cluster, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::Mount"),
                FormatHelper.Create(" VolumePath={0} Cluster={1}", sVolumePath, cluster));

            ITask task;
            CommandStatus status = CommandStatus.Failed;

            IArchiveCommand archiveCommand = m_alarmModel.CreateArchiveCommand(m_userSession);
            string dummy = "";
            var filter = m_alarmModel.CreateFilter(FilterType.Query, dummy, null, null, cluster, -1, dummy, null);

            if (null != archiveCommand)
            {
                // Mount uses the same object name that Dismount later passes.
                task = archiveCommand.Mount("TorlerenMountObject", sVolumePath, filter);
                if (task != null)
                {
                    // Same bookkeeping as Archive: the task is keyed to hCommandCode so
                    // CommandCallBack can report it.
                    m_commands.Add(task, hCommandCode);
                    task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                    task.Enqueue();
                    status = CommandStatus.Success;
                }
            }
            GC.KeepAlive(this);
            return (status == CommandStatus.Success);
        }

        /// <summary>
        /// Starts a dismount command for the given cluster
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Dismount(string cluster, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::Dismount"),
                FormatHelper.Create(" Cluster={0}", cluster));

            ITask task;
            CommandStatus status = CommandStatus.Failed;

            IArchiveCommand archiveCommand = m_alarmModel.CreateArchiveCommand(m_userSession);
            string dummy = "";
            var filter = m_alarmModel.CreateFilter(FilterType.Query, dummy, null, null, cluster, -1, dummy, null);

            if (null != archiveCommand)
            {
                // No volume path is passed; only the filter built from the cluster goes with the
                // request.
                task = archiveCommand.Dismount("TorlerenMountObject", filter);
                if (task != null)
                {
                    // As with Archive and Mount, true returned below only means the task was
                    // queued.
                    m_commands.Add(task, hCommandCode);
                    task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                    task.Enqueue();
                    status = CommandStatus.Success;
                }
            }
            GC.KeepAlive(this);
            return (status == CommandStatus.Success);
        }

        /// <summary>
        /// GetNextRecordNumber() by tag, for Torleren native IAlarmClient_Proxy POCO
        /// </summary>
        public ITask<GetNextRecordNumberArgs> GetNextRecordNumberByTag(int currentRecord,
                                                                       string tag,
                                                                       string name,
                                                                       string description,
                                                                       string cluster,
                                                                       short cicode)
        {
            // Construct the filter
            var filters = new List<string>();
            // Each non-blank argument becomes a quoted equality clause; null, empty or
            // whitespace-only arguments add nothing.
            if (!string.IsNullOrWhiteSpace(tag))
            {
                filters.Add("TAG" + "=\"" + tag + "\"");
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                filters.Add("NAME" + "=\"" + name + "\"");
            }
            if (!string.IsNullOrWhiteSpace(description))
            {
                filters.Add("DESCRIPTION" + "=\"" + description + "\"");
            }

            // Clauses are joined with ';', e.g. tag "Pump1" and description "Hot" give
            // TAG="Pump1";DESCRIPTION="Hot"; when all three are blank an empty query string is
            // passed.
            var task =  GetNextRecordNumber(currentRecord, FilterType.Query, String.Join(";", filters.ToArray()), cluster, cicode);
            GC.KeepAlive(this);
            return task;
        }

        /// <summary>
        /// GetNextRecordNumber() by query, for Torleren native IAlarmClient_Proxy POCO
        /// </summary>
        public ITask<GetNextRecordNumberArgs> GetNextRecordNumberQuery(int currentRecord,
                                                                       List<int> categories,
                                                                       List<int> priorities,
                                                                       List<int> areas,
                                                                       AlarmDisplayType type,
                                                                       string cluster,
                                                                       short cicode)
        {
            // The display type decides which filter type the record lookup uses.
            var filterType = DisplayTypeToFilterType(type);

            // Construct the filter
            var filters = new List<string>();

            // A null list adds no clause, while an empty list is still passed to
            // ListToFilterString.
            if (categories != null)
            {
                filters.Add(ListToFilterString("CATEGORY", categories));
            }
            if (priorities != null)
            {
                filters.Add(ListToFilterString("PRIORITY", priorities));
            }
            if (areas != null)
            {
                filters.Add(ListToFilterString("AREA", areas));
            }

            // Clauses keep the order CATEGORY, PRIORITY, AREA and are joined with ';' as in the
            // tag lookup.
            var task = GetNextRecordNumber(currentRecord, filterType, String.Join(";", filters.ToArray()), cluster, cicode);
            GC.KeepAlive(this);
            return task;
        }


        /// <summary>
        /// Requests the tag of the given record number; the result is delivered through a callback
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetTagByRecordNumber(int rec, string sCluster, object vars)
        {
            // Without a user session there is nothing to ask, so the request fails at once.
            if (null == m_userSession)
            {
                return false;
            }
            var task = m_userSession.GetTagByRecordNumber(rec, sCluster);
            if (task != null)
            {
                // vars is stored keyed by the task so GetTagByRecordNumberCallback can hand it
                // back with the tag; returning true only means the request was queued.
                m_getTagByRecordNumberTasks.Add(task, vars);
                task.Completed.Register(m_callbackTaskQueue, GetTagByRecordNumberCallback, true);
                task.Enqueue();
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Workhorse function that results in an async alarm task being sent to the 
        /// connection manager. Please see the AddFilterSession() overload for 
        /// arguments.
        /// </summary>
        private CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, IAlarmFilter filter, int size, 
                                                         short cicodeHandle, short viewHandle, 
                                                         Tuple<short, short> conditionToDestroy)
        {
            // A null filter means the view or named filter behind the request was not found.
            if (null != filter)
            {
                // args carries the parent args, cicode handle and destroy condition through the
                // async task to AddFilterSessionCallback. It is returned at once, before the
                // session exists, so it can be passed as parentCreateArgs to later calls.
                var args = new CreateFilterSessionArgs(parentCreateArgs, cicodeHandle, conditionToDestroy);
                var task = filter.CreateRowFilterSession(TaskQueue, size, args);
                // The view handle is recorded on Prop1 before Enqueue so it is present when the
                // callback runs.
                task.Prop1.AlarmModelViewHandle = viewHandle;
                task.Completed.Register(m_callbackTaskQueue, AddFilterSessionCallback, true);
                task.Enqueue();
                GC.KeepAlive(this);
                return args;
            }
            // The waiting cicode caller is released here, since no callback will ever run for this
            // request.
            UnblockCicode(cicodeHandle, -1, 0, false);
            // Someone else has the power to delete the filter, so it's perfectly valid for it not to be present
            LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::AddFilterSession"),
                FormatHelper.Create(" Filter cannot be created because the alarm view or its filter could not be found."));
            GC.KeepAlive(this);
            // null tells the caller that no session was requested.
            return null;
        }

        /// <summary>
        /// AlarmClient_Proxy compatible implementation of Torleren's internal
        /// CtAPI function AddFilterSession().
        /// The "cicodeHandle" of a cicode function that wants to be notified programmatically
        /// when a callback is raised that inherits the filter session - Similar to the 
        /// behaviour in library 'AlarmServer' as callbacks work at the session or page
        /// level, and our query handle is potenitally every single alarm, so we started
        /// from scratch and delivered as much functionality as possible.
        /// </summary>
        public CreateFilterSessionArgs AddFilterSession(short viewHandle, int size, short cicodeHandle, Tuple<short, short> conditionToDestroy)
        {
            // A missing view yields a null filter, which takes the release-and-return-null path.
            var view = GetView(viewHandle);
            var filter = view != null ? view.Filter : null;
            GC.KeepAlive(this);
            return AddFilterSession(null, filter, size, cicodeHandle, viewHandle, conditionToDestroy);
        }

        public CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, short viewHandle, int size, short cicodeHandle, Tuple<short, short> conditionToDestroy)
        {
            // Same as the overload above, but the new session's args chain to parentCreateArgs.
            var view = GetView(viewHandle);
            var filter = view != null ? view.Filter : null;
            GC.KeepAlive(this);
            return AddFilterSession(parentCreateArgs, filter, size, cicodeHandle, viewHandle, conditionToDestroy);
        }

        public CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, string filterName, int size, short cicodeHandle, short viewHandle, Tuple<short, short> conditionToDestroy)
        {
            // Finds the filter by name instead of through a view; viewHandle is only recorded on
            // the session.
            return AddFilterSession(parentCreateArgs, NamedAlarmFilterFind(filterName), size, cicodeHandle, viewHandle, conditionToDestroy);
        }

        public void AlarmFilterEditSessionDestroyOn(short sessionHandle, Tuple<short,short> condition)
        {
            // -1 stands for no session and is ignored.
            if (-1 != sessionHandle)
            {
                // If condition is null then the caller is cicode which doesn't support destroy on the cicode is deleted
                if (null != condition)
                {
                    // Ensure our dictionary has all valid conditions as the keys
                    if (!m_alarmFilterSessionsDestroyOnCondition.ContainsKey(condition))
                    {
                        // Each condition maps to a set of session handles, so registering the same
                        // handle twice has no further effect; OnInternalEventObserved reads this
                        // map to remove the sessions.
                        m_alarmFilterSessionsDestroyOnCondition.Add(condition, new HashSet<short>());
                    }
                    m_alarmFilterSessionsDestroyOnCondition[condition].Add(sessionHandle);
                }
            }
            GC.KeepAlive(this);
        }

        public IRowFilterSession GetFilterSession(short handle)
        {
            // Sessions are stored under int keys, so the short handle is widened before lookup.
            var result = m_filterSessions.Find((int)handle);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Note whilst this calls two calls can set a filter in the model (directly and through the model)
        /// To keep our filter clean we chain the filter edits together such that calls issued through
        /// the model (say from cicode) are chained to the one that came from the implicit session filter edit session.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool CommitFilterEditSession(CommitFilterArgs parentCommitArgs, short hSession, short hCicode)
        {
            // The session is looked up through Instance rather than this, so the table held by
            // that adaptor is used.
            var inst = Instance;
            var session = inst.m_filterSessions.Find((int)hSession);
            GC.KeepAlive(inst);

            if (null != session)
            {
                // Only do this if somebody is listening otherwise we are wasting our time filling Balls objects
                if (m_alarmViewEditComitted.HasRegisteredCallbacks)
                {
                    // Listeners get the session's view handle before the builder is checked, so
                    // they are notified even when the commit below returns false.
                    m_alarmViewEditComitted.EnqueueCallbackTasks(session.AlarmModelViewHandle);
                }
                var builder = session.Builder;
                if (null != builder)
                {
                    // The new args chain to parentCommitArgs, linking commits made through the
                    // model to the edit session that triggered them.
                    var args = new CommitFilterArgs(parentCommitArgs, hCicode);
                    var task = builder.CommitFilter(args);
                    if (null != task)
                    {
                        IRowFilterBrowser browser = session.Browser;
                        if (browser != null)
                        {
                            List<short> dependants = null;
                            // Sessions registered as dependants of hSession take this session's
                            // complete filter as their partial filter and are then committed
                            // recursively.
                            if (m_editSessionDependantHandles.TryGetValue(hSession, out dependants))
                            {
                                var filterString = browser.CompleteFilter;
                                foreach (var dependant in dependants)
                                {
                                    var adaptor = Instance;
                                    IRowFilterSession dependentSession = adaptor.m_filterSessions.Find(dependant);
                                    GC.KeepAlive(adaptor);
                                    IRowFilterBuilder fb = dependentSession != null ? dependentSession.Builder : null;
                                    if (fb != null)
                                    {
                                        fb.SetPartialFilter(filterString);
                                    }
                                    // Dependants are committed with no parent args and -1, so no
                                    // cicode callback is registered for them, and they finish
                                    // queuing before this session's own task is enqueued.
                                    CommitFilterEditSession(null, dependant, -1);
                                }
                            }
                        }
                        // -1 means no cicode caller is waiting, so no completion callback is
                        // registered.
                        if (hCicode != -1)
                        {
                            task.Completed.Register(m_callbackTaskQueue, CommitFilterEditSessionCallback, true);
                        }
                        task.Enqueue();
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }
            // Returns false when the session, its builder or the commit task is missing.
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool CommitFilterEditSession(short hSession, short hCicode)
        {
            // Entry point for callers that have no parent commit to chain to.
            return CommitFilterEditSession(null, hSession, hCicode);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasRowFilter(short hnd)
        {
            var filter = GetFilter(hnd);
            var filterString = filter != null ? filter.RowFiltersAsString : null;
            // A missing filter or a null or empty RowFiltersAsString gives false; any non-empty
            // string gives true.
            var bResult = (null == filterString || 0 == filterString.Length) ? 0 : 1;
            GC.KeepAlive(this);
            return 0 != bResult;
        }

        /// <summary>
        /// Event is raised from the alarm control / browser when it observed any alarm events being
        /// matchedd. This function allows us to execute logic (like destroy when alarm condition has been 
        /// observed)
        /// </summary>
        public void OnInternalEventObserved(Tuple<short, short> condition)
        {
            if (null != condition)
            {
                // orphaned records whether a named filter or filter session is bound to the
                // condition; browse sessions are checked separately below.
                bool orphaned = false;
                List<string> namedAlarmFilters = null;
                List<string> namedAlarmFiltersDestroyOnConditionCopy = null;
                List<short> orphans = null;
                List<int> alarmBrowseSessionsDestroyOnConditionCopy = null;

                var sFilters = m_namedAlarmFiltersDestroyOnCondition;
                if ((null != sFilters) && sFilters.TryGetValue(condition, out namedAlarmFilters))
                {
                    // Each match is copied into a new list so the loops below run over snapshots,
                    // unaffected if the destroy calls change the stored collections.
                    namedAlarmFiltersDestroyOnConditionCopy = new List<string>(namedAlarmFilters);
                    orphaned = true;
                }

                var afSessions = m_alarmFilterSessionsDestroyOnCondition;
                if ((null != afSessions) && afSessions.TryGetValue(condition, out HashSet<short> filterSessions))
                {
                    orphans = new List<short>(filterSessions);
                    orphaned = true;
                }

                // The early return happens only when the condition matches none of the three maps;
                // a condition found only among browse sessions leaves orphaned false but still
                // takes this branch and continues.
                var absessions = m_alarmBrowseSessionsDestroyOnCondition;
                if ((null != absessions) && absessions.TryGetValue(condition, out HashSet<int> browseSessions))
                {
                    alarmBrowseSessionsDestroyOnConditionCopy = new List<int>(browseSessions);
                }
                else if (!orphaned)
                {
                    GC.KeepAlive(this);
                    return;
                }

                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::OnInternalEventObserved"),
                    FormatHelper.Create(" condition=({0},{1})", condition.Item1, condition.Item2));

                if (namedAlarmFiltersDestroyOnConditionCopy != null)
                {
                    foreach (var namedAlarmFilter in namedAlarmFiltersDestroyOnConditionCopy)
                    {
                        NamedAlarmFilterDestroy(namedAlarmFilter, -1);
                    }
                    // The condition's entry is dropped once its named filters are destroyed, so a
                    // repeat of the same event finds none.
                    m_namedAlarmFiltersDestroyOnCondition.Remove(condition);
                }

                if (orphans != null)
                {
                    foreach (var orphanedFilter in orphans)
                    {
                        // Removes each session handle registered through
                        // AlarmFilterEditSessionDestroyOn.
                        RemoveFilterSession(orphanedFilter);
                    }
                }

                if (alarmBrowseSessionsDestroyOnConditionCopy != null)
                {
                    foreach (var orphanedSession in alarmBrowseSessionsDestroyOnConditionCopy)
                    {
                        // Closes each browse session bound to the condition; the condition's entry
                        // is removed after the loop.
                        CloseAlarmBrowseSessionCallback(orphanedSession);
                    }
                    m_alarmBrowseSessionsDestroyOnCondition.Remove(condition);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets called when cluster is changed in order to clear alarm count
        /// </summary>
        public void OnClusterChanged()
        {
            AlarmCountFlush();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool NamedAlarmFilterCreate(string alarmFilterName)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::NamedAlarmFilterCreate"),
                FormatHelper.Create(" alarmFilterName={0} exists={1}", alarmFilterName ?? "<null>", NamedAlarmFilterExists(alarmFilterName)));

            // A null name or one that already exists returns false and leaves any existing filter
            // untouched.
            if (alarmFilterName != null && false == NamedAlarmFilterExists(alarmFilterName))
            {
                // The new filter has Unknown type and empty criteria; if creation fails, false is
                // returned and nothing is registered.
                var filter = AlarmCreateFilter(FilterType.Unknown, string.Empty, string.Empty, null, null, true);
                if (null == filter)
                {
                    return false;
                }

                if (null == m_namedAlarmFilters)
                {
                    // Created on first use; names compare case-insensitively under the invariant
                    // culture, so "Plant" and "PLANT" refer to the same filter.
                    m_namedAlarmFilters = new Dictionary<string, IAlarmFilter>(StringComparer.InvariantCultureIgnoreCase);
                }
                // Stores the filter under the caller's name; true means it is now registered.
                m_namedAlarmFilters[alarmFilterName] = filter;
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }
    }
}
