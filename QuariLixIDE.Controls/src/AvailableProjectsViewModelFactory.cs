/*
 * Builds an available-projects view model for a document location and picks one of two setups from
 * the resolved document identity. Both setups share the same services and project ordering. They
 * differ in which project is the main one, which change event triggers a refresh, and which
 * projects go into the default filter. The static delegates below hold no state and are shared by
 * every instance.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.ValraRio.Services.DocumentService;
    using JaldeMex.ValraRio.Services.EventAggregator;
    using JaldeMex.ValraRio.Services.Events;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.SCADASystem;

    public class AvailableProjectsViewModelFactory
    {
        private readonly IAsbClientManager asbClientManager;
        private readonly IEventAggregatorService eventAggregator;
        private readonly IDocumentService documentService;

        public AvailableProjectsViewModelFactory(
            IAsbClientManager asbClientManager,
            IEventAggregatorService eventAggregator,
            IDocumentService documentService)
        {
            ThrowHelper.ThrowIfArgumentNull(asbClientManager, nameof(asbClientManager));
            ThrowHelper.ThrowIfArgumentNull(eventAggregator, nameof(eventAggregator));
            ThrowHelper.ThrowIfArgumentNull(documentService, nameof(documentService));

            this.asbClientManager = asbClientManager;
            this.eventAggregator = eventAggregator;
            this.documentService = documentService;
        }

        public IAvailableProjectsViewModel Create(Uri location)
        {
            // CancellationToken.None means this resolve cannot be cancelled, so Create waits for
            // whatever Resolve returns.
            var identity = this.documentService.Resolve(location, CancellationToken.None);
            // The match on "INCLUDE" is an exact, case-sensitive comparison. Because the predicate
            // below rejects every project, the default filter will hold only the main project, and
            // only if that project appears among the included projects.
            if (identity.Name == "INCLUDE")
            {
                // for include documents, the main project is the selected project
                return new AvailableProjectsViewModel<SelectedProjectChangedEvent>(
                    this.asbClientManager,
                    this.eventAggregator,
                    getSelectedProject,
                    orderProjects,
                    _ => false);
            }

            // Every other document follows the active project. Its default filter holds the main
            // project plus every project that is not built in.
            return new AvailableProjectsViewModel<ActiveProjectChangedEvent>(
                this.asbClientManager,
                this.eventAggregator,
                getActiveProject,
                orderProjects,
                project => !builtInProject(project)); // exclude build in project for project level in filter
        }

        /// <summary>
        /// Compares a name case-insensitively (ordinal) with each entry of
        /// Constants.BuiltInProjects.
        /// </summary>
        private static readonly Predicate<string> builtInProject =
            project => Constants.BuiltInProjects.Any(builtInProject => string.Equals(project, builtInProject, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// GroupBy gives keys false and true, and OrderBy puts false first, so non-built-in
        /// projects come before built-in ones, each group sorted by the default string comparer.
        /// For example, with Beta, Alpha and Core, where only Core matches a built-in entry, the
        /// result is Alpha, Beta, Core.
        /// </summary>
        private static readonly Func<IEnumerable<string>, IEnumerable<string>> orderProjects =
            projects => projects.GroupBy(p => builtInProject(p)).OrderBy(g => g.Key).SelectMany(g => g.OrderBy(p => p));

        private static readonly Func<IProjectManager, Task<IEntity>> getSelectedProject =
            projectManager => projectManager.GetSelectedProjectAsync();

        private static readonly Func<IProjectManager, Task<IEntity>> getActiveProject =
            projectManager => projectManager.GetActiveProjectAsync();
    }
}
