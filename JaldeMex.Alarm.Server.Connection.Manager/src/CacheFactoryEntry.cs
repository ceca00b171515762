/*
 * Pairs an unfiltered alarm tag cache with a usage count that starts at 1 for its creator.
 * Interlocked makes increments and decrements atomic, and each call returns the new count: one
 * increment from the start gives 2, and a decrement after that gives 1.
 */
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    public class CacheFactoryEntry
    {
        private int _usageCount = 1;

        public IUnfilteredAlarmTagCache Cache { get; private set; }

        public CacheFactoryEntry(IUnfilteredAlarmTagCache cache)
        {
            Cache = cache;
        }

        public int IncrementUsage()
        {
            return System.Threading.Interlocked.Increment(ref _usageCount);
        }

        public int DecrementUsage()
        {
            return System.Threading.Interlocked.Decrement(ref _usageCount);
        }
    }
}
