namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Provides a collection whose keys are embedded in the values and extracted by a key selector.
    /// </summary>
    /// <typeparam name="TKey">The type of keys in the collection.</typeparam>
    /// <typeparam name="TItem">The type of items in the collection.</typeparam>
    internal sealed class KeyedCollectionEx<TKey, TItem> : KeyedCollection<TKey, TItem>
    {
        /// <summary>
        /// Supplies the key for each item, so the collection needs no subclass per item type.
        /// </summary>
        private readonly Func<TItem, TKey> keyFunc;

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyedCollectionEx{TKey,TItem}"/> class that uses the default equality comparer for the key type.
        /// </summary>
        public KeyedCollectionEx(Func<TItem, TKey> keyFunc)
            : this(keyFunc, null, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyedCollectionEx{TKey,TItem}"/> class that uses the specified equality comparer for the key type.
        /// </summary>
        /// <param name="comparer">The implementation to use when comparing keys, or <c>null</c> to use the default implementation for the type of the key.</param>
        public KeyedCollectionEx(Func<TItem, TKey> keyFunc, IEqualityComparer<TKey> comparer)
            : this(keyFunc, comparer, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyedCollectionEx{TKey,TItem}"/> class that uses the specified equality comparer for the key type and creates a lookup dictionary when a specified threshold is exceeded.
        /// </summary>
        /// <param name="comparer">The implementation to use when comparing keys, or <c>null</c> to use the default implementation for the type of the key.</param>
        /// <param name="dictionaryCreationThreshold">The number of elements the collection can hold without creating a lookup dictionary (0 creates the lookup dictionary when the first item is added), or –1 to specify that a lookup dictionary is never created.</param>
        public KeyedCollectionEx(Func<TItem, TKey> keyFunc, IEqualityComparer<TKey> comparer, int dictionaryCreationThreshold)
            : base(comparer, dictionaryCreationThreshold)
        {
            // The base constructor has already run, so a null selector fails here, before any item
            // is stored.
            ThrowHelper.VerifyArgumentNotNull(keyFunc, nameof(keyFunc));

            this.keyFunc = keyFunc;
        }

        /// <summary>
        /// Gets the item associated with the specified key.
        /// </summary>
        /// <param name="key">The key of the item to get.</param>
        /// <param name="item">When this method returns, contains the item associated with the specified key, if the key is found; otherwise, the default value for the type of the item parameter. This parameter is passed uninitialized.</param>
        /// <returns><c>true</c> if the <see cref="KeyedCollection{TKey,TItem}"/> contains an element that has the specified key; otherwise, <c>false</c>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
        public bool TryGetValue(TKey key, out TItem item)
        {
            // A null key throws, as it does for the dictionary lookup.
            ThrowHelper.VerifyArgumentNotNull(key, nameof(key));

            // The lookup dictionary exists only after the creation threshold is passed; below it,
            // a linear scan is used.
            if (Dictionary != null)
            {
                return Dictionary.TryGetValue(key, out item);
            }

            foreach (var currentItem in Items)
            {
                // The scan uses the collection's comparer, so results match the dictionary path.
                if (Comparer.Equals(GetKeyForItem(currentItem), key))
                {
                    item = currentItem;

                    return true;
                }
            }

            // A miss returns the default item together with false.
            item = default;

            return false;
        }

        /// <summary>
        /// Extracts the key from the specified element.
        /// </summary>
        /// <param name="item">The element from which to extract the key.</param>
        /// <returns>The key for the specified element.</returns>
        protected override TKey GetKeyForItem(TItem item) => this.keyFunc(item);
    }
}
