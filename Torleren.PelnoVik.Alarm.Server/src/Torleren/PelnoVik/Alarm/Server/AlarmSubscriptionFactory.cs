/*
 * Shares one AlarmSubscription per area and tag-cache culture and counts how many callers use
 * each. CreateSubscription and ReleaseSubscription only build tasks on the factory queue. The
 * dictionary work happens in CreateSubscriptionTask and ReleaseSubscriptionTask when those tasks
 * run. Creating either reuses an existing subscription and raises its count, or builds a new one
 * with count 1, and returns it in the task's Prop1. Releasing lowers the count and, at zero,
 * enqueues the subscription's own release and forgets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.Alarm.Server.Model;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;

namespace Torleren.PelnoVik.Alarm.Server
{
   public partial class AlarmSubscriptionFactory : JaldeMex.Alarm.Server.Model.Interfaces.IAlarmSubscriptionFactory
   {
      public AlarmSubscriptionFactory(ITaskManager taskManager, ITaskQueue taskQueue)
      {
         m_TaskManager = taskManager;
         m_TaskQueue = taskQueue;
         m_alarmSubscriptions = new Dictionary<Tuple<short, CultureInfo>, IAlarmSubscription>();
         m_alarmSubscriptionUsages = new Dictionary<Tuple<short, CultureInfo>, short>();
      }

      public virtual Platform.Tasks.ITask<IAlarmSubscription, Tuple<short, IUnfilteredAlarmTagCache>> CreateSubscription(short area, IUnfilteredAlarmTagCache alarmTagCache)
      {
         // Prop1 starts as null and holds the subscription only after the task has run.
         return new Platform.Tasks.Task<IAlarmSubscription, Tuple<short, IUnfilteredAlarmTagCache>>(
            null,
            new Tuple<short, IUnfilteredAlarmTagCache>(area, alarmTagCache),
            m_TaskQueue,
            new TaskMethod<IAlarmSubscription, Tuple<short, IUnfilteredAlarmTagCache>>(CreateSubscriptionTask)
         );
      }

      public virtual Platform.Tasks.ITask<IAlarmSubscription, IUnfilteredAlarmTagCache> ReleaseSubscription(IAlarmSubscription alarmSubscription, IUnfilteredAlarmTagCache alarmTagCache)
      {
         return new Platform.Tasks.Task<IAlarmSubscription, IUnfilteredAlarmTagCache>(
            alarmSubscription,
            alarmTagCache,
            m_TaskQueue,
            new TaskMethod<IAlarmSubscription, IUnfilteredAlarmTagCache>(ReleaseSubscriptionTask)
         );
      }

      void CreateSubscriptionTask(Platform.Tasks.Task<IAlarmSubscription, Tuple<short, IUnfilteredAlarmTagCache>> task)
      {
         // Culture is part of the key, so the same area requested through caches with two
         // different cultures yields two separate subscriptions.
         Tuple<short, CultureInfo> key = new Tuple<short, CultureInfo>(task.Prop2.Item1, task.Prop2.Item2.Culture);
         IAlarmSubscription subscription = null;

         if (m_alarmSubscriptions.TryGetValue(key, out subscription))
         {
            this.m_alarmSubscriptionUsages[key] = (short)((this.m_alarmSubscriptionUsages[key] + 1));
         }
         else
         {
            // Each new subscription gets its own task queue, named from the area and the cache
            // object's string form.
            subscription = new AlarmSubscription(m_TaskManager.CreateQueue(string.Format("{0} {1}", task.Prop2.Item1, task.Prop2.Item2)), task.Prop2.Item1, task.Prop2.Item2);
            m_alarmSubscriptions.Add(key, subscription);
            // The indexer is used rather than Add because an earlier release that reached zero
            // leaves the usage entry in place at 0.
            this.m_alarmSubscriptionUsages[key] = 1;
         }

         task.Prop1 = subscription;
      }

      void ReleaseSubscriptionTask(Platform.Tasks.Task<IAlarmSubscription, IUnfilteredAlarmTagCache> task)
      {
         // The key is rebuilt from the subscription's Area and the passed cache's culture. A
         // release whose key matches no entry changes nothing.
         Tuple<short, CultureInfo> key = new Tuple<short, CultureInfo>(task.Prop1.Area, task.Prop2.Culture);
         IAlarmSubscription subscription = null;

         if (m_alarmSubscriptions.TryGetValue(key, out subscription))
         {
            // Example: two creates for area 5 with the same culture give a count of 2. The first
            // release drops it to 1 and keeps the subscription, and the second drops it to 0.
            this.m_alarmSubscriptionUsages[key] = (short)((this.m_alarmSubscriptionUsages[key] - 1));

            if (this.m_alarmSubscriptionUsages[key] == 0)
            {
               // The subscription's release only runs later from the queue, but it is removed from
               // the map now, so a following create builds a fresh subscription.
               subscription.Release().Enqueue();
               m_alarmSubscriptions.Remove(key);
            }
         }
      }

      private ITaskManager m_TaskManager;
      private ITaskQueue m_TaskQueue;
      /// <summary>
      /// Shared subscriptions by (area, culture), kept in step with m_alarmSubscriptionUsages,
      /// which holds the number of callers that have created each one and not yet released it.
      /// </summary>
      private Dictionary<Tuple<short, CultureInfo>, IAlarmSubscription> m_alarmSubscriptions;
      private Dictionary<Tuple<short, CultureInfo>, short> m_alarmSubscriptionUsages;
   }
}
