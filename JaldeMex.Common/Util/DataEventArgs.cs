/*
 * Event arguments that carry one typed value.
 */
using System;

namespace JaldeMex.Common.Util
{
    /// <summary>Event data carrying one value.</summary>
    public class DataEventArgs<T> : EventArgs
    {
        public DataEventArgs(T data)
        {
            this.Data = data;
        }

        public T Data { get; }
    }

    public static class DataEventArgs
    {
        /// <summary>
        /// Type inference lets callers write Create(value) without naming T.
        /// </summary>
        public static DataEventArgs<T> Create<T>(T data) => new DataEventArgs<T>(data);
    }
}
