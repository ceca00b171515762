using System;
using System.Collections.Generic;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// The services the transport's users share in a process (security factory, diagnostics, exception
    /// manager ...): the host registers them, the rest look them up by type.
    /// </summary>
    public class TransportServiceLocator
    {
        private static readonly TransportServiceLocator DefaultLocator = new TransportServiceLocator();

        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        private ITaskQueue _clientProxyTaskQueue;

        public static TransportServiceLocator Default
        {
            get { return DefaultLocator; }
        }

        /// <summary>The task manager that makes the queues of client sessions.</summary>
        public ITaskManager ClientSessionTaskManager
        {
            get { return TaskManager.Default; }
        }

        /// <summary>One queue shared by the proxies of client sessions.</summary>
        public ITaskQueue ClientProxyTaskQueue
        {
            get
            {
                lock (_services)
                {
                    return _clientProxyTaskQueue ?? (_clientProxyTaskQueue = ClientSessionTaskManager.CreateQueue("ClientProxyTaskQueue"));
                }
            }
        }

        public void RegisterService<T>(T service)
        {
            lock (_services)
            {
                _services[typeof(T)] = service;
            }
        }

        /// <summary>The service registered for T, or null when none is.</summary>
        public T GetService<T>()
        {
            lock (_services)
            {
                object service;
                return _services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
            }
        }
    }

    internal static class TaskHelper
    {
        /// <summary>A task on the queue that runs the action; the caller enqueues it.</summary>
        public static ITask Run(ITaskQueue taskQueue, Action action)
        {
            return new Task(taskQueue, t => action());
        }
    }
}
