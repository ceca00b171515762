// Members of the partial LegacyAdaptor whose file was lost, written from their callers and from the
// server twin (016) where it has the same member.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
    public partial class LegacyAdaptor
    {
        private int m_lastAlarmCountID = -1;

        /// <summary>
        /// The time as the native clock gives it: 100-ns intervals since 1601 (UTC).
        /// </summary>
        public static Int64 GetSystemTimeAsInt64()
        {
            return DateTime.UtcNow.ToFileTimeUtc();
        }

        /// <summary>
        /// Releases the managed members (the body of the native destructor).
        /// </summary>
        private void DisposeManaged()
        {
            dispose();
        }

        /// <summary>
        /// A display view has new data: the control that shows it is told.
        /// </summary>
        private void OnDisplayViewReady(ViewReadyEventArgs args)
        {
            short controlHandle = GetControlBlockHandle(args.Sender);
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingMask.LegacyAPIVerbose, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::OnDisplayViewReady"),
                FormatHelper.Create(" controlHandle={0} status={1}", controlHandle, args.Status));
            m_displayViewReady.EnqueueCallbackTasks(new DisplayViewReadyEventArgs(controlHandle, args.Status));
            GC.KeepAlive(this);
        }

        private void OnDataError(IDataErrorEventArgs args)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::OnDataError"),
                FormatHelper.Create(" cluster={0} error={1} message={2}", args.ClusterName, args.Error, args.Message));
        }

        /// <summary>
        /// A view registered with a callback has new data: its handler is run on its queue.
        /// </summary>
        private void OnViewReady(ViewReadyEventArgs args)
        {
            Tuple<short, ITaskQueue, AlarmViewReadyEventHandler> callback;
            if (args.Sender != null && m_alarmViewReadyCallbacks.TryGetValue(args.Sender, out callback))
            {
                new Task<AlarmViewReadyEventHandler, AlarmViewReadyEventArgs>(callback.Item3, new AlarmViewReadyEventArgs(callback.Item1, args.Status),
                                                                            callback.Item2, OnViewReadyTask).Enqueue();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Calls handler on taskQueue whenever the view of viewHandle has new data.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool RegisterViewCallBack(short viewHandle, ITaskQueue taskQueue, AlarmViewReadyEventHandler handler)
        {
            IAlarmView view = m_alarmViews.Find(viewHandle);
            if (view == null || m_alarmViewReadyCallbacks.ContainsKey(view))
            {
                return false;
            }
            m_alarmViewReadyCallbacks.Add(view, Tuple.Create(viewHandle, taskQueue, handler));
            view.ViewReady.Register(m_callbackTaskQueue, OnViewReady);
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Removes a row filter edit session and, first, the sessions that depend on it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool RemoveFilterSession(short handle)
        {
            IRowFilterSession instance = m_filterSessions == null ? null : m_filterSessions.Find(handle);
            if (null == instance)
            {
                return false;
            }
            m_filterSessions.Remove(handle);
            List<short> dependantHandles;
            if (m_editSessionDependantHandles.TryGetValue(handle, out dependantHandles))
            {
                m_editSessionDependantHandles.Remove(handle);
                foreach (short editSessionHandle in dependantHandles)
                {
                    RemoveFilterSession(editSessionHandle);
                }
            }
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClientAdaptor"),
                FormattedMethodName("LegacyAdaptor::RemoveFilterSession"),
                FormatHelper.Create(" handle={0}", handle));
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// The next free alarm count ID, or -1 when every ID is in use.
        /// </summary>
        private int AlarmCountNextID()
        {
            for (int tries = 0; tries < int.MaxValue; tries++)
            {
                m_lastAlarmCountID = m_lastAlarmCountID == int.MaxValue ? 0 : m_lastAlarmCountID + 1;
                if (IsAvailableAlarmCountHandle(this, m_lastAlarmCountID))
                {
                    return m_lastAlarmCountID;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the alarm count of a filter: its identity is made from the filter type, count type,
        /// filter string, the user's area filter and the equipment. newIdentity and userAreaIdentity
        /// receive the identities; filter receives the found count's filter (else baseFilter).
        /// </summary>
        private LegacyAdaptorAlarmCount GetAlarmCount(string equipment, string filterString, FilterType filterType, AlarmCountType countType,
                                                      ref string newIdentity, ref string userAreaIdentity, IAlarmFilter baseFilter, ref IAlarmFilter filter)
        {
            userAreaIdentity = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}", filterType, countType, filterString ?? string.Empty,
                                             GetDefaultUserAreaFilterString() ?? string.Empty);
            newIdentity = userAreaIdentity + "|" + (equipment ?? string.Empty);
            LegacyAdaptorAlarmCount alarmCount = m_alarmCountManager.LocateByIdentity(newIdentity);
            filter = alarmCount != null ? alarmCount.GetAlarmFilter() : baseFilter;
            GC.KeepAlive(this);
            return alarmCount;
        }

        /// <summary>
        /// Creates the alarm count of a filter under its identity; returns its ID, or -1.
        /// </summary>
        private int AlarmCountCreate(string equipment, IAlarmFilter filter, int iKeepAliveMilliseconds, string newIdentity, string userAreaIdentity,
                                     AlarmCountType countType)
        {
            LegacyAdaptorAlarmCount alarmCount = AlarmCountFactoryCreate(equipment, filter, newIdentity, countType);
            if (alarmCount == null)
            {
                return -1;
            }
            alarmCount.KeepAlive = iKeepAliveMilliseconds;
            alarmCount.UpdateAccessTime();
            GC.KeepAlive(this);
            return alarmCount.ID;
        }
    }
}
