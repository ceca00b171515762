/*
 * Runs queued requests one at a time on a single worker thread. All state (pending items, owner,
 * lock depth, busy, disposed) is guarded by one monitor, and every change is signalled with
 * PulseAll. QueueRequest wraps the request in an item that completes a task, and the worker
 * dequeues items under the lock and runs them outside it. A thread that locks the queue first
 * waits for the worker to go idle. It then runs its own requests inline while the worker waits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeMex.Common.RequestQueue
{
    /// <summary>
    /// A single worker thread takes requests in order. A request that the worker itself (or the thread
    /// holding the lock) makes and waits for runs at once, so nested calls do not deadlock.
    /// </summary>
    public class RequestQueue : ILockableRequestQueue, IDisposable
    {
        private readonly object sync = new object();
        private readonly Queue<Action> pending = new Queue<Action>();
        private readonly Thread worker;
        /// <summary>
        /// The thread that holds the lock, or null when the queue is unlocked.
        /// </summary>
        private Thread owner;
        /// <summary>
        /// Nesting depth of the owner's locks; the queue is released only when it falls back to
        /// zero.
        /// </summary>
        private int lockCount;
        /// <summary>
        /// True while the worker runs an item outside the monitor; lockers wait for it to clear.
        /// </summary>
        private bool busy;
        private bool disposed;

        public RequestQueue(string name)
            : this(name, ApartmentState.MTA)
        {
        }

        public RequestQueue(string name, ApartmentState apartmentState)
        {
            this.Name = name;
            // A background thread does not keep the process alive at exit.
            this.worker = new Thread(this.Run) { IsBackground = true, Name = name };
            // Only STA is set explicitly; any other value leaves the thread's default apartment.
            if (apartmentState == ApartmentState.STA)
            {
                this.worker.SetApartmentState(apartmentState);
            }

            this.worker.Start();
        }

        public string Name { get; }

        public Task QueueRequest(Action request, CancellationToken cancellationToken = default)
        {
            // Wraps the action as a function returning null, so both overloads share one path.
            return this.QueueRequest<object>(() =>
            {
                request();
                return null;
            }, cancellationToken);
        }

        public Task<T> QueueRequest<T>(Func<T> request, CancellationToken cancellationToken = default)
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNull(request, nameof(request));
            var completion = new TaskCompletionSource<T>();
            Action item = () =>
            {
                // The token is checked only when the item runs, not when it is queued. A request
                // cancelled while waiting still leaves the queue but is never called.
                if (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled();
                    return;
                }

                try
                {
                    completion.TrySetResult(request());
                }
                catch (Exception e)
                {
                    // The exception goes into the task, so the worker loop never sees it and keeps
                    // running.
                    completion.TrySetException(e);
                }
            };

            lock (this.sync)
            {
                // Only the lock owner runs inline. A worker that has not locked the queue enqueues
                // its own non-waiting request behind the item it is running.
                if (this.owner != Thread.CurrentThread)
                {
                    this.pending.Enqueue(item);
                    Monitor.PulseAll(this.sync);
                    return completion.Task;
                }
            }

            // Runs outside the monitor so the request can call back into the queue.
            item();
            return completion.Task;
        }

        public void QueueRequestAndWait(Action request, CancellationToken cancellationToken = default)
        {
            this.QueueRequestAndWait<object>(() =>
            {
                request();
                return null;
            }, cancellationToken);
        }

        public T QueueRequestAndWait<T>(Func<T> request, CancellationToken cancellationToken = default)
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNull(request, nameof(request));
            // Waiting for a queued copy here would deadlock: the worker is busy with the caller's
            // own item, or the owner's lock keeps the worker from dequeuing.
            if (Thread.CurrentThread == this.worker || this.owner == Thread.CurrentThread)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return request();
            }

            Task<T> task = this.QueueRequest(request, cancellationToken);
            try
            {
                // Result blocks and wraps any failure in an AggregateException. A cancelled task
                // gives one TaskCanceledException inside it.
                return task.Result;
            }
            catch (AggregateException e) when (e.InnerExceptions.Count == 1)
            {
                // Rethrows the single inner exception with its original stack trace. The throw
                // that follows is never reached and only gives the catch block an exit.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public void LockQueueToCurrentThread()
        {
            lock (this.sync)
            {
                if (this.owner == Thread.CurrentThread)
                {
                    // Locking is re-entrant: two locks from one thread need two unlocks.
                    this.lockCount++;
                    return;
                }

                // The worker may lock its own queue from inside a request; otherwise wait until it is idle.
                while (Thread.CurrentThread != this.worker && (this.owner != null || this.busy))
                {
                    Monitor.Wait(this.sync);
                }

                this.owner = Thread.CurrentThread;
                this.lockCount = 1;
            }
        }

        public void UnlockQueue()
        {
            lock (this.sync)
            {
                // An unlock from a thread that does not own the queue is ignored.
                if (this.owner == Thread.CurrentThread && --this.lockCount == 0)
                {
                    this.owner = null;
                    // Wakes the worker and any threads waiting to lock.
                    Monitor.PulseAll(this.sync);
                }
            }
        }

        public void Dispose()
        {
            lock (this.sync)
            {
                // The worker returns at its next check, even when items are still queued.
                this.disposed = true;
                Monitor.PulseAll(this.sync);
            }
        }

        private void Run()
        {
            while (true)
            {
                Action item;
                lock (this.sync)
                {
                    // The worker sleeps while nothing is pending or while another thread owns the
                    // queue.
                    while (!this.disposed && (this.pending.Count == 0 || (this.owner != null && this.owner != this.worker)))
                    {
                        Monitor.Wait(this.sync);
                    }

                    if (this.disposed)
                    {
                        return;
                    }

                    item = this.pending.Dequeue();
                    // Set before the monitor is released, so a thread that is locking sees the
                    // worker as busy.
                    this.busy = true;
                }

                item();

                lock (this.sync)
                {
                    this.busy = false;
                    // Wakes threads in LockQueueToCurrentThread that wait for the worker to go
                    // idle.
                    Monitor.PulseAll(this.sync);
                }
            }
        }
    }
}
