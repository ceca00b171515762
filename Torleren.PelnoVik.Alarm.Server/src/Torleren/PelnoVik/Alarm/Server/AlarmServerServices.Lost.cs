// The lost halves of the alarm server's command processor, subscription factory and tag cache.
using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Alarm.DB.Server;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using Torleren.NativeMarshal;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class AlarmCommandProcessor
    {
        /// <summary>Adds an operator event through the transition manager.</summary>
        protected override unsafe CommandStatus AddEvent(IAlarmCommand command)
        {
            AlarmTransitionManager manager = AlarmTransitionManager.GetInstance();
            if (manager == null)
            {
                // Without a transition manager the command fails before any string is marshalled.
                return CommandStatus.Failure;
            }
            // The transition copies the strings.
            using (var message = new AnsiString(command.Message))
            using (var user = new AnsiString(command.User))
            using (var address = new AnsiString(command.Address))
            {
                // The command time is converted to a UTC file time. For example, 12:00 at +02:00
                // is stored as the file time of 10:00 UTC. The ANSI buffers are freed as soon as
                // AddEvent returns.
                manager.AddEvent(command.Time.UtcDateTime.ToFileTimeUtc(), message.Pointer, 0, user.Pointer, address.Pointer);
            }
            return CommandStatus.Ok;
        }

        /// <summary>Runs the command on each alarm with the alarm engine; the number it succeeded on.</summary>
        protected override int ExecuteFilteredCommand(IAlarmCommand command, IEnumerable<int> objectIds)
        {
            // Count calls the lambda for every id, so a failure on one alarm does not stop the
            // rest. Only results of 0 are counted. Ids are cast to uint, so -1 becomes 4294967295.
            return objectIds.Count(id => Module1.AlarmEngineExecuteCommand((uint)id, (int)command.TypeofCommand, command.User, command.Address, command.Comment) == 0);
        }
    }

    public partial class AlarmSubscriptionFactory
    {
        ITask<IAlarmSubscription> IAlarmSubscriptionFactory.CreateSubscription(int priority, IUnfilteredAlarmTagCache tagCache)
        {
            // The interface's int priority is narrowed to short, so values outside -32768 to 32767
            // wrap.
            return CreateSubscription((short)priority, tagCache);
        }

        ITask IAlarmSubscriptionFactory.ReleaseSubscription(IAlarmSubscription subscription, IUnfilteredAlarmTagCache tagCache)
        {
            return ReleaseSubscription(subscription, tagCache);
        }
    }

    public partial class UnfilteredAlarmTagCache
    {
        private void OnAlarmRemoved(IAlarmRow removedRow)
        {
            // While the cache is not valid, removals are ignored: no row is removed and no
            // callback is queued.
            if (_isValid)
            {
                RemoveCacheRow(removedRow);
                if (m_alarmRemoved.HasRegisteredCallbacks)
                {
                    // The CacheRow, built with the current translation tables, is created only
                    // when at least one callback is registered.
                    m_alarmRemoved.EnqueueCallbackTasks(new CacheRow(removedRow, _translationTables));
                }
            }
        }
    }
}
