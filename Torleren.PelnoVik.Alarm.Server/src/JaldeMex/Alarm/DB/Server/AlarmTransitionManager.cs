/*
 * Routes alarm state changes, alarm actions, analog values, events, deletions, alarm summary and
 * event journal commands, and archive and browse requests through one task queue. Each one runs
 * against a single native handle that CreateInstance makes before it builds the singleton. Every
 * public entry point wraps its data in a Task whose handler runs on m_alarmTransitionQueue. When
 * m_isProcessing is set, a handler does its work at once; when it is clear, the handler parks the
 * task in m_alarmTransitionsToProcess. StartProcessing later re-runs the parked tasks in FIFO
 * order, StopProcessing only clears the flag, and the Release task invalidates the instance so
 * that every later handler does nothing.
 */
using System;
using Torleren.PelnoVik.Alarm.Server;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Model.Interfaces;
using System.Collections.Generic;
using JaldeMex.AlmCommon;
using System.Diagnostics;

namespace JaldeMex.Alarm.DB.Server
{
    public unsafe partial class AlarmTransitionManager: BaseReleasable, IAlarmTransitionManagerCommandHost
    {
        /// <summary>
        /// Singleton set by CreateInstance; GetInstance returns null until CreateInstance has run.
        /// </summary>
        private static AlarmTransitionManager m_instance;
		/// <summary>
		/// Native handle passed to every api.etl_* call, including those made by the nested
		/// AlarmTransition class, so CreateInstance must run before any transition executes.
		/// </summary>
		private static IntPtr m_pTransitionThreadDBServerAPI = IntPtr.Zero;
        private const int MaxRecordIdSize = 256;

        /// <summary>
        /// Queue on which every handler in this class runs, so m_isProcessing and the pending queue
        /// are read and changed only from tasks queued here or from the constructor.
        /// </summary>
        private ITaskQueue m_alarmTransitionQueue;
        /// <summary>
        /// Holds tasks of mixed kinds (transitions, summary, journal, delete and completion tasks)
        /// that arrived while processing was off; they are kept as ITask so StartProcessing can
        /// re-run them without knowing their type.
        /// </summary>
        private Queue<ITask> m_alarmTransitionsToProcess;
        /// <summary>
        /// Chooses between running a task now and parking it; it starts false, so everything queued
        /// before the first StartProcessing waits.
        /// </summary>
        private bool m_isProcessing;

        /// <summary>
        /// Creates the native API handle first and only then the singleton, so the handle is
        /// already valid when the first transition runs.
        /// </summary>
        public static void CreateInstance(ITaskQueue taskQueue)
        {
            // Create the transition manager DB Server API
            m_pTransitionThreadDBServerAPI = new IntPtr(api.create_TransitionThreadDBServerAPI_ptr());             
          
            m_instance = new AlarmTransitionManager(taskQueue);
        }

        public static AlarmTransitionManager GetInstance()
        {
            return m_instance;
        }

        /// <summary>
        /// Starts with processing off and an empty pending queue; the caller's task queue becomes
        /// the single queue used for all handlers.
        /// </summary>
        private AlarmTransitionManager(ITaskQueue taskQueue) : base(true)
        {
            m_isProcessing = false;
            m_alarmTransitionQueue = taskQueue;
			m_alarmTransitionsToProcess = new Queue<ITask>();
        }

        /// <summary>
        /// Returns the release task without enqueuing it, so the caller decides when it runs;
        /// because it goes on the same queue, it runs after the work queued before it.
        /// </summary>
        public override ITask Release()
        {
	        return new Task(m_alarmTransitionQueue, ReleaseTask);
        }

		/// <summary>
		/// Handler for the public StartProcessing; it drains the pending queue only if the instance
		/// is still valid and processing was not already on.
		/// </summary>
		private void StartProcessing(Task task)
		{
		    if (_isValid)
		    {
		        if (!m_isProcessing)
		        {
		            // The flag is set before the loop so that each re-run handler takes its
		            // immediate path and does not enqueue into the queue being enumerated, which
		            // would make the foreach throw InvalidOperationException.
		            m_isProcessing = true;
		            // Execute re-runs each parked task's original handler, for example
		            // EnqueueAlarmTransition, which now executes the transition and completes the
		            // task; order is FIFO, so transitions keep their arrival order.
		            foreach (var tr in m_alarmTransitionsToProcess)
		            {
		                tr.Execute();
		            }

		            // Parked tasks stay in the queue during the loop and are removed only here,
		            // after all of them have run.
		            m_alarmTransitionsToProcess.Clear();
		        }
            }
		}
		
