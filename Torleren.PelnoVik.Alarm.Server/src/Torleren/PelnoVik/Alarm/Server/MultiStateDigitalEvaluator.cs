/*
 * Multi-state digital alarm evaluator with up to three optional inputs, grouped with other
 * evaluators in static suppression groups keyed by a UInt16. Subscribe is guarded by Subscribed.
 * It subscribes the base, joins the group, then subscribes each non-null input and hooks its
 * StateChanged. Unsubscribe undoes this in reverse and leaves the base until last. EvaluateGroup
 * either evaluates every member of a group in sorted order or only this evaluator.
 * SuppressionGroup keeps members sorted by their own comparison, tracks the active member, and
 * notes whether their suppression levels differ.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Torleren.PelnoVik.Alarm.Server
{
    public unsafe partial class MultiStateDigitalEvaluator : BaseAlarmEvaluator, IComparable<MultiStateDigitalEvaluator>
    {
        #region private data

        /// <summary>
        /// Shared by all instances; AddToGrp and RemoveFromGrp maintain membership.
        /// </summary>
        private static IDictionary<UInt16, SuppressionGroup> m_groups;
        private static Byte LOWEST_PRIORITY = 255;

        /// <summary>
        /// Set to -1 on disposal.
        /// </summary>
        private short m_hStatArgDig;

        private IAlarmInput m_VarA;

        private IAlarmInput m_VarB;

        private IAlarmInput m_VarC;

        #endregion

        #region private methods

        private void Dispose()
        {
            // Unsubscribing first detaches handlers and leaves the group before the inputs are
            // disposed.
            if (Subscribed)
            {
                Unsubscribe(false);
            }

            m_hStatArgDig = -1;

            (m_VarA as IDisposable)?.Dispose();
            m_VarA = null;
            (m_VarB as IDisposable)?.Dispose();
            m_VarB = null;
            (m_VarC as IDisposable)?.Dispose();
            m_VarC = null;
        }

        #endregion       

        #region public override functions        

        public override void Subscribe(UInt32 pollTime, Double dDeadband)
        {
            if (!Subscribed)
            {
                // Example: A returns 1, B is null and C returns 1, giving 2, so the initial
                // evaluation delay is set.
                int inputSubsCount = 0;

                base.Subscribe(pollTime, dDeadband);

                // Joins the group before any input can raise StateChanged.
                AddToGrp(this);

                if (m_VarA != null)
                {
                    m_VarA.Subscribe((int)pollTime, dDeadband);
                    m_VarA.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
                    // Plain assignment is enough because the count starts at 0 and A is checked
                    // first.
                    inputSubsCount = m_VarA.GetSubscriptionCount();
                }

                if (m_VarB != null)
                {
                    m_VarB.Subscribe((int)pollTime, dDeadband);
                    m_VarB.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
                    inputSubsCount += m_VarB.GetSubscriptionCount();
                }

                if (m_VarC != null)
                {
                    m_VarC.Subscribe((int)pollTime, dDeadband);
                    m_VarC.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
                    inputSubsCount += m_VarC.GetSubscriptionCount();
                }

                if (inputSubsCount > 1)
                {
                    this.InitialEvaluationDelay = this.GetInitialEvaluationDelay();
                }
            }
        }

        public override void Unsubscribe(System.Boolean bReload)
        {
            if (Subscribed)
            {
                if (m_VarA != null)
                {
                    m_VarA.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
                    m_VarA.Unsubscribe();
                }
                if (m_VarB != null)
                {
                    m_VarB.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
                    m_VarB.Unsubscribe();
                }
                if (m_VarC != null)
                {
                    m_VarC.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
                    m_VarC.Unsubscribe();
                }

                // Leaves the group only after no input can raise StateChanged, with the base
                // unsubscribed last.
                RemoveFromGrp(this);

                base.Unsubscribe(bReload);
            }
        }

        private void EvaluateGroup(SuppressionGroup group)
        {            
            // Example: with member levels 2 and 2, HasLevels is false and only this evaluator
            // runs; with 2 and 3 it is true and every member is evaluated.
            if (group.HasLevels)
            {
                // Members are visited in the SortedSet order given by CompareTo.
                foreach (MultiStateDigitalEvaluator digEval in group)
                {
                    digEval.Evaluate(group);
                }
            }
            else
            {
                Evaluate(group);
            }            
        }

        #endregion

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

        /// <summary>
        /// Set of evaluators that share a suppression group, plus the current active alarm and a
        /// flag set once members with different levels have been added.
        /// </summary>
        private class SuppressionGroup : IEnumerable<MultiStateDigitalEvaluator>, IDisposable
        {
            private MultiStateDigitalEvaluator _activeAlarm;
            private ISet<MultiStateDigitalEvaluator> _set;
            private short _levelFirst;
            private Boolean _hasLevels;

            public SuppressionGroup()
            {
                // SortedSet orders by MultiStateDigitalEvaluator's IComparable and rejects an
                // evaluator that compares equal to an existing member.
                _set = new SortedSet<MultiStateDigitalEvaluator>();
                _activeAlarm = null;
                _levelFirst = 0;
                _hasLevels = false;
            }

            private void DisposeManaged()
            {
                _activeAlarm = null;
                // After disposal the group has no members and no active alarm.
                this._set.Clear();
                this._set = null;
            }

            //
            // IEnumerable interface
            //
            public virtual IEnumerator<MultiStateDigitalEvaluator> GetEnumerator()
            {
                IEnumerator<MultiStateDigitalEvaluator> enumerator = this._set.GetEnumerator();
                GC.KeepAlive(this);
                return enumerator;
            }

            /// <summary>
            /// Backs the non-generic IEnumerable.GetEnumerator.
            /// </summary>
            public virtual IEnumerator GetEnumerator2()
            {
                IEnumerator<MultiStateDigitalEvaluator> enumerator = this._set.GetEnumerator();
                GC.KeepAlive(this);
                return enumerator;
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator2();
            }

            public MultiStateDigitalEvaluator ActiveAlarm
            {
                set { _activeAlarm = value; }
                get { return _activeAlarm; }
            }

            public Int32 Count
            {
                get { int retval = _set.Count; GC.KeepAlive(this); return retval; }
            }

            public Boolean HasLevels
            {
                get { return _hasLevels; }
            }

            /// <summary>
            /// The first member's level becomes the reference, and any later member with another
            /// level sets _hasLevels. Remove resets neither value. If Add is ignored as a
            /// duplicate, its level is still compared.
            /// </summary>
            public void Add(MultiStateDigitalEvaluator evaluator)
            {
                _set.Add(evaluator);
                // Count is checked after the add, so 1 means this evaluator is the only member.
                if (_set.Count == 1)
                {
                    _levelFirst = evaluator.GetSuppressionLevel();
                }
                else if (_levelFirst != evaluator.GetSuppressionLevel())
                {
                    _hasLevels = true;
                }
            }

            public void Remove(MultiStateDigitalEvaluator evaluator)
            {
                // Removing the active alarm clears ActiveAlarm so the group never points at a
                // former member.
                if (_activeAlarm == evaluator)
                {
                    _activeAlarm = null;
                }
                _set.Remove(evaluator);
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Linear search matching the runtime pointer by identity; returns null if no member
            /// has it.
            /// </summary>
            public MultiStateDigitalEvaluator FindEvaluator(ARGDIGRUNTIME* pArgDigAlmRT)
            {
                foreach (MultiStateDigitalEvaluator evaluator in _set)
                {
                    if ((IntPtr)evaluator.AlarmRuntime == (IntPtr)pArgDigAlmRT)
                    {
                        GC.KeepAlive(this);
                        return evaluator;
                    }
                }
                GC.KeepAlive(this);
                return null;
            }


            #region IDisposable Members

            /// <summary>
            /// A false argument does nothing.
            /// </summary>
            protected virtual void Dispose(Boolean disposing)
            {
                if (disposing)
                {
                    DisposeManaged();
                }
            }

            /// <summary>
            /// destructor.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }

            #endregion
        }
    }
}
