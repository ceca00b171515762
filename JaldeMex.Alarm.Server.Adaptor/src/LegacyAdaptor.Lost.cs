// Members of the partial LegacyAdaptor whose file was lost, written from their callers and from the
// client twin (024) where it has the same member.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Adaptor
{
    public partial class LegacyAdaptor
    {
        /// <summary>
        /// A display view has new data: the control that shows it is told.
        /// </summary>
        private void OnDisplayViewReady(ViewReadyEventArgs args)
        {
            short controlHandle = GetControlBlockHandle(args.Sender);
            LoggingHelper.WriteLog(LoggingConstraint.Create(40, TraceEventType.Information, "AlarmServerAdaptor"),
                new FormatHelper[] {
                    FormattedMethodName("LegacyAdaptor::OnDisplayViewReady"),
                    FormatHelper.Create(" controlHandle={0} status={1}", controlHandle, args.Status)
                });
            m_displayViewReady.EnqueueCallbackTasks(new DisplayViewReadyEventArgs(args.Status) { ControlHandle = controlHandle });
            GC.KeepAlive(this);
        }

        private void OnDataError(IDataErrorEventArgs args)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerAdaptor"),
                new FormatHelper[] {
                    FormattedMethodName("LegacyAdaptor::OnDataError"),
                    FormatHelper.Create(" cluster={0} error={1} message={2}", args.ClusterName, args.Error, args.Message)
                });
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

        [return: MarshalAs(UnmanagedType.U1)]
        public bool UnregisterViewCallBack(short viewHandle)
        {
            IAlarmView view = m_alarmViews.Find(viewHandle);
            if (view == null || !m_alarmViewReadyCallbacks.Remove(view))
            {
                return false;
            }
            view.ViewReady.Unregister(OnViewReady);
            GC.KeepAlive(this);
            return true;
        }
    }
}
