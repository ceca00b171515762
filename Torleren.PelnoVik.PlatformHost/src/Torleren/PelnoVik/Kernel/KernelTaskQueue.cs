// Torleren.PelnoVik.Kernel (home: Torleren.PelnoVik/, which lacks it): the task queues the native
// kernel runs. Here a managed queue thread stands in for the kernel task that would run them.
namespace Torleren.PelnoVik.Kernel
{
    using Torleren.Platform.Tasks;

    public class KernelTaskQueue : BaseTaskQueue
    {
        private readonly ITaskQueue _inner;
        private volatile bool _released;

        private KernelTaskQueue(string name)
            : base(name, "Kernel")
        {
            _inner = TaskManager.Default.CreateQueue(name);
        }

        public static KernelTaskQueue Initialise(string name, bool processOtherWindowMessages)
        {
            return new KernelTaskQueue(name);
        }

        /// <summary>After release the queue takes no more tasks.</summary>
        public static void Release(KernelTaskQueue taskQueue)
        {
            taskQueue._released = true;
        }

        public override void Enqueue(ITask task)
        {
            if (!_released)
            {
                _inner.Enqueue(task);
            }
        }

        public override void EnqueueAndWait(ITask task)
        {
            if (!_released)
            {
                _inner.EnqueueAndWait(task);
            }
        }

        /// <summary>Runs a task and waits for it from outside the kernel's own scheduling.</summary>
        public void KerBackDoorEnqueueAndWait(ITask task, bool processMessages)
        {
            EnqueueAndWait(task);
        }
    }
}
