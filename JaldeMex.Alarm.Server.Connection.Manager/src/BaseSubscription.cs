namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// A generic version of a subscription that wraps an IFilterEvaluator
    /// </summary>
    internal abstract class BaseSubscription : BaseReleasable, ISubscription
    {
        #region Fields

        private readonly TaskEvent<SubscriptionEventArgs> _subscriptionChanged = new TaskEvent<SubscriptionEventArgs>();

        #endregion

        #region Instance Properties

        /// <summary>
        /// Gets the task queue
        /// </summary>
        protected ITaskQueue TaskQueue { get; private set; }

        /// <summary>
        /// Gets the unique handle associated with the alarm API instance that created this subscription.
        /// </summary>
        public int Handle { get; private set; }

        /// <summary>
        /// Gets the FilterType of the current subscription
        /// </summary>
        public FilterType Type { get; protected set; }

        /// <summary>
        /// Indicates that the subscription data has changed
        /// </summary>
        public virtual IRegisterTaskCallback<SubscriptionEventArgs> SubscriptionChanged
        {
            get
            {
                return _subscriptionChanged;
            }
        }

        /// <summary>
        /// Returns a ITask proriding a completion event 
        /// for notifications that are not supplied by the server
        /// </summary>
        /// <returns>A ITask proviing IsReadyEventArgs via Completed event</returns>
        public virtual IRegisterTaskCallback<IsReadyEventArgs> IsReadyChanged
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        #region Instance Constructors

        /// <summary>
        /// Constructs a new instance of the BaseSubscription class
        /// </summary>
        /// <param name="taskQueue">The task queue manager instance</param>
        /// <param name="handle">A unique handle assigned by the API.</param>
        protected BaseSubscription(ITaskQueue taskQueue, int handle)
            : base(true)
        {
            // The queue is stored as given; every task built by SetFilter, Refresh and Release
            // runs on it.
            TaskQueue = taskQueue;
            Handle = handle;
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// Sets a new filter for this subscription
        /// </summary>
        /// <param name="filter">The IAlarmFilter instance</param>
        /// <returns></returns>
        public virtual ITask<AlarmError> SetFilter(IAlarmFilter filter)
        {
            return new IterativeTask<AlarmError>(TaskQueue,
                t => SetFilterTasks(t, filter));
        }

        /// <summary>
        /// Refreshes the data shown through this subscription
        /// </summary>
        /// <returns></returns>
        public virtual ITask Refresh()
        {
            // Refresh, SetFilter and Release only build tasks; nothing runs until the caller
            // enqueues or runs the task.
            return new IterativeTask(TaskQueue, a => RefreshTasks(a));
        }

        /// <summary>
        /// Gets the system's status
        /// </summary>
        public virtual ITask<IsReadyEventArgs> GetIsReady()
        {
            // Subclasses that support a readiness status must override this; the base class always
            // throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Called to release resources held by this subscription
        /// </summary>
        public override ITask Release()
        {
            return new IterativeTask(TaskQueue, t => ReleaseTasks(t));
        }

        protected abstract IEnumerator<ITask> ReleaseTasks(ITask task);

        protected abstract IEnumerator<ITask> RefreshTasks(ITask task);

        #region SetFilter Implementation
        // SetFilter implementation is the same but some query-specific logic is different
        protected abstract IEnumerator<ITask> SetFilterTasks(ITask<AlarmError> task, IAlarmFilter filter);

        #endregion

        /// <summary>
        /// Called when the subscription data has changed
        /// </summary>
        /// <param name="args"></param>
        protected void OnSubscriptionChanged(SubscriptionEventArgs args)
        {
            // With no registered callbacks the args are left untouched and nothing is queued.
            if (_subscriptionChanged.HasRegisteredCallbacks)
            {
                // Sender is set to this subscription just before the callbacks are queued,
                // replacing any value the caller gave.
                args.Sender = this;
                _subscriptionChanged.EnqueueCallbackTasks(args);
            }
        }

        #endregion
    }
}
