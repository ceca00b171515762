namespace Torleren.Platform.Tasks
{
    using System;
    using System.Threading;

    /// <summary>
    /// A task that enqueues itself on its queue when its timer fires: first after the due time,
    /// then every period, until stopped or disposed. A tick is skipped while the previous one is
    /// still waiting on the queue.
    /// </summary>
#if NETFRAMEWORK
    public
#else
    internal
#endif
    class TimerTask : Task, IDisposable
    {
        private readonly Timer timer;
        private int period;
        private int queued;
        private volatile bool disposed;

        public TimerTask(int dueTime, int period, ITaskQueue taskQueue, TaskMethod method) : base(taskQueue, method)
        {
            this.period = period;
            timer = new Timer(OnTimer, null, dueTime, period);
        }

        public void Change(int dueTime, int period)
        {
            this.period = period;
            timer.Change(dueTime, period);
        }

        public void Start(int dueTime)
        {
            timer.Change(dueTime, period);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            disposed = true;
            timer.Dispose();
        }

        protected override void Run()
        {
            Interlocked.Exchange(ref queued, 0);
            if (!disposed)
            {
                base.Run();
            }
        }

        private void OnTimer(object state)
        {
            if (!disposed && Interlocked.CompareExchange(ref queued, 1, 0) == 0)
            {
                Enqueue();
            }
        }
    }
}
