/*
 * Keeps one shared factory instance in a static field. CreateInstance builds it on first call and
 * returns the same object afterwards. DeleteInstance disposes it and clears the field, and
 * Initialize stores the alarm engine it uses. The private constructor creates a cache table for
 * the database filter type.
 */
using System;
using JaldeMex.AlmCommon;

namespace Torleren.PelnoVik.Alarm.Server
{
   public class AlarmEvaluatorFactory : IAlarmEvaluatorFactory, IDisposable
   {
      private static AlarmEvaluatorFactory m_instance = null;

      private IAlarmEngine m_engine;
      private System.Data.DataTable m_dataTable;

      /// <summary>
      /// Returns null before CreateInstance has run and after DeleteInstance.
      /// </summary>
      public static AlarmEvaluatorFactory Instance { get { return m_instance; } }

      public static AlarmEvaluatorFactory CreateInstance()
      {
         if (m_instance == null)
         {
            m_instance = new AlarmEvaluatorFactory();
         }

         return m_instance;
      }

      public static void DeleteInstance()
      {
         if (m_instance != null)
         {
            m_instance.Dispose();
            // Clearing the field lets a later CreateInstance build a new factory with a new cache
            // table.
            m_instance = null;
         }
      }

      public void Initialize(IAlarmEngine engine)
      {
         m_engine = engine;
      }

      AlarmEvaluatorFactory()
      {
         m_dataTable = DataAccessCacheHelper.CreateCacheTable(JaldeMex.AlmCommon.FilterType.ftDatabase);
      }

      #region IDisposable implementation
      protected virtual void Dispose(bool disposing)
      {
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      #endregion
   }
}
