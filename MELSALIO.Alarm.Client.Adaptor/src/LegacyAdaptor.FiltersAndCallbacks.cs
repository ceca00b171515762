/*
 * Builds alarm filter strings, issues alarm commands and filter-session work against the user's
 * session, and turns the completion of that asynchronous work into adaptor events. Each outgoing
 * task is recorded in a dictionary keyed by the task (m_commands, m_getTagByRecordNumberTasks,
 * m_blockedCicodeTasks) together with the caller's cicode handle. The completion callbacks run on
 * m_callbackTaskQueue, look that handle up, remove the entry, and enqueue an event such as
 * m_commandCompleted or m_blockedCicodeCompleted, but only if that event has subscribers. Most
 * callbacks do nothing once m_isValid is false. User sessions are created on first request and
 * cached per user in m_userSessions.
 */
using Torleren.PelnoVik.User;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using MELTALIX.ManagedUtilCommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace JaldeMex.Alarm.Client.Adaptor
{
    public partial class LegacyAdaptor : IDisposable
    {
        /// <summary>
        /// Joins the list into an OR expression on the PRIORITY field, e.g. [3, 5] gives "PRIORITY
        /// = 3 OR PRIORITY = 5". A null or empty list gives an empty string. The cluster argument
        /// is only logged.
        /// </summary>
        string CreatePriorityFilter(string cluster, List<int> priorityList)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::CreatePriorityFilter")
            , FormatHelper.Create(" cluster={0} priorityList={1}", (null != cluster) ? cluster : "<nullptr>", (null != priorityList) ? priorityList.ToString() : "nullptr"));
            string result = string.Empty;
            if (null != priorityList && 0 != priorityList.Count)
            {
                // The first term is written before the loop, so only the later terms get an " OR "
                // prefix and the string never starts or ends with an operator.
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("{0} = {1}", "PRIORITY", priorityList[0]);
                int i = 1;
                // A one-element list skips the loop and yields the single term, e.g. [7] gives
                // "PRIORITY = 7".
                if (1 < priorityList.Count)
                {
                    do
                    {
                        builder.AppendFormat(" {0} ", "OR");
                        builder.AppendFormat("{0} = {1}", "PRIORITY", priorityList[i]);
                        i++;
                    }
                    while (i < priorityList.Count);
                }
                result = builder.ToString();
            }
            // GC.KeepAlive keeps this adaptor reachable until this point of the method; the same
            // call closes most methods here.
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Same algorithm as CreatePriorityFilter but on the CATEGORY field, e.g. [2, 9] gives
        /// "CATEGORY = 2 OR CATEGORY = 9". A null or empty list gives an empty string.
        /// </summary>
        string CreateCategoryFilter(string cluster, List<int> categoryList)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::CreateCategoryFilter")
            , FormatHelper.Create(" cluster={0} categoryList={1}", (null != cluster) ? cluster : "<nullptr>", (null != categoryList) ? categoryList.ToString() : "nullptr"));
            string result = string.Empty;
            if (null != categoryList && 0 != categoryList.Count)
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("{0} = {1}", "CATEGORY", categoryList[0]);
                int i = 1;
                if (1 < categoryList.Count)
                {
                    do
                    {
                        builder.AppendFormat(" {0} ", "OR");
                        builder.AppendFormat("{0} = {1}", "CATEGORY", categoryList[i]);
                        i++;
                    }
                    while (i < categoryList.Count);
                }
                result = builder.ToString();
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Negative handles return null without a lookup; otherwise the result is whatever
        /// m_alarmFilters.Find returns for the handle.
        /// </summary>
        IAlarmFilter GetFilter(short handle)
        {
            IAlarmFilter result = null;
            if (0 <= handle)
            {
                result = m_alarmFilters.Find(handle);
            }
            GC.KeepAlive(this);
            return result;
        }

        IAlarmView GetView(short handle)
        {
            IAlarmView result = null;
            if (0 <= handle)
            {
                // The field is read once into a local, so the null check and the Find call use the
                // same manager instance.
                HandleManager<IAlarmView> alarmViews = m_alarmViews;
                if (null != alarmViews)
                {
                    result = alarmViews.Find(handle);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Runs one alarm command over every alarm matched by filterStr on the cluster. Returns
        /// true only when a task was created, recorded and enqueued. The actual outcome arrives
        /// later through CommandCallBack, keyed by the cicode handle.
        /// </summary>
        bool CommandByFilter(AlarmCommandType type, string cluster, string filterStr, short cicode, int arg1, string arg2)
        {
            bool result = false;
            // Without a session no command or filter can be created, so the call is logged and
            // refused.
            if (null == m_userSession)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::CommandByFilter")
                , FormatHelper.Create("Attempted to {0} alarm(s) on cluster {1} before session fully created", type.ToString(), cluster));
            }
            else
            {
                IAlarmCommand command = m_alarmModel.CreateCommand(m_userSession, true);
                string defaultUserAreaFilterString = GetDefaultUserAreaFilterString();
                // The filter is read-only and is also restricted by the default user area filter
                // string.
                IAlarmFilter filter = m_alarmModel.CreateFilter(FilterType.O_RDONLY, filterStr, null, null, cluster, -1, defaultUserAreaFilterString, null);
                // A filter that could not be created or reports an error stops the command, and
                // the call returns false.
                if (filter != null && filter.ErrorStatus == AlarmError.ERR_NONE)
                {
                    if (null != command)
                    {
                        ITask task = null;
                        // A command type with no case below leaves task null, so the method
                        // returns false without logging anything.
                        switch (type)
                        {
                            case AlarmCommandType.ALM_COMMAND_ACKNOWLEDGE:
                                {
                                    task = command.Acknowledge(filter);
                                    break;
                                }
                            case AlarmCommandType.ALM_COMMAND_DISABLE:
                                {
                                    // arg1 is taken as seconds since the Unix epoch in UTC; e.g.
                                    // arg1 = 3600 gives an expiry of 01:00 UTC on 1 January 1970.
                                    // arg2 is passed through unchanged.
                                    DateTime TheTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                    DateTime expirationTime = TheTime.AddSeconds(arg1);
                                    task = command.Disable(filter, expirationTime, arg2);
                                    break;
                                }
                            case AlarmCommandType.ALM_COMMAND_ENABLE:
                                {
                                    // Convert.ToBoolean maps 0 to false and any other value to
                                    // true.
                                    task = command.Enable(filter, Convert.ToBoolean(arg1));
                                    break;
                                }
                            case AlarmCommandType.ALM_COMMAND_UNLATCH:
                                {
                                    task = command.Unlatch(filter);
                                    break;
                                }
                        }
                        if (null != task)
                        {
                            // The task is stored with its cicode before the completion callback is
                            // registered and the task enqueued, so CommandCallBack can always find
                            // the entry when it fires.
                            m_commands.Add(task, cicode);
                            task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                            task.Enqueue();
                            result = true;
                        }
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                        FormattedMethodName("LegacyAdaptor::CommandByFilter"),
                        FormatHelper.Create("Failed to set filter {0}", filterStr));
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Convenience overload for commands that need no extra arguments; it passes 0 for arg1 and
        /// null for arg2.
        /// </summary>
        bool CommandByFilter(AlarmCommandType type, string cluster, string filterStr, short cicode)
        {
            return CommandByFilter(type, cluster, filterStr, cicode, 0, null);
        }

        /// <summary>
        /// Completion handler for tasks started by CommandByFilter. It reads the CommandStatus from
        /// Prop1, looks up the cicode recorded for the task, and raises m_commandCompleted with
        /// both.
        /// </summary>
        void CommandCallBack(ITask task)
        {
            if (m_isValid)
            {
                short cicode = -1;
                var taskCompleted = task as ITask<CommandStatus>;
                if (null != taskCompleted)
                {
                    CommandStatus result = taskCompleted.Prop1;
                    // The entry is removed even when no one listens, so each task is reported at
                    // most once and m_commands does not keep finished tasks.
                    if (m_commands.TryGetValue(task, out cicode))
                    {
                        m_commands.Remove(task);
                        if (m_commandCompleted.HasRegisteredCallbacks)
                        {
                            m_commandCompleted.EnqueueCallbackTasks(new CommandCompletedArgs(cicode, result));
                        }
                    }
                    else
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                        FormattedMethodName("LegacyAdaptor::CommandCallback")
                        , FormatHelper.Create(" Task {0} returned was not in dictionary", taskCompleted));
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::CommandCallback")
                    , FormatHelper.Create(" Task {0} returned was not of correct type", task));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Asks the user session for the record after currentID that matches the filter. Returns
        /// null when the adaptor is no longer valid or no session exists, so callers must handle a
        /// null task. The task is returned as it comes from the session and is not recorded in any
        /// dictionary here.
        /// </summary>
        ITask<GetNextRecordNumberArgs> GetNextRecordNumber(int currentID, FilterType type, string filterStr, string cluster, short cicode)
        {
            if (!m_isValid)
            {
                return null;
            }
            ITask<GetNextRecordNumberArgs> task = null;
            if (null == m_userSession)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::GetNextRecordNumber")
                , FormatHelper.Create(" Attempted to get record before session fully created"));
            }
            else
            {
                task = m_userSession.GetNextRecordNumber(currentID, type, filterStr, cluster, cicode);
            }
            GC.KeepAlive(this);
            return task;
        }

        /// <summary>
        /// Completion handler for record lookups whose tasks were recorded in
        /// m_getTagByRecordNumberTasks with a cicode value stored as object. It converts the
        /// returned row to AlarmData and raises m_getTagByRecordNumberCompleted with the user's
        /// locale id.
        /// </summary>
        void GetTagByRecordNumberCallback(ITask task)
        {
            if (m_isValid)
            {
                var taskCompleted = task as ITask<IAlarmRow>;
                if (null != taskCompleted)
                {
                    object cicode = null;
                    if (m_getTagByRecordNumberTasks.TryGetValue(taskCompleted, out cicode))
                    {
                        // Removing the entry first means a second completion for the same task
                        // only logs a warning.
                        m_getTagByRecordNumberTasks.Remove(taskCompleted);
                        AlarmData alarmData = null;
                        // A null row is still reported, with null AlarmData, so the waiting caller
                        // is released either way.
                        if (null != taskCompleted.Prop1)
                        {
                            alarmData = AlarmData.GetAlarmDataFromRow(taskCompleted.Prop1);
                        }
                        if (m_getTagByRecordNumberCompleted.HasRegisteredCallbacks)
                        {
                            m_getTagByRecordNumberCompleted.EnqueueCallbackTasks(new GetTagByRecordNumberCompletedArgs(alarmData, GetUserLocaleId(), cicode));
                        }
                    }
                    else
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                        FormattedMethodName("LegacyAdaptor::GetTagByRecordNumberCallback")
                        , FormatHelper.Create(" Task {0} returned was not in dictionary", task));
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::GetTagByRecordNumberCallback")
                    , FormatHelper.Create(" Task returned was not of correct type"));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Handles one step of a filter edit-session commit. Several dependent tasks can share one
        /// root. Only when the root reports all of them complete is the root's AlarmError turned
        /// into a short code and the blocked cicode handle released.
        /// </summary>
        void CommitFilterEditSessionCallback(ITask task)
        {
            if (m_isValid)
            {
                var args = task as ITask<ICommitFilterArgs>;
                CommitFilterArgs filterArgs = args.Prop1 as CommitFilterArgs;
                DependentTaskArgs<AlarmError> blockedArgs = filterArgs.GetRoot();
                if (blockedArgs.AreAllComplete())
                {
                    short result;
                    // ERR_NONE becomes 0, ERR_NO_ACCESS_PRIVILEGE 414 and ERR_INVALID_HANDLE 274;
                    // any other error falls to 256.
                    switch ((int)blockedArgs.Value)
                    {
                        case (int)AlarmError.ERR_NONE:
                            {
                                result = 0;
                                break;
                            }
                        case (int)AlarmError.ERR_NO_ACCESS_PRIVILEGE:
                            {
                                result = 414;
                                break;
                            }
                        case (int)AlarmError.ERR_INVALID_HANDLE:
                            {
                                result = 274;
                                break;
                            }
                        default:
                            {
                                result = 256;
                                break;
                            }
                    }
                    // The same code is passed as both result and error, so a success reports 0 for
                    // both.
                    UnblockCicode(blockedArgs.BlockedCicodeHandle(), result, result, false);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Completion handler for linking a named alarm filter. The task's bool result becomes 0 on
        /// true or 274 on false, and the cicode waiting on this task is released with that code.
        /// </summary>
        void NamedAlarmFilterLinkCallback(ITask task)
        {
            if (m_isValid)
            {
                ITask<bool> result = task as ITask<bool>;
                if (null != result)
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::NamedAlarmFilterLinkCallback")
                    , FormatHelper.Create(" result={0}", result.Prop1));
                    short winmsgError = (!result.Prop1) ? (short)274 : (short)0;
                    UnblockCicode(task, winmsgError, winmsgError, false);
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::NamedAlarmFilterLinkCallback")
                    , FormatHelper.Create(" Task {0} returned was not of correct type", result));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Drops the link between a named alarm filter and the control handle stored for it, and
        /// tells subscribers to clear the name on that control.
        /// </summary>
        void ClearFilterNameInALMCB(string alarmFilterName)
        {
            short hCntl;
            // All three conditions must hold. With no subscribers or an unknown name nothing
            // changes, so the mapping stays until a later call finds a subscriber.
            if (null != m_linkedNamedFilters && m_clearAlarmFilterName.HasRegisteredCallbacks && m_linkedNamedFilters.TryGetValue(alarmFilterName, out hCntl))
            {
                // The mapping is removed before the event is queued, so a repeat call for the same
                // name does nothing.
                m_linkedNamedFilters.Remove(alarmFilterName);
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::ClearFilterNameInALMCB")
                , FormatHelper.Create(" alarmFilterName={0} hCntl={1}", alarmFilterName, hCntl));
                m_clearAlarmFilterName.EnqueueCallbackTasks(new ClearAlarmFilterNameArgs(hCntl));
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Resolves a task to the cicode handle that is waiting on it, removes the mapping, and
        /// forwards to the handle-based overload.
        /// </summary>
        void UnblockCicode(ITask task, short result, short error, bool halt)
        {
            if (m_isValid)
            {
                short cicode = -1;
                if (m_blockedCicodeTasks.TryGetValue(task, out cicode))
                {
                    m_blockedCicodeTasks.Remove(task);
                    UnblockCicode(cicode, result, error, halt);
                }
                else
                {
                    // A task with no recorded handle is only logged; no event is raised for it.
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::UnblockCicode")
                    , FormatHelper.Create(" Task {0} was not found (result={1}, error={2})", task, result, error));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Releases a blocked cicode handle by raising m_blockedCicodeCompleted with the result,
        /// error and halt flag. Without subscribers the release is only logged and nothing else
        /// happens.
        /// </summary>
        void UnblockCicode(short hCode, short result, short error, bool halt)
        {
            if (m_isValid)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::UnblockCicode")
                , FormatHelper.Create(" hCode={0} hCode={1} error={2} halt={3}", hCode, result, error, halt));
                if (m_blockedCicodeCompleted.HasRegisteredCallbacks)
                {
                    m_blockedCicodeCompleted.EnqueueCallbackTasks(new UnblockCicodeArgs(hCode, result, error, halt));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Completion handler for creating a row filter session. Each completed part stores its
        /// session and writes the new handle into its own args. When the shared root reports every
        /// dependent part complete, the root's value is returned to the blocked caller.
        /// </summary>
        void AddFilterSessionCallback(ITask task)
        {
            if (m_isValid)
            {
                var result = task as ITask<IRowFilterSessionCreateArgs>;
                if (null != result)
                {
                    CreateFilterSessionArgs args = result.Prop1 as CreateFilterSessionArgs;
                    // StoreFilterSession runs for every completed part, not just the last one, so
                    // each session gets its own handle.
                    args.Value = StoreFilterSession(args.RowFilterSession);
                    DependentTaskArgs<short> root = args.GetRoot();
                    if (root.AreAllComplete())
                    {
                        List<short> dependentHandles = root.GetDependentArgs();
                        // Handles of the dependent parts are recorded under the root handle only
                        // when there is at least one.
                        if (0 < dependentHandles.Count)
                        {
                            m_editSessionDependantHandles.Add(root.Value, dependentHandles);
                        }
                        short hCode = root.Value;
                        // When a destroy condition is given, the new session is registered to be
                        // destroyed on it before the caller is released.
                        if (null != args.ConditionToDestroy)
                        {
                            AlarmFilterEditSessionDestroyOn(hCode, args.ConditionToDestroy);
                        }
                        // The root handle goes back as the result with an error of 0.
                        UnblockCicode(root.BlockedCicodeHandle(), hCode, (short)0, false);
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                    FormattedMethodName("LegacyAdaptor::AddFilterSessionCallback")
                    , FormatHelper.Create(" Task {0} returned was not of correct type", task));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Adds the session to m_filterSessions and returns the handle the manager assigns, as a
        /// short.
        /// </summary>
        short StoreFilterSession(IRowFilterSession instance)
        {
            short newHandle = (short)(m_filterSessions.Add(instance));
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::StoreFilterSession")
            , FormatHelper.Create(" newHandle={0}", newHandle));
            GC.KeepAlive(this);
            return newHandle;
        }

        /// <summary>
        /// Invokes the ready handler held in Prop1 with the event args held in Prop2, on the thread
        /// that runs the task.
        /// </summary>
        void OnViewReadyTask(Task<AlarmViewReadyEventHandler, AlarmViewReadyEventArgs> task)
        {
            task.Prop1(task.Prop2);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Pure mapping from display type to filter type. The SHELVED display types map to the
        /// SPARE filter types. Both ALMDISP_DEFAULT and any value with no case give FILTER_INVALID.
        /// </summary>
        static FilterType DisplayTypeToFilterType(AlarmDisplayType displayType)
        {
            FilterType result;
            switch (displayType)
            {
                case AlarmDisplayType.ALMDISP_ACKNOWLEDGED:
                    {
                        result = FilterType.FILTER_ACK;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_ALARMS:
                    {
                        result = FilterType.FILTER_ALARM;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_ALARMS_AND_EVENTS:
                    {
                        result = FilterType.FILTER_ALARM_AND_EVENT;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_COMPLETE:
                    {
                        result = FilterType.FILTER_COMPLETE;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_DISABLED:
                    {
                        result = FilterType.FILTER_DISABLED;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_EVENTS:
                    {
                        result = FilterType.FILTER_EVENT;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_DEFAULT:
                    {
                        result = FilterType.FILTER_INVALID;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_LAST_PAGE:
                    {
                        result = FilterType.FILTER_LASTPAGE;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_TOTAL:
                    {
                        result = FilterType.FILTER_NORMAL;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_SHELVED:
                    {
                        result = FilterType.FILTER_SPARE;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_SHELVED_UNSHELVED:
                    {
                        result = FilterType.FILTER_SPARE_ALM;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_UNACKNOWLEDGED:
                    {
                        result = FilterType.FILTER_UNACK;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_UNSHELVED:
                    {
                        result = FilterType.FILTER_UNSPARE;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_EQUIPMENT_AND_EVENTS:
                    {
                        result = FilterType.FILTER_EQUIPMENT_AND_EVENT;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_POWER_FAIL:
                    {
                        result = FilterType.FILTER_POWERFAIL;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_ALARMS_UNACKNOWLEDGED:
                    {
                        result = FilterType.FILTER_UNACK_ALARM;
                        break;
                    }
                case AlarmDisplayType.ALMDISP_ALARMS_UNACK_AND_EVENTS:
                    {
                        result = FilterType.FILTER_UNACK_ALARM_AND_EVENT;
                        break;
                    }
                default:
                    {
                        result = FilterType.FILTER_INVALID;
                        break;
                    }
            }
            return result;
        }

        /// <summary>
        /// Joins values into "field=value" terms separated by " OR ", with no spaces around '=',
        /// e.g. ("PRIORITY", [1, 4]) gives "PRIORITY=1 OR PRIORITY=4". An empty list returns null
        /// rather than an empty string, and values must not be null because foreach reads it.
        /// </summary>
        string ListToFilterString(string field, List<int> values)
        {
            string result = null;
            string delimiter = " ";
            // The first flag puts the separator only between terms, never before the first one.
            bool first = true;
            foreach (int value in values)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    result = result + delimiter + "OR" + delimiter;
                }
                result = result + field + "=" + value;
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Completion handler for destroying a named alarm filter. It releases the waiting cicode
        /// with result and error 0 and does not inspect what the task returned.
        /// </summary>
        void NamedAlarmFilterDestroyCallback(ITask task)
        {
            if (m_isValid)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::NamedAlarmFilterDestroyCallback"));
                UnblockCicode(task, 0, 0, false);
            }
        }

        /// <summary>
        /// Returns the cached session for the user or creates, caches and returns a new one.
        /// Returns null while either m_userSessions or m_alarmModel is null.
        /// </summary>
        IUserConnectionSessionProxy GetUserSession(TorlerenUser user, bool isClient)
        {
            IUserConnectionSessionProxy result = null;
            if (null != m_userSessions && null != m_alarmModel)
            {
                result = FindUserSession(user);
                if (null == result)
                {
                    // A new session is opened with the database credential for this user, and
                    // isClient is passed through.
                    var credential = GetDBCredential(user);
                    result = m_alarmModel.CreateUserSession(user, credential, isClient, "");
                    // Caching before the connection handler is registered means a second request
                    // for the same user finds this session instead of creating another.
                    m_userSessions.Add(user, result);
                    // Connection status changes are delivered on the same callback queue as the
                    // task completions, so OnConnectionStatusEvent runs with the other callbacks.
                    result.ConnectionStatusChanged.Register(m_callbackTaskQueue, OnConnectionStatusEvent);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Like GetUserSession, but when there is no exact match it reuses any cached session whose
        /// user differs only in the isClient flag. It takes the first such session in enumeration
        /// order.
        /// </summary>
        IUserConnectionSessionProxy GetUserSessionIgnoreIsClient(TorlerenUser user)
        {
            IUserConnectionSessionProxy result = null;
            if (null != m_userSessions && null != m_alarmModel)
            {
                result = FindUserSession(user);
                if (null == result)
                {
                    foreach (var session in m_userSessions)
                    {
                        var myUser = session.Key;
                        if (myUser.EqualsIgnoreIsClient(user))
                        {
                            result = session.Value;
                            break;
                        }
                    }

                    // With no match of either kind, a new session is created with isClient false
                    // and cached under the given user.
                    if (null == result)
                    {
                        var credential = GetDBCredential(user);
                        result = m_alarmModel.CreateUserSession(user, credential, false, "");
                        m_userSessions.Add(user, result);
                        result.ConnectionStatusChanged.Register(m_callbackTaskQueue, OnConnectionStatusEvent);
                    }
                }
            }
            GC.KeepAlive(this);
            return result;
        }
    }
}
