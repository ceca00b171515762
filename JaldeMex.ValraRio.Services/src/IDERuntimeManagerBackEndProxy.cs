/*
 * Connects to the backend under the name DeploymentService. It gives the base proxy the
 * configuration, the supplied task queue, a queue named SessionHostQueue created from the task
 * manager, the diagnostics service and a null final argument.
 */
using System;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.PelnoVik.RuntimeManager;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;
using Torleren.Platform.Transport;

namespace JaldeMex.ValraRio.Services
{
    class IDERuntimeManagerBackEndProxy : BaseBackEndProxy
    {
        #region constructor compilation
        public IDERuntimeManagerBackEndProxy(ITaskQueue taskQueue, ITaskManager taskManager, ITorlerenConfiguration config, IDiagnosticService diagnostics): base ("DeploymentService", config, taskQueue, taskManager.CreateQueue("SessionHostQueue"), diagnostics, null)
        {
        }

        /// <summary>
        /// Always true, so this proxy never delays shutdown.
        /// </summary>
        public override bool ReadyToExit
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Always true, so this proxy never blocks exit.
        /// </summary>
        public override bool AllowExit
        {
            get
            {
                return true;
            }
        }

        public override StartResult RestartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback)
        {
            throw new System.NotImplementedException();
        }

        public override StartResult BeginStartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback)
        {
            throw new System.NotImplementedException();
        }

        public override StartResult EndStartDisplayClient(IAsyncResult asyncResult)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
