// Stands in for the CtDraw graphics editor that hosts the composite genie plug-in (JaldeMex.CtDraw.Composition):
// its symbol/genie libraries answer the plug-in's library requests, the composite genies the plug-in creates are
// kept in ctm libraries and placed on the open page, and the editor's commands call CtDrawConnector and wait for
// its callback, as the editor's proxy classes do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using JaldeMex.CtDraw.Composition;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.Model.CtLibraryInfoRequests;
using JaldeMex.Graphics.Model;

namespace CtDrawHost
{
    /// <summary>
    /// Keeps library items in a case-insensitive dictionary keyed by project, library and item
    /// joined with dots, and SaveLibraryItem gives each save a new Guid version. The parameter,
    /// size and version requests are answered from that dictionary, and items that are not there
    /// are marked not found. The command methods hand CtDrawConnector a completion callback and
    /// block in Wait for up to 30 seconds before throwing TimeoutException. They pass the project
    /// that Open set, and GenieExists reads that same project. Composite genies go into nested
    /// case-insensitive dictionaries, and deleting the last genie of a library removes that
    /// library. A page index serves as the instance handle, and a replaced instance keeps its
    /// position. Only the first alarm flag size counts toward extent expansion, and only the
    /// top-left or the bottom-right corner receives it.
    /// </summary>
    public sealed class CtDrawEditor : ICtLibraryInfo, ICtLayout
    {
        private static readonly TimeSpan CallbackTimeout = TimeSpan.FromSeconds(30);
        private readonly Dictionary<string, LibraryItem> libraryItems = new Dictionary<string, LibraryItem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The composite genies created, by project, then ctm library path, then genie name.</summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, IReadOnlyList<IItem>>>> CtmLibraries { get; } =
            new Dictionary<string, Dictionary<string, Dictionary<string, IReadOnlyList<IItem>>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The genies on the open page (library, genie name, position); an instance handle is the index.</summary>
        public List<Tuple<string, string, Point>> Page { get; } = new List<Tuple<string, string, Point>>();

        /// <summary>The alarm flag sizes the editor draws.</summary>
        public List<Size> AlarmFlagSizes { get; } = new List<Size> { new Size(12, 12) };

        public string CurrentProject { get; private set; }

        /// <summary>Adds (or saves again, with a new version) a genie or symbol to a project's library.</summary>
        public void SaveLibraryItem(string project, string library, string item, Size size, params string[] parameters)
        {
            this.libraryItems[Key(project, library, item)] = new LibraryItem(Guid.NewGuid(), size, parameters);
        }

        /// <summary>Opens the project: starts the plug-in's cache stores and waits until they are built.</summary>
        public void Open(string project, string systemPath, string binPath, string configPath, string logPath)
        {
            this.CurrentProject = project;
            var done = new ManualResetEventSlim();
            CtDrawConnector.InitializeCacheStores(systemPath, binPath, configPath, logPath, this, this, done.Set);
            if (!done.Wait(CallbackTimeout))
            {
                throw new TimeoutException("The composite genie cache stores were not initialised.");
            }
        }

        /// <summary>Drops a composite genie from a template onto the page at a position.</summary>
        public CtDrawConnector.TaskResponse PasteGenie(Guid templateId, IReadOnlyDictionary<string, object> parameters, int x, int y) =>
            Wait<CtDrawConnector.TaskResponse>(done => CtDrawConnector.InstantiateGenie(done, this, this, this.CurrentProject, templateId, parameters, x, y));

        /// <summary>Recreates, in this project, an instance that a page copied from another project uses.</summary>
        public CtDrawConnector.TaskResponse CreateInstance(Guid templateId, string genieHash) =>
            Wait<CtDrawConnector.TaskResponse>(done => CtDrawConnector.CreateCompositeInstanceInProject(done, this, this, this.CurrentProject, templateId, genieHash));

        /// <summary>Asks why a composite genie on the page cannot be loaded.</summary>
        public CtDrawConnector.TaskResponse Diagnose(Guid templateId) =>
            Wait<CtDrawConnector.TaskResponse>(done => CtDrawConnector.DiagnoseBrokenTemplate(done, this.CurrentProject, templateId, this));

