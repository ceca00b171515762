namespace JaldeMex.ValraRio.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.Common.ThrowHelper;

    /// <summary>
    /// Provide navigation service related extensions.
    /// </summary>
    public static class NavigationServiceExtensions
    {
        /// <summary>
        /// Get the current location at the specified navigation level.
        /// </summary>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="level">The navigation level from which to return the location.</param>
        /// <returns>The <see cref="INavigatable"/> at the requested <paramref name="level"/>,
        /// or <see langword="null"/> if the current location is at a higher level.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="navigationService"/> is <see langword="null"/>.</exception>
        public static INavigatable GetCurrentLocation(this INavigationService navigationService, NavigationLevel level)
        {
            ThrowHelper.ThrowIfArgumentNull(navigationService, "navigationService");

            return GetLocationForLevel(navigationService.CurrentLocation, level);
        }

        /// <summary>
        /// Get the location at the specified navigation level.
        /// </summary>
        /// <param name="exactLocation">The exact location from which to find the requested level location.</param>
        /// <param name="level">The navigation level from which to return the location.</param>
        /// <returns>The <see cref="INavigatable"/> at the requested <paramref name="level"/>,
        /// or <see langword="null"/> if the current location is at a higher level.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="exactLocation"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentException"><paramref name="level"/> is <see cref="NavigationLevel.Unknown"/>.</exception>
        public static INavigatable GetLocationForLevel(this INavigatable exactLocation, NavigationLevel level)
        {
            ThrowHelper.ThrowIfArgumentNull(exactLocation, "exactLocation");
            ThrowHelper.ThrowArgumentException(level == NavigationLevel.Unknown, "level", "Unknown navigation level");

            INavigatable currentParent = exactLocation;
            var parentStack = new Stack<INavigatable>();

            while (currentParent != null)
            {
                parentStack.Push(currentParent);
                currentParent = currentParent.Parent;
            }

            // The stack holds the root on top, so level 1 is the root and level n is the node n-1
            // steps down. For a location three deep, level 2 gives its parent and level 4 gives
            // null.
            if ((int)level <= parentStack.Count)
            {
                // The level is cast to int, so this relies on the enum values counting depth from
                // 1 with Unknown ruled out above.
                return parentStack.Skip((int)level - 1).First();
            }

            return null;
        }

        /// <summary>
        /// Recursively finds and returns all locations at any level which match the search predicate.
        /// </summary>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="match">The search predicate.</param>
        /// <returns>Collection of all matching locations.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="navigationService"/> or <paramref name="match"/> is <see langword="null"/>.</exception>
        public static IEnumerable<INavigatable> FindAllLocations(this INavigationService navigationService, Predicate<INavigatable> match)
        {
            ThrowHelper.ThrowIfArgumentNull(navigationService, "navigationService");
            ThrowHelper.ThrowIfArgumentNull(match, "match");

            var result = new List<INavigatable>();
            Action<INavigatable> searchForMatch = null;

            // The delegate is declared as null first so that the lambda can call itself
            // recursively.
            searchForMatch = navigatable =>
            {
                if (match(navigatable))
                {
                    result.Add(navigatable);
                }

                // Depth-first pre-order: each parent is added before its children, and roots are
                // walked in RootLocations order.
                foreach (var child in navigatable.Children)
                {
                    searchForMatch(child);
                }
            };

            foreach (var root in navigationService.RootLocations)
            {
                searchForMatch(root);
            }

            return result;
        }
    }
}
