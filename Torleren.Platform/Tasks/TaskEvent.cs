/*
 * Keeps a lock-guarded list of callback registrations and, when fired, runs each one with the
 * passed value. A callback runs on its registration's queue as a new task, or directly on the
 * firing thread when that queue is null. One-shot registrations are dropped under the same lock
 * that takes the snapshot, so each one fires at most once.
 */
namespace Torleren.Platform.Tasks
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An event whose callbacks run as tasks on the queues they were registered with.
    /// </summary>
    public class TaskEvent<T> : IRegisterTaskCallback<T>
    {
        private readonly List<Registration> registrations = new List<Registration>();

        public bool HasRegisteredCallbacks
        {
            get
            {
                lock (registrations)
                {
                    return registrations.Count > 0;
                }
            }
        }

        public void Register(ITaskQueue taskQueue, TaskCallbackMethod<T> callback)
        {
            Register(taskQueue, callback, false);
        }

        public void Register(ITaskQueue taskQueue, TaskCallbackMethod<T> callback, bool removeAfterCall)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            lock (registrations)
            {
                registrations.Add(new Registration(taskQueue, callback, removeAfterCall));
            }
        }

        public void Unregister(TaskCallbackMethod<T> callback)
        {
            lock (registrations)
            {
                // Delegates compare equal by target and method. When the same callback was
                // registered twice, only the first match is removed.
                int index = registrations.FindIndex(r => r.Callback.Equals(callback));
                if (index >= 0)
                {
                    registrations.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Queues one task per registered callback, each on its registering queue, in the order of
        /// registration.
        /// </summary>
        public void EnqueueCallbackTasks(T value)
        {
            Registration[] current;
            lock (registrations)
            {
                // Callbacks run from this copy outside the lock, so a callback may register or
                // unregister on this event without touching the list being iterated.
                current = registrations.ToArray();
                registrations.RemoveAll(r => r.RemoveAfterCall);
            }

            foreach (Registration registration in current)
            {
                TaskCallbackMethod<T> callback = registration.Callback;
                if (registration.TaskQueue == null)
                {
                    // With no queue, the callback runs synchronously on the firing thread before
                    // the later registrations are reached.
                    callback(value);
                }
                else
                {
                    // Each callback becomes its own task, so callbacks on different queues run
                    // independently of each other.
                    registration.TaskQueue.Enqueue(new ActionTask(registration.TaskQueue, () => callback(value)));
                }
            }
        }

        private sealed class Registration
        {
            internal Registration(ITaskQueue taskQueue, TaskCallbackMethod<T> callback, bool removeAfterCall)
            {
                TaskQueue = taskQueue;
                Callback = callback;
                RemoveAfterCall = removeAfterCall;
            }

            internal ITaskQueue TaskQueue { get; }

            internal TaskCallbackMethod<T> Callback { get; }

            internal bool RemoveAfterCall { get; }
        }
    }
}
