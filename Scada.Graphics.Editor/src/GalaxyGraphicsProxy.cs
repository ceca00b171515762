using ArchestrA.Configuration.GalaxyGraphics;
using ArchestrA.Core;
using ArchestrA.Visualization.GraphicLibraryInternal;
using JaldeMex.Graphics.Common;
using JaldeMex.SCADASystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Graphics.Editor
{
    /// <summary>
    /// Glue between the Galaxy graphic library and our graphic editor libraries.
    /// </summary>
    internal sealed class GalaxyGraphicsProxy :
        IaaGalaxyGraphics,
        ArchestrA.Visualization.GraphicFileDBProvider.Interfaces.ISymbolValidator,
        IaaVisualElementMonitor,
        IDisposable
    {
        /// <summary>
        /// The identifier that is assigned to invalid symbols.
        /// </summary>
        private const int InvalidSymbolId = -1;

        /// <summary>
        /// Gets the service provider.
        /// </summary>
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// The project, that is the source of the graphic symbols.
        /// </summary>
        private readonly string project;

        /// <summary>
        /// Maps Galaxy repository graphic symbols to identifiers.
        /// </summary>
        private readonly Dictionary<(string project, string name), int> graphicNameToId = new Dictionary<(string project, string name), int>();

        /// <summary>
        /// Maps identifiers to Galaxy repository graphic symbols.
        /// </summary>
        private readonly Dictionary<int, string> graphicIdToName = new Dictionary<int, string>();

        /// <summary>
        /// A dictionary of file change listeners.
        /// </summary>
        private readonly Dictionary<int, (IaaVisualElementListener Listener, HashSet<int> ReferenceIds)> listeners = new Dictionary<int, (IaaVisualElementListener Listener, HashSet<int> ReferenceIds)>();

        /// <summary>
        /// Holds all repositories that are subscribed to graphic changes.
        /// </summary>
        private readonly HashSet<IGalaxyRepository> subscribedRepositories = new HashSet<IGalaxyRepository>();

        /// <summary>
        /// The next symbol identifier that is assigned to a graphic symbol.
        /// </summary>
        private int nextSymbolId = 1;

        /// <summary>
        /// The next handle that is assigned to an external listener.
        /// </summary>
        private int nextListenerHandle = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="GalaxyGraphicsProxy"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="project">The project, that is the source of the graphic symbols.</param>
        public GalaxyGraphicsProxy(IServiceProvider serviceProvider, string project)
        {
            this.serviceProvider = serviceProvider;
            this.project = project;
        }

        /// <inheritdoc />
        public string WarningMarker => "-----";

        /// <inheritdoc />
        public IaaVisualElementReference CreateVisualElementReference()
        {
            // Retrieve the repository for the project.
            IGalaxyRepository repository = serviceProvider.GetService<IGalaxyRepositoryFactory>()
                .GetRepository(project);

            // Forward to the underlying repository.
            IVisualElementReference reference = ((IGalaxyGraphics)repository.GetService(typeof(IGalaxyGraphics)))
                .CreateVisualElementReference();

            // Wrap the reference with our proxy, which simply extends the original object
            // with an identifier that is required by the graphic library.
            return new VisualElementReferenceProxy(reference);
        }

        /// <inheritdoc />
        public IaaVisualElementData[] GetVisualElementData(
            IaaVisualElementReference[] visualElementReferences,
            bool includeDependencies, bool includeOnlyEmbeddableDependencies, bool preferCheckedOutVersion,
            out ERRORCODE status, out string statusMessage)
        {
            status = ERRORCODE.NoError;
            statusMessage = string.Empty;

            // An empty input returns before the project lookup, so no repository is touched and
            // status stays NoError.
            if (visualElementReferences.Length == 0)
            {
                return Array.Empty<IaaVisualElementData>();
            }

            // Retrieve all projects, that are included from the project that is associated
            // with this instance (handles redundancy).
            IReadOnlyCollection<string> projects = GetIncludedProjects();
            // Null means the system lookup threw; this is reported as NotFound, unlike unresolved
            // individual symbols, which leave status at NoError.
            if (projects == null)
            {
                status = ERRORCODE.NotFound;
                return Array.Empty<IaaVisualElementData>();
            }

            // Create an output buffer.
            List<IaaVisualElementData> data = new List<IaaVisualElementData>();

            foreach (IaaVisualElementReference visualElementReference in visualElementReferences)
            {
                // The graphic library may pass a reference that carries only an id. The name is
                // recovered from the ids handed out earlier by GetId.
                if (string.IsNullOrEmpty(visualElementReference.Name))
                {
                    // Retrieve the name from the mapping that was populated when the repository's
                    // name list was processed.
                    if (!graphicIdToName.TryGetValue(visualElementReference.Id, out string name))
                    {
                        // A reference with neither a name nor a known id cannot be resolved and is
                        // skipped; the returned array can therefore be shorter than the input and
                        // is not index-aligned with it.
                        continue;
                    }

                    // We save us the work to perform a reverse lookup.
                    visualElementReference.Name = name;
                }

                // Get the Galaxy repository, that contains the symbol, and try to retrieve
                // the required information.
                IGalaxyRepository repository = GetRepository(projects, visualElementReference.Name);
                // A name not found in any included project is also skipped silently, and status
                // stays NoError.
                if (repository != null)
                {
                    var galaxyGraphics = (IGalaxyGraphics)repository.GetService(typeof(IGalaxyGraphics));
                    IVisualElementData[] vedata = galaxyGraphics.GetVisualElementData(
                        new[] { (IVisualElementReference)visualElementReference.VisualElementReference }, false, false, false,
                        out ERRORCODE _, out string _);

                    // If we found exactly one object, continue with that one object.
                    if (vedata.Length == 1)
                    {
                        // Update the reference.
                        visualElementReference.Id = GetId(repository.Project, visualElementReference.Name);

                        // Wrap the retrieved information with a proxy object and add it to the
                        // result buffer.
                        var proxy = new VisualElementDataProxy(vedata[0], visualElementReference.Id);
                        data.Add(proxy);

                        // Optionally, also retrieve the embedded dependencies of the symbol.
                        if (includeOnlyEmbeddableDependencies)
                        {
                            // Recursion passes false for all flags, so only one level of embedded
                            // symbols is fetched; nested embeds of those embeds are not followed.
                            // Errors from the recursive call are discarded.
                            data.AddRange(GetVisualElementData(
                                proxy.GetVisualElementReferences(),
                                false, false, false,
                                out ERRORCODE _, out string _));
                        }
                    }
                }
            }

            return data.ToArray();
        }

        /// <inheritdoc />
        public IaaVisualElementDescription GetVisualElementDescription(
            IaaVisualElementReference visualElementReference, bool preferCheckedOutVersion,
            out ERRORCODE status, out string statusMessage)
        {
            status = ERRORCODE.NoError;
            statusMessage = string.Empty;

            if (string.IsNullOrEmpty(visualElementReference.Name))
            {
                if (!graphicIdToName.TryGetValue(visualElementReference.Id, out string name))
                {
                    // Unresolvable references return null with status NoError; only a failed
                    // project lookup sets NotFound.
                    return null;
                }

                visualElementReference.Name = name;
            }

            IReadOnlyCollection<string> projects = GetIncludedProjects();
            if (projects == null)
            {
                status = ERRORCODE.NotFound;
                return null;
            }

            IGalaxyRepository repository = GetRepository(projects, visualElementReference.Name);
            if (repository == null)
            {
                return null;
            }
            visualElementReference.Id = GetId(repository.Project, visualElementReference.Name);

            var galaxyGraphics = (IGalaxyGraphics)repository.GetService(typeof(IGalaxyGraphics));
            // The repository's status and message overwrite the values set at the top of the
            // method.
            IVisualElementDescription desc = galaxyGraphics.GetVisualElementDescription(
                (IVisualElementReference)visualElementReference.VisualElementReference,
                preferCheckedOutVersion, out status, out statusMessage);

            // GetId returns the id already assigned above, so both calls yield the same value. If
            // the repository returned no description, the proxy reports InvalidSymbolId instead of
            // this id.
            return new VisualElementDescriptionProxy(
                desc,
                GetId(repository.Project, visualElementReference.Name));
        }

        /// <inheritdoc />
        public bool WillEmbedCauseCircularReference(
            IaaVisualElementReference visualElementWhereToEmbed,
            IaaVisualElementReference visualElementToBeEmbed,
            out string message, out ERRORCODE status, out string statusMessage)
        {
            message = string.Empty;
            status = ERRORCODE.NoError;
            statusMessage = string.Empty;
            // Always reports that no circular reference exists, without inspecting either symbol.
            return false;
        }

        /// <inheritdoc />
        public IEnumerable<byte[]> GetVisualElementObjectOverrides(ObjectWizardInfo[] objectInfos)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Verifies whether a symbol with the specified name exists in any of the included projects.
        /// </summary>
        /// <param name="name">The name of the symbol.</param>
        /// <returns>
        /// <see langword="true"/>, if there is a symbol with the specified name in any of the
        /// included projects; <see langword="false"/>, otherwise.
        /// </returns>
        public bool IsValidSymbol(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            IReadOnlyCollection<string> projects = GetIncludedProjects();
            if (projects == null)
            {
                return false;
            }

            // Besides answering the question, this registers for change events on the repository
            // that holds the symbol, as a side effect of GetRepository.
            IGalaxyRepository repository = GetRepository(projects, name);
            return repository != null;
        }

        /// <inheritdoc />
        public int AddVisualElementListener(object listener, int pollInterval)
        {
            if (listener is IaaVisualElementListener l)
            {
                // Handles start at 1, so 0 is free to signal a rejected listener below.
                int handle = nextListenerHandle++;
                listeners[handle] = (l, new HashSet<int>());
                return handle;
            }

            // Objects that are not IaaVisualElementListener are not registered and get handle 0,
            // which matches no entry in the listener map.
            return 0;
        }

        /// <inheritdoc />
        public void AddVisualElementReferencesToBeMonitored(int handle, IaaVisualElementReference[] visualElementReferences)
        {
            if (listeners.TryGetValue(handle, out var listener))
            {
                // References that never got a real id keep InvalidSymbolId and are skipped here,
                // so listeners never subscribe to -1.
                listener.ReferenceIds.AddRange(visualElementReferences.Select(r => r.Id).Where(i => i != InvalidSymbolId));
            }
        }

        /// <inheritdoc />
        public void RemoveMonitoredVisualElementReferences(int handle, IaaVisualElementReference[] visualElementReferences)
        {
            if (listeners.TryGetValue(handle, out var listener))
            {
                // Unlike adding, removal does not filter out InvalidSymbolId; this is harmless
                // because -1 is never added to the set.
                listener.ReferenceIds.RemoveRange(visualElementReferences.Select(r => r.Id));
            }
        }

        /// <inheritdoc />
        public void RemoveVisualElementListener(int handle)
        {
            // Removing an unknown handle is a no-op.
            listeners.Remove(handle);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Unsubscribes every repository that GetRepository hooked up. The set is not cleared,
            // so calling Dispose twice only repeats the unsubscribes.
            foreach (IGalaxyRepository repo in subscribedRepositories)
            {
                repo.GraphicChanged -= OnGraphicChanged;
            }
        }

        /// <inheritdoc />
        void IaaVisualElementMonitor.Initialize(object pIPackageManagerNet, Guid loggedOnUser)
        {
        }

        /// <summary>
        /// Gets the identifier for the given project-name tuple.
        /// </summary>
        /// <param name="project">The project, that contains the symbol.</param>
        /// <param name="name">The name of the symbol.</param>
        /// <returns>The identifier for the given project-name tuple.</returns>
        private int GetId(string project, string name)
        {
            if (!graphicNameToId.TryGetValue((project, name), out int id))
            {
                // Assigns a new id on first sight of a (project, name) pair and records the
                // reverse mapping, so ids stay stable for the life of this instance. Ids start at
                // 1 and only grow, so they never collide with InvalidSymbolId (-1). The reverse
                // map is keyed by id alone, so the same name in two projects gets two ids that
                // both map back to that name.
                graphicIdToName[graphicNameToId[(project, name)] = id = nextSymbolId++] = name;
            }

            return id;
        }

        /// <summary>
        /// Retrieves all projects, that are included from this repository. This accounts for the
        /// fact that the project may be a redundant instance of a I/O server, in which case it
        /// would not have graphic symbols.
        /// </summary>
        /// <returns>The collection of included projects.</returns>
        private IReadOnlyCollection<string> GetIncludedProjects()
        {
            try
            {
                // Throws if no ISystem service is registered; only SCADASystemException is turned
                // into null below, so other failures propagate to the caller.
                return serviceProvider.GetService<ISystem>()
                    .GetIncludedProjects(project, false);
            }
            catch (SCADASystem.SCADASystemException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the first repository, that contains a symbol with the given name.
        /// </summary>
        /// <param name="projects">The projects to lookup (includes).</param>
        /// <param name="name">The name of the symbol.</param>
        /// <returns>The repository, that was retrieved, or <see langword="null"/>.</returns>
        private IGalaxyRepository GetRepository(IReadOnlyCollection<string> projects, string name)
        {
            // Retrieve the repository.
            IGalaxyRepository repository = serviceProvider
                .GetService<IGalaxyRepositoryFactory>().GetFirstRepositoryContainingSymbol(projects, name);

            // Register for change events (only once), in case the repository is returned above.
            if (repository != null && !subscribedRepositories.Contains(repository))
            {
                subscribedRepositories.Add(repository);
                repository.GraphicChanged += OnGraphicChanged;
            }

            return repository;
        }

        /// <summary>
        /// Invoked when the repository has a change.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="e">The event data.</param>
        private void OnGraphicChanged(object sender, GalaxyChangedEventArgs e)
        {
            // The sender must be an IGalaxyRepository; any other sender throws
            // InvalidCastException here.
            IGalaxyRepository repo = (IGalaxyRepository)sender;
            // GetId is called for every changed name, including ones never requested before, so a
            // change event can grow both maps with fresh ids. For a rename, the id belongs to the
            // new name, so a listener monitoring the old name's id will not see the change.
            IaaVisualElementChangeNotification[] changes = e.Changes
                .Select(c => new VisualElementChange(c, GetId(repo.Project, c.Name))).ToArray();

            // Every listener gets a call for every repository change, even when none of its
            // monitored ids match; in that case it receives an empty array.
            foreach ((IaaVisualElementListener listener, HashSet<int> refIds) in listeners.Values)
            {
                listener.VisualElementsChanged(changes.Where(c => refIds.Contains(c.VisualElementId)).ToArray());
            }
        }

        /// <summary>
        /// Exposes a <see cref="IVisualElementReference"/> via the <see cref="IaaVisualElementReference"/>
        /// interface.
        /// </summary>
        private sealed class VisualElementReferenceProxy : IaaVisualElementReference
        {
            /// <summary>
            /// The original object to expose.
            /// </summary>
            private readonly IVisualElementReference reference;

            /// <summary>
            /// Initializes a new instance of the <see cref="VisualElementReferenceProxy"/> class.
            /// </summary>
            /// <param name="reference">The reference to wrap around.</param>
            internal VisualElementReferenceProxy(IVisualElementReference reference)
            {
                this.reference = reference;
            }

            /// <inheritdoc />
            public int Id { get; set; } = InvalidSymbolId;

            /// <inheritdoc />
            public string ContextObject
            {
                get => reference?.ContextObject;
                set
                {
                    if (reference != null)
                    {
                        reference.ContextObject = value;
                    }
                }
            }

            /// <inheritdoc />
            public string Name
            {
                get => reference?.Name;
                set
                {
                    if (reference != null)
                    {
                        reference.Name = value;
                    }
                }
            }

            /// <inheritdoc />
            public string Type
            {
                get => reference?.Type;
                set
                {
                    if (reference != null)
                    {
                        reference.Type = value;
                    }
                }
            }

            /// <inheritdoc />
            public object VisualElementReference => reference;

            /// <inheritdoc />
            public string GetVisualElementReferenceString()
            {
                return reference?.GetVisualElementReferenceString();
            }
        }

        /// <summary>
        /// Exposes a <see cref="IVisualElementData"/> via the <see cref="IaaVisualElementData"/>
        /// interface.
        /// </summary>
        private sealed class VisualElementDataProxy : IaaVisualElementData
        {
            /// <summary>
            /// The original object to expose.
            /// </summary>
            private readonly IVisualElementData data;

            /// <summary>
            /// The wrapped references of the data, as returned by
            /// <see cref="GetVisualElementReferences"/>.
            /// </summary>
            private readonly IaaVisualElementReference[] refs;

            /// <summary>
            /// The description of this data.
            /// </summary>
            private readonly IaaVisualElementDescription desc;

            /// <summary>
            /// Initializes a new instance of the <see cref="VisualElementDataProxy"/> class.
            /// </summary>
            /// <param name="data">The data to wrap around.</param>
            /// <param name="id">The identifier associated with this data.</param>
            internal VisualElementDataProxy(IVisualElementData data, int id)
            {
                this.data = data;

                if (this.data != null)
                {
                    // Embedded references are wrapped with Id = InvalidSymbolId; they get real ids
                    // only when passed back through GetVisualElementData. If data is null, refs
                    // and desc remain null.
                    refs = this.data.GetVisualElementReferences()
                        .Select(r => new VisualElementReferenceProxy(r)).ToArray();

                    // IVisualElementDescription doesn't include the ID, but we expect it to.
                    desc = new VisualElementDescriptionProxy(this.data.GetVisualElementDescription(), id);
                }
            }

            /// <inheritdoc />
            public void GetAttributeReferences(IMxValue value)
            {
                data?.GetAttributeReferences(value);
            }

            /// <inheritdoc />
            public byte[] GetThumbnail()
            {
                return data?.GetThumbnail();
            }

            /// <inheritdoc />
            public byte[] GetVisualElementDefinition()
            {
                return data?.GetVisualElementDefinition();
            }

            /// <inheritdoc />
            public IaaVisualElementDescription GetVisualElementDescription()
            {
                return desc;
            }

            /// <inheritdoc />
            public IaaVisualElementReference[] GetVisualElementReferences()
            {
                return refs;
            }

            /// <inheritdoc />
            public int GetLinkedVisualElementId()
            {
                // A missing wrapped object reports InvalidSymbolId, in line with the other
                // proxies.
                return data?.GetLinkedVisualElementId() ?? InvalidSymbolId;
            }
        }

        /// <summary>
        /// Exposes a <see cref="IVisualElementDescription"/> via the
        /// <see cref="IaaVisualElementDescription"/> interface.
        /// </summary>
        private sealed class VisualElementDescriptionProxy : IaaVisualElementDescription
        {
            /// <summary>
            /// The original object to expose.
            /// </summary>
            private readonly IVisualElementDescription description;

            /// <summary>
            /// The identifier associated with the described object.
            /// </summary>
            private readonly int id;

            /// <summary>
            /// Initializes a new instance of the <see cref="VisualElementDescriptionProxy"/>
            /// class.
            /// </summary>
            /// <param name="description">The description to wrap around.</param>
            /// <param name="id">The identifier associated with the described object.</param>
            internal VisualElementDescriptionProxy(IVisualElementDescription description, int id)
            {
                this.description = description;
                // A null description forces the id to InvalidSymbolId so that callers never see a
                // valid id without a description behind it.
                this.id = this.description == null ? InvalidSymbolId : id;
            }

            /// <inheritdoc />
            public int GetDefiningVisualElementId()
            {
                return id;
            }

            /// <inheritdoc />
            public string GetDescription()
            {
                return description?.GetDescription();
            }

            /// <inheritdoc />
            public int GetGObjectId()
            {
                return description?.GetGObjectId() ?? InvalidSymbolId;
            }

            /// <inheritdoc />
            public string GetGObjectTagname()
            {
                return description?.GetGObjectTagname();
            }

            /// <inheritdoc />
            public string GetName()
            {
                return description?.GetName();
            }

            /// <inheritdoc />
            public string GetPrimitiveName()
            {
                return description?.GetPrimitiveName();
            }

            /// <inheritdoc />
            public long GetTimestamp()
            {
                // -1 marks a missing timestamp when no description is wrapped.
                return description?.GetTimestamp() ?? -1L;
            }

            /// <inheritdoc />
            public int GetVisualElementId()
            {
                return id;
            }

            /// <inheritdoc />
            public string GetVisualElementType()
            {
                return description?.GetVisualElementType();
            }

            /// <inheritdoc />
            public bool IsDefiningVisualElement()
            {
                return description?.IsDefiningVisualElement() ?? false;
            }

            /// <inheritdoc />
            public bool IsHidden()
            {
                return description?.IsHidden() ?? false;
            }

            /// <inheritdoc />
            public bool IsLibraryVisualElement()
            {
                return description?.IsLibraryVisualElement() ?? false;
            }
        }

        /// <summary>
        /// Stores a change to a <see cref="IVisualElementReference"/> via the
        /// <see cref="IaaVisualElementChangeNotification"/> interface.
        /// </summary>
        private sealed class VisualElementChange : IaaVisualElementChangeNotification
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="VisualElementChange"/> class.
            /// </summary>
            /// <param name="change">The change to store.</param>
            /// <param name="id">The identifier associated with the symbol.</param>
            public VisualElementChange(GalaxyChange change, int id)
            {
                ChangeType = GetChangeType(change.ChangeType);
                VisualElementId = id;
                visualElementName = change.Name;
                OldVisualElementName = change.OldName;
                // Changes coming from the repository are always reported as symbols.
                VisualElementType = "Symbol";
            }

            /// <inheritdoc />
            public EGraphicChangeNotificationType ChangeType { get; }

            /// <inheritdoc />
            public string OldVisualElementName { get; }

            /// <inheritdoc />
            public int VisualElementId { get; }

            /// <inheritdoc />
            public string visualElementName { get; }

            /// <inheritdoc />
            public string VisualElementType { get; }

            /// <summary>
            /// Maps our change type to the graphic libraries change type.
            /// </summary>
            /// <param name="changeType">Our change type.</param>
            /// <returns>The graphic library change type.</returns>
            private static EGraphicChangeNotificationType GetChangeType(GalaxyChangeType changeType)
            {
                switch (changeType)
                {
                    case GalaxyChangeType.Added:
                        return EGraphicChangeNotificationType.ChangeTypeItemAdded;

                    case GalaxyChangeType.Changed:
                        return EGraphicChangeNotificationType.ChangeTypeItemChanged;

                    case GalaxyChangeType.Removed:
                        return EGraphicChangeNotificationType.ChangeTypeItemRemoved;

                    case GalaxyChangeType.Renamed:
                        return EGraphicChangeNotificationType.ChangeTypeItemRenamed;

                    default:
                        // Any GalaxyChangeType without a mapping throws here, inside
                        // OnGraphicChanged. That aborts delivery of the whole change batch.
                        throw new ArgumentOutOfRangeException(nameof(changeType));
                }
            }
        }
    }
}
