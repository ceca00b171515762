// The types of this assembly that the decompiled part lacks: the alarm input and engine contracts,
// the managed alarm engine (which gathers the evaluators' rows for the alarm tag cache) and the
// evaluator base class.
using System;
using System.Collections.Generic;
using System.Data;
using JaldeMex.AlmCommon;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.Alarm.Server
{
    public enum ScaleMode
    {
        UseRawCount,
        UseEngineering
    }

    /// <summary>A value an alarm evaluates: a tag, a Cicode expression or a notified variable.</summary>
    public unsafe interface IAlarmInput
    {
        event StateChangedHandler StateChanged;

        void Subscribe(int pollTime, double deadBand);

        void Unsubscribe();

        int GetSubscriptionCount();

        ELEMENT* GetElement();

        byte NotOperator();

        public delegate void StateChangedHandler(IAlarmInput input);
    }

    public interface IPollableAlarmInput : IAlarmInput
    {
        bool IsPolled();
    }

    public interface IAlarmCategory
    {
        int Number { get; }
    }

    public interface IAlarmEvaluatorFactory
    {
        void Initialize(IAlarmEngine engine);
    }

    public interface IAlarmEngine
    {
        ITaskQueue TaskQueue { get; }

        /// <summary>Milliseconds an evaluator with several inputs waits before its first evaluation.</summary>
        int InitialEvaluationDelay { get; }
    }

    /// <summary>
    /// The managed side of the alarm engine: holds the evaluators and reports their changed rows
    /// to the alarm tag caches.
    /// </summary>
    public class AlarmEngine : IAlarmEngine
    {
        public delegate void UpdatesCompleted();

        public delegate void AlarmsChangedHandler(IEnumerable<IAlarmRow> changedAlarmRows, UpdatesCompleted updatesCompleted);

        public delegate void AlarmRemovedHandler(IAlarmRow removedRow);

        /// <summary>
        /// Evaluators in registration order. AddEvaluator does not check for duplicates, so an
        /// evaluator added twice is listed twice and its handler is attached twice, which reports
        /// each of its updates twice.
        /// </summary>
        private readonly List<IAlarmEvaluator> _evaluators = new List<IAlarmEvaluator>();

        public AlarmEngine(ITaskQueue taskQueue, int initialEvaluationDelay)
        {
            TaskQueue = taskQueue;
            InitialEvaluationDelay = initialEvaluationDelay;
        }

        public event AlarmsChangedHandler OnAlarmsChanged;

        public event AlarmRemovedHandler OnAlarmRemoved;

        public ITaskQueue TaskQueue { get; private set; }

        public int InitialEvaluationDelay { get; private set; }

        public bool IsSubscribed { get; private set; }

        public IEnumerable<IAlarmEvaluator> Evaluators
        {
            get { return _evaluators; }
        }

        /// <summary>
        /// Subscribe only reaches evaluators that are in the list when it runs. An evaluator added
        /// afterwards stays unsubscribed until it is subscribed directly or Subscribe runs again.
        /// </summary>
        public void AddEvaluator(IAlarmEvaluator evaluator)
        {
            _evaluators.Add(evaluator);
            evaluator.OnDataUpdated += EvaluatorDataUpdated;
        }

        public void RemoveEvaluator(IAlarmEvaluator evaluator)
        {
            // Remove drops only the first occurrence. An evaluator that was never added does
            // nothing: no handler is detached and OnAlarmRemoved is not raised.
            if (_evaluators.Remove(evaluator))
            {
                evaluator.OnDataUpdated -= EvaluatorDataUpdated;
                // The removed row is taken from the evaluator's current row after the handler is
                // detached, so no later update of this evaluator reaches OnAlarmsChanged.
                OnAlarmRemoved?.Invoke(evaluator.ToAlarmRow());
            }
        }

        /// <summary>Subscribes every evaluator; the caches then report their rows as complete.</summary>
        public void Subscribe(uint pollTime, double deadBand)
        {
            foreach (IAlarmEvaluator evaluator in _evaluators)
            {
                evaluator.Subscribe(pollTime, deadBand);
            }
            // The flag is set only after the loop ends, so it stays false if an evaluator's
            // Subscribe throws.
            IsSubscribed = true;
        }

        private void EvaluatorDataUpdated(IAlarmEvaluator evaluator)
        {
            // Each update is reported as a one-element batch, and the completion callback passed
            // to handlers is null.
            OnAlarmsChanged?.Invoke(new[] { evaluator.ToAlarmRow() }, null);
        }
    }

    /// <summary>
    /// Base of the evaluators: the alarm's runtime record, its current row and state, the
    /// subscription flag and the deferred first evaluation.
    /// </summary>
    public abstract unsafe class BaseAlarmEvaluator : IAlarmEvaluator, IDisposable
    {
        private readonly IAlarmEngine m_engine;
        private ALMRUNTIME* m_pAlarmRuntime;
        private bool m_subscribed;
        /// <summary>
        /// Set while a deferred evaluation is queued, so that further input changes within the
        /// delay add no second task.
        /// </summary>
        private bool m_evaluationPending;

        protected DataRow m_currentDataRow;

        protected BaseAlarmEvaluator(IAlarmEngine engine, ALMRUNTIME* pAlarmRuntime)
        {
            m_engine = engine;
            m_pAlarmRuntime = pAlarmRuntime;
            // CLUSTER and RECNO are not added below, so the table returned by CreateCacheTable
            // must already hold them, or the assignments that follow throw.
            DataTable table = DataAccessCacheHelper.CreateCacheTable(FilterType.ftDatabase);
            foreach (string column in new[] { "TAG", "ALARMAREA", "PRIORITY", "STATENUMERIC" })
            {
                table.Columns.Add(column, typeof(object));
            }
            foreach (string column in new[] { "FORMAT", "LOW", "LOWLOW", "HIGH", "HIGHHIGH", "DEVIATION", "RATE", "DEADBAND",
                                               "LOWDELAY", "LOWLOWDELAY", "HIGHDELAY", "HIGHHIGHDELAY", "DEVIATIONDELAY" })
            {
                table.Columns.Add(column, typeof(object));
            }
            // The row is created from the table but never added to it, and every later update
            // writes to this same row.
            m_currentDataRow = table.NewRow();
            m_currentDataRow["CLUSTER"] = Cluster;
            m_currentDataRow["RECNO"] = RecNo;
            // The fixed Tag buffer is read as a zero-terminated ANSI string, and the Cluster
            // property reads its buffer the same way.
            m_currentDataRow["TAG"] = new string(pAlarmRuntime->Tag);
            m_currentDataRow["ALARMAREA"] = pAlarmRuntime->Area;
            m_currentDataRow["PRIORITY"] = (int)pAlarmRuntime->Priority;
            m_currentDataRow["STATENUMERIC"] = pAlarmRuntime->State;
        }

        public event IAlarmEvaluator.StateChangedHandler OnStateChanged;

        public event IAlarmEvaluator.DataUpdatedHandler OnDataUpdated;

        /// <summary>
        /// Cluster, RecNo, State and GetSuppressionLevel all read through this pointer, and Dispose
        /// sets it to null, so they need a live record.
        /// </summary>
        public ALMRUNTIME* AlarmRuntime
        {
            get { return m_pAlarmRuntime; }
        }

        public bool Subscribed
        {
            get { return m_subscribed; }
        }

        public string Cluster
        {
            get { return new string(m_pAlarmRuntime->Cluster); }
        }

        public IAlarmCategory Category { get; set; }

        public int RecNo
        {
            get { return m_pAlarmRuntime->RecNo; }
        }

        /// <summary>The alarm's current state (0 = normal).</summary>
        public short State
        {
            get { return m_pAlarmRuntime->State; }
        }

        /// <summary>
        /// Once the deferred evaluation has run, this is zero, so later input changes are evaluated
        /// at once.
        /// </summary>
        protected int InitialEvaluationDelay { get; set; }

        protected int GetInitialEvaluationDelay()
        {
            // Without an engine the delay is 0, which turns off deferral in OnAlarmInputChanged.
            return m_engine == null ? 0 : m_engine.InitialEvaluationDelay;
        }

        public virtual short GetSuppressionLevel()
        {
            return m_pAlarmRuntime->SuppressionLevel;
        }

        public virtual void Subscribe(uint pollTime, double dDeadband)
        {
            m_subscribed = true;
        }

        public virtual void Unsubscribe(bool bReload)
        {
            m_subscribed = false;
        }

        public abstract void Evaluate();

        /// <summary>
        /// Evaluates at once, or, while the initial evaluation delay is set, once after it on the
        /// engine's queue so that every input has reported first.
        /// </summary>
        protected void OnAlarmInputChanged()
        {
            // Input changes that arrive before Subscribe or after Unsubscribe are dropped without
            // evaluating.
            if (!m_subscribed)
            {
                return;
            }
            // Deferral needs a positive delay, an engine and a task queue. If any of them is
            // missing, the change is evaluated synchronously on the caller's thread.
            if (InitialEvaluationDelay > 0 && m_engine != null && m_engine.TaskQueue != null)
            {
                // For example, with a delay of 500 and inputs A and B changing 100 ms apart, A
                // queues the task and B returns here, so one Evaluate runs about 500 ms after A.
                if (!m_evaluationPending)
                {
                    m_evaluationPending = true;
                    DelayedEnqueueManager.Default.EnqueueDelayed(new Task(m_engine.TaskQueue, t =>
                    {
                        // The flag and the delay are cleared before Evaluate runs, so an input
                        // change raised during that evaluation is evaluated directly instead of
                        // being queued again.
                        m_evaluationPending = false;
                        InitialEvaluationDelay = 0;
                        Evaluate();
                    }), InitialEvaluationDelay);
                }
                return;
            }
            Evaluate();
        }

        /// <summary>Records a new state in the runtime record and the row and reports the transition.</summary>
        protected void SetState(short newState, IAlarmEvaluator.StateChangedArgs args)
        {
            short oldState = m_pAlarmRuntime->State;
            // Setting the same state again writes nothing and raises no events.
            if (oldState == newState)
            {
                return;
            }
            // The runtime record and the row are both updated before any handler runs, so handlers
            // that read State or ToAlarmRow see the new state.
            m_pAlarmRuntime->State = newState;
            m_currentDataRow["STATENUMERIC"] = newState;
            DateTime now = DateTime.Now;
            args.Evaluator = this;
            args.OldState = oldState;
            args.NewState = newState;
            // Local now is converted to UTC and measured from 1970-01-01. For example, 1970-01-02
            // 00:00:01.250 UTC gives Time 86401 and Milli 250.
            args.Time = (int)(now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
            args.Milli = now.Millisecond;
            // OnStateChanged fires before OnDataUpdated, so state handlers run before the engine
            // reports the changed row.
            OnStateChanged?.Invoke(args);
            OnAlarmStateUpdated(true);
        }

        public virtual void OnAlarmStateUpdated(bool fireUpdateEvent)
        {
            if (fireUpdateEvent)
            {
                // AlarmEngine attaches to this event in AddEvaluator, where each raise becomes a
                // one-row OnAlarmsChanged.
                OnDataUpdated?.Invoke(this);
            }
        }

        public virtual void OnConfigurationUpdated(bool fireUpdateEvent)
        {
            OnAlarmStateUpdated(fireUpdateEvent);
        }

        public void SwapRDB(ALMRDB* pNewRDB)
        {
            // Only the pointer is replaced; the previous record is not freed here.
            m_pAlarmRuntime->pRDB = pNewRDB;
            OnConfigurationUpdated(true);
        }

        public virtual bool ClientCheckArea()
        {
            return true;
        }

        public IAlarmRow ToAlarmRow()
        {
            // Each call builds a new wrapper around the current row.
            return new ImmutableAlarmRow(m_currentDataRow);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the pointer is cleared; the native runtime record itself is not released here.
            m_pAlarmRuntime = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace JaldeMex.Alarm.DB.Server
{
    /// <summary>Archives the alarm database through the native database server API.</summary>
    public unsafe interface IArchiver
    {
        void Archive(void* pDBServerAPI);
    }
}
