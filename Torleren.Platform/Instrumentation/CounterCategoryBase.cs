#if NETFRAMEWORK
namespace Torleren.Platform.Instrumentation
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// A performance counter category: its name, its counters and whether it is switched on.
    /// </summary>
    public abstract class CounterCategoryBase<T> where T : CounterCategoryBase<T>, new()
    {
        private static readonly T Current = new T();

        public static bool Enabled { get; set; }

        public static T Instance
        {
            get { return Current; }
        }

        protected abstract string CategoryName { get; }

        protected abstract string[] CounterNames { get; }

        /// <summary>
        /// The category's counters (for this process), each paired with the category's Enabled state.
        /// </summary>
        public IEnumerable<KeyValuePair<PerformanceCounter, bool>> GetAllCounters()
        {
            string instance = Process.GetCurrentProcess().ProcessName;
            return CounterNames
                .Select(name => new KeyValuePair<PerformanceCounter, bool>(
                    new PerformanceCounter { CategoryName = CategoryName, CounterName = name, InstanceName = instance, ReadOnly = false },
                    Enabled))
                .ToList();
        }
    }

    /// <summary>
    /// Static access to a counter category.
    /// </summary>
    public static class BaseCounters<T> where T : CounterCategoryBase<T>, new()
    {
        public static bool Enabled
        {
            get { return CounterCategoryBase<T>.Enabled; }
            set { CounterCategoryBase<T>.Enabled = value; }
        }

        public static IEnumerable<KeyValuePair<PerformanceCounter, bool>> GetAllCounters()
        {
            return CounterCategoryBase<T>.Instance.GetAllCounters();
        }
    }
}
#endif
