namespace Torleren.Platform.Tasks
{
    // The classes named Task are public on .NET Framework. On net10.0 they are internal: the
    // net10.0 callers (030/031) also import System.Threading.Tasks, whose Task they mean.

#if NETFRAMEWORK
    public
#else
    internal
#endif
    delegate void TaskMethod(Task task);

#if NETFRAMEWORK
    public
#else
    internal
#endif
    delegate void TaskMethod<T>(Task<T> task);

#if NETFRAMEWORK
    public
#else
    internal
#endif
    delegate void TaskMethod<T1, T2>(Task<T1, T2> task);

    /// <summary>
    /// A task that runs a method on its queue.
    /// </summary>
#if NETFRAMEWORK
    public
#else
    internal
#endif
    class Task : BaseManualCompletionTask
    {
        private readonly TaskMethod method;

        public Task(ITaskQueue taskQueue, TaskMethod method) : base(taskQueue)
        {
            this.method = method;
        }

        protected override void Run()
        {
            method(this);
        }
    }

    /// <summary>
    /// A task that runs a method on its queue and carries one value.
    /// </summary>
#if NETFRAMEWORK
    public
#else
    internal
#endif
    class Task<T> : BaseManualCompletionTask, ITask<T>
    {
        private readonly TaskMethod<T> method;

        public Task(ITaskQueue taskQueue, TaskMethod<T> method) : base(taskQueue)
        {
            this.method = method;
        }

        /// <summary>A task with no queue, for a result that arrives by a call to Complete.</summary>
        public Task(TaskMethod<T> method) : this(null, method)
        {
        }

        public Task(T prop1, ITaskQueue taskQueue, TaskMethod<T> method) : this(taskQueue, method)
        {
            Prop1 = prop1;
        }

        public T Prop1 { get; set; }

        protected override void Run()
        {
            method(this);
        }
    }

    /// <summary>
    /// A task that runs a method on its queue and carries two values.
    /// </summary>
#if NETFRAMEWORK
    public
#else
    internal
#endif
    class Task<T1, T2> : BaseManualCompletionTask, ITask<T1, T2>
    {
        private readonly TaskMethod<T1, T2> method;

        public Task(ITaskQueue taskQueue, TaskMethod<T1, T2> method) : base(taskQueue)
        {
            this.method = method;
        }

        public Task(T1 prop1, ITaskQueue taskQueue, TaskMethod<T1, T2> method) : this(taskQueue, method)
        {
            Prop1 = prop1;
        }

        public Task(T1 prop1, T2 prop2, ITaskQueue taskQueue, TaskMethod<T1, T2> method) : this(prop1, taskQueue, method)
        {
            Prop2 = prop2;
        }

        public T1 Prop1 { get; set; }

        public T2 Prop2 { get; set; }

        protected override void Run()
        {
            method(this);
        }
    }
}
