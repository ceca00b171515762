/*
 * Forwards platform alerts to the native hardware-alarm layer. RaiseAlert and ResetAlert wrap the
 * alert in an AlertDelegateInvoker and enqueue a Task on the injected queue, so the native raise
 * or reset call runs when that queue executes the task rather than on the caller's thread. The
 * invoker's static constructor fixes the device code and process name once per process, deriving
 * both from the AppDomain's RunModeString. Each alert title is translated to a short error code
 * through a fixed table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.Platform.Tasks;

/// <summary>
/// Raises and resets hardware alarms for platform alerts.
/// </summary>
internal class HardwareAlarmAlerter : Torleren.Platform.Tasks.Diagnostics.IAlertService
{
    private ITaskQueue _taskQueue;
    public HardwareAlarmAlerter(ITaskQueue taskQueue)
    {
        _taskQueue = taskQueue;
    }
    public virtual void RaiseAlert(Torleren.Platform.Tasks.Diagnostics.Alert alert)
    {
        var alertDelegateInvoker = new AlertDelegateInvoker(alert);
        // Enqueue does not wait; the native raise runs later, when the queue executes the task.
        new Task(_taskQueue, alertDelegateInvoker.Raise).Enqueue();

        GC.KeepAlive(this);
    }

    public virtual void ResetAlert(Torleren.Platform.Tasks.Diagnostics.Alert alert)
    {
        var alertDelegateInvoker = new AlertDelegateInvoker(alert);
        new Task(_taskQueue, alertDelegateInvoker.Reset).Enqueue();

        GC.KeepAlive(this);
    }

    private class AlertDelegateInvoker
    {
        // Helper delegate to do the hw alerting in the correct thread context.
        private Torleren.Platform.Tasks.Diagnostics.Alert _alert;
        /// <summary>
        /// Maps alert titles to hardware error codes by exact, case-sensitive match; two titles
        /// share 0x535, and Add would throw if a title were listed twice.
        /// </summary>
        static private IDictionary<string, short> _ErrorMap = new Dictionary<string, short>();
        static readonly short _CurrentDevice;
        static readonly unsafe sbyte* _CurrentProcess; 

        static unsafe AlertDelegateInvoker() 
        {
            _ErrorMap.Add("Secure connection policy check", 0x1A3);
            _ErrorMap.Add("Connection refused", 0x535);
            _ErrorMap.Add("Private key error", 0x242);
            _ErrorMap.Add("Connection is not secured", 0x243);
            _ErrorMap.Add("Certificate not found", 0x244);
            _ErrorMap.Add("Access Denied", 0x535);

            // Initialise the device code and sources
            string runMode = (string)AppDomain.CurrentDomain.GetData("RunModeString") ?? string.Empty;
            // A missing RunModeString becomes empty, which gives device 0 and an empty process
            // name.
            _CurrentDevice = GetDevice(runMode);

            // The process name is copied once into unmanaged ANSI memory, and the pointer is kept
            // in a static field so every Raise can pass it without marshalling it again.
            IntPtr p = Marshal.StringToHGlobalAnsi(GetProcess(runMode));
            _CurrentProcess = (sbyte*) p.ToPointer(); // Never freed
        }

        public AlertDelegateInvoker(Torleren.Platform.Tasks.Diagnostics.Alert alert)
        {
            _alert = alert;
        }
        public unsafe void Raise(Task task)
        {
            short hwEntry = TranslateError(_alert.Title);

            // Raise a hardware error upwards
            IntPtr alertDescriptionPtr;
            // The description is marshalled on each call and freed right after the native call
            // returns, so the native side must not keep this pointer.
            alertDescriptionPtr = Marshal.StringToHGlobalAnsi(_alert.Description);
            Module1.PlatformHostErrUsrHwEx(
                _CurrentDevice,
                (hwEntry),
                _CurrentProcess,
                (sbyte*)(alertDescriptionPtr.ToPointer()),
                -1);
            Marshal.FreeHGlobal(alertDescriptionPtr);

            GC.KeepAlive(this);
        }

        public void Reset(Task task)
        {
            short hwEntry = TranslateError(_alert.Title);

            // Reset a hardware error on the server side since the error is at the client
            Module1.PlatformHostErrUsrHwReset(0 /* don't care */, hwEntry, -1);

            GC.KeepAlive(this);
        }
        
        private static short TranslateError(string errorTitle)
        {
            short alertId = 0;
            // Titles not in the table fall back to 0x100; a null title makes TryGetValue throw
            // ArgumentNullException.
            if (!_ErrorMap.TryGetValue(errorTitle, out alertId))
            {
                // Assume a generic comms failure error -> "System needs attention (0x100)"
                alertId = (0x100);
            }

            return alertId;
        }
 
        private static short GetDevice(string runModeString)
        {
            // Prefixes are matched case-insensitively, so "alarm.Cluster1" gives device 5;
            // anything else, including an empty string, gives 0.
            if (runModeString.StartsWith("Report.", StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }
            else if (runModeString.StartsWith("Alarm.", StringComparison.OrdinalIgnoreCase))
            {
                return 5;
            }
            else if (runModeString.StartsWith("Trend.", StringComparison.OrdinalIgnoreCase))
            {
                return 6;
            }
            else if (runModeString.StartsWith("IOServer.", StringComparison.OrdinalIgnoreCase))
            {
                return 7;
            }
            else
            {
                return 0;
            }
        }

        private static string GetProcess(string runModeString)
        {
            // Strips the run-mode prefix only when GetDevice recognised one: "Trend.Main" gives
            // "Main", while "Other.Main" (device 0) is returned whole.
            if (GetDevice(runModeString) == 0)
            {
                return runModeString;
            }
            else
            {
                int p = runModeString.IndexOf('.');
                if (p < 0)
                {
                    return runModeString;
                }
                else
                {
                    return runModeString.Substring(p + 1);
                }
            }
        }
    }
}
