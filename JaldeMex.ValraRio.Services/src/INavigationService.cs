/*
 * Holds a current INavigatable among the RootLocations, with previous and next steps and three
 * location events named for the preview, changing and changed stages. NavigateTo has an overload
 * that adds a parameter dictionary.
 */
using System;
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Provides navigation between application locations.
    /// </summary>
    public interface INavigationService
    {
        event EventHandler<PreviewLocationChangingEventArgs> PreviewLocationChanging;

        event EventHandler<LocationChangingEventArgs> LocationChanging;

        event EventHandler<LocationChangedEventArgs> LocationChanged;

        /// <summary>
        /// Each root's Children and SelfAndDescendants expose the rest of its tree.
        /// </summary>
        IEnumerable<INavigatable> RootLocations { get; }

        bool CanNavigatePrevious { get; }

        bool CanNavigateNext { get; }

        INavigatable CurrentLocation { get; }

        string CurrentEntityView { get; }

        bool NavigateTo(INavigatable location);

        bool NavigateTo(INavigatable location, IDictionary<string, object> parameters);

        bool NavigateNext();

        bool NavigatePrevious();
    }
}
