/*
 * Exposes boolean alarm commands on the adaptor: enable, disable, unlatch, acknowledge, comment,
 * split, delete rows and add event. Category and priority commands pass straight to
 * CommandContext, with CATEGORY or GROUP as the context. Record-number commands build a
 * "RECNO=<n>" filter string and hand it to CommandByFilter. The comment, split and event methods
 * do their own work. Each creates a command from m_alarmModel for m_userSession and builds a
 * filter for the target cluster. If a task comes back, it is stored in m_commands under the
 * caller's command code, CommandCallBack is registered on m_callbackTaskQueue for completion, and
 * the task is enqueued. For those methods, true means the task was queued; its outcome arrives
 * later through CommandCallBack.
 */
using System;
using System.Collections.Generic;

using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;

using Torleren.Platform.Transport.Interfaces;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Torleren.Platform.Transport;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.TorlerenPlatform.Messages.Messages;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Common.IO;


namespace JaldeMex.Alarm.Client.Adaptor
{
    public partial class LegacyAdaptor : IDisposable
    {

        #region public functions matching for LegCAdaptor.cpp

        /// <summary>
        /// The return attribute marshals the bool as a one-byte value for unmanaged callers; every
        /// public method here carries it. Priorities use the GROUP context, and endTime and comment
        /// fill the int and string slots that the enable methods use for acknowledgeMode and null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisablePriority(string cluster, List<int> priorityList, int endTime, string comment, short hCommandCode)
        {
            // A null cluster or list is logged as placeholder text rather than throwing. The list
            // is logged through ToString, which for a List<int> gives its type name, not its
            // items.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::DisablePriority"),
                FormatHelper.Create(" cluster={0} priorityList={1}", cluster != null ? cluster : "<nullptr>", priorityList != null ? priorityList.ToString() : "nullptr"));

            // Keeps this adaptor reachable at least until this point, so it cannot be collected or
            // finalized earlier in the call.
            GC.KeepAlive(this);
            return CommandContext(AlarmCommandContext.GROUP, cluster, priorityList, AlarmCommandType.Disable, hCommandCode, endTime, comment);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool EnableCategory(string cluster, List<int> categoryList, int acknowledgeMode, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::EnableCategory"),
                FormatHelper.Create(" cluster={0} categoryList={1}", cluster != null ? cluster : "<nullptr>", categoryList != null ? categoryList.ToString() : "nullptr"));

