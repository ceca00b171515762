using System;
using System.Collections.Generic;
using System.Threading;

namespace JaldeMex.Common.RequestQueue
{
    /// <summary>Hands out named background request queues, one per name.</summary>
    public interface IRequestQueueManager
    {
        /// <summary>The queue of that name, created on first request; the same name gives the same queue.</summary>
        IRequestQueue GetBackgroundRequestQueue(string name);

        /// <summary>The queue of that name whose worker is a single-threaded apartment (for UI objects), created on first request.</summary>
        IRequestQueue GetForegroundRequestQueue(string name);
    }

    public sealed class RequestQueueManager : IRequestQueueManager, IDisposable
    {
        private readonly Dictionary<string, RequestQueue> queues = new Dictionary<string, RequestQueue>(StringComparer.Ordinal);

        public static IRequestQueueManager Instance { get; } = new RequestQueueManager();

        public IRequestQueue GetBackgroundRequestQueue(string name)
        {
            lock (this.queues)
            {
                if (!this.queues.TryGetValue(name, out var queue))
                {
                    this.queues[name] = queue = new RequestQueue(name);
                }

                return queue;
            }
        }

        public IRequestQueue GetForegroundRequestQueue(string name)
        {
            lock (this.queues)
            {
                if (!this.queues.TryGetValue(name, out var queue))
                {
                    this.queues[name] = queue = new RequestQueue(name, ApartmentState.STA);
                }

                return queue;
            }
        }

        public void Dispose()
        {
            lock (this.queues)
            {
                foreach (var queue in this.queues.Values)
                {
                    queue.Dispose();
                }

                this.queues.Clear();
            }
        }
    }
}
