using System;
using System.Collections.Generic;

namespace JaldeMex.Common.CacheFramework
{
    /// <summary>
    /// Keeps each entry until it has gone unused for the given time span (sliding expiry).
    /// </summary>
    public class ExpirableCache<T> : ICache<T>, IDisposable
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private readonly TimeSpan expiry;

        public ExpirableCache(string name, TimeSpan expiry)
        {
            this.Name = name;
            this.expiry = expiry;
        }

        public string Name { get; }

        public bool TryGet(string key, out T value)
        {
            lock (this.sync)
            {
                DateTime now = DateTime.UtcNow;
                if (this.entries.TryGetValue(key, out Entry entry) && now - entry.LastUsed < this.expiry)
                {
                    entry.LastUsed = now;
                    value = entry.Value;
                    return true;
                }

                this.entries.Remove(key);
                value = default;
                return false;
            }
        }

        public void Set(string key, T value)
        {
            lock (this.sync)
            {
                DateTime now = DateTime.UtcNow;
                var expired = new List<string>();
                foreach (var pair in this.entries)
                {
                    if (now - pair.Value.LastUsed >= this.expiry)
                    {
                        expired.Add(pair.Key);
                    }
                }

                expired.ForEach(k => this.entries.Remove(k));
                this.entries[key] = new Entry { Value = value, LastUsed = now };
            }
        }

        public void Dispose()
        {
            lock (this.sync)
            {
                this.entries.Clear();
            }
        }

        private sealed class Entry
        {
            public T Value { get; set; }

            public DateTime LastUsed { get; set; }
        }
    }
}
