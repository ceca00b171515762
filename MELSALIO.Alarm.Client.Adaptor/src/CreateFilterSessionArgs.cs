// Lost from this part (the client twin of 016's CreateFilterSessionArgs, which the adaptor uses): same shape as 016's.
using JaldeMex.AlmCommon;
using System;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// Filter-session creation task whose value stays -1 until a session handle arrives.
    /// </summary>
    public class CreateFilterSessionArgs : DependentTaskArgs<Int16>, IRowFilterSessionCreateArgs
    {
        virtual public IRowFilterSession RowFilterSession
        {
            get;
            set; 
        }
        virtual public Int16 AlarmModelViewHandle
        {
            get;
            set;
        }

        /// <summary>
        /// The event (type and value) on which the created session is destroyed, or null.
        /// </summary>
        virtual public Tuple<short, short> ConditionToDestroy
        {
            get;
            private set;
        }

        public CreateFilterSessionArgs(CreateFilterSessionArgs parentArgs, short blockedCicodeHandle, Tuple<short, short> conditionToDestroy) : base(-1, parentArgs, blockedCicodeHandle)
        {
            ConditionToDestroy = conditionToDestroy;
        }
  
        /// <summary>
        /// -1 is the pending sentinel, so a real handle of -1 would never count as complete.
        /// </summary>
        protected override bool IsComplete()
        {
            return Value != -1;
        }
    }
}
