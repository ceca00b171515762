// The lost halves of the evaluators: constructors, the threshold read from the alarm database
// record, and the condition evaluation (analog limits with dead band and delays; multi-state
// digital states with suppression groups).
using System;
using System.Collections.Generic;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.Alarm.Server
{
    public unsafe partial class AnalogAlarmEvaluator
    {
        /// <summary>
        /// Evaluates alarm conditions for three kinds of alarm and reports the result through
        /// SetState. The analog evaluator compares an input value against thresholds from the
        /// alarm's database record, with the dead band acting as hysteresis, plus per-state delays
        /// and a rate-of-change check. The trigger-based analog evaluator turns on while a trigger
        /// input is set and the value has reached the set point. The multi-state digital evaluator
        /// turns three inputs into a state number whose configured priority decides the alarm.
        /// Multi-state digital alarms that share a suppression group number share a static group
        /// object, in which a more important member in alarm suppresses the others.
        /// </summary>
        public const short STATE_NORMAL = 0;
        public const short STATE_DEVIATION = 1;
        public const short STATE_RATE = 2;
        public const short STATE_LOWLOW = 3;
        public const short STATE_LOW = 4;
        public const short STATE_HIGH = 5;
        public const short STATE_HIGHHIGH = 6;

        /// <summary>
        /// Used only to reach the task queue that delayed re-evaluations are posted to. Without the
        /// engine or its queue, a delayed state is armed but no timer re-checks it.
        /// </summary>
        private readonly IAlarmEngine m_engine;
        /// <summary>
        /// NaN until the first evaluation, which disables the rate check on that first pass.
        /// </summary>
        private double m_lastValue = double.NaN;
        /// <summary>
        /// The Environment.TickCount of the previous evaluation; together with m_lastValue it gives
        /// the rate in units per second.
        /// </summary>
        private int m_lastTick;

        public AnalogAlarmEvaluator(IAlarmEngine engine, ALMRUNTIME* pAlarmRuntime, IAlarmInput var, IAlarmInput setPoint)
            : base(engine, pAlarmRuntime)
        {
            m_engine = engine;
            m_Var = var;
            m_SetPoint = setPoint;
            // A native block of 14 bytes, the packed size of SYNC (4 + 8 + 2), tracking the delay
            // this evaluator is waiting out. Zeroing it makes Armed start at 0, meaning nothing is
            // pending.
            pCurrentDelay = (SYNC*)Module1.@new(14);
            *pCurrentDelay = default(SYNC);
            OnConfigurationUpdated(false);
        }

        private string Format
        {
            // Reads the zero-terminated Format buffer of the record; an alarm without a record
            // gives an empty string.
            get { return AlarmRuntime->pRDB == null ? string.Empty : new string(AlarmRuntime->pRDB->Format); }
        }

        private void GetRDBThresholds()
        {
            // Requires a non-null record. Limits are copied by value, so later record changes need
            // another call. The delays are pointers into the record, so they follow it and are
            // valid only while it is.
            ALMRDB* pRDB = AlarmRuntime->pRDB;
            High = pRDB->High;
            HighHigh = pRDB->HighHigh;
            Low = pRDB->Low;
            LowLow = pRDB->LowLow;
            Deviation = pRDB->Deviation;
            DeadBand = pRDB->DeadBand;
            Rate = pRDB->Rate;
            pHighDelay = &pRDB->HighDelay;
            pHighHighDelay = &pRDB->HighHighDelay;
            pLowDelay = &pRDB->LowDelay;
            pLowLowDelay = &pRDB->LowLowDelay;
            pDeviationDelay = &pRDB->DeviationDelay;
        }

        /// <summary>
        /// The limit the value is past; once in a state, the value must come back past the limit
        /// by the dead band to leave it. A state with a delay is entered only after it has held
        /// for the delay.
        /// </summary>
        public override void Evaluate()
        {
            if (m_Var == null || AlarmRuntime == null)
            {
                return;
            }
            double value = m_Var.GetElement()->Value;
            double setPoint = m_SetPoint == null ? 0 : m_SetPoint.GetElement()->Value;
            short current = State;
            short target = STATE_NORMAL;
            SYNC* delay = null;
            // The order sets precedence (HighHigh, LowLow, High, Low, deviation, then rate), and
            // the first match wins. The inState flag applies the dead band only when leaving a
            // state: with High 80 and DeadBand 2, a HIGH alarm stays at 78.5 and clears at 77.9.
            if (Over(value, HighHigh, current == STATE_HIGHHIGH))
            {
                target = STATE_HIGHHIGH;
                delay = pHighHighDelay;
            }
            else if (Under(value, LowLow, current == STATE_LOWLOW))
            {
                target = STATE_LOWLOW;
                delay = pLowLowDelay;
            }
            else if (Over(value, High, current == STATE_HIGH || current == STATE_HIGHHIGH))
            {
                target = STATE_HIGH;
                delay = pHighDelay;
            }
            else if (Under(value, Low, current == STATE_LOW || current == STATE_LOWLOW))
            {
                target = STATE_LOW;
                delay = pLowDelay;
            }
            else if (Deviation > 0 && Math.Abs(value - setPoint) >= (current == STATE_DEVIATION ? Deviation - DeadBand : Deviation))
            {
                target = STATE_DEVIATION;
                delay = pDeviationDelay;
            }
            else if (Rate > 0 && !double.IsNaN(m_lastValue) && Environment.TickCount != m_lastTick &&
                     Math.Abs(value - m_lastValue) * 1000.0 / (Environment.TickCount - m_lastTick) >= Rate)
            {
                target = STATE_RATE;
            }
            // Stored on every pass, including passes that return while a delay runs, so the rate
            // always compares consecutive evaluations.
            m_lastValue = value;
            m_lastTick = Environment.TickCount;

            // Delay is in seconds, hence the * 1000 when comparing against millisecond ticks.
            if (target != current && delay != null && delay->Delay > 0)
            {
                // On the first sighting of this target, arm the timer and post a re-evaluation for
                // when the delay expires; the state does not change yet.
                if (pCurrentDelay->Armed != target)
                {
                    pCurrentDelay->Armed = target;
                    pCurrentDelay->Since = Environment.TickCount;
                    if (m_engine != null && m_engine.TaskQueue != null)
                    {
                        DelayedEnqueueManager.Default.EnqueueDelayed(new Task(m_engine.TaskQueue, t => Evaluate()), delay->Delay * 1000);
                    }
                    return;
                }
                // Still pending: the target has not yet held for the full delay.
                if (Environment.TickCount - pCurrentDelay->Since < delay->Delay * 1000)
                {
                    return;
                }
            }
            // Reached when no delay applies, when the target equals the current state, or when the
            // delay has passed. Disarming here makes a condition that drops out restart its delay
            // from zero next time.
            pCurrentDelay->Armed = 0;
            SetState(target, new IAlarmEvaluator.AnalogStateChangedArgs
            {
                Value = (float)value,
                ValueChanged = true,
                Setpoint = (float)setPoint,
                SetpointChanged = m_SetPoint != null,
                Quality = m_Var.GetElement()->Quality
            });
        }

        private bool Over(double value, float limit, bool inState)
        {
            return !float.IsNaN(limit) && value >= (inState ? limit - DeadBand : limit);
        }

        private bool Under(double value, float limit, bool inState)
        {
            return !float.IsNaN(limit) && value <= (inState ? limit + DeadBand : limit);
        }
    }

    public unsafe partial class ArgyleAnalogAlarmEvaluator
    {
        public ArgyleAnalogAlarmEvaluator(IAlarmEngine engine, ALMRUNTIME* pAlarmRuntime, IAlarmInput var, IAlarmInput setPoint, IAlarmInput trigger)
            : base(engine, pAlarmRuntime)
        {
            m_Var = var;
            m_SetPoint = setPoint;
            m_Trigger = trigger;
        }

        /// <summary>On while the trigger is set and the value has reached the set point.</summary>
        public override void Evaluate()
        {
            // The not-operator inverts the trigger by XOR with the raw test. All three inputs must
            // be non-null here.
            bool triggered = (m_Trigger.GetElement()->Value != 0) ^ (m_Trigger.NotOperator() != 0);
            double value = m_Var.GetElement()->Value;
            double setPoint = m_SetPoint.GetElement()->Value;
            m_lastAnaTick = Environment.TickCount;
            // State is 1 only while triggered and value >= set point; otherwise it is 0.
            SetState((short)(triggered && value >= setPoint ? 1 : 0), new IAlarmEvaluator.AnalogStateChangedArgs
            {
                Value = (float)value,
                ValueChanged = true,
                Setpoint = (float)setPoint,
                SetpointChanged = true
            });
        }
    }

    public unsafe partial class MultiStateDigitalEvaluator
    {
        static MultiStateDigitalEvaluator()
        {
            // Groups are keyed by suppression group number and shared by every multi-state digital
            // evaluator.
            m_groups = new Dictionary<ushort, SuppressionGroup>();
        }

        /// <summary>Inputs A, B and C give the state number A*4 + B*2 + C; the runtime record gives each state's priority.</summary>
        public MultiStateDigitalEvaluator(IAlarmEngine engine, ARGDIGRUNTIME* pArgDigRuntime, IAlarmInput varA, IAlarmInput varB, IAlarmInput varC)
            : base(engine, &pArgDigRuntime->Base)
        {
            m_VarA = varA;
            m_VarB = varB;
            m_VarC = varC;
        }

        private ARGDIGRUNTIME* Runtime
        {
            get { return (ARGDIGRUNTIME*)AlarmRuntime; }
        }

        private static int Bit(IAlarmInput input)
        {
            // A missing input counts as 0, and a set not-operator inverts the bit.
            return input == null ? 0 : ((input.GetElement()->Value != 0) ^ (input.NotOperator() != 0) ? 1 : 0);
        }

        /// <summary>The priority of the inputs' present state; 0 when that state raises no alarm.</summary>
        private byte CurrentPriority()
        {
            // For example, A=1, B=0, C=1 gives (1<<2)|(0<<1)|1 = 5, which indexes the sixth entry
            // of StatePriority (range 0 to 7).
            int state = (Bit(m_VarA) << 2) | (Bit(m_VarB) << 1) | Bit(m_VarC);
            return Runtime->StatePriority[state];
        }

        public int CompareTo(MultiStateDigitalEvaluator other)
        {
            // Orders by suppression level, then ordinally by cluster name, then by record number,
            // so equal levels still sort in a fixed order.
            int result = GetSuppressionLevel().CompareTo(other.GetSuppressionLevel());
            if (result == 0)
            {
                result = string.CompareOrdinal(Cluster, other.Cluster);
            }
            return result != 0 ? result : RecNo.CompareTo(other.RecNo);
        }

        private static void AddToGrp(MultiStateDigitalEvaluator evaluator)
        {
            ushort number = evaluator.AlarmRuntime->SuppressionGroup;
            // Group number 0 means no group, so such an alarm is never registered here.
            if (number != 0)
            {
                SuppressionGroup group;
                if (!m_groups.TryGetValue(number, out group))
                {
                    // Groups are created on first use.
                    group = new SuppressionGroup();
                    m_groups.Add(number, group);
                }
                group.Add(evaluator);
            }
        }

        private static void RemoveFromGrp(MultiStateDigitalEvaluator evaluator)
        {
            SuppressionGroup group;
            ushort number = evaluator.AlarmRuntime->SuppressionGroup;
            if (m_groups.TryGetValue(number, out group))
            {
                group.Remove(evaluator);
                // When the last member leaves, the group is removed and disposed, so a later
                // AddToGrp with that number starts a fresh group.
                if (group.Count == 0)
                {
                    m_groups.Remove(number);
                    group.Dispose();
                }
            }
        }

        public override void Evaluate()
        {
            SuppressionGroup group;
            // Alarms whose number has no group entry, including number 0, are evaluated with no
            // group.
            if (m_groups.TryGetValue(AlarmRuntime->SuppressionGroup, out group))
            {
                EvaluateGroup(group);
            }
            else
            {
                Evaluate(null);
            }
        }

        /// <summary>
        /// In a group with levels, an alarm is suppressed while a member of a lower level (more
        /// important) is in alarm; the group's active alarm is the lowest-level member in alarm.
        /// </summary>
        private void Evaluate(SuppressionGroup group)
        {
            byte priority = CurrentPriority();
            bool on = priority != 0;
            // Suppression reads the live priorities of the other members, not their stored states.
            // With members at levels 1 and 2 both in alarm, the level-2 alarm is turned off.
            if (on && group != null && group.HasLevels)
            {
                foreach (MultiStateDigitalEvaluator other in group)
                {
                    if (other.GetSuppressionLevel() < GetSuppressionLevel() && other.CurrentPriority() != 0)
                    {
                        on = false;
                        break;
                    }
                }
            }
            if (group != null)
            {
                // This alarm becomes the group's active alarm when there is none, when the current
                // one is off (State 0), or when the current one has a higher, less important
                // level.
                if (on && (group.ActiveAlarm == null || group.ActiveAlarm.State == 0 || group.ActiveAlarm.GetSuppressionLevel() > GetSuppressionLevel()))
                {
                    group.ActiveAlarm = this;
                }
                else if (!on && group.ActiveAlarm == this)
                {
                    // Only the holder clears the slot, so an alarm going off does not drop another
                    // member's claim.
                    group.ActiveAlarm = null;
                }
            }
            // An alarm that is off is written back with LOWEST_PRIORITY rather than 0.
            AlarmRuntime->Priority = on ? priority : LOWEST_PRIORITY;
            SetState((short)(on ? 1 : 0), new IAlarmEvaluator.StateChangedArgs());
        }
    }
}
