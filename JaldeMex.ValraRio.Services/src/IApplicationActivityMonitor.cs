/*
 * Start takes the interval between activity checks, and ApplicationInactive carries a TimeSpan.
 */
using System;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Services
{
    public interface IApplicationActivityMonitor
    {
        event EventHandler<DataEventArgs<TimeSpan>> ApplicationInactive;

        void Start(TimeSpan activityCheckInterval);
        void Stop();
    }
}
