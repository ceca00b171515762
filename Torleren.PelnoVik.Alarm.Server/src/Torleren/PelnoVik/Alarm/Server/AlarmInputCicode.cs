/*
 * Alarm input backed by native Cicode state: an element buffer and a native subscription wrapper
 * that keeps a strong reference back to this managed object. Disposal has two paths. Explicit
 * Dispose frees the element, clears the Cicode pointer and then tears down the native wrapper. The
 * finalizer path only tears down the wrapper. The static constructor fixes the class-wide scaling
 * and write settings shared by every instance.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.Alarm.Server
{
    public unsafe partial class AlarmInputCicode : IPollableAlarmInput, IDisposable
    {
        public virtual event IAlarmInput.StateChangedHandler StateChanged;

        #region Private data

        private unsafe CICODE64* m_pCicode;

        private sbyte m_outputType;

        /// <summary>
        /// Native subscription wrapper. Dispose2 detaches this object from it, destroys it and
        /// resets the field, so the field is null whenever no wrapper is live.
        /// </summary>
        private unsafe AlarmInputCicodeSubscribedWrapper* m_pThisNative;

        private Boolean m_bSubscribed;

        private Boolean m_bStartupEvaluationDone;

        /// <summary>
        /// Static settings shared by all instances, fixed in the static constructor.
        /// </summary>
        private static ScaleMode m_scaleMode;

        private static Boolean m_bMustCount;

        private static Boolean m_bWriteLocal;

        private static Boolean m_bRoundToFormat;

        private unsafe ELEMENT* m_pElement;

        private static Boolean m_bLightweight;

        private IAlarmEngine m_engine;

        /* indicates that input is polled on by the kernel */
        private Boolean m_polled;

        #endregion

        private void DisposeManaged()
        {
            // Nulling the pointer after freeing stops GetElement from returning a freed buffer
            // after disposal.
            Module1.delete(m_pElement, 41);
            m_pElement = null;

            m_pCicode = null;

            // Runs last so the managed path also removes the native subscription, the only step
            // both dispose paths share.
            Dispose2();
        }

        /// <summary>
        /// Can be called more than once: the null check and the reset of m_pThisNative mean a
        /// second call does nothing.
        /// </summary>
        private unsafe void Dispose2()
        {
            //destroy the embedded strongly reffed instance
            if (m_pThisNative != null)
            {
                //removes the strong ref to this that held our live-ness
                Module1.setCSharpObject((NativeSubscription*)m_pThisNative, null);

                //And kills the native instance
                AlarmInputCicodeSubscribedWrapper* pThis = m_pThisNative;
                if (pThis != null)
                {
                    // The managed reference was cleared above, so the native subscription is
                    // destroyed and deleted only after it can no longer reach this object.
                    Module1.DestroyNativeSubscription((NativeSubscription*)pThis);
                    Module1.delete(pThis, 8);
                }
                m_pThisNative = null;
            }
        }

        protected virtual void raise_StateChanged(IAlarmInput input)
        {
            // Copying the delegate to a local means a handler removed between the null test and
            // the call cannot turn the call into a null dereference.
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
        /// Always 0 for this input type, so callers never negate its value.
        /// </summary>
        public virtual Byte NotOperator()
        {
            return 0;
        }

        /// <summary>
        /// Marshalled as a single byte for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual Boolean IsPolled()
        {
            return m_polled;
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Set to true when disposing, false when finalizing. Used to indicate
        /// is object should release managed objects during dispose.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(Boolean disposing)
        {
            // true comes from Dispose() and runs the full managed cleanup; false, from a
            // finalizer, only releases the native wrapper.
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                Dispose2();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            // Keeps this object reachable until Dispose has finished, so it cannot be finalized
            // while its own cleanup runs.
            GC.KeepAlive(this);
        }

        #endregion

        static AlarmInputCicode()
        {
            m_bLightweight = true;
            m_bRoundToFormat = false;
            m_bWriteLocal = false;
            m_bMustCount = false;
            m_scaleMode = ScaleMode.UseRawCount;
        }
    }
}
