/*
 * Holds a native alarm DB server handle and frees it through a deferred release task. Release only
 * builds a task on the stored queue and returns it without running it. When that task runs, it
 * destroys the native server if the handle is set, zeroes the handle and marks the object invalid.
 */
using System;

using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.DB.Server
{
    public class AlarmDBPropertyReader : JaldeMex.AlmCommon.BaseReleasable
    {
        private IntPtr _dbServerAPI = IntPtr.Zero;
        private ITaskQueue _taskQueue;

        public AlarmDBPropertyReader(ITaskQueue taskQueue) : base(true)
        {
            this._taskQueue = taskQueue;
        }

        public override unsafe ITask Release()
        {
            Task releaseTask = new Task(_taskQueue, ReleaseTask);
            return releaseTask;
        }

        private unsafe void ReleaseTask(Task task)
        {
            // Zeroing the handle after the destroy call makes a second run of the release task
            // skip the native call.
            if (this._dbServerAPI != IntPtr.Zero)
            {
                Native.AlarmDBPropertyDecoder.DestroyAlarmDBServer((void*)this._dbServerAPI);
                this._dbServerAPI = IntPtr.Zero;
            }

            this._isValid = false;
        }
    }
}