        public CtDrawConnectorResponses.UpdateInstancesResponse UpdateInstances(bool includes) =>
            Wait<CtDrawConnectorResponses.UpdateInstancesResponse>(done => CtDrawConnector.UpdateCompositeGenieInstances(done, IntPtr.Zero, this, this.CurrentProject, includes));

        /// <summary>Packs the instances that no page uses (library file = cache library, page = genie name).</summary>
        public CtDrawConnectorResponses.PackCompositeGenieInstancesResponse Pack(bool includes, IReadOnlyCollection<LibraryPage> orphans) =>
            Wait<CtDrawConnectorResponses.PackCompositeGenieInstancesResponse>(done => CtDrawConnector.PackCompositeGenieInstances(done, IntPtr.Zero, this.CurrentProject, includes, orphans));

        /// <summary>Saves a page: records the library objects placed on it.</summary>
        public bool SavePage(string pageName, short pageStyle, IEnumerable<Tuple<short, string, string, string>> placedObjects)
        {
            var objects = placedObjects.Select(o => new LibraryObjectTracker.LibraryObjectInfo(
                o.Item1, o.Item2, o.Item3, o.Item4, this.libraryItems.TryGetValue(Key(o.Item2, o.Item3, o.Item4), out var item) ? item.Version : Guid.Empty)).ToList();
            return LibraryObjectTracker.Save(this.CurrentProject, pageName, pageStyle, objects);
        }

        public bool TryGetContentParameters(IReadOnlyCollection<GetContentParametersRequest> contentParameterRequests)
        {
            foreach (var request in contentParameterRequests)
            {
                if (this.TryFind(request.ContentDefinition, out var item))
                {
                    request.ContentDefinition.Parameters = item.Parameters.ToList();
                }
                else
                {
                    request.Error = CtLibraryInfoError.ItemNotFound;
                }
            }

            return contentParameterRequests.All(r => r.Error == CtLibraryInfoError.Success);
        }

        public bool TryGetContentSizes(IReadOnlyCollection<IGrouping<ContentDefinition, ContentSizeRequest>> contentSizeRequests)
        {
            foreach (var group in contentSizeRequests)
            {
                bool found = this.TryFind(group.Key, out var item);
                foreach (var request in group)
                {
                    request.Size = found ? item.Size : Size.Empty;
                    request.Error = found ? ContentSizeRequest.ErrorCode.SUCCESS : ContentSizeRequest.ErrorCode.ITEM_NOT_FOUND;
                }
            }

            return contentSizeRequests.SelectMany(g => g).All(r => r.Error == ContentSizeRequest.ErrorCode.SUCCESS);
        }

        public bool TryGetContentVersions(IReadOnlyCollection<CtLibraryItemVersionRequest> contentVersionRequests)
        {
            foreach (var request in contentVersionRequests)
            {
                if (this.TryFind(request.ItemReference, out var item))
                {
                    request.Version = item.Version;
                }
                else
                {
                    request.Error = CtLibraryInfoError.ItemNotFound;
                }
            }

            return contentVersionRequests.All(r => r.Error == CtLibraryInfoError.Success);
        }

        public bool TryGetAlarmIndicatorFlagSizes(AlarmIndicatorFlagSizesRequest alarmIndicatorFlagSizesRequest)
        {
            alarmIndicatorFlagSizesRequest.FlagSizes = this.AlarmFlagSizes.ToList();
            return true;
        }

        public bool TryGetAlarmIndicatorExtentExpansions(IReadOnlyCollection<AlarmIndicatorExtentExpansionRequest> alarmIndicatorExtentExpansionRequests)
        {
            foreach (var request in alarmIndicatorExtentExpansionRequests)
            {
                // The border (and its padding) stretches every side when drawn outside; the flag stretches its own corner.
                double border = request.IsOutside ? request.Width + request.Padding : 0;
                Size flag = request.HasFlag && this.AlarmFlagSizes.Count > 0 ? this.AlarmFlagSizes[0] : new Size(0, 0);
                bool flagTopLeft = request.FlagLocation.ToString().StartsWith("TOP", StringComparison.Ordinal) || request.FlagLocation.ToString().EndsWith("LEFT", StringComparison.Ordinal);
                request.TlhsExpansion = new Size(border + (flagTopLeft ? flag.Width : 0), border + (flagTopLeft ? flag.Height : 0));
                request.BrhsExpansion = new Size(border + (flagTopLeft ? 0 : flag.Width), border + (flagTopLeft ? 0 : flag.Height));
            }

            return true;
        }

