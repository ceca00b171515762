namespace Torleren.PelnoVik.PlatformHost
{
    using System;
    using System.Runtime.InteropServices;
    using Torleren.PelnoVik.Kernel;
    using Torleren.PelnoVik.PlatformHostBase;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// The task queue factory class.
    /// </summary>
    internal class KernelTaskQueueFactory : ITaskQueueFactory
    {
        /// <summary>
        /// Creates the task queue.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="processOtherWindowMessages">if set to <c>true</c> [process other window messages].</param>
        /// <returns>The created task queue.</returns>
        public virtual ITaskQueue CreateTaskQueue(string name, [MarshalAs(UnmanagedType.U1)] bool processOtherWindowMessages)
        {
            // Every queue handed out is a kernel task queue; release expects the same type back.
            ITaskQueue result = KernelTaskQueue.Initialise(name, processOtherWindowMessages);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Releases the task queue.
        /// </summary>
        /// <param name="taskQueue">The task queue.</param>
        public virtual void ReleaseTaskQueue(ITaskQueue taskQueue)
        {
            // Queues of any other type are ignored, so releasing a foreign queue does nothing.
            KernelTaskQueue ktQueue = taskQueue as KernelTaskQueue;
            if (ktQueue != null)
            {
                KernelTaskQueue.Release(ktQueue);
            }
        }
    }
}
