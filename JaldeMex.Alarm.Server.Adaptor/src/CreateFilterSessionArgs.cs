/*
 * Tracks a filter-session creation task as a DependentTaskArgs node with an Int16 value, which
 * starts at -1 and counts as complete once set to anything else. RowFilterSession and
 * AlarmModelViewHandle play no part in completion.
 */
using JaldeMex.AlmCommon;
using System;

namespace JaldeMex.Alarm.Server.Adaptor
{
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

        public CreateFilterSessionArgs(CreateFilterSessionArgs parentArgs, short blockedCicodeHandle) : base(-1, parentArgs, blockedCicodeHandle)
        {
        }
  
        protected override bool IsComplete()
        {
            return Value != -1;
        }
    }
}