        public bool CreateCompositeGenie(Guid templateID, string projectName, string ctmLibraryPath, string genieName, IEnumerable<IItem> layout)
        {
            if (!this.CtmLibraries.TryGetValue(projectName, out var libraries))
            {
                this.CtmLibraries[projectName] = libraries = new Dictionary<string, Dictionary<string, IReadOnlyList<IItem>>>(StringComparer.OrdinalIgnoreCase);
            }

            if (!libraries.TryGetValue(ctmLibraryPath, out var genies))
            {
                libraries[ctmLibraryPath] = genies = new Dictionary<string, IReadOnlyList<IItem>>(StringComparer.OrdinalIgnoreCase);
            }

            genies[genieName] = layout.ToList();
            return true;
        }

        public bool DeleteCompositeGenies(string projectName, string ctmLibraryPath, IReadOnlyCollection<string> genieNames, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (!this.CtmLibraries.TryGetValue(projectName, out var libraries) || !libraries.TryGetValue(ctmLibraryPath, out var genies))
            {
                errorMessage = $"Library '{ctmLibraryPath}' not found in project '{projectName}'.";
                return false;
            }

            foreach (var genieName in genieNames)
            {
                genies.Remove(genieName);
            }

            if (genies.Count == 0)
            {
                libraries.Remove(ctmLibraryPath);
            }

            return true;
        }

        public bool PlaceCompositeGenie(string ctmLibraryPath, string genieName) => this.PlaceCompositeGenie(ctmLibraryPath, genieName, 0, 0);

        public bool PlaceCompositeGenie(string ctmLibraryPath, string genieName, int posX, int posY)
        {
            if (!this.GenieExists(ctmLibraryPath, genieName))
            {
                return false;
            }

            this.Page.Add(Tuple.Create(ctmLibraryPath, genieName, new Point(posX, posY)));
            return true;
        }

        public bool ReplaceCompositeGenieInstance(string ctmLibraryPath, string genieName, short oldGenieInstance)
        {
            if (oldGenieInstance < 0 || oldGenieInstance >= this.Page.Count || !this.GenieExists(ctmLibraryPath, genieName))
            {
                return false;
            }

            this.Page[oldGenieInstance] = Tuple.Create(ctmLibraryPath, genieName, this.Page[oldGenieInstance].Item3);
            return true;
        }

        private static string Key(string project, string library, string item) => project + "." + library + "." + item;

        private static T Wait<T>(Action<Action<T>> call)
        {
            var completion = new TaskCompletionSource<T>();
            call(result => completion.TrySetResult(result));
            if (!completion.Task.Wait(CallbackTimeout))
            {
                throw new TimeoutException("The composite genie plug-in did not answer.");
            }

            return completion.Task.Result;
        }

        private bool GenieExists(string ctmLibraryPath, string genieName) =>
            this.CtmLibraries.TryGetValue(this.CurrentProject ?? string.Empty, out var libraries)
            && libraries.TryGetValue(ctmLibraryPath, out var genies)
            && genies.ContainsKey(genieName);

        private bool TryFind(ICtLibraryItemReference reference, out LibraryItem item) =>
            this.libraryItems.TryGetValue(Key(reference.Project, reference.Library, reference.Item), out item);

        private sealed class LibraryItem
        {
            public LibraryItem(Guid version, Size size, string[] parameters)
            {
                this.Version = version;
                this.Size = size;
                this.Parameters = parameters;
            }

            public Guid Version { get; }

            public Size Size { get; }

            public string[] Parameters { get; }
        }
    }
}
