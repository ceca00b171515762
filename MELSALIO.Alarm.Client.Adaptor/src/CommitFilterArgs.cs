// Lost from this part (the client twin of 016's CommitFilterArgs, which the adaptor uses): same shape as 016's.
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// Filter commit task; Result is the shared Value, starting as TASK_NOT_COMPLETE.
    /// </summary>
    public class CommitFilterArgs : DependentTaskArgs<JaldeMex.AlmCommon.AlarmError>, ICommitFilterArgs
    {
        virtual public AlarmError Result
        {
            get 
            { 
                return Value; 
            }
            set
            { 
                Value = value;
            }
        }

        public CommitFilterArgs(CommitFilterArgs parentArgs, short blockedCicodeHandle) : base(AlarmError.TASK_NOT_COMPLETE, parentArgs, blockedCicodeHandle)
        {
        }

        /// <summary>
        /// Completes once any result other than TASK_NOT_COMPLETE is stored, errors included.
        /// </summary>
        protected override bool IsComplete()
        {
            return Value != AlarmError.TASK_NOT_COMPLETE;
        }
    }
}
