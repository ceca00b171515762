/*
 * Supplies thread-backed task queues. TaskManager creates queues that each own one background
 * thread; the thread dequeues tasks under a lock and hands them to the manager's overridable
 * ExecuteTask. EnqueueAndWait called on a queue's own thread keeps draining that queue until the
 * awaited task completes. TaskQueuePool spreads work round-robin over processor-sized sets of
 * queues, and DelayedEnqueueManager uses one-shot timers to enqueue tasks later.
 */
namespace Torleren.Platform.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using Torleren.Platform.Logging;

    /// <summary>
    /// A task queue that hands its tasks to something else to run (a UI thread, a kernel loop).
    /// </summary>
    public abstract class BaseTaskQueue : ITaskQueue
    {
        protected BaseTaskQueue(string name, string type)
        {
            Name = name;
            Type = type;
            // IDs come from a process-wide Interlocked counter starting at 1, so each queue gets a
            // distinct ID even across managers.
            ID = TaskQueueIds.Next();
        }

        public string Name { get; }

        public string Type { get; }

        public int ID { get; }

        public abstract void Enqueue(ITask task);

        public virtual void EnqueueAndWait(ITask task)
        {
            using (var done = new ManualResetEventSlim())
            {
                // A null queue makes done.Set run directly on the thread that completes the task,
                // so the wait needs no queue to be free. Registering before Enqueue keeps a fast
                // completion from being missed.
                task.Completed.Register(null, t => done.Set(), true);
                Enqueue(task);
                done.Wait();
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Creates task queues, each running its tasks one at a time, in order, on its own thread.
    /// Disposing the manager stops the threads of all its queues.
    /// </summary>
    public class TaskManager : ITaskManager, IDisposable
    {
        private const string LoggingCategory = "TaskManager";
        private static readonly object DefaultLock = new object();
        private static TaskManager defaultManager;
        private readonly List<ThreadTaskQueue> queues = new List<ThreadTaskQueue>();
        private bool disposed;

        public static TaskManager Default
        {
            get
            {
                lock (DefaultLock)
                {
                    // Created on first use under the lock; every later call returns the same
                    // instance.
                    return defaultManager ?? (defaultManager = new TaskManager());
                }
            }
        }

        public ITaskQueue CreateQueue(string name)
        {
            lock (queues)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                var queue = new ThreadTaskQueue(this, name);
                queues.Add(queue);
                return queue;
            }
        }

        public void Dispose()
        {
            ThreadTaskQueue[] current;
            lock (queues)
            {
                // The list is copied and cleared under the lock, then each queue is disposed
                // outside it, because each Dispose may wait up to five seconds for its thread.
                disposed = true;
                current = queues.ToArray();
                queues.Clear();
            }

            foreach (ThreadTaskQueue queue in current)
            {
                queue.Dispose();
            }
        }

        /// <summary>
        /// Runs one task on the calling queue thread. An exception the task throws is not caught here.
        /// </summary>
        protected virtual void ExecuteTask(ITask task, bool shouldLogTaskExecution)
        {
            if (shouldLogTaskExecution)
            {
                Logger.Write(string.Format("Executing {0} on queue {1}", task, task.TaskQueue), 30, TraceEventType.Verbose, LoggingCategory);
            }

            task.Execute();
        }

        internal void Run(ITask task)
        {
            ExecuteTask(task, Logger.ShouldLog(30, TraceEventType.Verbose, LoggingCategory));
        }

        /// <summary>
        /// A queue with its own worker thread.
        /// </summary>
        private sealed class ThreadTaskQueue : BaseTaskQueue, IDisposable
        {
            private readonly TaskManager manager;
            private readonly Queue<ITask> tasks = new Queue<ITask>();
            private readonly Thread thread;
            private bool stopping;

            internal ThreadTaskQueue(TaskManager manager, string name) : base(name, manager.GetType().Name)
            {
                this.manager = manager;
                thread = new Thread(() =>
                {
                    // until is never true here, so the thread leaves this loop only when RunNext
                    // sees the stopping flag.
                    while (RunNext(() => false))
                    {
                    }
                });
                thread.IsBackground = true;
                thread.Name = name;
                thread.Start();
            }

            public override void Enqueue(ITask task)
            {
                lock (tasks)
                {
                    if (!stopping)
                    {
                        tasks.Enqueue(task);
                        Monitor.PulseAll(tasks);
                    }
                }
            }

            public override void EnqueueAndWait(ITask task)
            {
                if (Thread.CurrentThread != thread)
                {
                    base.EnqueueAndWait(task);
                    return;
                }

                // On this queue's own thread the queue goes on running its tasks until this one
                // has completed.
                bool done = false;
                // The flag is set under the same lock RunNext waits on, and the pulse wakes that
                // wait. This lets the nested loop see done even when the task completes on another
                // thread.
                task.Completed.Register(null, t =>
                {
                    lock (tasks)
                    {
                        done = true;
                        Monitor.PulseAll(tasks);
                    }
                }, true);
                Enqueue(task);
                // Runs queued tasks on this thread, including ones enqueued before this task. It
                // returns once done is true or the queue is stopping, and leaves any remaining
                // tasks to the outer worker loop.
                while (RunNext(() => done))
                {
                }
            }

            public void Dispose()
            {
                lock (tasks)
                {
                    stopping = true;
                    tasks.Clear();
                    Monitor.PulseAll(tasks);
                }

                // The worker thread cannot join itself, so a Dispose from one of its own tasks
                // only sets the flag. From any other thread, Dispose waits at most 5000 ms.
                if (Thread.CurrentThread != thread)
                {
                    thread.Join(5000);
                }
            }

            private bool RunNext(Func<bool> until)
            {
                ITask task;
                lock (tasks)
                {
                    while (tasks.Count == 0 && !stopping && !until())
                    {
                        Monitor.Wait(tasks);
                    }

                    // Checked before dequeuing, so stopping or a satisfied until ends the loop
                    // even when tasks are still queued.
                    if (stopping || until())
                    {
                        return false;
                    }

                    task = tasks.Dequeue();
                }

                // Run outside the lock so other threads can enqueue while a task executes.
                manager.Run(task);
                return true;
            }
        }
    }

    /// <summary>
    /// The task manager for queues whose tasks may block, such as modal dialogs.
    /// </summary>
    public class BlockingTaskManager : TaskManager
    {
        private static readonly object DefaultLock = new object();
        private static BlockingTaskManager defaultManager;

        /// <summary>
        /// Hides TaskManager.Default with a separate, lazily created instance, so the two Default
        /// properties hand out different managers.
        /// </summary>
        public static new BlockingTaskManager Default
        {
            get
            {
                lock (DefaultLock)
                {
                    return defaultManager ?? (defaultManager = new BlockingTaskManager());
                }
            }
        }
    }

    /// <summary>
    /// A fixed set of queues of one manager, handed out in turn.
    /// </summary>
    public class TaskQueuePool : IDisposable
    {
        private readonly ITaskQueue[] queues;
        private int next = -1;

        public TaskQueuePool(string name, ITaskManager taskManager)
        {
            // At least two queues, otherwise one per processor. One core gives 2 queues; eight
            // cores give 8, named name[0] to name[7].
            queues = new ITaskQueue[Math.Max(2, Environment.ProcessorCount)];
            for (int i = 0; i < queues.Length; i++)
            {
                queues[i] = taskManager.CreateQueue(string.Format("{0}[{1}]", name, i));
            }
        }

        public ITaskQueue GetNextQueue()
        {
            // next starts at -1, so the first call returns queue 0. The uint cast keeps the index
            // in range after the counter wraps: int.MaxValue + 1 becomes int.MinValue, which is
            // 2147483648 as a uint, and 2147483648 % 8 is 0.
            return queues[(int)((uint)Interlocked.Increment(ref next) % (uint)queues.Length)];
        }

        public void Dispose()
        {
            // Only queues that implement IDisposable are stopped; those created by TaskManager do
            // implement it.
            foreach (ITaskQueue queue in queues)
            {
                (queue as IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Enqueues tasks after a delay.
    /// </summary>
    public class DelayedEnqueueManager : IDisposable
    {
        private static readonly object DefaultLock = new object();
        private static DelayedEnqueueManager defaultManager;
        private readonly HashSet<Timer> timers = new HashSet<Timer>();
        private bool disposed;

        public static DelayedEnqueueManager Default
        {
            get
            {
                lock (DefaultLock)
                {
                    return defaultManager ?? (defaultManager = new DelayedEnqueueManager());
                }
            }
        }

        public void EnqueueDelayed(ITask task, int delayInMilliseconds)
        {
            Timer timer = null;
            // The timer is created unstarted, so it is assigned before its callback can read it.
            // The Change call below starts it.
            timer = new Timer(state =>
            {
                lock (timers)
                {
                    // Remove fails once Dispose has cleared the set, so the task is not enqueued
                    // after the manager is disposed.
                    if (!timers.Remove(timer))
                    {
                        return;
                    }
                }

                timer.Dispose();
                task.Enqueue();
            });
            lock (timers)
            {
                if (disposed)
                {
                    timer.Dispose();
                    return;
                }

                timers.Add(timer);
            }

            // A negative delay is clamped to 0, so the task is enqueued at once. The infinite
            // period makes the timer fire only once.
            timer.Change(Math.Max(0, delayInMilliseconds), Timeout.Infinite);
        }

        public void Dispose()
        {
            lock (timers)
            {
                disposed = true;
                // Each pending task is dropped: its timer is stopped, and after Clear a callback
                // that reaches the Remove check returns without enqueuing.
                foreach (Timer timer in timers)
                {
                    timer.Dispose();
                }

                timers.Clear();
            }
        }
    }
}
