/*
 * Lets callers wait until a range of a virtual collection holds loaded entities. BeginLoadItems
 * reads each position through GetItemAt and reports the last one that is not yet an IEntity.
 * LoadItemsAsync then listens to ItemsLoaded and CollectionChanged and completes a
 * TaskCompletionSource when that position holds an entity, when LoadedItems is too short, or on a
 * reset.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using JaldeMex.SCADASystem;
using Telerik.Windows.Data;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Requests and awaits the loading of virtual entities.
    /// </summary>
    internal static class VirtualQueryableEntitiesExtensions
    {
        /// <summary>
        /// Requests the items in the range and returns the last index not yet loaded, or -1 when all are loaded.
        /// </summary>
        public static int BeginLoadItems(this VirtualQueryableEntities virtualQueryableEntities, int startIndex, int count)
        {
            var lastIndexLoading = -1;
            // A negative count means a range ending just before startIndex, clamped at 0. Start 10
            // with count -3 gives indexes 7 to 9, and start 2 with count -5 gives indexes 0 to 1.
            if (count < 0)
            {
                var endIndex = startIndex;
                startIndex = Math.Max(0, startIndex + count);
                count = endIndex - startIndex;
            }

            for (var i = 0; i < count; i++)
            {
                var index = startIndex + i;
                // Positions past VirtualItemCount are not requested.
                if (index >= virtualQueryableEntities.VirtualItemCount)
                {
                    break;
                }

                // Anything that is not an IEntity counts as not yet loaded; only the highest such
                // index is kept.
                if (!(virtualQueryableEntities.GetItemAt(index) is IEntity))
                {
                    lastIndexLoading = index;
                }
            }

            return lastIndexLoading;
        }

        /// <summary>
        /// Loads the items in the range, returning false when the loading failed or the collection was reset.
        /// </summary>
        public static async Task<bool> LoadItemsAsync(this VirtualQueryableEntities virtualQueryableEntities, int startIndex, int count, bool retryOnReset = false)
        {
            var lastIndexLoading = virtualQueryableEntities.BeginLoadItems(startIndex, count);
            // If everything is already loaded, the method returns true at once without subscribing
            // to any events.
            if (lastIndexLoading == -1)
            {
                return true;
            }

            var task = new TaskCompletionSource<bool>();
            NotifyCollectionChangedEventHandler collectionChangedHandler = null;
            EventHandler<VirtualQueryableCollectionViewItemsLoadedEventArgs> itemsLoadedHandler = null;

            itemsLoadedHandler = (sender, args) =>
            {
                var loadedItems = virtualQueryableEntities.LoadedItems;
                // When LoadedItems is too short to reach the awaited index, the wait ends with
                // false and both handlers are removed.
                if (loadedItems.Count <= lastIndexLoading)
                {
                    virtualQueryableEntities.ItemsLoaded -= itemsLoadedHandler;
                    virtualQueryableEntities.CollectionChanged -= collectionChangedHandler;
                    task.SetResult(false);
                    return;
                }

                // Otherwise the handler keeps waiting until the awaited index holds an entity;
                // loads that leave it unloaded are ignored.
                if (loadedItems[lastIndexLoading] is IEntity)
                {
                    virtualQueryableEntities.ItemsLoaded -= itemsLoadedHandler;
                    virtualQueryableEntities.CollectionChanged -= collectionChangedHandler;
                    task.SetResult(true);
                }
            };

            collectionChangedHandler = (sender, args) =>
            {
                if (args.Action != NotifyCollectionChangedAction.Reset)
                {
                    return;
                }

                if (retryOnReset)
                {
                    // After a reset the range is requested again and the captured lastIndexLoading
                    // is updated, so the ItemsLoaded handler now waits for the new index.
                    lastIndexLoading = virtualQueryableEntities.BeginLoadItems(startIndex, count);
                    if (lastIndexLoading != -1)
                    {
                        return;
                    }

                    task.SetResult(true);
                }
                else
                {
                    task.SetResult(false);
                }

                virtualQueryableEntities.ItemsLoaded -= itemsLoadedHandler;
                virtualQueryableEntities.CollectionChanged -= collectionChangedHandler;
            };

            virtualQueryableEntities.ItemsLoaded += itemsLoadedHandler;
            virtualQueryableEntities.CollectionChanged += collectionChangedHandler;
            return await task.Task;
        }
    }
}
