namespace MELTALIX.ManagedUtilCommon
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// Hands out integer handles for objects that native callers refer to by number: the lowest free
    /// handle from 0, up to a maximum count (-1 when full).
    /// </summary>
    public class HandleManager<T>
    {
        private readonly SortedDictionary<int, T> _items = new SortedDictionary<int, T>();
        private readonly int _maxHandles;

        public HandleManager()
            : this(short.MaxValue)
        {
        }

        public HandleManager(int maxHandles)
        {
            _maxHandles = maxHandles;
        }

        /// <summary>A snapshot, so callers may free handles while walking it.</summary>
        public ReadOnlyCollection<int> Handles
        {
            get { lock (_items) { return _items.Keys.ToList().AsReadOnly(); } }
        }

        /// <summary>A snapshot of the objects (020's XmlDocumentManager walks it as a ReadOnlyCollection).</summary>
        public ReadOnlyCollection<T> Values
        {
            get { lock (_items) { return _items.Values.ToList().AsReadOnly(); } }
        }

        public int Add(T item)
        {
            lock (_items)
            {
                if (_items.Count >= _maxHandles)
                {
                    return -1;
                }
                int handle = 0;
                while (_items.ContainsKey(handle))
                {
                    handle++;
                }
                _items.Add(handle, item);
                return handle;
            }
        }

        /// <summary>The object of a handle, or default when the handle is not in use.</summary>
        public T Find(int handle)
        {
            lock (_items)
            {
                T item;
                return _items.TryGetValue(handle, out item) ? item : default(T);
            }
        }

        /// <summary>Frees a handle; returns the object it held, or default.</summary>
        public T Remove(int handle)
        {
            lock (_items)
            {
                T item;
                if (_items.TryGetValue(handle, out item))
                {
                    _items.Remove(handle);
                }
                return item;
            }
        }

        public void RemoveAll()
        {
            lock (_items)
            {
                _items.Clear();
            }
        }
    }
}
