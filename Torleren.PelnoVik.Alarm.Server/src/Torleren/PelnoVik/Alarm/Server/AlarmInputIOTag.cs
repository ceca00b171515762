/*
 * Alarm input bound to an I/O tag reference, with an element buffer that receives the tag's value
 * at a fixed array offset. A static map links subscription handles to inputs. NotifySubscription
 * routes a handle to its input, which reads the tag into its element and raises StateChanged only
 * when that read returns 0. Disposal frees the tag reference and the element on the explicit path
 * only; the finalizer path does nothing.
 */
using System;
using System.Collections.Generic;

namespace Torleren.PelnoVik.Alarm.Server
{
    public unsafe partial class AlarmInputIOTag : IAlarmInput, IDisposable
    {
        public virtual event IAlarmInput.StateChangedHandler StateChanged;

        #region Private data

        /// <summary>
        /// Tag reference read by SubscriptionChanged; freed and nulled in DisposeManaged.
        /// </summary>
        private unsafe TAGREF* m_pTagRef;

        /* flag to indicate that input is to be negated before/as used */
        private Byte m_bNot;

        /// <summary>
        /// Index passed to the read so that one element of an array tag lands in m_pElement.
        /// </summary>
        private Int32 m_arrayOffset;

        private Int32 m_pollTime;

        private Double m_deadBand;

        private static ScaleMode m_scaleMode;

        private static Boolean m_bMustCount;

        private static Boolean m_bWriteLocal;

        private static Boolean m_bRoundToFormat;

        private unsafe ELEMENT* m_pElement;

        private static Boolean m_bLightweight;

        /// <summary>
        /// Handle-to-input lookup used by NotifySubscription; handles with no entry are ignored.
        /// </summary>
        private static Dictionary<Int32, AlarmInputIOTag> m_subsToInputMap;

        #endregion

        private void DisposeManaged()
        {
            // Both pointers are nulled after freeing, so GetElement returns null after disposal.
            Module1.delete(m_pTagRef, 38);
            m_pTagRef = null;
            Module1.delete(m_pElement, 41);
            m_pElement = null;
        }

        protected virtual void raise_StateChanged(IAlarmInput input)
        {
            IAlarmInput.StateChangedHandler handler = this.StateChanged;
            if (handler != null)
            {
                handler(input);
            }
        }

        //------------------------------------------ exported methods ------------------------------------//

        public virtual unsafe ELEMENT* GetElement()
        {
            return m_pElement;
        }

        /// <summary>
        /// Returns the stored negation flag for the evaluator to apply.
        /// </summary>
        public virtual Byte NotOperator()
        {
            return m_bNot;
        }

        //------------------------------------------ class specific methods ------------------------------------//

        public static void NotifySubscription(int hSubs)
        {
            // A handle missing from the map is silently skipped rather than raising
            // KeyNotFoundException.
            if (m_subsToInputMap.ContainsKey(hSubs))
                m_subsToInputMap[hSubs].SubscriptionChanged();
        }

        private unsafe void SubscriptionChanged()
        {
            // The element is refreshed first, so handlers see the new value; if the read returns
            // anything other than 0, no event is raised.
            if (Module1.TagRefGetValueAsElement(m_pTagRef, m_pElement, m_arrayOffset) == 0)
            {
                raise_StateChanged(this);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Set to true when disposing, false when finalizing. Used to indicate
        /// is object should release managed objects during dispose.</param>
        protected virtual void Dispose(Boolean disposing)
        {
            // A finalizer call with false frees nothing.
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

        static AlarmInputIOTag()
        {
            m_bLightweight = true;
            m_bRoundToFormat = false;
            m_bWriteLocal = false;
            m_bMustCount = false;
            m_scaleMode = ScaleMode.UseRawCount;
        }
    }
}
