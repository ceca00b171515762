/*
 * Runs archiving every few days from an hourly timer. Start sets a due time the given number of
 * days ahead and, only when days is positive, starts a timer task on the caller's queue. Each tick
 * runs ScheduleArchiving, which does nothing until the due time has passed. It then moves the due
 * time forward by the same number of days and calls Archive with the native pointer stored at
 * construction. Stop halts and disposes the timer.
 */
using System;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.DB.Server;


namespace JaldeMex.Alarm.DB.Server
{
    public class AlarmArchivingScheduler
    {
        // Interval of checking for archiving: 1 hour
        static int _pollPeriodMs = 1 * 60 * 60 * 1000;
        TimerTask _archivingTask;
        IArchiver _archiver;
        int _archiveDays;
        DateTime _dueTime;

        unsafe void* _DBServerAPI;

        public unsafe AlarmArchivingScheduler(IArchiver archiver, void* pDBServerAPI)
        {
            this._archiver = archiver;
            this._DBServerAPI = pDBServerAPI;
        }

        public void Start(ITaskQueue taskQueue, int days)
        {
            // Start timer to check archiving
            if(days > 0)
            {
                // The first tick and each later one come one hour apart, so archiving can start up
                // to an hour after _dueTime. For example, days = 7 started at 10:15 gives a due
                // time seven days later at 10:15, and archiving runs at the first tick after that
                // moment.
                _archivingTask = new TimerTask(_pollPeriodMs, _pollPeriodMs, taskQueue, ScheduleArchiving);
                this._archiveDays = days;
                this._dueTime = DateTime.Now.AddDays(this._archiveDays);
            }
        }

        public void Stop()
        {
            if (this._archivingTask != null)
            {
                this._archivingTask.Stop();
                this._archivingTask.Dispose();
                this._archivingTask = null;
            }
        }

        unsafe void ScheduleArchiving(Task task)
        {
            if (DateTime.Now > this._dueTime)
            {
                // The next due time is counted from the previous due time, not from now, so the
                // cadence stays N days apart even if the tick comes late.
                this._dueTime = this._dueTime.AddDays(this._archiveDays);
                this._archiver.Archive(this._DBServerAPI);
            }
        }
    }
}
