/*
 * Builds a graph of industrial graphics across several projects, linking each graphic to the
 * graphics it embeds and to those that embed it, and keeps it current as projects change. A reader
 * supplies each project's pages with the names they embed. LibraryGraph caches these per project,
 * and Link then resolves the names into parent and child edges and publishes a fresh node list.
 * When the reader raises ProjectChanged, the graph rereads that one project, relinks everything
 * and raises Changed. The factory builds the graph once and returns the errors of that first read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArchestrA.Configuration.GalaxyGraphics;
using ArchestrA.Visualization.GraphicFileDBProvider;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;

namespace JaldeMex.Graphics.Analyzer
{
    /// <summary>A graphic in the graph: the graphics it embeds (children) and those embedding it (parents).</summary>
    public interface ILibraryItem
    {
        LibraryPage Page { get; }

        IReadOnlyCollection<ILibraryItem> Children { get; }

        IReadOnlyCollection<ILibraryItem> Parents { get; }
    }

    public interface ILibraryGraph
    {
        event EventHandler<LibraryGraphChangeEventArgs> Changed;

        IEnumerable<ILibraryItem> AllNodes { get; }
    }

    /// <summary>Reads the graphics of a project with the names of the graphics each embeds.</summary>
    public interface ILibraryItemReader
    {
        /// <summary>Raised with the project whose graphics changed, while monitoring.</summary>
        event EventHandler<string> ProjectChanged;

        IEnumerable<(LibraryPage Page, IEnumerable<string> Embedded)> ReadItems(string project, IList<LibraryReadError> errors);

        void MonitorForChanges();

        void StopMonitoring();
    }

    public interface ILibraryGraphFactory
    {
        /// <param name="fileWatcherFactory">Watches the graphic files for graphics deleted through other repositories; null for none.</param>
        ILibraryItemReader CreateIndustrialGraphicsReader(IGalaxyRepositoryFactory repositoryFactory, IFileWatcherFactory fileWatcherFactory = null);

        /// <summary>The graph of the projects' graphics; an embedded name resolves to the same project first, then to the projects in order.</summary>
        ILibraryGraph CreateLibraryGraph(IEnumerable<string> projects, ILibraryItemReader reader, out IList<LibraryReadError> errors);
    }

    public sealed class LibraryReadError
    {
        public LibraryReadError(string project, string name, string message)
        {
            this.Project = project;
            this.Name = name;
            this.Message = message;
        }

        public string Project { get; }

        public string Name { get; }

        public string Message { get; }
    }

    public sealed class LibraryGraphChangeEventArgs : EventArgs
    {
        /// <summary>
        /// This constructor leaves Changes as an empty array, so it is never null.
        /// </summary>
        public LibraryGraphChangeEventArgs(string project)
        {
            this.Project = project;
        }

        public LibraryGraphChangeEventArgs(string project, IReadOnlyList<LibraryGraphChange> changes)
        {
            this.Project = project;
            this.Changes = changes;
        }

        public string Project { get; }

        /// <summary>The graphics added, removed or modified in the project.</summary>
        public IReadOnlyList<LibraryGraphChange> Changes { get; } = new LibraryGraphChange[0];
    }

    public enum LibraryGraphChangeType
    {
        Add,
        Remove,
        Rename,
        Modify,
    }

    /// <summary>One changed graphic of a library graph.</summary>
    public sealed class LibraryGraphChange
    {
        public LibraryGraphChange(ILibraryItem item, LibraryGraphChangeType changeType)
        {
            this.Item = item;
            this.ChangeType = changeType;
        }

        public ILibraryItem Item { get; }

        public LibraryGraphChangeType ChangeType { get; }
    }

    public static class LibraryItemExtensions
    {
        /// <summary>The item's parents, their parents first (post order), then the item itself; each item once.</summary>
        public static IEnumerable<ILibraryItem> PostOrderParentTraversal(this ILibraryItem item)
        {
            var result = new List<ILibraryItem>();
            var visited = new HashSet<ILibraryItem>();

            // Depth-first over parents. The visited set stops cycles and shared ancestors from
            // looping or being emitted twice. Example: item C has parents A and B, and B's parent
            // is A; the result is A, B, C. The recursion depth equals the longest parent chain.
            void Visit(ILibraryItem node)
            {
                if (!visited.Add(node))
                {
                    return;
                }

                foreach (var parent in node.Parents)
                {
                    Visit(parent);
                }

                result.Add(node);
            }

            Visit(item);
            return result;
        }
    }

    public sealed class LibraryGraphFactory : ILibraryGraphFactory
    {
        private LibraryGraphFactory()
        {
        }

        public static LibraryGraphFactory Instance { get; } = new LibraryGraphFactory();

        /// <summary>
        /// fileWatcherFactory may be null; the reader then makes no file watchers and hears only
        /// repository events.
        /// </summary>
        public ILibraryItemReader CreateIndustrialGraphicsReader(IGalaxyRepositoryFactory repositoryFactory, IFileWatcherFactory fileWatcherFactory) => new IndustrialGraphicsReader(repositoryFactory, fileWatcherFactory);

        public ILibraryGraph CreateLibraryGraph(IEnumerable<string> projects, ILibraryItemReader reader, out IList<LibraryReadError> errors)
        {
            // The project list is copied, so later changes to the caller's sequence do not reach
            // the graph. Its order decides which project wins when a name is found in several.
            var graph = new LibraryGraph(projects.ToList(), reader);
            // Build reads and links before the graph is returned. Only these first-read errors
            // reach a caller; rereads after ProjectChanged discard theirs.
            errors = graph.Build();
            return graph;
        }
    }

    internal sealed class LibraryItem : ILibraryItem
    {
        public LibraryItem(LibraryPage page)
        {
            this.Page = page;
        }

        public LibraryPage Page { get; }

        public List<ILibraryItem> ChildList { get; } = new List<ILibraryItem>();

        public List<ILibraryItem> ParentList { get; } = new List<ILibraryItem>();

        public IReadOnlyCollection<ILibraryItem> Children => this.ChildList;

        public IReadOnlyCollection<ILibraryItem> Parents => this.ParentList;
    }

    internal sealed class LibraryGraph : ILibraryGraph
    {
        private readonly IList<string> projects;
        private readonly ILibraryItemReader reader;
        /// <summary>
        /// Holds, per project and ignoring case, the pages and embedded names from the last read.
        /// It is also the lock object for reads and relinks.
        /// </summary>
        private readonly Dictionary<string, List<(LibraryPage Page, IEnumerable<string> Embedded)>> pages = new Dictionary<string, List<(LibraryPage, IEnumerable<string>)>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Link replaces the list whole, and the field is volatile, so AllNodes readers get either
        /// the old or the new complete list without taking the lock.
        /// </summary>
        private volatile IReadOnlyList<ILibraryItem> nodes = Array.Empty<ILibraryItem>();

        public LibraryGraph(IList<string> projects, ILibraryItemReader reader)
        {
            this.projects = projects;
            this.reader = reader;
            this.reader.ProjectChanged += this.OnProjectChanged;
        }

        public event EventHandler<LibraryGraphChangeEventArgs> Changed;

        public IEnumerable<ILibraryItem> AllNodes => this.nodes;

        public IList<LibraryReadError> Build()
        {
            var errors = new List<LibraryReadError>();
            lock (this.pages)
            {
                // Every project gets an entry, even one whose read returns nothing.
                foreach (var project in this.projects)
                {
                    this.pages[project] = this.reader.ReadItems(project, errors).ToList();
                }

                // Linking waits until every project is read, because an embedded name may resolve
                // into any project.
                this.Link();
            }

            return errors;
        }

        private void OnProjectChanged(object sender, string project)
        {
            // Changes for projects outside this graph are ignored; the check ignores case, like
            // the pages dictionary.
            if (!this.projects.Contains(project, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            var changes = new List<LibraryGraphChange>();
            lock (this.pages)
            {
                // Snapshot taken before rereading; a project with no cache entry counts as having
                // had no pages.
                var before = this.pages.ContainsKey(project) ? this.pages[project].Select(i => i.Page).ToList() : new List<LibraryPage>();
                // Errors from the reread go into a throwaway list and are not reported.
                this.pages[project] = this.reader.ReadItems(project, new List<LibraryReadError>()).ToList();
                var after = this.pages[project].Select(i => i.Page).ToList();
                // The diff uses LibraryPage equality: new pages become Add, vanished pages Remove,
                // and every page present both times is reported as Modify whether or not it
                // changed. Rename is not produced here. The change items are new LibraryItem
                // objects, not graph nodes, so they have no parents or children.
                changes.AddRange(after.Where(p => !before.Contains(p)).Select(p => new LibraryGraphChange(new LibraryItem(p), LibraryGraphChangeType.Add)));
                changes.AddRange(before.Where(p => !after.Contains(p)).Select(p => new LibraryGraphChange(new LibraryItem(p), LibraryGraphChangeType.Remove)));
                changes.AddRange(after.Where(before.Contains).Select(p => new LibraryGraphChange(new LibraryItem(p), LibraryGraphChangeType.Modify)));
                // The whole graph is relinked, not just this project, because other projects'
                // graphics may embed ones that appeared or vanished.
                this.Link();
            }

            // Raised after the lock is released, on whatever thread raised ProjectChanged.
            this.Changed?.Invoke(this, new LibraryGraphChangeEventArgs(project, changes));
        }

        /// <summary>
        /// Called only while the pages lock is held. Each call creates fresh LibraryItem nodes for
        /// every page, so items from an earlier AllNodes snapshot keep their old edges.
        /// </summary>
        private void Link()
        {
            var items = this.projects.Where(this.pages.ContainsKey)
                .SelectMany(p => this.pages[p].Select(i => (Item: new LibraryItem(i.Page), i.Embedded))).ToList();
            // Indexes names across all projects. Within each name, the lookup keeps project order,
            // then read order.
            var byName = items.ToLookup(i => i.Item.Page.PageName, i => i.Item, StringComparer.OrdinalIgnoreCase);
            foreach (var (item, embedded) in items)
            {
                // Duplicate names are dropped, so an item links to a given child once per distinct
                // name.
                foreach (var name in embedded.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var candidates = byName[name].ToList();
                    // A graphic in the embedding item's own project wins; otherwise the first
                    // match in project order. Example: an item in P2 embeds "Valve". With Valve in
                    // P1 and P2, the item links to P2's; with Valve only in P1 and P3, it links to
                    // P1's.
                    var child = candidates.FirstOrDefault(c => string.Equals(c.Page.ProjectName, item.Page.ProjectName, StringComparison.OrdinalIgnoreCase)) ?? candidates.FirstOrDefault();
                    // Unknown names are skipped without an error, and a graphic that names itself
                    // gets no self-edge. Longer cycles are still linked.
                    if (child != null && child != item)
                    {
                        item.ChildList.Add(child);
                        child.ParentList.Add(item);
                    }
                }
            }

            // Published last, so the new list appears only after all its edges are in place.
            this.nodes = items.Select(i => (ILibraryItem)i.Item).ToList();
        }
    }

    /// <summary>Reads industrial graphics through the projects' galaxy repositories.</summary>
    internal sealed class IndustrialGraphicsReader : ILibraryItemReader
    {
        private readonly IGalaxyRepositoryFactory repositoryFactory;
        private readonly IFileWatcherFactory fileWatcherFactory;
        /// <summary>
        /// Every repository read so far, so monitoring can be started or stopped on all of them.
        /// This set's lock also guards monitoring and watchers.
        /// </summary>
        private readonly HashSet<IGalaxyRepository> repositories = new HashSet<IGalaxyRepository>();
        private readonly List<IWatcher> watchers = new List<IWatcher>();
        private bool monitoring;

        public IndustrialGraphicsReader(IGalaxyRepositoryFactory repositoryFactory, IFileWatcherFactory fileWatcherFactory)
        {
            this.repositoryFactory = repositoryFactory;
            this.fileWatcherFactory = fileWatcherFactory;
        }

        public event EventHandler<string> ProjectChanged;

        public IEnumerable<(LibraryPage Page, IEnumerable<string> Embedded)> ReadItems(string project, IList<LibraryReadError> errors)
        {
            var repository = this.repositoryFactory.GetRepository(project);
            // A project with no repository yields one error without a graphic name, and an empty
            // result.
            if (repository == null)
            {
                errors.Add(new LibraryReadError(project, null, "Project not found."));
                return Enumerable.Empty<(LibraryPage, IEnumerable<string>)>();
            }

            lock (this.repositories)
            {
                // Add returns false for a repository already known, so none is subscribed twice.
                // One first seen while monitoring is hooked up now; otherwise MonitorForChanges
                // hooks it later.
                if (this.repositories.Add(repository) && this.monitoring)
                {
                    this.Monitor(repository);
                }
            }

            var graphics = (IGalaxyGraphics)repository.GetService(typeof(IGalaxyGraphics));
            var result = new List<(LibraryPage, IEnumerable<string>)>();
            foreach (var info in repository.GetAllObjects(0))
            {
                var reference = graphics.CreateVisualElementReference();
                reference.Name = info.Name;
                // Each graphic is fetched on its own. Any result other than exactly one element
                // records the returned message and skips that graphic, and the rest of the project
                // is still read.
                var data = graphics.GetVisualElementData(new[] { reference }, false, false, false, out var status, out var message);
                if (data.Length != 1)
                {
                    errors.Add(new LibraryReadError(project, info.Name, message));
                    continue;
                }

                // Graphics with folder id 0 are typed as pages, all others as graphics.
                var page = new LibraryPage(repository.Project, repository.GetFolderFullName(info.FolderId), info.Name, info.FolderId == 0 ? GraphicType.Page : GraphicType.Graphic);
                // The embedded names are materialised now rather than left as a lazy query over
                // the data.
                result.Add((page, data[0].GetVisualElementReferences().Select(r => r.Name).ToList()));
            }

            return result;
        }

        /// <summary>
        /// A second call while monitoring does nothing; repositories first read later are hooked in
        /// ReadItems.
        /// </summary>
        public void MonitorForChanges()
        {
            lock (this.repositories)
            {
                if (!this.monitoring)
                {
                    this.monitoring = true;
                    foreach (var repository in this.repositories)
                    {
                        this.Monitor(repository);
                    }
                }
            }
        }

        /// <summary>
        /// Unhooks the repository events and disposes every watcher. The repositories stay known,
        /// so a later MonitorForChanges hooks them again.
        /// </summary>
        public void StopMonitoring()
        {
            lock (this.repositories)
            {
                if (this.monitoring)
                {
                    this.monitoring = false;
                    foreach (var repository in this.repositories)
                    {
                        repository.GraphicChanged -= this.OnGraphicChanged;
                    }

                    this.watchers.ForEach(w => w.Dispose());
                    this.watchers.Clear();
                }
            }
        }

        /// <summary>A graphic deleted through another repository of the project (the configuration provider's) is heard of through the project's graphic files.</summary>
        private void Monitor(IGalaxyRepository repository)
        {
            // Only deletions are watched on disk, and they raise ProjectChanged for this
            // repository's project; other changes arrive through GraphicChanged.
            repository.GraphicChanged += this.OnGraphicChanged;
            // A folder is found only when the graphics service is a GraphicFileDB. Otherwise it is
            // null, Directory.Exists returns false and no watcher is made.
            var folder = (repository.GetService(typeof(IGalaxyGraphics)) as GraphicFileDB)?.Folder;
            if (this.fileWatcherFactory != null && Directory.Exists(folder))
            {
                var watcher = this.fileWatcherFactory.CreateFileWatcher(folder, true);
                watcher.Deleted += (s, e) => this.ProjectChanged?.Invoke(this, repository.Project);
                this.watchers.Add(watcher);
            }
        }

        private void OnGraphicChanged(object sender, GalaxyChangedEventArgs e)
        {
            // The sender is cast to the repository, and its project name is what listeners reread.
            this.ProjectChanged?.Invoke(this, ((IGalaxyRepository)sender).Project);
        }
    }
}
