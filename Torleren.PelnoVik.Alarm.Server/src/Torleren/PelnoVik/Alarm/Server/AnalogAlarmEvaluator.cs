/*
 * Evaluates an analog alarm from a value input and an optional set-point input. Subscribe passes
 * poll time and deadband to each present input and routes their state changes to the base class's
 * OnAlarmInputChanged. Unsubscribe undoes this in reverse order. On a configuration update,
 * thresholds, rates and the delays read through native int pointers are copied into the current
 * data row before the base update runs. Disposing releases both inputs and frees the native
 * current-delay block.
 */
using System;
using Torleren.NativeMarshal;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.DB.Server;

namespace Torleren.PelnoVik.Alarm.Server
{
   public partial class AnalogAlarmEvaluator : BaseAlarmEvaluator
   {
      private IAlarmInput m_Var;
      private IAlarmInput m_SetPoint;
      /// <summary>
      /// Native block freed by _Cleanup via Native.Memory.Delete and then nulled.
      /// </summary>
      private unsafe SYNC* pCurrentDelay = null;
      private float High;
      private float HighHigh;
      private float Low;
      private float LowLow;
      private float Deviation;
      private float DeadBand;
      private float Rate;

      /// <summary>
      /// These delay pointers are dereferenced as int in OnConfigurationUpdated, so each must point
      /// to valid memory whenever that runs.
      /// </summary>
      private unsafe SYNC* pHighDelay;
      private unsafe SYNC* pHighHighDelay;
      private unsafe SYNC* pLowDelay;
      private unsafe SYNC* pLowLowDelay;
      private unsafe SYNC* pDeviationDelay;

      /// <summary>
      /// Runs only from Dispose(true). Each input is disposed only if it implements IDisposable,
      /// and its field is nulled either way.
      /// </summary>
      unsafe void _Cleanup()
      {
         IDisposable disposableVar = m_Var as IDisposable;
         if (disposableVar != null)
         {
            disposableVar.Dispose();
         }

         m_Var = null;

         IDisposable disposableSetPoint = m_SetPoint as IDisposable;
         if (disposableSetPoint != null)
         {
            disposableSetPoint.Dispose();
         }

         m_SetPoint = null;

         Native.Memory.Delete((void*)pCurrentDelay, 14UL);
         pCurrentDelay = null;
      }

      #region Public Methods

      public override void Subscribe(uint pollTime, double dDeadband)
      {
         int inputSubsCount = 0;
         // The base subscription runs before the inputs are subscribed and handlers attached.
         base.Subscribe(pollTime, dDeadband);

         if (m_Var != null)
         {
            m_Var.Subscribe((int)pollTime, dDeadband);
            // Attach to received event
            m_Var.StateChanged += AlarmInputChangedHandler;
            inputSubsCount = m_Var.GetSubscriptionCount();
         }

         if (m_SetPoint != null)
         {
            m_SetPoint.Subscribe((int)pollTime, dDeadband);
            // Attach to received event
            m_SetPoint.StateChanged += AlarmInputChangedHandler;
            inputSubsCount += m_SetPoint.GetSubscriptionCount();
         }

         // The counts of both inputs are summed. For example, 1 for the value input plus 1 for the
         // set point gives 2 and sets an initial evaluation delay, while a lone value input with
         // count 1 does not.
         if (inputSubsCount > 1)
         {
            this.InitialEvaluationDelay = this.GetInitialEvaluationDelay();
         }
      }

      public override void Unsubscribe(bool bReload)
      {
         // Handlers are detached before each input unsubscribes, and the base unsubscribe runs
         // last, the reverse of Subscribe.
         if (m_Var != null)
         {
            // Detach from received event
            m_Var.StateChanged -= AlarmInputChangedHandler;
            m_Var.Unsubscribe();
         }

         if (m_SetPoint != null)
         {
            // Detach from received event
            m_SetPoint.StateChanged -= AlarmInputChangedHandler;
            m_SetPoint.Unsubscribe();
         }

         base.Unsubscribe(bReload);
      }

      public override unsafe void OnConfigurationUpdated(bool fireUpdateEvent)
      {
         // in case of filtering, High/Low thresholds and Delay values must be read from db tables.

         GetRDBThresholds();

         // update the "current" data row object based on the latest configuration.
         this.m_currentDataRow["FORMAT"] = Format;
         // These fields hold the values as they stand after GetRDBThresholds has run.
         this.m_currentDataRow["LOW"] = Low;
         this.m_currentDataRow["LOWLOW"] = LowLow;
         this.m_currentDataRow["HIGH"] = High;
         this.m_currentDataRow["HIGHHIGH"] = HighHigh;
         this.m_currentDataRow["DEVIATION"] = Deviation;
         this.m_currentDataRow["RATE"] = Rate;
         this.m_currentDataRow["DEADBAND"] = DeadBand;
         // Each delay is read as the int at the start of its native block.
         this.m_currentDataRow["LOWDELAY"] = *(int*)this.pLowDelay;
         this.m_currentDataRow["LOWLOWDELAY"] = *(int*)this.pLowLowDelay;
         this.m_currentDataRow["HIGHDELAY"] = *(int*)this.pHighDelay;
         this.m_currentDataRow["HIGHHIGHDELAY"] = *(int*)this.pHighHighDelay;
         this.m_currentDataRow["DEVIATIONDELAY"] = *(int*)this.pDeviationDelay;

         // The base update runs last, after the row already holds the new values.
         base.OnConfigurationUpdated(fireUpdateEvent);
      }

      #endregion

      #region Event validation

      /// <summary>
      /// Both inputs share this handler. The changed input passed in is not used.
      /// </summary>
      void AlarmInputChangedHandler(IAlarmInput var)
      {
         OnAlarmInputChanged();
      }
      #endregion

      #region IDisposable implementation

      /// <summary>
      /// The attribute lets exception handling in this method deal with corrupted-state exceptions,
      /// such as access violations, that native memory work in _Cleanup could raise. The finally
      /// block still runs base.Dispose if cleanup throws.
      /// </summary>
      [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            try
            {
               _Cleanup();
            }
            finally
            {
               base.Dispose(disposing);
            }
         }
         else
         {
            // On the finalizer path _Cleanup is skipped, so the inputs and the native
            // current-delay block are not released there.
            base.Dispose(disposing);
         }
      }
      #endregion
   }
}
