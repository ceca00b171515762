namespace JaldeMex.Graphics.Editor
{
    using Browser;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common;
    using Analyzer;
    using JaldeMex.Common.FileWatcher;
    using Model;
    using JaldeMex.SCADASystem;
    using System.Threading.Tasks;
    using System.Text;

    /// <summary>
    /// Represents a cache of <see cref="IDataAccess"/> instances.
    /// </summary>
    internal sealed class DataAccessCache : IDataAccessCache
    {
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// The default comparer is case-sensitive, so project names that differ only in case get
        /// separate entries.
        /// </summary>
        private readonly IDictionary<string, DataAccessProxy> cache = new Dictionary<string, DataAccessProxy>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataAccessCache"/> class.
        /// </summary>
        public DataAccessCache(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Gets an <see cref="IDataAccess"/> instance that contains the libraries from the specified <paramref name="project"/>.
        /// </summary>
        /// <param name="project">The name of the specified <paramref name="project"/>.</param>
        /// <returns>An <see cref="IDataAccess"/> object.</returns>
        public IDataAccess GetDataAccess(string project)
        {
            // A proxy is created on first request for a project and reused on later requests.
            if (!cache.TryGetValue(project, out var dataAccess))
            {
                var viewModelFactory = serviceProvider.GetService<IBrowserViewModelFactory>();
                var writableDataAccess = viewModelFactory.CreateDataAccess(
                    serviceProvider.GetService<ISystem>(),
                    serviceProvider.GetService<IGalaxyRepositoryFactory>(),
                    serviceProvider.GetService<IFileWatcherFactory>(),
                    Constants.BuiltInProjects,
                    Encoding.Unicode,
                    BrowserType.GraphicBrowser);

                // The proxy is stored before AddRef runs, so a new entry leaves this method with a
                // count of 1.
                cache[project] = dataAccess = new DataAccessProxy(writableDataAccess);
            }
            // The count is raised before the sweep below, so the entry being returned is never at
            // 0 and is never removed here.
            dataAccess.AddRef();

            // Entries whose callers have all disposed them sit at 0. The sweep disposes them once
            // more, which takes them to -1 and releases the wrapped object. For example, two
            // requests give 2, two caller disposals give 0, and the next request for any project
            // evicts the entry. The ToList snapshot lets the dictionary be modified inside the
            // loop.
            foreach (var unused in cache.Where(kvp => kvp.Value.RefCount == 0).ToList())
            {
                unused.Value.Dispose();
                cache.Remove(unused.Key);
            }

            return dataAccess;
        }

        /// <summary>
        /// Represents a wrapper around an <see cref="IDataAccess"/> object.
        /// </summary>
        private sealed class DataAccessProxy : IDataAccess
        {
            private readonly IDataAccess dataAccess;
            /// <summary>
            /// This starts empty, so the first Init with any non-empty list always loads.
            /// </summary>
            private IReadOnlyCollection<string> projects = Array.Empty<string>();

            /// <summary>
            /// Initializes a new instance of the <see cref="DataAccessProxy"/> class.
            /// </summary>
            /// <param name="dataAccess">The wrapped <see cref="IDataAccess"/> object.</param>
            public DataAccessProxy(IDataAccess dataAccess)
            {
                this.dataAccess = dataAccess;
            }

            /// <summary>
            /// Occurs when the items within a library node have changed.
            /// </summary>
            public event EventHandler<LibraryGraphChangeEventArgs> ItemsChanged
            {
                // Handlers are attached directly to the wrapped object, so they stay attached
                // until removed or until it is disposed.
                add => dataAccess.ItemsChanged += value;
                remove => dataAccess.ItemsChanged -= value;
            }

            /// <summary>
            /// Occurs when the DynamoSymGenie map file changes.
            /// </summary>
            public event EventHandler<DspSymGeniesChangedEventArgs> DspSymGeniesChanged
            {
                add => dataAccess.DspSymGeniesChanged += value;
                remove => dataAccess.DspSymGeniesChanged -= value;
            }

            /// <summary>
            /// Occurs when the content types change.
            /// </summary>
            public event EventHandler ContentTypesChanged
            {
                add => dataAccess.ContentTypesChanged += value;
                remove => dataAccess.ContentTypesChanged -= value;
            }

            /// <summary>
            /// Gets the reference count of this instance.
            /// </summary>
            public int RefCount { get; private set; }

            /// <summary>
            /// Gets a value indicating whether the data access has been initialized.
            /// </summary>
            public bool IsReady => dataAccess.IsReady;

            /// <summary>
            /// Gets the name of the project the libraries are taken from.
            /// </summary>
            public string ActiveProject => dataAccess.ActiveProject;

            /// <summary>
            /// Gets the content types that have been read from the IDE.ContentTypesXref file.
            /// </summary>
            public IEnumerable<string> ContentTypes => dataAccess.ContentTypes;

            /// <summary>
            /// Called once for each GetDataAccess result; each such result is balanced by one
            /// Dispose.
            /// </summary>
            public void AddRef()
            {
                this.RefCount++;
            }

            /// <summary>
            /// Initializes the library graphs for the specified <paramref name="projects"/>.
            /// </summary>
            /// <param name="projects">The name of the project the libraries are taken from.</param>
            /// <param name="activeProject">The active project.</param>
            public async Task Init(IReadOnlyCollection<string> projects, string activeProject)
            {
                // SequenceEqual depends on order, so the same projects in a different order cause
                // a full reload.
                if (this.projects.SequenceEqual(projects))
                    return;

                // The wrapped object is reset before re-initialising so that graphs from the
                // previous project list do not carry over.
                dataAccess.Reset();
                await dataAccess.Init(projects, activeProject);
                // The list is recorded only after Init completes, so a failed or throwing Init is
                // retried on the next call.
                this.projects = projects;
            }

            /// <summary>
            /// Resets the state of this instance.
            /// </summary>
            public void Reset()
            {
            }

            /// <summary>
            /// Gets the projects of the specified <paramref name="library"/>.
            /// </summary>
            /// <param name="library">The address of a library node.</param>
            /// <param name="excludeSystemProjects">A value indicating whether or not to exclude system projects from the list.</param>
            /// <returns>A collection of project names.</returns>
            public IEnumerable<string> GetProjects(string library, bool excludeSystemProjects)
            {
                return dataAccess.GetProjects(library, excludeSystemProjects);
            }

            /// <summary>
            /// Gets a value that indicates whether the project is a system project.
            /// </summary>
            /// <param name="project">The name of the project.</param>
            /// <returns>A value indicating whether the project is a system project.</returns>
            public bool IsSystemProject(string project)
            {
                return dataAccess.IsSystemProject(project);
            }

            /// <summary>
            /// Gets the libraries of the specified <paramref name="project"/>.
            /// </summary>
            /// <param name="project">The name of the project.</param>
            /// <param name="excludeSystemProjects">A value indicating whether or not to exclude system projects from the list.</param>
            /// <returns>A collection of library names.</returns>
            public IEnumerable<string> GetLibraries(
                string project,
                bool excludeSystemProjects)
            {
                return dataAccess.GetLibraries(project, excludeSystemProjects);
            }

            /// <summary>
            /// Gets the items from the specified <paramref name="project"/>'s <paramref name="library"/>.
            /// </summary>
            /// <param name="project">The name of the project from which items are retrieved.</param>
            /// <param name="library">The name of the library from which items are retrieved.</param>
            /// <param name="excludeSystemProjects">A value indicating whether or not to exclude system projects from the list.</param>
            /// <param name="includeChildLibraries">A value indicating whether or not to include the library's descendants.</param>
            /// <param name="itemTypes">The graphic item types to retrieve.</param>
            /// <returns>A collection of library items.</returns>
            public IEnumerable<ILibraryItem> GetItems(string project, string library, bool excludeSystemProjects, bool includeChildLibraries, IList<GraphicType> itemTypes)
            {
                return dataAccess.GetItems(project, library, excludeSystemProjects, includeChildLibraries, itemTypes);
            }

            /// <summary>
            /// Gets all the items known to this instance.
            /// </summary>
            /// <returns>A collection of all the items known to this instance.</returns>
            public IEnumerable<ILibraryItem> GetAllItems()
            {
                return dataAccess.GetAllItems();
            }

            /// <summary>
            /// Determines whether or not the specified <paramref name="item"/> is a match according to the supplied arguments.
            /// </summary>
            /// <param name="item">The library item to check.</param>
            /// <param name="project">The name of the project from which items are retrieved.</param>
            /// <param name="library">The name of the library from which items are retrieved.</param>
            /// <param name="excludeSystemProjects">A value indicating whether or not to exclude system projects from the list.</param>
            /// <param name="includeChildLibraries">A value indicating whether or not to include the library's descendants.</param>
            /// <param name="itemTypes">The graphic item types to retrieve.</param>
            /// <returns>A value indicating whether or nor the specified <paramref name="item"/> is a match.</returns>
            public bool IsItemMatch(ILibraryItem item, string project, string library, bool excludeSystemProjects, bool includeChildLibraries, IList<GraphicType> itemTypes)
            {
                return dataAccess.IsItemMatch(item, project, library, excludeSystemProjects, includeChildLibraries, itemTypes);
            }

            /// <summary>
            /// Determines whether the specified <paramref name="identity"/> represents a
            /// DynamicSymbolGenieContainer page that appears as a regular page in the custom gallery.
            /// </summary>
            /// <param name="identity">The <see cref="LibraryPage"/> object whose reality is being tested.</param>
            /// <returns>A value indicating whether the specified <paramref name="identity"/> represents a
            /// DynamicSymbolGenieContainer page that appears as a regular page in the custom gallery.</returns>
            public bool IsDspSymGenie(LibraryPage identity)
            {
                return dataAccess.IsDspSymGenie(identity);
            }

            /// <summary>
            /// Determines whether or not the specified <paramref name="item"/> has a name that conflicts with
            /// any library items in the data access.
            /// </summary>
            /// <param name="item">The library item.</param>
            /// <returns>A value indicating whether or not the specified <paramref name="item"/> has a name that conflicts with
            /// any library items in the data access.</returns>
            public bool IsDuplicateItem(ILibraryItem item)
            {
                return dataAccess.IsDuplicateItem(item);
            }

            /// <summary>
            /// Disposes of this instance.
            /// </summary>
            public void Dispose()
            {
                // The wrapped object is released only at -1, one Dispose beyond the AddRef count.
                // Caller disposals stop at 0, and the cache's sweep supplies the final call.
                if (--this.RefCount == -1)
                {
                    this.dataAccess.Dispose();
                }
            }
        }
    }
}