		/// <summary>
        /// Starts processing alarm transitions after delayInMilliseconds
		/// </summary>
		/// <param name="delayInMilliseconds">The delay in milliseconds before the alarm transitions are processed</param>
		public void StartProcessing(int delayInMilliseconds)
		{
			// The handler goes onto the same queue as the work, so the switch-on happens in order
			// with the transitions queued before it.
			var task = new Task(m_alarmTransitionQueue, StartProcessing);			
			// A delay of zero or less enqueues at once; a delay of 5000 hands the task to
			// DelayedEnqueueManager, which enqueues it after 5000 ms.
			if (delayInMilliseconds <= 0)
			{
				task.Enqueue();
			}
			else
			{
				DelayedEnqueueManager.Default.EnqueueDelayed(task, delayInMilliseconds);
			}   
        }
        
        /// <summary>
        /// Only clears the flag; tasks that arrive afterwards are parked until StartProcessing runs
        /// again.
        /// </summary>
        private void StopProcessing(Task task)
        {
            if (_isValid)
            {
                m_isProcessing = false;
            }
        }
        
		/// <summary>
		/// Stops processing alarm transitions
		/// </summary>
		public void StopProcessing()
		{
			// Queued rather than applied directly, so transitions already queued ahead of it still
			// run with processing on.
			new Task(m_alarmTransitionQueue, StopProcessing).Enqueue();
		}

        /// <summary>
        /// Method to be called by the Alarm Server when an alarm state transitions
        /// </summary>
        /// <param name="objectId">The object id of the alarm</param>
        /// <param name="state">The new state of the alarm</param>
        /// <param name="timestamp">The time of the alarm transition</param>
        /// <param name="description">The description of the alarm</param>
        /// <param name="setpoint">The setpoint of the alarm, null if analog options are not enabled</param>
        /// <param name="value">The value of the alarm, null if analog options are not enabled</param>
		public void SetAlarmState(uint objectId, _ALARM_STATE state, long timestamp, string description, short acqError, float? setpoint, float? value, int quality)
		{
            // quality is cast to uint, so a negative value wraps; -1 becomes 4294967295.
            var transition = new AlarmTransition(objectId, state, timestamp, description, acqError, setpoint, value, (uint)quality);
            // The transition rides in Prop1 and is executed, or parked, by EnqueueAlarmTransition
            // on the transition queue.
            var task = new Task<AlarmTransition>(m_alarmTransitionQueue, EnqueueAlarmTransition);
            task.Prop1 = transition;
            task.Enqueue();
        }
        
        /// <summary>
        /// Set the setpoint and value of the alarm
        /// </summary>
        /// <param name="objectId">The object id of the alarm to set</param>
        /// <param name="setpoint">The setpoint associated with the alarm</param>
        /// <param name="value">The value associated with the alarm</param>
        public void SetAnalogValues(uint objectId, float? setpoint, float? value)
        {
            var transition = new AlarmTransition(objectId, setpoint, value);
            var task = new Task<AlarmTransition>(m_alarmTransitionQueue, EnqueueAlarmTransition);
            task.Prop1 = transition;
            task.Enqueue();
        }

        /// <summary>
        /// Method to be called by the Alarm Server when an alarm action is performed.
        /// Applies to the ackalarm, ackalarmcomment, disableplcalarm, disablesrvalarm, enableplcalarm,
        /// and enablesrvalarm commands.
        /// </summary>
        /// <param name="objectId">The object id of the alarm</param>
        /// <param name="action">The action performed on the alarm</param>
        /// <param name="timestamp">The time of the alarm transition</param>
        /// <param name="endTime">The end time of the time period that an alarm is disabled</param>
        /// <param name="userName">The name of the user performing the action</param>
        /// <param name="address">The address of the node the users starts the DSClient</param>
        /// <param name="comment">The acknowledgement comment associated with the alarm transition, null if the action is not an acknowledgement.</param>        
        public void ProcessAlarmAction(uint objectId, _ALARM_ACTION action, long timestamp, long endTime, sbyte* userName, sbyte* address, sbyte* comment)
        {
            var transition = new AlarmTransition(objectId, action, timestamp, endTime, userName, address, comment);
            var task = new Task<AlarmTransition>(m_alarmTransitionQueue, EnqueueAlarmTransition);
            task.Prop1 = transition;
            task.Enqueue();
        }

