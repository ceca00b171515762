/*
 * Translates an observable collection's change notifications into add, remove and move hooks for
 * subclasses. It keeps a private copy of the collection's contents, refreshed after every
 * notification, because a Reset notification carries no old items; that copy is what the remove
 * hook receives on Reset. Dispose unsubscribes and drops the collection, after which the copy is
 * no longer refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace JaldeMex.ValraRio.Controls
{
    public abstract class TreeParentSynch<T> : IDisposable
    {
        protected TreeParentSynch(ObservableCollection<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            this.collection = collection;
            // This snapshot is what a Reset right after construction reports as removed.
            this.items = new List<T>(collection);
            collection.CollectionChanged += OnCollectionChanged;
        }

        public void Dispose()
        {
            if (collection != null)
            {
                collection.CollectionChanged -= OnCollectionChanged;
                collection = null;
            }
        }

        /// <summary>
        /// The hooks do nothing by default; index is NewStartingIndex, which is -1 when the source
        /// reports no position.
        /// </summary>
        protected virtual void OnItemAdded(IEnumerable<T> item, int index) { }
        protected virtual void OnItemRemoved(IEnumerable<T> item) { }
        protected virtual void OnItemMoved(IEnumerable<T> oldItems, int insertIndex, IEnumerable<T> newItems) { }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            switch (notifyCollectionChangedEventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    OnItemAdded(notifyCollectionChangedEventArgs.NewItems.OfType<T>(), notifyCollectionChangedEventArgs.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    OnItemRemoved(notifyCollectionChangedEventArgs.OldItems.OfType<T>());
                    break;
                // The add hook runs before the remove hook, so subclasses see the new items before
                // the old ones go.
                case NotifyCollectionChangedAction.Replace:
                    OnItemAdded(notifyCollectionChangedEventArgs.NewItems.OfType<T>(), notifyCollectionChangedEventArgs.NewStartingIndex);
                    OnItemRemoved(notifyCollectionChangedEventArgs.OldItems.OfType<T>());
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // On Reset the collection has already been changed, so what is reported as
                    // removed is the copy of its contents taken before the change.
                    OnItemRemoved(items);
                    break;
                case NotifyCollectionChangedAction.Move:
                    OnItemMoved(notifyCollectionChangedEventArgs.OldItems.OfType<T>(), notifyCollectionChangedEventArgs.NewStartingIndex, notifyCollectionChangedEventArgs.NewItems.OfType<T>());
                    break;
            }

            // If a hook disposed this object during the notification, collection is null and the
            // snapshot is left as it was.
            if (collection != null)
            {
                items = new List<T>(collection);
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<T> collection;
        private List<T> items;
    }
}
