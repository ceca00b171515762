namespace Torleren.PelnoVik.PlatformScheduling
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Torleren.PelnoVik.Kernel;
    using Torleren.Platform.Scheduling.Interfaces;
    using Torleren.Platform.Scheduling.Definitions;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Tasks.Diagnostics;
    using Torleren.Platform.PSI.Client;
    using Torleren.Platform.Transport;

    /// <summary>
    /// Proxy between scheduler server and scheduler client.
    /// </summary>
    public partial class PlatformSchedulerProxy : IDisposable
    {
        /// <summary>
        /// Task queue.
        /// </summary>
        private ITaskQueue m_taskQueue;

        /// <summary>
        /// Pending operations.
        /// </summary>
        private Dictionary<int, int> m_PendingOperations;

        /// <summary>
        /// Scheduler instance.
        /// </summary>
        private IScheduler m_scheduler;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatformSchedulerProxy"/> class.
        /// </summary>
        /// <param name="taskQueue">The TQ it will use. Caller does the releasing.</param>
        /// <param name="scheduler">Scheduler instance.</param>
        public unsafe PlatformSchedulerProxy(
            ITaskQueue taskQueue,
            IScheduler scheduler)
        {
            // The queue is borrowed; the caller releases it, and this proxy never does.
            m_taskQueue = taskQueue;
            m_scheduler = scheduler;

            _errLogFunction = 0;
            m_PendingOperations = new Dictionary<int, int>();
            // Log messages from the scheduler are routed through this proxy for as long as it is
            // subscribed.
            m_scheduler.LogMessageReceived += OnLogMessage;

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Shuts down the scheduler proxy.
        /// </summary>
        private void Destroy()
        {
            // Copied to a local so a second call sees null and disposes nothing again.
            IScheduler scheduler = m_scheduler;
            if (scheduler != null)
            {
                IDisposable disposable = scheduler as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }

                m_scheduler = null;
            }
        }

        /// <summary>
        /// Binds to the network for sending messages.
        /// </summary>
        /// <param name="client">Client to use for sending PSI Error Messages</param>
        public virtual void Startup(IClient client)
        {
            // Startup requires a kernel task queue; any other queue type fails this cast.
            KernelTaskQueue kernelTask = (KernelTaskQueue)m_taskQueue;
            Task<IClient> initTask = m_scheduler.Initialise(client);
            // Waits on the kernel queue's back door so initialisation completes before Startup
            // returns.
            kernelTask.KerBackDoorEnqueueAndWait(initTask, false);
            // Rethrows any failure from initialisation on the calling thread.
            initTask.CheckException();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Shuts down the scheduling.
        /// </summary>
        public virtual void Shutdown()
        {
            ((KernelTaskQueue)m_taskQueue).KerBackDoorEnqueueAndWait(m_scheduler.Deinitialise(), false);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Start the synchronisation with another scheduling server.
        /// </summary>
        /// <param name="server">The other scheduler server.</param>
        /// <param name="redundantSession">Session used for redundancy monitoring.</param>
        /// <param name="isPrimary">True if the server is the primary, false if not primary.</param>
        public virtual void StartSynchronisation(IServer server, ISession redundantSession, [MarshalAs(UnmanagedType.U1)] bool isPrimary)
        {
            ((KernelTaskQueue)m_taskQueue).KerBackDoorEnqueueAndWait(m_scheduler.StartSynchronisation(server, redundantSession, isPrimary), false);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Stop the synchronisation with another scheduling server.
        /// </summary>
        public virtual void StopSynchronisation()
        {
            ((KernelTaskQueue)m_taskQueue).KerBackDoorEnqueueAndWait(m_scheduler.StopSynchronisation(), false);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets the resource name.
        /// </summary>
        /// <param name="scheduleId">The schedule id.</param>
        /// <param name="pStrBuf">The string buffer.</param>
        /// <param name="nBufSize">The size of the buffer.</param>
        /// <returns>error code.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Interop code")]
        public virtual unsafe short GetResourceName(int scheduleId, sbyte* pStrBuf, int nBufSize)
        {
            // Synchronous: waits for the scheduler reply before filling the caller's buffer.
            KernelTaskQueue kernelTask = (KernelTaskQueue)m_taskQueue;
            short rv;
            Task<GetResourceNameData> task = m_scheduler.GetResourceName(scheduleId);
            kernelTask.KerBackDoorEnqueueAndWait(task, false);
            // Scheduler result is mapped to a platform error code; 0 means success.
            rv = ConvertSchedulerErroToTorlerenError(task.Prop1.Result);
            if (rv == 0)
            {
                // A failed copy into the buffer turns success into 256; a scheduler error is
                // returned unchanged.
                rv = (Module1.PlatformSchedulingMarshalStringToUnMan(task.Prop1.ResourceName, pStrBuf, nBufSize) == 0) ? (short)256 : rv;
            }

            GC.KeepAlive(this);
            return rv;
        }

        /// <summary>
        /// Gets the configuration schedule field names.
        /// </summary>
        /// <returns>The field names.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Interop code")]
        public virtual string[] GetConfigScheduleFieldNames()
        {
            string[] result = m_scheduler.GetConfigScheduleFieldNames();

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Gets the runtime schedule field names.
        /// </summary>
        /// <returns>The field names.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Interop code")]
        public virtual string[] GetRuntimeScheduleFieldNames()
        {
            string[] result = m_scheduler.GetRuntimeScheduleFieldNames();

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Gets the schedules.
        /// </summary>
        /// <param name="type">The type of schedules.</param>
        /// <param name="ignoreDeleted">If true, ignore deleted schedules.</param>
        /// <param name="resourceName">The resource name. Pass null, or string.Empty for all resources.</param>
        /// <param name="start">The start date range. Pass null to disable.</param>
        /// <param name="end">The end date range.  Pass null to disable.</param>
        /// <param name="callback">Callback to call on completion</param>
        public virtual void GetSchedules(ScheduleEntryType type, [MarshalAs(UnmanagedType.U1)] bool ignoreDeleted, string resourceName, Torleren.Platform.PSI.Timestamp start, Torleren.Platform.PSI.Timestamp end, TaskCallbackMethod<ITask> callback)
        {
            // Asynchronous: the callback runs on this proxy's task queue when results arrive, and
            // this returns at once.
            Task<GetScheduleData> task = m_scheduler.GetSchedules(type, ignoreDeleted, resourceName, start, end);
            // Registered before enqueueing so completion cannot be missed.
            task.Completed.Register(m_taskQueue, callback);
            task.Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets the category field names.
        /// </summary>
        /// <returns>Field names.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Interop code")]
        public virtual string[] GetCategoryFieldNames()
        {
            string[] result = m_scheduler.GetCategoryFieldNames();

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Gets the categories.
        /// </summary>
        /// <param name="ignoreDeleted">If true, ignore deleted categories.</param>
        /// <param name="callback">Callback to call on completion</param>
        public virtual void GetCategories([MarshalAs(UnmanagedType.U1)] bool ignoreDeleted, TaskCallbackMethod<ITask> callback)
        {
            Task<GetCategoryData> task = m_scheduler.GetCategories(ignoreDeleted);
            task.Completed.Register(m_taskQueue, callback);
            task.Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets the special day field names.
        /// </summary>
        /// <returns>Fieldnames of the specialdays fields.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Interop code")]
        public virtual string[] GetSpecialDayFieldNames()
        {
            string[] result = m_scheduler.GetSpecialDayFieldNames();

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Gets the special days.
        /// </summary>
        /// <param name="ignoreDeleted">If true, ignore deleted special days.</param>
        /// <param name="callback">Callback to call on completion</param>
        public virtual void GetSpecialDays([MarshalAs(UnmanagedType.U1)] bool ignoreDeleted, TaskCallbackMethod<ITask> callback)
        {
            Task<GetSpecialDayData> task = m_scheduler.GetSpecialDays(ignoreDeleted);
            task.Completed.Register(m_taskQueue, callback);
            task.Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds a schdule resource.
        /// </summary>
        /// <param name="name">Resource name.</param>
        /// <param name="description">The description.</param>
        /// <param name="defaultState">The default state.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="ioDevice">The io device.</param>
        /// <param name="scheduleSourceID">Schedule source (another resource).</param>
        /// <param name="scheduleFromDevice">If the schedule comes from the IO server device.</param>
        /// <param name="parameters">Hex digits specifying extra parameters.</param>
        /// <param name="area">IO server area assignment.</param>
        public virtual void AddResource(string name, string description, string defaultState, string cluster, string ioDevice, string scheduleSourceID, [MarshalAs(UnmanagedType.U1)] bool scheduleFromDevice, string parameters, short area)
        {
            // Queued without waiting, so scheduler errors are not reported to the caller.
            m_scheduler.AddResource(name, description, defaultState, cluster, ioDevice, scheduleSourceID, scheduleFromDevice, parameters, area).Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Deletes a resource from the server.
        /// </summary>
        /// <param name="name">Resource name.</param>
        public virtual void DeleteResource(string name)
        {
            m_scheduler.DeleteResource(name).Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Modify resource to the input params passed into the method.
        /// </summary>
        /// <param name="name">Name of the Resource.</param>
        /// <param name="description">New Description text.</param>
        /// <param name="defaultState">New default State.</param>
        public virtual void ModifyResource(string name, string description, string defaultState)
        {
            m_scheduler.ModifyResource(name, description, defaultState).Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds a state to a resource.
        /// </summary>
        /// <param name="resource">Resource name.</param>
        /// <param name="stateName">Name of the state.</param>
        /// <param name="preState">Pre state name.</param>
        /// <param name="description">Description for the state.</param>
        /// <param name="delay">Max delay time in seconds after pre state.</param>
        /// <param name="entryCommand">The entry point.</param>
        /// <param name="continuousCommand">Continuous Entry Point.</param>
        /// <param name="frequency">Frequency between Continuous Entry Points.</param>
        /// <param name="priority">Priority of state.</param>
        /// <param name="drmode">Determines what entry points are called when dynamic reconsolidation occurs.</param>
        public virtual void AddState(string resource, string stateName, string preState, string description, int delay, IScheduleCommand entryCommand, IScheduleCommand continuousCommand, int frequency, int priority, int drmode)
        {
            m_scheduler.AddState(resource, stateName, preState, description, delay, entryCommand, continuousCommand, frequency, priority, drmode).Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets the cicode cancel function for all IO servers.
        /// </summary>
        /// <param name="cancelCommand">Entry point to run on all IO servers.</param>
        public virtual void SetCicodeCancelFunction(IScheduleCommand cancelCommand)
        {
            // Unlike the other changes, this one is passed straight to the scheduler and not
            // enqueued.
            m_scheduler.SetCicodeCancelFunction(cancelCommand);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Deletes the state.
        /// </summary>
        /// <param name="resource">Resource name.</param>
        /// <param name="state">State name.</param>
        /// <param name="drMode">Determines whether the entry point is called when dynamic reconsolidation occurs.</param>
        public virtual void DeleteState(string resource, string state, int drMode)
        {
            m_scheduler.DeleteState(resource, state, drMode).Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Modify state attribute according to input params passed on the method.
        /// </summary>
        /// <param name="resource">Resource name.</param>
        /// <param name="stateName">New state Name.</param>
        /// <param name="preState">New PreState.</param>
        /// <param name="description">New description.</param>
        /// <param name="delay">New delay.</param>
        /// <param name="entryCommand">New Entry Point.</param>
        /// <param name="continuousCommand">New Continuous Entry Point.</param>
        /// <param name="frequency">New Frequency.</param>
        /// <param name="priority">New Priority.</param>
        /// <param name="drmode">Determines what entry points are called when dynamic reconsolidation occurs.</param>
        public virtual void ModifyState(string resource, string stateName, string preState, string description, int delay, IScheduleCommand entryCommand, IScheduleCommand continuousCommand, int frequency, int priority, int drmode)
        {
            m_scheduler.ModifyState(resource, stateName, preState, description, delay, entryCommand, continuousCommand, frequency, priority, drmode).Enqueue();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets the disk time at which the scheduling dat was loaded.
        /// </summary>
        /// <returns>Disk time.</returns>
        public virtual long GetSchedulingFileDiskTime()
        {
            KernelTaskQueue kernelTask = (KernelTaskQueue)m_taskQueue;
            Task<GetSchedulingFileDiskTimeData> task = m_scheduler.GetSchedulingFileDiskTime();
            // Blocks until the scheduler answers, so the disk time read next is filled in.
            kernelTask.KerBackDoorEnqueueAndWait(task, false);
            long result = task.Prop1.DiskFileTime;

            GC.KeepAlive(this);
            return result;
        }

        private short ConvertSchedulerErroToTorlerenError(Torleren.Platform.Scheduling.Definitions.Error schedulerError)
        {
            // Several scheduler errors share one platform code; any value not listed maps to 256.
            switch (schedulerError)
            {
                case Error.NoError:
                    return 0;

                case Error.DataNotFound:
                    return 256;

                case Error.InvalidCategory:
                    return 274;

                case Error.InvalidId:
                    return 256;

                case Error.InvalidResource:
                    return 289;

                case Error.NameExists:
                    return 274;

                case Error.CommError:
                    return 274;

                case Error.ReadError:
                    return 289;

                case Error.WriteError:
                    return 274;

                case Error.OpenFileError:
                    return 274;

                case Error.ScheduleFileUpdateFailure:
                    return 274;

                case Error.ReachedLimit:
                    return 274;

                case Error.BadParameters:
                    return 274;

                case Error.FileTransferFailure:
                    return 289;

                case Error.InvalidCicodeFunction:
                    return 289;

                case Error.InvalidState:
                    return 274;

                case Error.SpecialDayFormat:
                    return 281;

                case Error.ScheduleUpdateFailed:
                    return 432;

                default:
                    return 256;
            }
        }

        /// <summary>
        /// Cleans up the object's resources.
        /// </summary>
        /// <param name="disposing">Indicate if the resources need disposing.</param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Disposes the scheduler only on explicit dispose; there is no finalizer.
                Destroy();
            }
        }

        /// <summary>
        /// Disposes the scheduler proxy.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // No finalizer is defined here, so this only matters for derived classes that add one.
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }
    }
}