        /// <summary>
        /// Method to be called by the Alarm Server when an alarm action is performed.
        /// Applies to the shelvealarm, disablepointalm, disabledrvralm, unshelvealarm, enablepointalm,
        /// and enabledrvralm commands.
        /// </summary>
        /// <param name="objectId">The object id of the alarm</param>
        /// <param name="action">The action performed on the alarm</param>
        /// <param name="timestamp">The time of the alarm transition</param>
        /// <param name="userName">The name of the user performing the action</param>
        /// <param name="address">The address of the node the users starts the DSClient</param>
        public void ProcessAlarmAction(uint objectId, _ALARM_ACTION action, long timestamp, sbyte* userName, sbyte* address)
        {
            // The final null goes into the same slot that AddEvent fills with its message, so this
            // overload carries no comment or message text.
            var transition = new AlarmTransition(objectId, action, timestamp, userName, address, null);
            var task = new Task<AlarmTransition>(m_alarmTransitionQueue, EnqueueAlarmTransition);
            task.Prop1 = transition;

            task.Enqueue();
        }

        #region Alarm Summary

        /// <summary>
        /// Each summary command method only builds a task around EnqueueAlarmSummaryTask and
        /// returns it without enqueuing; the caller must enqueue it and can read the result from
        /// Prop2 after completion.
        /// </summary>
        public virtual ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> Append(string tag, DateTime onTime, DateTime offTime, DateTime ackTime, string comment, string description, IAlarmSummarySubscription subscription,
            string user, string address)
        {
            var task = new Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>(m_alarmTransitionQueue, EnqueueAlarmSummaryTask);
            task.Prop1 = new AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType.Append, tag, onTime, offTime, ackTime, comment, description, subscription);

            // Add the user
            task.Prop1.User = user;

            // Add the address
            task.Prop1.Address = address;

            return task;
        }

        /// <summary>
        /// The invariant record id is passed in the position that Append uses for the tag, and
        /// EnqueueAlarmSummaryTask reads it back from Prop1.Tag; onTime is read back from
        /// Prop1.Time.
        /// </summary>
        public virtual ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> Split(string invariantRecordId, DateTime onTime, IAlarmSummarySubscription subscription,
            string user, string address)
        {
            var task = new Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>(m_alarmTransitionQueue, EnqueueAlarmSummaryTask);
            task.Prop1 = new AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType.Split, invariantRecordId, onTime, subscription);

            // Add the user
            task.Prop1.User = user;

            // Add the address
            task.Prop1.Address = address;