            GC.KeepAlive(this);
            // Categories use the CATEGORY context, and acknowledgeMode goes in the same int slot
            // that DisablePriority uses for endTime. No comment is sent.
            return CommandContext(AlarmCommandContext.CATEGORY, cluster, categoryList, AlarmCommandType.Enable, hCommandCode, acknowledgeMode, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool EnablePriority(string cluster, List<int> priorityList, int acknowledgeMode, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::EnablePriority"),
                FormatHelper.Create(" cluster={0} priorityList={1}", cluster != null ? cluster : "<nullptr>", priorityList != null ? priorityList.ToString() : "nullptr"));

            GC.KeepAlive(this);
            // Same as EnableCategory except that the priority list goes through the GROUP context.
            return CommandContext(AlarmCommandContext.GROUP, cluster, priorityList, AlarmCommandType.Enable, hCommandCode, acknowledgeMode, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnlatchCategory(string cluster, List<int> categoryList, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::UnlatchCategory"),
            FormatHelper.Create(" cluster={0} categoryList={1}", cluster != null ? cluster : "<nullptr>", categoryList != null ? categoryList.ToString() : "nullptr"));

            GC.KeepAlive(this);
            // Unlatch carries no extra value, so the int slot is 0 and the comment is null.
            return CommandContext(AlarmCommandContext.CATEGORY, cluster, categoryList, AlarmCommandType.Unlatch, hCommandCode, 0, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnlatchPriority(string cluster, List<int> priorityList, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::UnlatchPriority"),
            FormatHelper.Create(" cluster={0} priorityList={1}", cluster != null ? cluster : "<nullptr>", priorityList != null ? priorityList.ToString() : "nullptr"));

            GC.KeepAlive(this);
            // Priority counterpart of UnlatchCategory, using the GROUP context.
            return CommandContext(AlarmCommandContext.GROUP, cluster, priorityList, AlarmCommandType.Unlatch, hCommandCode, 0, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AcknowledgeRecordNumber(string cluster, int record, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::AcknowledgeRecordNumber"),
            FormatHelper.Create(" cluster={0} record={1}", cluster, record));
            bool result;

            // Builds the filter from the record number, for example record 42 gives "RECNO=42" and
            // record -7 gives "RECNO=-7".
            string filterText = "RECNO" + "=" + record;
            // Acknowledge, like unlatch, sends 0 and null in the value and comment slots.
            result = CommandByFilter(AlarmCommandType.Acknowledge, cluster, filterText, hCommandCode, 0, null);
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisableRecordNumber(string cluster, int record, int endTime, string comment, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::DisableRecordNumber"),
            FormatHelper.Create(" cluster={0} record={1} endTime={2} comment={3}", cluster, record, endTime, comment));

            // Unlike the acknowledge and unlatch paths, endTime and comment are forwarded, so a
            // disable by record can carry an end time and a note.
            bool result = CommandByFilter(AlarmCommandType.Disable, cluster, "RECNO" + "=" + record, hCommandCode, endTime, comment);
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool EnableRecordNumber(string cluster, int record, int acknowledgeMode, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::EnableRecordNumber"),
            FormatHelper.Create(" cluster={0} record={1}", cluster, record));

            // acknowledgeMode travels in the same int slot that DisableRecordNumber uses for
            // endTime.
            bool result = CommandByFilter(AlarmCommandType.Enable, cluster, "RECNO" + "=" + record, hCommandCode, acknowledgeMode, null);
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnlatchRecordNumber(string cluster, int record, short cicode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::UnlatchRecordNumber"),
            FormatHelper.Create(" cluster={0} record={1}", cluster, record));

            bool result;

            string filterText = "RECNO" + "=" + record;
            // cicode is passed in the command-code position that hCommandCode fills in the other
            // methods.
            result = CommandByFilter(AlarmCommandType.Unlatch, cluster, filterText, cicode, 0, null);
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddComment(short viewHandle, int rowNo, string comment, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::AddComment"),
                FormatHelper.Create(" ViewHandle={0} RowNo={1} Comment='{2}'",
                viewHandle, rowNo, comment));

            // Starts as Failed and becomes Success only once a task is enqueued. A missing view,
            // an out-of-range row, a null command, an unmatched filter type or a null task all
            // return false.
            CommandStatus status = CommandStatus.Failed;
            var view = GetView(viewHandle);
            // The row must be below Rows.Count. With 5 rows, rowNo 4 passes and rowNo 5 returns
            // false.
            if (null != view && null != view.Rows && rowNo < view.Rows.Count)
            {
                var command = m_alarmModel.CreateCommand(m_userSession, true);

                if (null != command)
                {
                    // On a Current view, a comment is added only when the row's CommentNo is 0. A
                    // row with a nonzero CommentNo matches neither later branch and returns false.
                    if (view.Filter.Type == FilterType.Current && view[rowNo].CommentNo == 0)
                    {
                        var filter = m_alarmModel.CreateFilter(FilterType.Current, null, null, null, view[rowNo].Cluster);
                        // Current and Floating rows are addressed by RecordId.
                        ITask task = command.AddComment(filter, view[rowNo].RecordId, comment, null, null);
                        if (null != task)
                        {
                            // The caller's code is stored and the completion callback is
                            // registered before Enqueue, so both are in place when the task
                            // starts.
                            m_commands.Add(task, hCommandCode);
                            task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                            task.Enqueue();
                            status = CommandStatus.Success;
                        }
                    }
                    else if (view.Filter.Type == FilterType.History)
                    {
                        // History rows take a comment whatever their CommentNo.
                        var filter = m_alarmModel.CreateFilter(FilterType.History, null, null, null, view[rowNo].Cluster);
                        // History rows are addressed by InvariantRecordId instead of RecordId.
                        ITask task = command.AddComment(filter, view[rowNo].InvariantRecordId, comment, null, null);
                        if (null != task)
                        {
                            m_commands.Add(task, hCommandCode);
                            task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                            task.Enqueue();
                            status = CommandStatus.Success;
                        }
                    }
                    else if (view.Filter.Type == FilterType.Floating && view[rowNo].CommentNo == 0)
                    {
                        // Floating views follow the Current rule: the row's CommentNo must be 0.
                        var filter = m_alarmModel.CreateFilter(FilterType.Floating, null, null, null, view[rowNo].Cluster);
                        ITask task = command.AddComment(filter, view[rowNo].RecordId, comment, null, null);
                        if (null != task)
                        {
                            m_commands.Add(task, hCommandCode);
                            task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                            task.Enqueue();
                            status = CommandStatus.Success;
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return CommandStatus.Success == status;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddCommentRecID(AlarmDisplayType displayType, string recID, string cluster, string comment, short hCommandCode)
        {
            // Maps the display type to a filter type. Only Current, History and Floating lead to a
            // command; any other value returns false.
            FilterType filterType = DisplayTypeToFilterType(displayType);

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::AddCommentRecID"),
                FormatHelper.Create(" filterType={0} recID={1} Comment='{2}'",
                filterType, recID, comment));

            CommandStatus status = CommandStatus.Failed;

            // No view or row lookup happens here; recID and cluster come straight from the caller.
            var command = m_alarmModel.CreateCommand(m_userSession, true);
            if (null != command)
            {
                if (filterType == FilterType.Current)
                {
                    var filter = m_alarmModel.CreateFilter(FilterType.Current, null, null, null, cluster);
                    // The same recID is sent for all three filter types, whereas AddComment picks
                    // InvariantRecordId for History rows.
                    ITask task = command.AddComment(filter, recID, comment, null, null);
                    if (null != task)
                    {
                        m_commands.Add(task, hCommandCode);
                        task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                        task.Enqueue();
                        status = CommandStatus.Success;
                    }
                }
                else if (filterType == FilterType.History)
                {
                    var filter = m_alarmModel.CreateFilter(FilterType.History, null, null, null, cluster);
                    ITask task = command.AddComment(filter, recID, comment, null, null);
                    if (null != task)
                    {
                        m_commands.Add(task, hCommandCode);
                        task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                        task.Enqueue();
                        status = CommandStatus.Success;
                    }
                }
                else if (filterType == FilterType.Floating)
                {
                    var filter = m_alarmModel.CreateFilter(FilterType.Floating, null, null, null, cluster);
                    ITask task = command.AddComment(filter, recID, comment, null, null);
                    if (null != task)
                    {
                        m_commands.Add(task, hCommandCode);
                        task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                        task.Enqueue();
                        status = CommandStatus.Success;
                    }
                }
            }

            GC.KeepAlive(this);
            return CommandStatus.Success == status;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Split(short viewHandle, int rowNo, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::Split"),
            FormatHelper.Create(" ViewHandle={0} RowNo={1}",
            viewHandle, rowNo));

            CommandStatus status = CommandStatus.Failed;
            var view = GetView(viewHandle);
            // Split is offered only on History views, and the row index must be below Rows.Count.
            if (null != view && null != view.Rows && rowNo < view.Rows.Count &&
                view.Filter.Type == FilterType.History)
            {
                var command = m_alarmModel.CreateCommand(m_userSession, true);
                if (null != command)
                {
                    DateTime activeTime = view[rowNo].ActiveTime;
                    // The row must have a valid ActiveTime and no valid OffTime; rows that already
                    // have an off time are not split.
                    if (!IsValidTime(view[rowNo].OffTime) &&
                        IsValidTime(activeTime))
                    {
                        var filter = m_alarmModel.CreateFilter(FilterType.History, null, null, null, view[rowNo].Cluster);

                        // The split is stamped with the current UTC time, not a time taken from
                        // the row.
                        DateTime offTime = DateTime.UtcNow;
                        ITask task = command.Split(filter, view[rowNo].RecordId, offTime, null, null);

                        if (null != task)
                        {
                            m_commands.Add(task, hCommandCode);
                            task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                            task.Enqueue();
                            status = CommandStatus.Success;
                        }
                    }
                }
            }

            GC.KeepAlive(this);
            return CommandStatus.Success == status;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteRows(short viewHandle, int rowNo, int count, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::DeleteRows"),
            FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", viewHandle, rowNo, count));

            // If the view is an IBrowseResults, rows are deleted through it and the method returns
            // true at once, whether or not a task was created. That path ignores hCommandCode,
            // registers no callback and skips GC.KeepAlive.
            IBrowseResults browse = GetView(viewHandle) as IBrowseResults;
            if (null != browse)
            {
                // rowNo and count are passed through unchanged, with no range check here.
                var deleteTask = browse.DeleteRows(rowNo, count);

                if (null != deleteTask)
                    deleteTask.Enqueue();

                return true;
            }
            GC.KeepAlive(this);
            // Any other view, or a missing one, goes through CommandRows as a Delete command keyed
            // by view handle and row range.
            return CommandRows(viewHandle, rowNo, count, AlarmCommandType.Delete, hCommandCode);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddEvent(ulong timeStamp, string message, string tag, string cluster, short hCommandCode)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
            FormattedMethodName("LegacyAdaptor::AddEvent"),
            FormatHelper.Create(" TimeStamp={0} Message='{1}' Tag={2} Cluster={3}", timeStamp, message, tag, cluster));

            CommandStatus status = CommandStatus.Failed;
            var command = m_alarmModel.CreateCommand(m_userSession, true);
            if (null != command)
            {
                // Events are added through a Current filter for the given cluster.
                var filter = m_alarmModel.CreateFilter(FilterType.Current, null, null, null, cluster);
                // timeStamp is read as 100-nanosecond ticks from the epoch built here, as in the
                // Windows FILETIME convention. For example, 864000000000 ticks adds exactly one
                // day. The DateTime is Unspecified, so ToLocalTime treats it as UTC. A sum past
                // DateTime.MaxValue makes AddTicks throw ArgumentOutOfRangeException.
                DateTime dateTime = new DateTime(1601, 1, 1, 0, 0, 0, 0).AddTicks((long)timeStamp).ToLocalTime();
                // The value is Local after ToLocalTime, so the offset comes from the local time
                // zone.
                var ts = new DateTimeOffset(dateTime);
                ITask task = command.AddEvent(filter, ts, message, tag, null, null);

                // As in the comment paths, a null task leaves the status Failed and nothing is
                // recorded in m_commands.
                if (null != task)
                {
                    m_commands.Add(task, hCommandCode);
                    task.Completed.Register(m_callbackTaskQueue, CommandCallBack, true);
                    task.Enqueue();
                    status = CommandStatus.Success;
                }
            }

            GC.KeepAlive(this);
            return CommandStatus.Success == status;
        }
        #endregion public functions matching for LegCAdaptor.cpp

    }

}
