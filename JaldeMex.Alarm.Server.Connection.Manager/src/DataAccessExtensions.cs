/*
 * Refreshes an IDataAccess and delivers the rows of its next refresh as the result of a task. The
 * task body starts Refresh and completes manually. A local callback is registered on DataReady
 * before the task is returned, and it decides the outcome. A refresh event sets Prop1 to its
 * updated events. A null event or a ReadyType of None is logged as an error and leaves Prop1
 * unset. In those three cases the callback unregisters itself and completes the task. The returned
 * task is not enqueued here.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal static class DataAccessExtensions
    {
        /// <summary>
        /// Get the data for the view (i.e. the associated selection)
        /// </summary>
        /// <param name="dataAccess">The data access.</param>
        /// <param name="taskQueue">The task queue</param>
        /// <returns></returns>
        public static ITask<IEnumerable<IAlarmRow>> GetData(this IDataAccess dataAccess, ITaskQueue taskQueue)
        {
            var dataReadyTask = new Task<IEnumerable<IAlarmRow>>(taskQueue, t =>
            {
                dataAccess.Refresh().Enqueue();
                t.CompleteManually = true;
            });

            // The callback is registered as soon as GetData is called, before the task runs, so
            // the event from the refresh is caught.
            dataAccess.DataReady.Register(taskQueue, dataReadyCallback);
            return dataReadyTask;

            // Local methods
            void dataReadyCallback(IDataReadyEventArgs args)
            {
                if (args == null)
                {
                    // A null event carries no detail, so only the data access's hash code is
                    // logged.
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerComms"), 
                        LoggingHelper.FormattedMethodName("DataAccess.GetData.dataReadyCallback"),
                        FormatHelper.Create(" Failed to get data for data access."),
                        FormatHelper.Create(" this={0:X8}, args=<null>", dataAccess.GetHashCode()));
                }
                else if (args.ReadyType == DataReadyType.None)
                {
                    // Every field of the event is logged to show why no data came back.
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerComms"), LoggingHelper.FormattedMethodName("DataAccess.GetData.dataReadyCallback"),
                        FormatHelper.Create(" Failed to get data for data access."),
                        FormatHelper.Create(" this={0:X8}, IsRefresh={1}, ReadyType={2}, Cookie={3:X8}, " +
                                            "UpdatedEvents={4}, RemovedEvents={5}, DataReadyClusters={6}, " +
                                            "AvailableRecords={7}, RecordTimeLow={8}, RecordTimeHigh={9}, FilterType={10}", 
                            dataAccess.GetHashCode(), args.IsRefresh, args.ReadyType, args.Cookie, 
                            args.UpdatedEvents != null ? args.UpdatedEvents.Count().ToString("N0") : "<null>",
                            args.RemovedEvents != null ? args.RemovedEvents.Count().ToString("N0") : "<null>",
                            args.DataReadyClusters != null ? string.Join(";", args.DataReadyClusters) : "<null>",
                            args.AvailableRecords, 
                            args.RecordTimeLow.ToString("yyyy/MM/dd HH:mm:ss.fff"), 
                            args.RecordTimeHigh.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                            dataAccess.Type));
                }
                else if (args.IsRefresh)
                {
                    // Only refresh events with a ReadyType other than None deliver rows, and
                    // UpdatedEvents itself may be null.
                    dataReadyTask.Prop1 = args.UpdatedEvents;
                }

                // Events that are not refreshes and have a ReadyType other than None are ignored,
                // and the callback stays registered for the next event.
                if (args == null || args.IsRefresh || args.ReadyType == DataReadyType.None)
                {
                    // Unregistering before completing stops any later event from completing the
                    // task a second time.
                    dataAccess.DataReady.Unregister(dataReadyCallback);
                    dataReadyTask.Complete();
                }
            }
        }
    }
}
