/*
 * Alarm input fed by queued variable notifications instead of polling. Subscribe and Unsubscribe
 * register this input with its AlarmVarNotifyQueue under its cluster and tag. The queue calls
 * Notify, which raises StateChanged. SubscribeTransfer rebinds the input to another lone tag
 * reference: it unsubscribes, swaps the pointer, reinitialises and subscribes again.
 */
using System;

namespace Torleren.PelnoVik.Alarm.Server
{
    public unsafe partial class AlarmInputNotified : IAlarmInput, IDisposable
    {
        public virtual event IAlarmInput.StateChangedHandler StateChanged;

        private unsafe ELEMENT* m_pElement;

        private unsafe LONETAGREF64* m_pLoneTagRef;

        private AlarmVarNotifyQueue m_queue;

        private unsafe sbyte* m_tag;
        private unsafe sbyte* m_cluster;

        public unsafe sbyte* Tag
        {
            get { return m_tag; }
        }

        public unsafe sbyte* Cluster
        {
            get { return m_cluster; }
        }

        //holds sub count believed by user of this class to be corect
        private Boolean m_subscribed;

        //holds whether this input has received an initial value
        private Boolean m_initialDataReceived;

        #region IDisposable Members

        /// <summary>
        /// Only the element buffer is released here; the tag reference and the queue are left to
        /// their owners.
        /// </summary>
        private void DisposeManaged()
        {
            Module1.delete(m_pElement, 41);
            m_pElement = null;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Set to true when disposing, false when finalizing. Used to indicate
        /// is object should release managed objects during dispose.</param>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        #endregion

        protected virtual void raise_StateChanged(IAlarmInput input)
        {
            IAlarmInput.StateChangedHandler handler = this.StateChanged;
            if (handler != null)
            {
                handler(input);
            }
        }

        #region Interface

        /// <summary>
        /// pollTime and deadBand are ignored; a second call while subscribed does nothing.
        /// </summary>
        public virtual void Subscribe(int pollTime, Double deadBand)
        {
            if (!m_subscribed)
            {
                m_subscribed = true;

                m_queue.RegisterInput(this);
            }
        }

        public virtual void Unsubscribe()
        {
            if (m_subscribed)
            {
                m_queue.UnregisterInput(this);

                m_subscribed = false;
            }
        }

        public virtual unsafe void SubscribeTransfer(void* pLoneTagRef)
        {
            // Unsubscribing first removes the queue entry made under the current Tag and Cluster
            // before Initialize runs.
            Unsubscribe();
            m_pLoneTagRef = (LONETAGREF64*)pLoneTagRef;
            Initialize();
            // Called with zeros, which this input ignores anyway.
            Subscribe(0, 0);
        }

        /// <summary>
        /// Returns 0 or 1; evaluators add these counts to decide whether to delay their first
        /// evaluation.
        /// </summary>
        public virtual Int32 GetSubscriptionCount()
        {
            Int32 retval;
            if (!m_subscribed)
            {
                retval = 0;
            }
            else
            {
                retval = 1;
            }
            return retval;
        }

        /// <summary>
        /// The notification is not passed on; handlers receive only this input and can fetch the
        /// data through the queue.
        /// </summary>
        public void Notify(AlarmVarNotification notification)
        {
            raise_StateChanged(this);
        }
        #endregion
    }
}
