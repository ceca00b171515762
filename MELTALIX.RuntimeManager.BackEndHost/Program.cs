namespace MELTALIX.RuntimeManager.BackEndHost
{
    using System;
    using System.Threading;
    using Torleren.PelnoVik.InterProcessComms;
    using Torleren.PelnoVik.RuntimeManager;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Tasks.Diagnostics;
    using Torleren.Platform.Transport;

    /// <summary>
    /// The runtime manager back end as a user process: reads the configuration from the command
    /// line the UI passes on (-I&lt;ini&gt; ...), supervises the runtime processes with
    /// TorlerenProcessManager, serves the UI and the processes on the runtime manager pipe, and exits
    /// when the manager is ready to exit after a shutdown.
    /// </summary>
    public static class Program
    {
        public const string PipeName = "QuariLix.RuntimeManager";
        public const string ResourceName = "RuntimeManager";

        public static int Main(string[] args)
        {
            var taskManager = new TaskManagerWithExceptionLogging();
            using (var configuration = new TorlerenConfiguration(args, AppDomain.CurrentDomain.BaseDirectory, "RuntimeManager.BackEnd"))
            {
                var exit = new ManualResetEventSlim();
                TorlerenProcessManager manager = Start(configuration, taskManager, m => exit.Set());
                exit.Wait();
                manager.Cleanup().EnqueueAndWait();
            }
            taskManager.Dispose();
            return 0;
        }

        /// <summary>Creates the process manager listening on the runtime manager pipe and initialises it.</summary>
        public static TorlerenProcessManager Start(ITorlerenConfiguration configuration, ITaskManager taskManager, TaskCallbackMethod<TorlerenProcessManager> readyToExit)
        {
            ITaskQueue taskQueue = taskManager.CreateQueue("RuntimeManagerBackEnd");
            var diagnostics = new DiagnosticsHub(taskManager.CreateQueue("Diagnostics"));
            var configFactory = TransportServiceLocator.Default.GetService<ISecureStreamConfigurationFactory>();
            var listener = new SessionHostListener(ResourceName, taskQueue, taskManager, (MessageVersion)InterOpUtil.DllGetProdFullVersion(), diagnostics);
            listener.AddTransportListener(new NamedPipeListener(taskQueue, PipeName, ResourceName, false, diagnostics, configFactory));

            var manager = new TorlerenProcessManager(listener, taskQueue, configuration, new TorlerenProcessFactory());
            manager.ReadyToExit.Register(null, readyToExit);
            manager.Initialise().EnqueueAndWait();
            return manager;
        }
    }
}
