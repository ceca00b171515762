using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// An accessor for a category.
    /// </summary>
    internal sealed class MetadataCategoryAccessor : CategoryDataAccessor
    {
        /// <summary>
        /// Shared with every other category made by the same factory, keyed by display name, so
        /// expansion state survives when categories are rebuilt.
        /// </summary>
        private ConcurrentDictionary<string, bool> expandedCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataCategoryAccessor"/> class.
        /// </summary>
        /// <param name="displayName">The display name.</param>
        /// <param name="expandedCache">The expanded cache.</param>
        public MetadataCategoryAccessor(string displayName, ConcurrentDictionary<string, bool> expandedCache) : base(displayName)
        {
            this.expandedCache = expandedCache;
        }

        /// <summary>
        /// Gets the order.
        /// </summary>
        /// <value>The order.</value>
        public int Order
        {
            get
            {
                var metadataAccessors = this.Accessors.OfType<MetadataPropertyAccessor>().ToArray();                   

                // The category sorts by its lowest member order; a category with no metadata
                // properties sorts as 0.
                return metadataAccessors.Any() ? metadataAccessors.Min(a => a.Order) : 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is visible.
        /// </summary>
        /// <value><c>true</c> if this instance is visible; otherwise, <c>false</c>.</value>
        public bool IsVisible
        {
            get
            {
                var metadataAccessors = this.Accessors.OfType<MetadataPropertyAccessor>().ToArray();                    

                // A category holding no metadata properties counts as visible; otherwise one
                // visible member is enough.
                return !metadataAccessors.Any() || metadataAccessors.Any(a => a.IsVisible);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is expanded.
        /// </summary>
        /// <value><c>true</c> if this instance is expanded; otherwise, <c>false</c>.</value>
        public bool IsExpanded
        {
            get
            {
                // Categories not seen before start expanded and are recorded as such.
                return expandedCache.GetOrAdd(DisplayName, true);
            }

            set
            {
                // Seeds the entry so the following compare-and-swap has a value to compare with.
                expandedCache.TryAdd(DisplayName, true);

                // Swaps only from the opposite value, so setting the current state again raises no
                // change notification.
                if (expandedCache.TryUpdate(DisplayName, value, !value))
                {
                    OnPropertyChanged("IsExpanded");
                }
            }
        }
    }
}
