/*
 * Subscribes to alarms of one area. The base class supplies cache rows, and FilterAlarms keeps
 * only the rows whose Area matches the subscription's area. An area of -1 passes every row
 * through.
 */
using System.Collections.Generic;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Connection.Manager;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;

namespace Torleren.PelnoVik.Alarm.Server
{
   public class AlarmSubscription : BaseAlarmSubscription
   {
      private short m_Area;

      public AlarmSubscription(ITaskQueue taskQueue, short area, IUnfilteredAlarmTagCache alarmTagCache)
         : base(taskQueue, alarmTagCache)
      {
         m_Area = area;
      }

      public override short Area
      {
         get
         {
            return m_Area;
         }
      }

      protected override List<CacheRow> FilterAlarms(List<CacheRow> rows)
      {
         List<CacheRow> outFilteredRows = new List<CacheRow>();
         // filter by area
         foreach (CacheRow row in rows)
         {
            // With m_Area = 3, rows with Area 3 are kept and all others are skipped. With m_Area =
            // -1, every row is kept. Row order is preserved in both cases.
            if ((m_Area != -1) &&
                (m_Area != row.Area))
            {
               continue;
            }

            outFilteredRows.Add(row);
         }

         return outFilteredRows;
      }
   }
}
