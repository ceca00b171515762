namespace Torleren.Platform.Tasks
{
    using System;
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// What every task shares: its queue, its completion callbacks and its cancel flag.
    /// </summary>
    public abstract class BaseTask : ITask
    {
        private readonly TaskEvent<ITask> completed = new TaskEvent<ITask>();
        private volatile bool canceled;

        protected BaseTask(ITaskQueue taskQueue)
        {
            TaskQueue = taskQueue;
        }

        public IRegisterTaskCallback<ITask> Completed
        {
            get { return completed; }
        }

        public ITaskQueue TaskQueue { get; }

        /// <summary>
        /// Cancelling only sets this flag; the task's own code decides what to skip.
        /// </summary>
        public bool IsCanceled
        {
            get { return canceled; }
        }

        /// <summary>The exception the task's code threw, if any.</summary>
        public Exception Exception { get; private set; }

        public virtual void Cancel()
        {
            canceled = true;
        }

        public void Enqueue()
        {
            TaskQueue.Enqueue(this);
        }

        public void EnqueueAndWait()
        {
            TaskQueue.EnqueueAndWait(this);
        }

        public abstract void Execute();

        /// <summary>Throws again the exception the task's code threw, if any.</summary>
        public void CheckException()
        {
            if (Exception != null)
            {
                ExceptionDispatchInfo.Capture(Exception).Throw();
            }
        }

        /// <summary>
        /// Queues the Completed callbacks, each on the queue it was registered with.
        /// </summary>
        protected void OnCompleted()
        {
            completed.EnqueueCallbackTasks(this);
        }

        /// <summary>
        /// Records an exception thrown by the task's code and completes the task, so that no one
        /// waits for it forever; the caller rethrows.
        /// </summary>
        protected void OnFailed(Exception exception)
        {
            Exception = exception;
            OnCompleted();
        }
    }

    /// <summary>
    /// A task whose code may keep it open after it returns (CompleteManually), to be completed
    /// later by a call to Complete.
    /// </summary>
    public abstract class BaseManualCompletionTask : BaseTask
    {
        protected BaseManualCompletionTask(ITaskQueue taskQueue) : base(taskQueue)
        {
        }

        public bool CompleteManually { get; set; }

        public void Complete()
        {
            OnCompleted();
        }

        public override void Execute()
        {
            try
            {
                Run();
            }
            catch (Exception exception)
            {
                OnFailed(exception);
                throw;
            }

            if (!CompleteManually)
            {
                Complete();
            }
        }

        protected abstract void Run();
    }

    /// <summary>
    /// Runs a callback on a queue; nothing waits for it.
    /// </summary>
    internal sealed class ActionTask : BaseTask
    {
        private readonly Action action;

        internal ActionTask(ITaskQueue taskQueue, Action action) : base(taskQueue)
        {
            this.action = action;
        }

        public override void Execute()
        {
            action();
            OnCompleted();
        }
    }
}
