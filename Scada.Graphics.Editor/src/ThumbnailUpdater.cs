/*
 * Given a changed graphic, finds its parent graphics in a library graph and asks each owning
 * project's repository to validate them. The graph for the active project's included projects is
 * built on a background thread and cached with a reader that monitors for changes. It is dropped
 * when the active project changes. Graphs for other projects are rebuilt on each call and not
 * cached. Dispose detaches the event handler and stops the cached reader's monitoring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Common;
using JaldeMex.SCADASystem;

namespace JaldeMex.Graphics.Editor
{
    internal sealed class ThumbnailUpdater : IThumbnailUpdater, IDisposable
    {
        private readonly ISystem scadaSystem;
        private readonly IActiveProjectManager activeProjectManager;
        private readonly IGalaxyRepositoryFactory galaxyRepositoryFactory;
        private readonly ILibraryGraphFactory libraryGraphFactory;

        /// <summary>
        /// The cached reader and graph are set together in GetGraph and cleared together in
        /// OnActiveProjectChanged.
        /// </summary>
        private ILibraryItemReader reader;
        private ILibraryGraph graph;

        public ThumbnailUpdater(IServiceProvider serviceProvider)
        {
            scadaSystem = serviceProvider.GetService<ISystem>();
            activeProjectManager = serviceProvider.GetService<IActiveProjectManager>();
            galaxyRepositoryFactory = serviceProvider.GetService<IGalaxyRepositoryFactory>();
            libraryGraphFactory = serviceProvider.GetService<ILibraryGraphFactory>();

            activeProjectManager.ActiveProjectChanged += OnActiveProjectChanged;
        }

        public async Task UpdateThumbnails(string project, string objectName)
        {
            ILibraryGraph graph = await GetGraph(project);
            
            // Page and project names match case-insensitively; if the graphic is not in the graph,
            // nothing is updated.
            ILibraryItem item = graph.AllNodes
                .FirstOrDefault(i => string.Equals(i.Page.PageName, objectName, StringComparison.CurrentCultureIgnoreCase) &&
                                     string.Equals(i.Page.ProjectName, project, StringComparison.CurrentCultureIgnoreCase));

            if (item is null)
            {
                return;
            }

            // The starting graphic is excluded, and the rest are grouped by project so each
            // repository gets one batch.
            IEnumerable<IGrouping<string, ILibraryItem>> graphicsByProject = item
                .PostOrderParentTraversal()
                .Where(i => i != item)
                .GroupBy(i => i.Page.ProjectName, StringComparer.CurrentCultureIgnoreCase);

            // Select is lazy, so repositories are fetched and object infos read while WhenAll
            // enumerates inside the try. Only cancellation is swallowed; other exceptions
            // propagate.
            IEnumerable<Task> updateTasks = graphicsByProject.Select(
                g => UpdateProject(galaxyRepositoryFactory.GetRepository(g.Key), g));
            
            try
            {
                await Task.WhenAll(updateTasks);
            }
            catch (TaskCanceledException)
            {
                // Ignored
            }
        }

        public void Dispose()
        {
            activeProjectManager.ActiveProjectChanged -= OnActiveProjectChanged;
            reader?.StopMonitoring();
        }

        private async Task<ILibraryGraph> GetGraph(string project)
        {
            bool useCache = true;

            IReadOnlyCollection<string> projects = scadaSystem.GetIncludedProjects(activeProjectManager.ActiveProject);
            // The cache covers only projects included by the active project. Any other project
            // gets a one-off graph built from its own included projects.
            if (!projects.Contains(project, StringComparer.CurrentCultureIgnoreCase))
            {
                projects = scadaSystem.GetIncludedProjects(project);
                useCache = false;
            }
            
            if (useCache && !(this.graph is null))
            {
                return this.graph;
            }

            ILibraryItemReader reader = libraryGraphFactory.CreateIndustrialGraphicsReader(galaxyRepositoryFactory);

            // Building runs on the thread pool; read errors returned through the out parameter are
            // discarded.
            ILibraryGraph graph = await Task.Run(
                () => libraryGraphFactory.CreateLibraryGraph(projects, reader, out IList<LibraryReadError> _));

            if (useCache)
            {
                // The previous reader stops monitoring before the new one replaces it, so a
                // replaced reader does not keep watching.
                this.reader?.StopMonitoring();
                this.reader = reader;
                this.reader.MonitorForChanges();
                this.graph = graph;
            }

            return graph;
        }

        private Task UpdateProject(IGalaxyRepository repo, IEnumerable<ILibraryItem> items)
        {
            // A null repository or an unknown page name yields no id. With no ids the project is
            // skipped with a completed task instead of calling ValidateObjects.
            var objectIds = items
                .Select(i => repo?.GetObjectInfo(i.Page.PageName))
                .Where(o => !(o is null))
                .Select(o => o.Id)
                .ToArray();
            
            if (!objectIds.Any())
            {
                return Task.CompletedTask;
            }

            return repo.ValidateObjects(objectIds);
        }

        /// <summary>
        /// Clearing the cache makes the next GetGraph rebuild for the new active project.
        /// </summary>
        private void OnActiveProjectChanged(object sender, EventArgs e)
        {
            reader?.StopMonitoring();
            reader = null;
            graph = null;
        }
    }
}
