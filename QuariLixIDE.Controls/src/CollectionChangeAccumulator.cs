using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using JetBrains.Annotations;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// This class handles ReplaceItem calls made to AbstractQueryableCollectionView's subscribers
    /// accumulating the effects of rapid consecutive calls and producing a list of changes in the
    /// existing OfTypeCollection since the last call to Create().
    /// </summary>
    public class CollectionChangeAccumulator
    {
        #region Data  

        /// <summary>
        /// Item1 holds the new items and Item2 the old ones, always added in pairs so both lists
        /// stay the same length.
        /// </summary>
        private readonly Tuple<List<object>, List<object>> replacedItems = Tuple.Create(new List<object>(), new List<object>());
        /// <summary>
        /// -1 means nothing has been accumulated yet.
        /// </summary>
        private int startingIndex = -1;
        
        #endregion

        // ===================================================================
        #region Public API

        /// <summary>
        /// Accumulates a replace call (Replace a changed item at the collecion cache)
        /// </summary>
        /// <param name="index">the index int the AbstractQueryableCollectionView.OfTypeCollection since last reset</param>
        /// <param name="newItem">the new ischanged IClientEntity with update values</param>
        /// <param name="oldItem">the old IClientEntity</param>
        /// <returns>a collection changed evt args replace list image of the current operation</returns>
        [CanBeNull]
        public NotifyCollectionChangedEventArgs ReplaceItem(int index, object newItem, object oldItem)
        {
            // Negative indexes are rejected, so -1 can serve as the empty marker.
            ThrowHelper.ThrowIfArgumentOutOfRange(index < 0, nameof(index));
            NotifyCollectionChangedEventArgs args = null;

            if (this.startingIndex == -1)
            {
                this.startingIndex = index;
            }
            // if the replace is not contiguous, it breaks the range and we must return
            // the current accumulation of changes.
            else 
            {
                // Only the next index continues the run: from start 5 with 3 items, index 8
                // extends it and anything else flushes.
                if (index != this.startingIndex + this.replacedItems.Item1.Count)
                {
                    // The args are built before Clear empties the lists.
                    args = this.CreateEventArgs();
                    this.Clear();

                    this.startingIndex = index;
                }
            }  
            
            replacedItems.Item1.Add(newItem);
            replacedItems.Item2.Add(oldItem);
            return args;
        }

        /// <summary>
        /// Clears the accumulated replace events
        /// </summary>
        public void Clear()
        {
            this.startingIndex = -1;
            this.replacedItems.Item1.Clear();
            this.replacedItems.Item2.Clear();
        }

        /// <summary>
        /// creates collection change event args from the accumulated replace calls
        /// </summary>
        /// <returns>The effects of all accumulated replace calls</returns>
        [CanBeNull]
        public NotifyCollectionChangedEventArgs CreateEventArgs()
        {
            if (startingIndex == -1)
            {
                return null;
            }

            // The args get copies of the lists, so a later Clear or ReplaceItem leaves them as they are.
            return new NotifyCollectionChangedEventArgs
            (
                NotifyCollectionChangedAction.Replace, 
                new List<object>(this.replacedItems.Item1),
                new List<object>(this.replacedItems.Item2),
                this.startingIndex
            );

        }

        #endregion
    }
}
