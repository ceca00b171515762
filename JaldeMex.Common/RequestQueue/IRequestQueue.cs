using System;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeMex.Common.RequestQueue
{
    /// <summary>
    /// Runs requests one at a time, in order, on the queue's own thread.
    /// </summary>
    public interface IRequestQueue
    {
        /// <summary>Queues the request and returns at once.</summary>
        Task QueueRequest(Action request, CancellationToken cancellationToken = default);

        /// <summary>Queues the request and returns a task for its result.</summary>
        Task<T> QueueRequest<T>(Func<T> request, CancellationToken cancellationToken = default);

        /// <summary>Queues the request and waits for it; its exception is thrown to the caller.</summary>
        void QueueRequestAndWait(Action request, CancellationToken cancellationToken = default);

        /// <summary>Queues the request, waits for it and returns its result.</summary>
        T QueueRequestAndWait<T>(Func<T> request, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A request queue that one thread can take over: while locked, that thread's requests run at once on
    /// that thread and the queue's own thread runs nothing.
    /// </summary>
    public interface ILockableRequestQueue : IRequestQueue
    {
        void LockQueueToCurrentThread();

        void UnlockQueue();
    }
}
