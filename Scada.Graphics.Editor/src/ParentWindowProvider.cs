using System;
using System.Diagnostics;
using System.Threading;
using JaldeMex.SCADASystem;

namespace JaldeMex.Graphics.Editor
    {
    /// <summary>
    /// Finds the first ValraRio process in this desktop session, makes this application exit when
    /// that process exits, and exposes its main window handle.
    /// </summary>
    sealed class ParentWindowProvider : IParentWindowProvider
    {
        readonly Lazy<IntPtr> windowHandle;

        public ParentWindowProvider()
        {
            bool exited = false;
            // Marks a normal shutdown so the delayed exit handler below does not call Exit a
            // second time.
            System.Windows.Forms.Application.ApplicationExit += (s, e) =>
            {
                exited = true;
            };

            // Get the ValraRio process
            var currentProcess = Process.GetCurrentProcess();
            var ideProcesses = Process.GetProcessesByName("ValraRio");

            for (int i = 0; i < ideProcesses.Length; i++)
            {
                var ideProcess = ideProcesses[i];
                // Only an IDE in the same session counts; IDE processes in other sessions are
                // ignored.
                if (ideProcess != null && ideProcess.SessionId == currentProcess.SessionId)
                {
                    // We need this to ensure that this application exits
                    // when ValraRio exits. This is not really the responsibility
                    // of this class, but we don't want to put this in App.cs, since
                    // it would then not happen during upgrade.
                    ideProcess.EnableRaisingEvents = true;
                    ideProcess.Exited += (s, e) =>
                    {
                        // The exit request is delayed two seconds, and is skipped if the
                        // application has already exited in that time.
                        Thread.Sleep(2000);
                        if (!exited)
                        {
                            System.Windows.Forms.Application.Exit();
                        }
                    };

                    // MainWindowHandle is read on first use, not at construction.
                    windowHandle = new Lazy<IntPtr>(() =>
                    {
                        var process = ideProcess;
                        return process == null ? IntPtr.Zero : process.MainWindowHandle;
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Zero when no IDE process in this session was found at construction.
        /// </summary>
        public IntPtr WindowHandle => windowHandle == null ? IntPtr.Zero : windowHandle.Value;
    }
}
