namespace Torleren.Platform.Tasks
{
    using System.Threading;

    /// <summary>
    /// A callback run on a task queue with the value an event or a task completion passes on.
    /// </summary>
    public delegate void TaskCallbackMethod<T>(T value);

    /// <summary>
    /// Lets callers register callbacks that run, on the queue they name, when the source fires.
    /// </summary>
    public interface IRegisterTaskCallback<T>
    {
        void Register(ITaskQueue taskQueue, TaskCallbackMethod<T> callback);

        /// <summary>
        /// With <paramref name="removeAfterCall"/> the callback runs once and is then unregistered.
        /// A null queue runs the callback at once on the thread that fires.
        /// </summary>
        void Register(ITaskQueue taskQueue, TaskCallbackMethod<T> callback, bool removeAfterCall);

        void Unregister(TaskCallbackMethod<T> callback);
    }

    /// <summary>
    /// A unit of work bound to a task queue. Enqueue hands it to its queue, whose thread calls
    /// Execute; when the work is done the task completes and its Completed callbacks are queued.
    /// </summary>
    public interface ITask
    {
        IRegisterTaskCallback<ITask> Completed { get; }

        ITaskQueue TaskQueue { get; }

        bool IsCanceled { get; }

        void Cancel();

        void Enqueue();

        /// <summary>Enqueues the task and blocks until it has completed.</summary>
        void EnqueueAndWait();

        void Execute();
    }

    public interface ITask<T> : ITask
    {
        T Prop1 { get; set; }
    }

    public interface ITask<T1, T2> : ITask<T1>
    {
        T2 Prop2 { get; set; }
    }

    /// <summary>
    /// Runs the tasks handed to it one at a time, in order.
    /// </summary>
    public interface ITaskQueue
    {
        string Name { get; }

        string Type { get; }

        int ID { get; }

        void Enqueue(ITask task);

        void EnqueueAndWait(ITask task);
    }

    public interface ITaskManager
    {
        ITaskQueue CreateQueue(string name);
    }

    /// <summary>
    /// Creates and releases the task queues of a host.
    /// </summary>
    public interface ITaskQueueFactory
    {
        ITaskQueue CreateTaskQueue(string name, bool processOtherWindowMessages);

        void ReleaseTaskQueue(ITaskQueue taskQueue);
    }

    internal static class TaskQueueIds
    {
        private static int lastId;

        internal static int Next()
        {
            return Interlocked.Increment(ref lastId);
        }
    }
}
