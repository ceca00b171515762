/*
 * Carries one count-change notification: the sending count, the new and old counts, the highest
 * priority and the count state. The values are set once in the constructor and cannot be changed
 * by callers, and the alarm count passes null for HighestPriority.
 */
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class DataCountChangedEventArgs : IDataCountChangedEventArgs
    {
        public IDataCount Sender { get; private set; }
        public int NewCount { get; private set; }
        public int OldCount { get; private set; }
        public AlarmPriority? HighestPriority { get; private set; }
        public DataCountState State { get; private set; }

        public DataCountChangedEventArgs(IDataCount sender, int newCount, int oldCount, AlarmPriority? highestPriority, DataCountState state)
        {
            Sender = sender;
            NewCount = newCount;
            OldCount = oldCount;
            HighestPriority = highestPriority;
            State = state;
        }
    }
}
