/*
 * Analog alarm evaluator driven by three inputs: a variable, a setpoint and a trigger. Subscribe
 * subscribes all three and attaches one handler that forwards every input change to
 * OnAlarmInputChanged. If more than one input reports a live subscription, the first evaluation is
 * delayed. Unsubscribe detaches and unsubscribes the inputs before the base class. Disposal
 * disposes each input that implements IDisposable, then the base.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Torleren.PelnoVik.Alarm.Server
{
    public unsafe partial class ArgyleAnalogAlarmEvaluator : BaseAlarmEvaluator
    {
        private Int32 m_lastAnaTick;

        private IAlarmInput m_Var;
        private IAlarmInput m_SetPoint;
        private IAlarmInput m_Trigger;

        /// <summary>
        /// Inputs that do not implement IDisposable are skipped by the as cast; all three fields
        /// are nulled either way.
        /// </summary>
        private void Dispose()
        {
            (m_Var as IDisposable)?.Dispose();
            m_Var = null;
            (m_SetPoint as IDisposable)?.Dispose();
            m_SetPoint = null;
            (m_Trigger as IDisposable)?.Dispose();
            m_Trigger = null;
        }

        /// <summary>
        /// There is no Subscribed guard, and all three inputs are dereferenced, so they must be
        /// non-null.
        /// </summary>
        public override void Subscribe(UInt32 pollTime, Double dDeadband)
        {
            base.Subscribe(pollTime, dDeadband);
            m_Var.Subscribe((int)pollTime, dDeadband);
            m_Var.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_SetPoint.Subscribe((int)pollTime, dDeadband);
            m_SetPoint.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_Trigger.Subscribe((int)pollTime, dDeadband);
            m_Trigger.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);

            // Example: Var 1, SetPoint 1, Trigger 0 gives 2, which is more than 1, so the delay is
            // set; with only one live subscription it is not.
            int inputSubsCount = m_Trigger.GetSubscriptionCount() + m_SetPoint.GetSubscriptionCount();
            inputSubsCount += m_Var.GetSubscriptionCount();

            if (inputSubsCount > 1)
            {
                this.InitialEvaluationDelay = this.GetInitialEvaluationDelay();
            }
        }

        public override void Unsubscribe(System.Boolean bReload)
        {
            // Removing a newly created delegate works because delegate equality compares target
            // and method.
            m_Var.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_Var.Unsubscribe();
            m_SetPoint.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_SetPoint.Unsubscribe();
            m_Trigger.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_Trigger.Unsubscribe();
            // The base is unsubscribed last, after no input can raise an event.
            base.Unsubscribe(bReload);

        }

        //----------------------------------   responding to notification of a var state change  -------------------------------//

        private void AlarmInputChangedHandler(IAlarmInput var)
        {
            this.OnAlarmInputChanged();
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Set to true when disposing, false when finalizing. Used to indicate
        /// is object should release managed objects during dispose.</param>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(System.Boolean disposing)
        {
            if (disposing)
            {
                // finally makes sure the base class is disposed even if disposing an input throws.
                try
                {
                    Dispose();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        #endregion
    }
}
