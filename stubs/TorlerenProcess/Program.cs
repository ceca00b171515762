// Stands in for the product's runtime processes (Torleren32.exe and the OPC DA server host), which
// the repository lacks. Started by the runtime manager back end with the forwarded arguments,
// /R[<components>] and /C:<cpus>, it connects to the back end on the runtime manager pipe,
// announces itself with its component string, reports starting, progress and online as a runtime
// process does, keeps the hang monitor fed, and exits when the back end asks it to shut down.
// It holds no licence, so it always reports demo mode; nothing switches that off.
namespace TorlerenProcess
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using Torleren.PelnoVik.InterProcessComms;
    using Torleren.PelnoVik.PlatformMessages;
    using Torleren.PelnoVik.RuntimeManager;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Tasks.Diagnostics;
    using Torleren.Platform.Transport;

    public static class Program
    {
        private static readonly ManualResetEventSlim Exit = new ManualResetEventSlim();
        private static SessionProxy proxy;
        private static string components;

        public static int Main(string[] args)
        {
            string option = args.FirstOrDefault(a => a.StartsWith("/R[", StringComparison.OrdinalIgnoreCase) && a.EndsWith("]"));
            if (option == null)
            {
                Console.Error.WriteLine("usage: Torleren32.exe [options] /R[<components>] /C:<cpus>");
                return 1;
            }
            components = option.Substring(3, option.Length - 4);

            var taskManager = new TaskManager();
            ITaskQueue queue = taskManager.CreateQueue("RuntimeManagerSession");
            var diagnostics = new DiagnosticsHub(queue);
            var session = new SessionHost("RuntimeManager", queue, (MessageVersion)InterOpUtil.DllGetProdFullVersion(), diagnostics);
            session.AddTransport(new NamedPipeTransport(queue, "QuariLix.RuntimeManager", "RuntimeManager", diagnostics, null), true);
            proxy = new SessionProxy(session, queue);
            proxy.Connected += OnConnected;
            proxy.RegisterReceivedMessageHandler(typeof(RuntimeManagerMessage), OnRuntimeManagerMessage);
            proxy.Attach();
            session.Start().Enqueue();

            // Any message resets the back end's hang monitor; progress 0 changes nothing shown.
            using (new Timer(_ => Send(RuntimeManagerMessageType.IndeterminateProgress, 0, string.Empty), null, 10000, 10000))
            {
                Exit.Wait();
            }
            Thread.Sleep(200);
            proxy.Cleanup();
            taskManager.Dispose();

            // The stop is answered: a thread still running must not keep the process alive.
            Environment.Exit(0);
            return 0;
        }

        private static void OnConnected(SessionProxy sender)
        {
            proxy.Send(new ProcessInfoChangedMessage(new TorlerenProcessInfo(Process.GetCurrentProcess().Id, components, true)));
            Send(RuntimeManagerMessageType.ProcessOffline, 0, string.Empty);
            Send(RuntimeManagerMessageType.ProgressText, 0, "Starting " + components);
            Send(RuntimeManagerMessageType.DeterminateProgress, 50, string.Empty);
            Send(RuntimeManagerMessageType.ProcessOnline, 0, string.Empty);
        }

        private static void OnRuntimeManagerMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var msg = (RuntimeManagerMessage)message;
            switch (msg.Type)
            {
                case RuntimeManagerMessageType.Shutdown:
                    Send(RuntimeManagerMessageType.RequestStopMessageResponse, 0, string.Empty);
                    Exit.Set();
                    break;
                case RuntimeManagerMessageType.NewDeploymentAvailable:
                    // A forced deployment is taken on without a restart, as a reload is.
                    if ((DeployRestartMode)msg.IntField == DeployRestartMode.Force)
                    {
                        goto case RuntimeManagerMessageType.ForceReLoad;
                    }
                    break;
                case RuntimeManagerMessageType.ForceReLoad:
                    Send(RuntimeManagerMessageType.ProgressText, 0, "Reloaded " + DateTime.Now.ToLongTimeString());
                    break;
            }
        }

        private static void Send(RuntimeManagerMessageType type, int intField, string stringField)
        {
            if (proxy.State == ConnectionState.Connected)
            {
                proxy.Send(new RuntimeManagerMessage(type, intField, stringField));
            }
        }
    }
}
