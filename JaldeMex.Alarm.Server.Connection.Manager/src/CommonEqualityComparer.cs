/*
 * Compares objects of type T by a key that a selector pulls from each one, so equality and hashing
 * both follow the key's comparer rather than the object's own.
 */
using System;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    public class CommonEqualityComparer<T, V> : IEqualityComparer<T>
    {
        private readonly Func<T, V> _keySelector;
        private readonly IEqualityComparer<V> _comparer;

        public CommonEqualityComparer(Func<T, V> keySelector, IEqualityComparer<V> comparer)
        {
            this._keySelector = keySelector;
            this._comparer = comparer;
        }

        public CommonEqualityComparer(Func<T, V> keySelector)
            : this(keySelector, EqualityComparer<V>.Default)
        {
        }

        public bool Equals(T x, T y)
        {
            // The selector runs once per argument on every call; Equals and GetHashCode use the
            // same comparer so equal keys always give equal hashes.
            return _comparer.Equals(_keySelector(x), _keySelector(y));
        }

        public int GetHashCode(T obj)
        {
            return _comparer.GetHashCode(_keySelector(obj));
        }
    }
}
