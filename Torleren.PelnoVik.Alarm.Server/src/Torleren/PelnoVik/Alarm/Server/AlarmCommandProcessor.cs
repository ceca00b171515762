/*
 * Concrete command processor whose constructor only forwards the task queue, command host and
 * alarm summary subscription factory to AlarmCommandProcessorBase.
 */
using Torleren.PelnoVik.Alarm.Server;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace Torleren.PelnoVik.Alarm.Server
{
  public partial class AlarmCommandProcessor : AlarmCommandProcessorBase
  {
    public AlarmCommandProcessor(ITaskQueue taskQueue, IAlarmTransitionManagerCommandHost commandHost, IAlarmSummarySubscriptionFactory alarmSummarySubFactory) :
      base(taskQueue, commandHost, alarmSummarySubFactory)
    {
    }
  }
}
