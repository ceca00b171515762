/*
 * Runs a set of tasks produced by an enumerator, either one after another or all at once.
 * BaseIterativeTask enqueues each yielded task and advances the enumerator, on its own queue, only
 * when that task's Completed callback fires. BaseForkJoinTask drains the enumerator first,
 * enqueues every task and counts their completions down to zero. In both, a yielded null is
 * skipped, and an exception from the enumerator goes to OnFailed and is rethrown. The concrete
 * classes only supply the enumerator from a delegate that is handed the task itself, so the
 * delegate can read Prop1 and Prop2.
 */
namespace Torleren.Platform.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Drives an enumerator of tasks: each yielded task is enqueued and the enumerator resumes, on
    /// this task's queue, when that task completes. This task completes when the enumerator ends.
    /// </summary>
    public abstract class BaseIterativeTask : BaseTask
    {
        /// <summary>
        /// Holds the sequence between Execute and its end. It is null before the first Execute and
        /// again after completion or failure, so a later Execute starts a fresh enumerator from
        /// GetTasks.
        /// </summary>
        private IEnumerator<ITask> enumerator;

        protected BaseIterativeTask(ITaskQueue taskQueue) : base(taskQueue)
        {
        }

        public override void Execute()
        {
            if (enumerator == null)
            {
                enumerator = GetTasks();
            }

            MoveNext();
        }

        protected abstract IEnumerator<ITask> GetTasks();

        private void MoveNext()
        {
            try
            {
                // Runs the enumerator's code up to its next yield. A yielded null is skipped and
                // the loop asks for the next value at once, so yield null followed by yield A
                // enqueues only A.
                while (enumerator.MoveNext())
                {
                    ITask next = enumerator.Current;
                    if (next != null)
                    {
                        // This is registered before Enqueue, so the callback is in place before
                        // the task can complete. It fires once, on this task's queue, so the
                        // enumerator is advanced there whatever queue the child ran on.
                        next.Completed.Register(TaskQueue, OnYieldedTaskCompleted, true);
                        next.Enqueue();
                        // Returning leaves this task incomplete; the next MoveNext call comes from
                        // the completion callback.
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                // Cleared so that a later Execute restarts the sequence instead of resuming a
                // failed one.
                enumerator = null;
                OnFailed(exception);
                throw;
            }

            // Reached only when the enumerator has no more values, so the task completes whether
            // or not any task was yielded.
            enumerator.Dispose();
            enumerator = null;
            OnCompleted();
        }

        private void OnYieldedTaskCompleted(ITask task)
        {
            MoveNext();
        }
    }

    public class IterativeTask : BaseIterativeTask
    {
        private readonly Func<IterativeTask, IEnumerator<ITask>> tasks;

        public IterativeTask(ITaskQueue taskQueue, Func<IterativeTask, IEnumerator<ITask>> tasks) : base(taskQueue)
        {
            this.tasks = tasks;
        }

        protected override IEnumerator<ITask> GetTasks()
        {
            return tasks(this);
        }
    }

    public class IterativeTask<T> : BaseIterativeTask, ITask<T>
    {
        private readonly Func<IterativeTask<T>, IEnumerator<ITask>> tasks;

        public IterativeTask(ITaskQueue taskQueue, Func<IterativeTask<T>, IEnumerator<ITask>> tasks) : base(taskQueue)
        {
            this.tasks = tasks;
        }

        public IterativeTask(T prop1, ITaskQueue taskQueue, Func<IterativeTask<T>, IEnumerator<ITask>> tasks) : this(taskQueue, tasks)
        {
            Prop1 = prop1;
        }

        public T Prop1 { get; set; }

        protected override IEnumerator<ITask> GetTasks()
        {
            return tasks(this);
        }
    }

    public class IterativeTask<T1, T2> : BaseIterativeTask, ITask<T1, T2>
    {
        private readonly Func<IterativeTask<T1, T2>, IEnumerator<ITask>> tasks;

        public IterativeTask(ITaskQueue taskQueue, Func<IterativeTask<T1, T2>, IEnumerator<ITask>> tasks) : base(taskQueue)
        {
            this.tasks = tasks;
        }

        public IterativeTask(T1 prop1, ITaskQueue taskQueue, Func<IterativeTask<T1, T2>, IEnumerator<ITask>> tasks) : this(taskQueue, tasks)
        {
            Prop1 = prop1;
        }

        public IterativeTask(T1 prop1, T2 prop2, ITaskQueue taskQueue, Func<IterativeTask<T1, T2>, IEnumerator<ITask>> tasks) : this(prop1, taskQueue, tasks)
        {
            Prop2 = prop2;
        }

        public T1 Prop1 { get; set; }

        public T2 Prop2 { get; set; }

        protected override IEnumerator<ITask> GetTasks()
        {
            return tasks(this);
        }
    }

    /// <summary>
    /// Enqueues every task its enumerator yields at once and completes when all of them have
    /// completed.
    /// </summary>
    public abstract class BaseForkJoinTask : BaseTask
    {
        /// <summary>
        /// Counts the forks that have not yet completed. It is set once per Execute and decremented
        /// with Interlocked in each fork's completion callback.
        /// </summary>
        private int pending;

        protected BaseForkJoinTask(ITaskQueue taskQueue) : base(taskQueue)
        {
        }

        public override void Execute()
        {
            // The whole enumerator is drained before any fork is enqueued, so no fork starts until
            // all of them are collected.
            var forks = new List<ITask>();
            try
            {
                using (IEnumerator<ITask> tasks = GetTasks())
                {
                    while (tasks.MoveNext())
                    {
                        if (tasks.Current != null)
                        {
                            forks.Add(tasks.Current);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                OnFailed(exception);
                throw;
            }

            // With no non-null forks nothing would ever decrement pending, so the task completes
            // here at once.
            if (forks.Count == 0)
            {
                OnCompleted();
                return;
            }

            // Every callback is registered before the first fork runs, so the count is whole.
            pending = forks.Count;
            foreach (ITask fork in forks)
            {
                fork.Completed.Register(TaskQueue, OnForkCompleted, true);
            }

            foreach (ITask fork in forks)
            {
                fork.Enqueue();
            }
        }

        protected abstract IEnumerator<ITask> GetTasks();

        private void OnForkCompleted(ITask task)
        {
            // With three forks, pending goes 3, 2, 1, 0. Only the third completion, in whatever
            // order the forks finish, calls OnCompleted.
            if (Interlocked.Decrement(ref pending) == 0)
            {
                OnCompleted();
            }
        }
    }

    public class ForkJoinTask : BaseForkJoinTask
    {
        private readonly Func<ForkJoinTask, IEnumerator<ITask>> tasks;

        public ForkJoinTask(ITaskQueue taskQueue, Func<ForkJoinTask, IEnumerator<ITask>> tasks) : base(taskQueue)
        {
            this.tasks = tasks;
        }

        protected override IEnumerator<ITask> GetTasks()
        {
            return tasks(this);
        }
    }

    public class ForkJoinTask<T> : BaseForkJoinTask, ITask<T>
    {
        private readonly Func<ForkJoinTask<T>, IEnumerator<ITask>> tasks;

        public ForkJoinTask(ITaskQueue taskQueue, Func<ForkJoinTask<T>, IEnumerator<ITask>> tasks) : base(taskQueue)
        {
            this.tasks = tasks;
        }

        public ForkJoinTask(T prop1, ITaskQueue taskQueue, Func<ForkJoinTask<T>, IEnumerator<ITask>> tasks) : this(taskQueue, tasks)
        {
            Prop1 = prop1;
        }

        public T Prop1 { get; set; }

        protected override IEnumerator<ITask> GetTasks()
        {
            return tasks(this);
        }
    }
}
