/*
 * Looks up a single alarm row through a per-instance window view on the legacy adaptor.
 * OpenWindowView builds a filter from an active time and record id, creates a view from it,
 * registers OnWindowViewReady and starts a refresh. Current then reads the row from that view, and
 * CloseWindowView, reached through Dispose, unregisters and deletes it. A view handle of -1 means
 * no view is open.
 */
using JaldeMex.AlmCommon;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Torleren.PelnoVik.PlatformTran;
using Torleren.PelnoVik.User;

namespace JaldeMex.Alarm.Server.Adaptor
{
    public partial class SummaryRowRegistry : IDisposable
    {
        private int _currentIndex;

        private int _offset;

        private int _capacity;

        private short _currentViewHandle;

        private bool _isRefreshing;

        private long _alarmSumCallback;

        private short _codeHandle;

        /// <summary>
        /// Maps the zero-based local index into the registry's range; with indexMin 10 and no row
        /// selected yet, this is 10 + (-1) = 9.
        /// </summary>
        public int CurrentIndex => _offset + _currentIndex;

        public AlarmData Current
        {
            get
            {
                short viewHandle = _currentViewHandle;
                // Yields null when no view is open, a refresh is still pending, or the view holds
                // zero records.
                if (viewHandle != -1 && !IsRefreshing && LegacyAdaptor.Instance.GetNoRecords(viewHandle) != 0)
                {
                    AlarmData currentRow = LegacyAdaptor.Instance.GetCurrentRow(_currentViewHandle);
                    // Keeps this instance reachable until the adaptor call using its handle has
                    // returned.
                    GC.KeepAlive(this);
                    return currentRow;
                }
                GC.KeepAlive(this);
                return null;
            }
        }

        public bool IsRefreshing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _isRefreshing;
            }
        }

        public SummaryRowRegistry(int indexMin, int indexMax)
        {
            _currentIndex = -1;
            _offset = indexMin;
            // The range is inclusive, so indexMin 10 and indexMax 19 give a capacity of 10.
            _capacity = indexMax - indexMin + 1;
            _currentViewHandle = -1;
            _isRefreshing = false;
            _alarmSumCallback = 0;
            _codeHandle = -1;
        }

        private void OpenWindowView(double activeTime, string invariantRecordId)
        {
            short filterHandle;
            short currentViewHandle;
            // Invariant culture keeps the decimal separator of activeTime as '.' whatever the
            // thread's locale.
            string whereClause = string.Format(CultureInfo.InvariantCulture, "ACTIVETIME={0} AND INVARIANTRECORDID={1}", activeTime, invariantRecordId);
            PlatformSessionProxy platformSession = null;
            TorlerenUser user = null;
            short result = 0;

            // Without an in-process user session nothing is created, and the view handle keeps its
            // earlier value.
            if (LegacyAdaptor.Instance.TryGetInProcessUserSession(ref user, ref platformSession))
            {
                filterHandle = LegacyAdaptor.Instance.CreateWindowFilterHnd(FilterType.SummarySingle, true, 1, whereClause, null, ref result);
                if (filterHandle != -1)
                {
                    currentViewHandle = LegacyAdaptor.Instance.CreateViewHnd(-1, AlarmViewType.Window, filterHandle, platformSession, user);
                    // Stored before the check, so a failed creation leaves the handle at -1 and
                    // Current returns null.
                    _currentViewHandle = currentViewHandle;
                    if (currentViewHandle != -1)
                    {
                        // The callback is registered before RefreshView starts the refresh.
                        LegacyAdaptor.Instance.RegisterViewCallBack(_currentViewHandle, LegacyAdaptor.Instance.TaskQueue, OnWindowViewReady);
                        LegacyAdaptor.Instance.RefreshView(_currentViewHandle);
                        _isRefreshing = true;
                    }

                    // The filter handle is released whether or not view creation succeeded.
                    LegacyAdaptor.Instance.DeleteFilterHnd(filterHandle);
                }
            }
            GC.KeepAlive(this);
        }

        private void CloseWindowView()
        {
            short handle = _currentViewHandle;
            if (handle != -1)
            {
                LegacyAdaptor.Instance.UnregisterViewCallBack(handle);
                LegacyAdaptor.Instance.DeleteViewHnd(_currentViewHandle);
                // Resetting to -1 makes later calls, including repeated Dispose, do nothing.
                _currentViewHandle = -1;
                _isRefreshing = false;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Called with false, nothing is released.
            if (disposing)
            {
                CloseWindowView();
                return;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