            return task;
        }

        public virtual ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> SetTime(string invariantRecordId, TimeType timeType, DateTime time, IAlarmSummarySubscription subscription,
            string user, string address)
        {
            var task = new Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>(m_alarmTransitionQueue, EnqueueAlarmSummaryTask);
            task.Prop1 = new AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType.SetTime, invariantRecordId, timeType, time, subscription);

            // Add the user
            task.Prop1.User = user;

            // Add the address
            task.Prop1.Address = address;

            return task;
        }

        public virtual ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> SetTimeMs(string invariantRecordId, TimeType timeType, int milli, IAlarmSummarySubscription subscription,
            string user, string address)
        {
            var task = new Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>(m_alarmTransitionQueue, EnqueueAlarmSummaryTask);
            task.Prop1 = new AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType.SetTimeMs, invariantRecordId, timeType, milli, subscription);

            // Add the user
            task.Prop1.User = user;

            // Add the address
            task.Prop1.Address = address;

            return task;
        }

        public virtual ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> SetComment(string invariantRecordId, string comment, IAlarmSummarySubscription subscription,
            string user, string address)
        {
            var task = new Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>(m_alarmTransitionQueue, EnqueueAlarmSummaryTask);
            task.Prop1 = new AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType.SetComment, invariantRecordId, comment, subscription);

            // Add the user
            task.Prop1.User = user;

            // Add the address
            task.Prop1.Address = address;

            return task;
        }

        public virtual ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> SetAsLogged(string invariantRecordId)
        {
            var task = new Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>(m_alarmTransitionQueue, EnqueueAlarmSummaryTask);
            // Unlike the other summary commands, this one sets no user, address or subscription.
            task.Prop1 = new AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType.SetAsLogged, invariantRecordId, null);
            
            return task;
        }

        public virtual ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> Delete(string invariantRecordId, IAlarmSummarySubscription subscription,
            string user, string address)
        {
            var task = new Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>(m_alarmTransitionQueue, EnqueueAlarmSummaryTask);
            task.Prop1 = new AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType.Delete, invariantRecordId, subscription);

            // Add the user
            task.Prop1.User = user;

            // Add the address
            task.Prop1.Address = address;

            return task;
        }

        /// <summary>
        /// Carries only the subscription; the handler reads nothing else for this command type.
        /// </summary>
        public virtual ITask<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> MigrateDTAlarmSummaryData(IAlarmSummarySubscription subscription)
        {
            var task = new Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs>(m_alarmTransitionQueue, EnqueueAlarmSummaryTask);
            task.Prop1 = new AlarmSummaryCommandRequestArgs(AlarmSummaryCommandType.MigrateDTAlarmSummaryData, subscription);

            return task;
        }

        #endregion

        #region Event Journal

        /// <summary>
        /// Built like the summary commands: returned without enqueuing and handled by
        /// EnqueueEventJournalTask, which places the result in Prop2.
        /// </summary>
        public virtual ITask<EventJournalCommandRequestArgs, EventJournalCommandResultArgs> AddEventJournalComment(string invariantRecordId, string comment,
            string user, string address)
        {
            var task = new Task<EventJournalCommandRequestArgs, EventJournalCommandResultArgs>(m_alarmTransitionQueue, EnqueueEventJournalTask);
            task.Prop1 = new EventJournalCommandRequestArgs(EventJournalCommandType.AddEventComment, invariantRecordId, comment);

            // Add the user
            task.Prop1.User = user;

            // Add the address
            task.Prop1.Address = address;

            return task;
        }
        #endregion

        #region Archives

        /// <summary>
        /// The archive and browse requests below are also returned without enqueuing, so nothing
        /// runs until the caller enqueues the returned task on the transition queue.
        /// </summary>
        public virtual ITask<string, bool> UserExists(string userName)
        {
            var task = new Task<string, bool>(m_alarmTransitionQueue, UserExistsTask);
            task.Prop1 = userName;

            return task;
        }

        public virtual ITask<ArchiveRequestArgs, bool> Archive(string userName, string objectName, string volumePath)
        {
            var task = new Task<ArchiveRequestArgs, bool>(m_alarmTransitionQueue, ArchiveTask);
            var args = new ArchiveRequestArgs();
            args.UserName = userName;
            args.ObjectName = objectName;
            args.VolumePath = volumePath;


            task.Prop1 = args;

            return task;
        }

        public virtual ITask<MountRequestArgs, bool> Mount(string userName, string objectName, string volumePath)
        {
            var task = new Task<MountRequestArgs, bool>(m_alarmTransitionQueue, MountTask);
            var args = new MountRequestArgs();
            args.UserName = userName;
            args.ObjectName = objectName;
            args.VolumePath = volumePath;

            task.Prop1 = args;

            return task;
        }

        public virtual ITask<DismountRequestArgs, bool> Dismount(string userName, string objectName)
        {
            var task = new Task<DismountRequestArgs, bool>(m_alarmTransitionQueue, DismountTask);
            var args = new DismountRequestArgs();
            args.UserName = userName;
            args.ObjectName = objectName;

            task.Prop1 = args;

            return task;
        }
        #endregion

        #region Browse

        /// <summary>
        /// The record number and end time travel in the args object, and Prop2 starts as null until
        /// the handler fills it.
        /// </summary>
        public virtual ITask<GetPreviousAlarmRecordRequestArgs, object[]> GetPreviousAlarmRecord(string userName, int recNo, DateTime endTime)
        {
            var task = new Task<GetPreviousAlarmRecordRequestArgs, object[]>(m_alarmTransitionQueue, GetPreviousAlarmRecordTask);
            var args = new GetPreviousAlarmRecordRequestArgs();
            args.UserName = userName;
            args.RecNo = recNo;
            args.EndTime = endTime;

            task.Prop1 = args;
            task.Prop2 = null;

            return task;
        }

        #endregion

        /// <summary>
        /// Adds the specified message
        /// </summary>
        /// <param name="message">The message to add to the alarm transition queue</param>
        public void AddEvent(long timestamp, sbyte* message, uint objectId, sbyte* userName, sbyte* address)
        {
            // Events reuse the alarm action path with ALM_ADD_EVENT, and the message goes in the
            // slot that ProcessAlarmAction fills with its comment.
            var transition = new AlarmTransition(objectId, 
                _ALARM_ACTION.ALM_ADD_EVENT, timestamp, userName, address, message);
            
            var task = new Task<AlarmTransition>(m_alarmTransitionQueue, EnqueueAlarmTransition);
            task.Prop1 = transition;

            task.Enqueue();
        }

        public void SetActiveSummaryComment(uint alarmObjectId, sbyte* comment, sbyte* userName, sbyte* address)
        {
            // A timestamp of 0 is passed, since this comment call carries no time of its own.
            var transition = new AlarmTransition(alarmObjectId, 
                _ALARM_ACTION.ALM_COMMENT, 0, userName, address, comment);
            var task = new Task<AlarmTransition>(m_alarmTransitionQueue, EnqueueAlarmTransition);
            task.Prop1 = transition;

            task.Enqueue();
        }

        public void DeleteObject(uint objectId)
        {
            // The object id goes into the task constructor rather than into a Prop1 assignment;
            // EnqueueDeleteObjectTask reads it back as Prop1.
            var task = new Task<uint>(objectId, m_alarmTransitionQueue, EnqueueDeleteObjectTask);
            task.Enqueue();
        }

        /// <summary>
        /// Queues a task with no payload behind everything already on the transition queue; when
        /// that task completes, the callback runs on completeTaskQueue, so the caller learns that
        /// the earlier work has been handled.
        /// </summary>
        public void EnqueueCompletionEvent(delegate*<ITask, void> complete, ITaskQueue completeTaskQueue)
        {            
            var task = new Task(m_alarmTransitionQueue, EnqueueCompletionEventTask);
            // The unmanaged function pointer is wrapped in a lambda because the registration needs
            // a TaskCallbackMethod delegate.
            task.Completed.Register(completeTaskQueue, new TaskCallbackMethod<ITask>(completedTask => complete(completedTask)), true);
            task.Enqueue();
        }

        /// <summary>
        /// Handler for transition tasks; after Release the _isValid check makes it do nothing, so
        /// the task is neither run nor completed.
        /// </summary>
        private void EnqueueAlarmTransition(Task<AlarmTransition> task)
        {
            if (_isValid)
            {
                // Complete is called here only after the transition runs; a parked task reaches it
                // when StartProcessing re-runs this handler.
                task.CompleteManually = true;
                if (m_isProcessing)
                {
                    // Executes the transition and then disposes it, which frees its native strings
                    // and property block; the transition must not be used after this.
                    task.Prop1.Execute();
                    task.Prop1.Dispose();
                    task.Complete();

                }
                else
                {
                    // The task itself is parked, not just the transition, so that the re-run in
                    // StartProcessing goes back through this handler.
                    m_alarmTransitionsToProcess.Enqueue(task);
                }
            }
        }

        /// <summary>
        /// Handler for every alarm summary command; it dispatches on Prop1.Type, stores the
        /// command's result in Prop2 and then completes the task.
        /// </summary>
        private void EnqueueAlarmSummaryTask(Task<AlarmSummaryCommandRequestArgs, AlarmSummaryCommandResultArgs> task)
        {
            if (_isValid)
            {
                // Logs the command type at verbose level under the alarm server category before
                // anything runs, including for commands that are then parked.
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, AlarmServerLoggingCategories.AlarmServer),
                    LoggingHelper.FormattedMethodName("AlarmTransitionManager::EnqueueAlarmSummaryTask"),
                    FormatHelper.Create("type = {0}", task.Prop1.Type));

                // Set before the branch, so a parked command completes only when StartProcessing
                // re-runs it and it reaches the Complete call below.
                task.CompleteManually = true;
                if (m_isProcessing)
                {
                    switch (task.Prop1.Type)
                    {                        
                        case AlarmSummaryCommandType.Append:
                            task.Prop2 = ExecuteAppend(task.Prop1.Tag,  task.Prop1.OnTime, task.Prop1.OffTime, task.Prop1.AckTime, task.Prop1.Comment,
                                task.Prop1.Description, task.Prop1.AlarmSummarySubscription, task.Prop1.User, task.Prop1.Address);
                            break;

                        case AlarmSummaryCommandType.Split:
                            task.Prop2 = ExecuteSplit(task.Prop1.Tag,  task.Prop1.Time, task.Prop1.AlarmSummarySubscription, task.Prop1.User, task.Prop1.Address);
                            break;

                        case AlarmSummaryCommandType.SetTime:
                            task.Prop2 = ExecuteSetTime(task.Prop1.Tag,  task.Prop1.TypeofTime, task.Prop1.Time, task.Prop1.AlarmSummarySubscription, task.Prop1.User, task.Prop1.Address);
                            break;

                        case AlarmSummaryCommandType.SetTimeMs:
                            task.Prop2 = ExecuteSetTimeMs(task.Prop1.Tag,  task.Prop1.TypeofTime, task.Prop1.Milli, task.Prop1.AlarmSummarySubscription, task.Prop1.User, task.Prop1.Address);
                            break;

                        case AlarmSummaryCommandType.SetComment:
                            task.Prop2 = ExecuteSetComment(task.Prop1.Tag,  task.Prop1.Comment, task.Prop1.AlarmSummarySubscription, task.Prop1.User, task.Prop1.Address);
                            break;

                        case AlarmSummaryCommandType.SetAsLogged:
                            task.Prop2 = ExecuteSetAsLogged(task.Prop1.Tag);
                            break;

                        case AlarmSummaryCommandType.Delete:
                            task.Prop2 = ExecuteDelete(task.Prop1.Tag, task.Prop1.AlarmSummarySubscription, task.Prop1.User, task.Prop1.Address);
                            break;

                        case AlarmSummaryCommandType.MigrateDTAlarmSummaryData:
                            task.Prop2 = ExecuteMigrateDTAlarmSummaryData(task.Prop1.AlarmSummarySubscription);
                            break;

                        // An unknown command type throws before Complete, so that task is never
                        // completed.
                        default: throw new ArgumentOutOfRangeException();
                    }

                    // Completion follows the switch, so Prop2 already holds the result when
                    // anything waiting on the task sees it complete.
                    task.Complete();

                }
                else
                {
                    // A parked command keeps its request args in Prop1, so the re-run produces the
                    // same call it would have made now.
                    m_alarmTransitionsToProcess.Enqueue(task);
                }
            }
        }

        /// <summary>
        /// Same park-or-run pattern as the summary handler, with AddEventComment as the only
        /// accepted command type.
        /// </summary>
        private void EnqueueEventJournalTask(Task<EventJournalCommandRequestArgs, EventJournalCommandResultArgs> task)
        {
            if (_isValid)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, AlarmServerLoggingCategories.AlarmServer),
                    LoggingHelper.FormattedMethodName("AlarmTransitionManager::EnqueueEventJournalTask"),
                    FormatHelper.Create("type = {0}", task.Prop1.Type));

                task.CompleteManually = true;
                if (m_isProcessing)
                {
                    switch (task.Prop1.Type)
                    {
                        case EventJournalCommandType.AddEventComment:
                            task.Prop2 = ExecuteAddEventComment(task.Prop1.InvariantRecordId,
                                task.Prop1.Comment, task.Prop1.User, task.Prop1.Address);
                            break;

                        // Any other type throws before Complete and leaves the task incomplete.
                        default: throw new ArgumentOutOfRangeException();
                    }

                    task.Complete();

                }
                else
                {
                    m_alarmTransitionsToProcess.Enqueue(task);
                }
            }
        }

        /// <summary>
        /// Deletion takes the same park-or-run path, so it stays ordered with the transitions
        /// queued before it.
        /// </summary>
        private void EnqueueDeleteObjectTask(Task<uint> task)
        {
            if (_isValid)
            {
                task.CompleteManually = true;
                if (m_isProcessing)
                {
					// The object id comes from Prop1, which was set by the Task<uint> constructor
					// in DeleteObject.
					api.etl_DeleteObject(m_pTransitionThreadDBServerAPI.ToPointer(), task.Prop1, 0);
                    task.Complete();

                }
                else
                {
                    m_alarmTransitionsToProcess.Enqueue(task);
                }
            }
        }

        /// <summary>
        /// Carries no work; it only completes when it is reached, so parking it holds its
        /// completion callback back until StartProcessing has re-run every task parked before it.
        /// </summary>
        private void EnqueueCompletionEventTask(Task task)
        {
            if (_isValid)
            {
                task.CompleteManually = true;
                if (m_isProcessing)
                {
                    task.Complete();
                }
                else
                {
                    m_alarmTransitionsToProcess.Enqueue(task);
                }
            }
        }

        /// <summary>
        /// Runs on the transition queue, so work already queued ahead of it is handled first.
        /// </summary>
        private void ReleaseTask(Task task)
        {
            // Clearing _isValid turns every handler into a no-op, including later StartProcessing
            // and StopProcessing tasks.
            _isValid = false;
            // Parked tasks are dropped without being run or completed.
            m_alarmTransitionsToProcess.Clear();
        }

        partial class AlarmTransition : IDisposable
        {
            /// <summary>
            /// The alarm whose state, action or analog properties every native call in this class
            /// targets.
            /// </summary>
            private uint m_objectId;            
            private long m_transitionTime;
            private long m_endTime;
            private sbyte* m_description;
            private sbyte* m_address;
            private _ALARM_STATE m_alarmState;
            private _ALARM_ACTION m_alarmAction;
            /// <summary>
            /// Native property block sent by SetProperties; Dispose clears and deletes it when it
            /// is not null.
            /// </summary>
            private NativeInterop.PropertyBlock* m_properties;
            /// <summary>
            /// Selects which native call Execute makes.
            /// </summary>
            private eTransitionType m_type;
            private uint m_userObjectId;
            private sbyte* m_message;

            /// <summary>
            /// Called from EnqueueAlarmTransition either at once or when StartProcessing re-runs
            /// the parked task; an unknown type throws ArgumentOutOfRangeException.
            /// </summary>
            public void Execute()
            {
                switch (m_type)
                {
                    case eTransitionType.eState:
                        SetAlarmState();
                        break;
                    case eTransitionType.eAction:
                        SetAlarmAction();
                        break;
                    case eTransitionType.eProperty:
                        SetProperties();
                        break;
                    default: throw new ArgumentOutOfRangeException();
                }
            }

            private void SetAlarmState()
            {
                // Analog properties are written before the state transition is processed, so the
                // native side has the values when it handles the new state.
                SetProperties();

                api.etl_ProcessAlarmTransition(m_pTransitionThreadDBServerAPI.ToPointer(), m_objectId, m_alarmState, m_transitionTime);
            }

            private void SetAlarmAction()
            {                
                // Sends the action with its end time, user object id, address and message, which
                // may be a comment or event text depending on how the transition was built.
                api.etl_ProcessAlarmAction(m_pTransitionThreadDBServerAPI.ToPointer(), m_objectId, m_alarmAction, m_transitionTime, m_endTime, m_userObjectId, m_address, m_message);
            }

            /// <summary>
            /// Used both alone, for the property type, and as the first step of a state transition.
            /// </summary>
            private void SetProperties()
            {
				api.etl_SetDtlAnalogProperties(m_pTransitionThreadDBServerAPI.ToPointer(), m_objectId, m_properties);
			}

            #region IDisposable

            /// <summary>
            /// Frees every native buffer this transition owns; the pointers are reset to zero after
            /// they are freed.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {                
                if (disposing)
                {
                    api.free(m_description);
                    m_description = (sbyte*)0;
                    api.free(m_message);
                    m_message = (sbyte*)0;
                    api.free(m_address);
                    m_address = (sbyte*)0;
                    // The property block needs both a clear and a delete; the null check skips
                    // transitions that were created without one.
                    if(m_properties != null)
                    {
                        api.non_trivial_clear(m_properties);
                        api.operator_delete(m_properties);
                    }
                    
                }
            }

            /// <summary>
            /// Called by EnqueueAlarmTransition right after Execute, so a transition is freed once
            /// it has been sent to the native API.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);              // Prevent the garbage collector from calling
            }

            #endregion
        }
    }
}
