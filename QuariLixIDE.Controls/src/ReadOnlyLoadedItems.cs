/*
 * Wraps a list as read-only and hides every position not in the valid index set. A hidden position
 * reads as null while Count still reports the full length. Enumeration and IndexOf walk all
 * positions through the indexer, so they see the same nulls, and every mutating member throws
 * NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// An IList wrapper around VirtualQueryableEntitles.LoadedIndexes
    /// Blocks all items by index that are outside this.validIndexes
    /// </summary>
    internal class ReadOnlyLoadedItems : IList
    {
        private readonly IList loadedItems;
        /// <summary>
        /// This is the caller's set itself, not a copy, so later changes to it immediately change
        /// which positions are visible.
        /// </summary>
        private readonly HashSet<int> validIndexes;

        #region Implementation of ICollection, IEnumerable and IList

        public ReadOnlyLoadedItems(IList loadedItems, HashSet<int> validIndexes)
        {
            this.loadedItems = loadedItems;
            this.validIndexes = validIndexes;
        }

        public int Count => this.loadedItems.Count;
        public object SyncRoot => this;
        public bool IsSynchronized => false;
        public bool IsReadOnly => true;
        public bool IsFixedSize => false;

        public object this[int index]
        {
            get
            {
                // A position outside the set, including a negative or too-large index, returns
                // null instead of throwing.
                if (!this.validIndexes.Contains(index))
                {
                    return null;
                }

                return this.loadedItems[index];
            } 
            
            set
            {
                throw new NotSupportedException();
            }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            for (int i = 0; i < this.loadedItems.Count; i++)
            {
                yield return this[i];
            }
        }

        public bool Contains(object item)
        {
            return this.IndexOf(item) != -1;
        }

        public int IndexOf(object item)
        {
            for (int i = 0; i < this.loadedItems.Count; i++)
            {
                // The search item must not be null, since Equals is called on it. Hidden positions
                // yield null, so they normally never match.
                if (item.Equals(this[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        #endregion

        #region Unsupported IList methods

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public void CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        public void Remove(object item)
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, object item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
