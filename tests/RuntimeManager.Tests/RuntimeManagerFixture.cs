/*
 * Builds a throwaway runtime environment for the runtime manager tests. It writes a temp ini
 * naming one client and one data server, starts the back-end process manager from that
 * configuration, and connects TestProxy clients that keep the latest TorlerenProcessInfo per
 * process from back-end events. Tests call Start, then poll with WaitFor or WaitForAll, which also
 * records process ids. Dispose asks the back end to shut down, kills the recorded ids, cleans up
 * the manager and proxy, disposes the task manager and configuration, and deletes the folder,
 * ignoring failures in the best-effort steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MELTALIX.RuntimeManager.BackEndHost;
using Torleren.PelnoVik.RuntimeManager;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;
using Xunit;

namespace RuntimeManager.Tests
{
    /// <summary>A client of the back end as the UI proxies are, recording what the back end sends.</summary>
    internal class TestProxy : BaseBackEndProxy
    {
        /// <summary>
        /// Keyed by ProcessToString and overwritten by every list, state or info event, so it holds
        /// the latest report per process; concurrent because events can update it while the test
        /// thread polls it.
        /// </summary>
        public readonly ConcurrentDictionary<string, TorlerenProcessInfo> Processes = new ConcurrentDictionary<string, TorlerenProcessInfo>();

        /// <summary>
        /// Each proxy gets its own Proxy, ProxySession and diagnostics queues from the given task
        /// manager.
        /// </summary>
        public TestProxy(string processString, ITorlerenConfiguration configuration, ITaskManager tasks)
            : base(processString, configuration, tasks.CreateQueue("Proxy"), tasks.CreateQueue("ProxySession"),
                   new DiagnosticsHub(tasks.CreateQueue("ProxyDiagnostics")), null)
        {
            ProcessListChanged += list => list.ForEach(p => Processes[p.ProcessToString] = p);
            ProcessStateChanged += p => Processes[p.ProcessToString] = p;
            ProcessInfoChanged += p => Processes[p.ProcessToString] = p;
        }

        /// <summary>
        /// Exit is always allowed and display-client starts always return NotCompiled, so only
        /// process control is exercised.
        /// </summary>
        public override bool AllowExit => true;
        public override bool ReadyToExit => true;
        public override StartResult BeginStartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback) => StartResult.NotCompiled;
        public override StartResult RestartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback) => StartResult.NotCompiled;
        public override StartResult EndStartDisplayClient(IAsyncResult asyncResult) => StartResult.NotCompiled;
    }

    /// <summary>
    /// A temporary product ini, the back end host's process manager on the runtime manager pipe,
    /// the stand-in runtime process (Torleren32.exe beside the tests) and a connected UI proxy.
    /// </summary>
    internal sealed class RuntimeManagerFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rtm-tests-" + Guid.NewGuid().ToString("N"));
        public TorlerenConfiguration Configuration;
        public TestProxy Ui;
        private readonly TaskManager tasks = new TaskManager();
        private TorlerenProcessManager manager;
        private readonly HashSet<int> pids = new HashSet<int>();

        /// <summary>
        /// extraIni is appended after the fixed lines, so a section it names again, such as
        /// [RuntimeManager], appears twice in the file.
        /// </summary>
        public RuntimeManagerFixture(string extraIni = "", int autoRestartTrigger = 3600)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Project"));
            IniPath = Path.Combine(Folder, "Torleren.ini");
            // BIN points at the test output folder with any trailing '/' trimmed. MultiProcess
            // with Client1 and Data1 matches the default count of 2 in WaitForAll.
            File.WriteAllText(IniPath, string.Join(Environment.NewLine,
                "[CTEDIT]", "RUN=" + Path.Combine(Folder, "Project"), "BIN=" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'),
                "IgnoreLastSetupPath=1",
                "[RuntimeManager]", "ExitAfterShutdown=0", "AutoRestartTrigger=" + autoRestartTrigger,
                "[SystemConfiguration]", "MultiProcess=1", "Client=Client1", "Servers=Data1",
                "[Server.Data1]", "Type=Data", "Cluster=Cluster1") + Environment.NewLine + extraIni);
        }

        public string IniPath { get; }

        public TorlerenConfiguration NewConfiguration(string runMode)
        {
            return new TorlerenConfiguration(new[] { "-I" + IniPath }, AppDomain.CurrentDomain.BaseDirectory, runMode);
        }

        /// <summary>Starts the back end (which starts the processes) and connects the UI proxy.</summary>
        public void Start()
        {
            // Configuration must be set before Connect, which builds the UI proxy from it; the
            // callback passed to Program.Start does nothing.
            Configuration = NewConfiguration("RuntimeManager.BackEnd");
            manager = Program.Start(Configuration, tasks, m => { });
            Ui = Connect("RuntimeManagerUI");
        }

        public TestProxy Connect(string processString)
        {
            var proxy = new TestProxy(processString, Configuration, tasks);
            proxy.Initialise();
            return proxy;
        }

        public TorlerenProcessInfo[] WaitForAll(InstanceStateEnum state, int count = 2)
        {
            // Succeeds only when exactly count processes are known and all are in state. Ids of 0
            // are not recorded, and on a timeout the assertion throws before any id is recorded.
            TorlerenProcessInfo[] found = null;
            WaitFor(() =>
            {
                found = Ui.Processes.Values.ToArray();
                return found.Length == count && found.All(p => p.State == state);
            });
            foreach (var p in found.Where(p => p.ProcessId != 0))
            {
                pids.Add(p.ProcessId);
            }
            return found;
        }

        /// <summary>
        /// Polls every 50 ms. After 30 s, Assert.True throws "timed out", which fails the test or,
        /// inside Dispose, is swallowed.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Shutdown is attempted only over a connected UI proxy, and a timeout waiting for
            // Stopped is ignored so cleanup continues.
            if (Ui != null && Ui.State == Torleren.Platform.Transport.ConnectionState.Connected)
            {
                Ui.StartShutdown(ShutdownModes.ShutdownClient);
                try { WaitForAll(InstanceStateEnum.Stopped); } catch (Exception) { }
            }
            foreach (int pid in pids)
            {
                // GetProcessById throws for a process that has already exited; that is ignored.
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            }
            // The back-end manager and the UI proxy are cleaned up before the task manager they
            // were built on is disposed.
            manager?.Cleanup().EnqueueAndWait();
            Ui?.Cleanup();
            tasks.Dispose();
            Configuration?.Dispose();
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
