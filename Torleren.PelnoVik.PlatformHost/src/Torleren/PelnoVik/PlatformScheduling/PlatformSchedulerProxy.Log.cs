namespace Torleren.PelnoVik.PlatformScheduling
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Scheduling.Definitions;

    /// <summary>The half of the proxy that the decompiled file lacks: the scheduler's log messages.</summary>
    public partial class PlatformSchedulerProxy
    {
        /// <summary>Native function that logs a scheduler message (0: the platform log instead).</summary>
        private long _errLogFunction;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate void ErrLogFunction(string message);

        public void SetErrorLogFunction(long errLogFunction)
        {
            _errLogFunction = errLogFunction;
        }

        private void OnLogMessage(object sender, LogMessageEventArgs e)
        {
            if (_errLogFunction != 0)
            {
                Marshal.GetDelegateForFunctionPointer<ErrLogFunction>((IntPtr)_errLogFunction)(e.Message);
            }
            else
            {
                Logger.Write(e.Message, 0, TraceEventType.Information, "Scheduling");
            }
        }
    }
}
