// Torleren.PelnoVik.InterProcessComms (home: Torleren.PelnoVik/, which lacks it): the session of a
// runtime process to the runtime manager's back end, over its named pipe (as 011's BaseBackEndProxy).
namespace Torleren.PelnoVik.InterProcessComms
{
    using Torleren.PelnoVik.Kernel;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Transport;

    public class RuntimeManagerSessionProxy : SessionProxy
    {
        public const string PipeName = "QuariLix.RuntimeManager";

        public RuntimeManagerSessionProxy()
            : this(KernelTaskQueue.Initialise("RuntimeManagerSession", false))
        {
        }

        protected RuntimeManagerSessionProxy(ITaskQueue taskQueue)
            : base(new SessionHost("RuntimeManager", taskQueue, (MessageVersion)InterOpUtil.DllGetProdFullVersion(), null), taskQueue)
        {
            Session.AddTransport(new NamedPipeTransport(taskQueue, PipeName, "RuntimeManager", null, null), true);
        }

        /// <summary>The task that starts the session; its connect attempts then run on their own.</summary>
        public ITask StartAndWaitForFirstConnectAttempt()
        {
            return Session.Start();
        }
    }
}
