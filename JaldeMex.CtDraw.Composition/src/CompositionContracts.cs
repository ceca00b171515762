/*
 * Declares the contracts through which composite genie template caches are kept per project and
 * reached across the SCADA system: a system holds the project stores, a store holds caches, and
 * each cache exposes its template, its metadata and an accessor for its instances. Beside these
 * sit the shared value types: a case-insensitive comparer for library item references, the lock
 * mode and lock error enums, a composition exception, and the objects the connector returns to the
 * editor. The three Response classes are immutable once built and come only from their static
 * factories, and where a Cancel exists it gives empty collections rather than null.
 */
namespace JaldeMex.CtDraw.Composition
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using JaldeMex.CtDraw.Composition.Model;

    /// <summary>A composite genie template cached in a project: its parsed template, metadata and instances.</summary>
    public interface ICompositionCache
    {
        Guid Id { get; }

        string Name { get; }

        bool IsValid { get; }

        IVisualTemplate VisualTemplate { get; }

        /// <summary>The ctm library (relative to the project) that holds this cache's genie instances.</summary>
        string CachedCtmLibraryReference { get; }

        IVisualTemplateMetadata Metadata { get; }

        ICompositionInstanceAccessor InstanceAccessor { get; }

        void WriteToDisk();
    }

    /// <summary>The caches of one project, kept under its _CompositionCaches folder.</summary>
    public interface ICompositionCacheStore
    {
        DirectoryInfo StoreDirectory { get; }

        /// <summary>
        /// libraryItemVersions matches keys case-insensitively only if the dictionary was built
        /// with LibraryItemReferenceComparer.Instance; otherwise it uses the references' own
        /// equality.
        /// </summary>
        ICompositionCache AddOrUpdateCache(IVisualTemplate visualTemplate, ICtLayout layout, IReadOnlyDictionary<ICtLibraryItemReference, Guid> libraryItemVersions);

        bool TryGetCache(Guid cacheId, out ICompositionCache cache);

        IReadOnlyCollection<ICompositionCache> GetAllCaches();

        void Refresh(ICtLibraryInfo ctLibraryInfo, ICtLayout ctLayout);
    }

    /// <summary>The cache stores of every project of the SCADA system.</summary>
    public interface ICompositionCacheSystem
    {
        void Initialize(Action onComplete);

        bool TryGetCacheFromProject(string projectName, Guid cacheId, out ICompositionCache cache);

        bool TryGetAllCachesFromProject(string projectName, out IReadOnlyCollection<ICompositionCache> caches);

        /// <summary>
        /// Because startingProjects is a params array, callers may list no projects at all, and the
        /// method then gets an empty array rather than null.
        /// </summary>
        bool TryGetCacheInstanceParameters(Guid cacheId, string instanceHash, out IReadOnlyDictionary<string, object> instanceParameters, params string[] startingProjects);

        ICompositionCache AddOrUpdateCache(string projectName, Guid templateId);

        IReadOnlyDictionary<Guid, UpdateCacheResult> UpdateAllExistingCache(string projectName);

        IReadOnlyCollection<ICompositionCache> GetAllExistingCache(string projectName);
    }

    /// <summary>Reads and writes the composition instances (Instances\&lt;hash&gt;.xml) of one cache.</summary>
    public interface ICompositionInstanceAccessor
    {
        IEnumerable<string> GetAllInstanceHash();

        bool CompositionInstanceExists(string instanceHash);

        bool IsMetadataMatchTo(string instanceHash, IVisualTemplateMetadata metadata);

        bool IsAlarmFlagMatchTo(string instanceHash, IReadOnlyCollection<Size> alarmFlagSizes);

        IReadOnlyDictionary<string, object> GetCompositionInstanceParameters(string instanceHash);

        IReadOnlyDictionary<string, object> GetParameterValueMigrations(string instanceHash);

        void AddOrUpdateParameterValueMigrations(string instanceHash, IReadOnlyDictionary<string, object> newMigrations);

        string AddOrUpdateCompositionInstance(string projectName, string ctmLibraryPath, Model.Composition composition, IVisualTemplateMetadata templateMetadata, IReadOnlyCollection<Size> alarmFlagSizes);

        void DeleteCompositionInstances(string projectName, string ctmLibraryPath, IReadOnlyCollection<string> instanceHashes);

        string GenerateInstanceHash(IVisualTemplate visualTemplate, IReadOnlyDictionary<string, object> parameterValues);

        void Reset();
    }

    /// <summary>What a cached template was built from: its id, its digest and the versions of the library items it uses.</summary>
    public interface IVisualTemplateMetadata : IEquatable<IVisualTemplateMetadata>
    {
        Guid TemplateId { get; }

        string Digest { get; }

        IReadOnlyDictionary<ICtLibraryItemReference, Guid> LibraryItemVersions { get; }
    }

    /// <summary>One progress bar with its label.</summary>
    public interface IProgress
    {
        /// <summary>
        /// The interface puts no bound on percent, and nothing here keeps it within 0 to 100.
        /// </summary>
        void SetProgress(int percent);

        void SetContext(string text);

        void SetVisible(bool isVisible);

        void Reset();
    }

    /// <summary>A progress window with a primary and a secondary bar; disposing it closes it.</summary>
    public interface IUpdateProgressHost : IDisposable
    {
        IProgress PrimaryProgress { get; }

        IProgress SecondaryProgress { get; }

        bool IsInterrupted { get; }

        IntPtr HostWindow { get; }

        void SetProject(string projectName);
    }

    public interface IStringHashGenerator
    {
        /// <summary>
        /// maxHashLength is the caller's upper limit on the length of the returned text; the
        /// contract alone does not say what happens at zero or below.
        /// </summary>
        string GenerateHash(string input, int maxHashLength);
    }

    /// <summary>
    /// Read is the first member, so a CacheLockMode left at its default value is Read.
    /// </summary>
    public enum CacheLockMode
    {
        Read,
        Write
    }

    /// <summary>
    /// Timeout has the value zero, so an unset CacheLockErrorStatus reads as Timeout rather than as
    /// the absence of an error.
    /// </summary>
    public enum CacheLockErrorStatus
    {
        Timeout,
        IO,
        UnauthorizedAccess,
        Security
    }

    /// <summary>A composition could not be built or placed.</summary>
    public class CompositionException : Exception
    {
        public CompositionException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException, so its type and stack trace stay
        /// available to handlers.
        /// </summary>
        public CompositionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>Compares library item references by project, library and item name, ignoring case.</summary>
    public sealed class LibraryItemReferenceComparer : IEqualityComparer<ICtLibraryItemReference>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance can serve every dictionary and set.
        /// </summary>
        public static readonly LibraryItemReferenceComparer Instance = new LibraryItemReferenceComparer();

        public bool Equals(ICtLibraryItemReference x, ICtLibraryItemReference y)
        {
            // Two nulls, or the same object passed twice, are equal at once without any names
            // being read.
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // Exactly one null is unequal; past this point both references are set.
            if (x == null || y == null)
            {
                return false;
            }

            // All three names must match under ordinal ignore-case rules, so Project "Main",
            // Library "Lib", Item "Pump" equals "MAIN", "lib", "pump". A null name equals only
            // another null name, not an empty one.
            return string.Equals(x.Project, y.Project, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Library, y.Library, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Item, y.Item, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(ICtLibraryItemReference obj)
        {
            // Null names hash as empty text, so a null name and an empty name give the same hash
            // while Equals still tells them apart, which hashing allows. XOR lets equal parts
            // cancel: Project "A" and Library "A" give zero for those two, leaving only the hash
            // of Item. obj must not be null, because its members are read directly.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Project ?? string.Empty)
                ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Library ?? string.Empty)
                ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item ?? string.Empty);
        }
    }

    /// <summary>The results that the connector hands back to the editor's callbacks.</summary>
    public static class CtDrawConnectorResponses
    {
        /// <summary>An instance of a template whose hash changed: the editor swaps OldHash for NewHash on its pages.</summary>
        public sealed class CompositionInstanceChange
        {
            /// <summary>
            /// Both hashes are stored as given, and the constructor checks neither of them for
            /// null.
            /// </summary>
            public CompositionInstanceChange(Guid templateId, string oldHash, string newHash)
            {
                this.TemplateId = templateId;
                this.OldHash = oldHash;
                this.NewHash = newHash;
            }

            /// <summary>
            /// Private setters leave the constructor as the only writer, so a change cannot be
            /// altered after it is handed out.
            /// </summary>
            public Guid TemplateId { get; private set; }

            public string OldHash { get; private set; }

            public string NewHash { get; private set; }
        }

        /// <summary>A genie instance removed from a project's cache library.</summary>
        public sealed class CompositeGenieInstanceInfo
        {
            public CompositeGenieInstanceInfo(string projectName, string libraryName, string genieName)
            {
                this.ProjectName = projectName;
                this.LibraryName = libraryName;
                this.GenieName = genieName;
            }

            public string ProjectName { get; private set; }

            public string LibraryName { get; private set; }

            public string GenieName { get; private set; }
        }

        public sealed class UpdateInstancesResponse
        {
            /// <summary>
            /// The constructor is private, so responses come only from Finish or Cancel, which keep
            /// IsCancelled and the changes consistent with each other.
            /// </summary>
            private UpdateInstancesResponse(bool isCancelled, IReadOnlyDictionary<string, IReadOnlyCollection<CompositionInstanceChange>> instanceChanges)
            {
                this.IsCancelled = isCancelled;
                this.InstanceChanges = instanceChanges;
            }

            public bool IsCancelled { get; private set; }

            /// <summary>The changed instances, by project name.</summary>
            public IReadOnlyDictionary<string, IReadOnlyCollection<CompositionInstanceChange>> InstanceChanges { get; private set; }

            /// <summary>
            /// Stores the caller's dictionary itself, not a copy, so later changes made to it
            /// through another reference show through.
            /// </summary>
            public static UpdateInstancesResponse Finish(IReadOnlyDictionary<string, IReadOnlyCollection<CompositionInstanceChange>> instanceChanges)
            {
                return new UpdateInstancesResponse(false, instanceChanges);
            }

            public static UpdateInstancesResponse Cancel()
            {
                // A cancelled response still carries an empty dictionary, so readers can enumerate
                // InstanceChanges without a null check.
                return new UpdateInstancesResponse(true, new Dictionary<string, IReadOnlyCollection<CompositionInstanceChange>>());
            }
        }

        public sealed class PackCompositeGenieInstancesResponse
        {
            private PackCompositeGenieInstancesResponse(bool isCancelled, IReadOnlyCollection<CompositeGenieInstanceInfo> removedInstances)
            {
                this.IsCancelled = isCancelled;
                this.RemovedInstances = removedInstances;
            }

            public bool IsCancelled { get; private set; }

            public IReadOnlyCollection<CompositeGenieInstanceInfo> RemovedInstances { get; private set; }

            public static PackCompositeGenieInstancesResponse Finish(IReadOnlyCollection<CompositeGenieInstanceInfo> removedInstances)
            {
                return new PackCompositeGenieInstancesResponse(false, removedInstances);
            }

            public static PackCompositeGenieInstancesResponse Cancel()
            {
                // As with UpdateInstancesResponse, Cancel gives an empty array instead of null.
                return new PackCompositeGenieInstancesResponse(true, new CompositeGenieInstanceInfo[0]);
            }
        }

        public sealed class CreateProgressIndicatorResponse
        {
            private CreateProgressIndicatorResponse(IUpdateProgressHost progressIndicator)
            {
                this.ProgressIndicator = progressIndicator;
            }

            /// <summary>The progress window; the editor disposes it when its pages are updated.</summary>
            public IUpdateProgressHost ProgressIndicator { get; private set; }

            /// <summary>
            /// Unlike the other responses, this one has no Cancel, and Finish takes the progress
            /// host exactly as given.
            /// </summary>
            public static CreateProgressIndicatorResponse Finish(IUpdateProgressHost progressIndicator)
            {
                return new CreateProgressIndicatorResponse(progressIndicator);
            }
        }
    }
}
