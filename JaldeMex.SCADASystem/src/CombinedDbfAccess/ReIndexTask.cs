/*
 * Tracks one queued rebuild. The worker checks IsCancelationRequested between keys and calls
 * SetTaskComplete exactly once at the end, and callers block on a manual-reset event until then.
 */
using System.Threading;

namespace JaldeMex.SCADASystem.CombinedDbfAccess
{
    internal class ReIndexTask : IReIndexTask
    {
        /// <summary>
        /// Manual reset keeps the event signalled once set, so every later wait returns at once.
        /// </summary>
        private readonly EventWaitHandle taskCompleteEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Volatile because it is written on the caller's thread and read in the worker's loop.
        /// </summary>
        private volatile bool isCancelationRequested;

        public ReIndexTask(string repositoryPath, string repositoryName)
        {
            IsCancelationRequested = false;
            IsComplete = false;
            RespositoryPath = repositoryPath;
            RepositoryName = repositoryName;
        }

        public bool IsCancelationRequested
        {
            get { return isCancelationRequested; }
            private set { isCancelationRequested = value; }
        }

        public bool IsComplete { get; set; }

        public TorlerenError Result { get; set; }

        public string RespositoryPath { get; private set; }

        public string RepositoryName { get; private set; }

        public void Cancel()
        {
            IsCancelationRequested = true;
            // Cancel also blocks until the worker finishes, whether it stopped early or had
            // already completed.
            taskCompleteEvent.WaitOne();
        }

        public void WaitForCompletion()
        {
            taskCompleteEvent.WaitOne();
        }

        public void SetTaskComplete(TorlerenError result)
        {
            // The result is stored before the event is signalled, so a released waiter reads the
            // final result.
            Result = result;
            taskCompleteEvent.Set();
            IsComplete = true;
        }
    }
}
