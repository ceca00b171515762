/*
 * Keeps an in-memory snapshot of cluster names, variable tags and an equipment tree built from the
 * SCADA system, for the editor to read through GetCache. The constructor resolves field positions
 * for the cluster and variable repositories, subscribes to entity and active-project changes, and
 * queues a full build on a background request queue. Every build or update fills a new TagCache
 * and only then assigns it to the volatile field, so a reader gets either the old or the new
 * snapshot, or null between a project change and the end of the rebuild. Entity changes become
 * repository-specific updates, or wait in a set while suspended until Resume queues them.
 */
namespace JaldeMex.Graphics.Editor;

using System;
using JaldeMex.Common.RequestQueue;
using JaldeMex.SCADASystem;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class TagCacheProvider : ITagCacheProvider
{
    /// <summary>
    /// RetryCount counts attempts, not extra retries; RetryDelay is in milliseconds.
    /// </summary>
    private const int RetryCount = 3;
    private const int RetryDelay = 250;
    private const uint ErrorSharingViolation = 0x80070020;

    private readonly ISystem scadaSystem;
    private readonly IRequestQueue requestQueue;
    private readonly IActiveProjectManager activeProjectManager;

    private IList<string> projects;
    private bool suspended;
    /// <summary>
    /// Per repository, the entity field positions of its columns, in the order of the TagConstants
    /// column arrays.
    /// </summary>
    private readonly IDictionary<string, int[]> fieldIndexes = new Dictionary<string, int[]>();
    /// <summary>
    /// A set, so a repository that changes many times while suspended is queued only once on
    /// Resume.
    /// </summary>
    private readonly ICollection<string> pendingChanges = new HashSet<string>();

    public TagCacheProvider(IServiceProvider serviceProvider)
    {
        scadaSystem = serviceProvider.GetService<ISystem>();
        requestQueue = serviceProvider.GetService<IRequestQueueManager>().GetBackgroundRequestQueue("TagCacheProvider");
        activeProjectManager = serviceProvider.GetService<IActiveProjectManager>();
        scadaSystem.EntityChangedEvent += OnEntityChanged;
        activeProjectManager.ActiveProjectChanged += OnActiveProjectChanged;
        InitFieldIndexes();
        // Run after InitFieldIndexes because the queued build reads fieldIndexes; this loads the
        // project list and queues the first build.
        OnActiveProjectChanged(null, null);
    }

    /// <summary>
    /// Returns null until the first queued build finishes, and again after each project change
    /// until its rebuild finishes.
    /// </summary>
    public ITagCache GetCache() => cache;

    public void Suspend()
    {
        suspended = true;
    }

    public void Resume()
    {
        suspended = false;

        // One update per distinct repository recorded while suspended; the set is cleared after
        // queuing.
        foreach (string change in pendingChanges)
            requestQueue.QueueRequest(() => UpdateTagCache(change));

        pendingChanges.Clear();
    }

    /// <summary>
    /// Tracing the counter: the first two sharing violations raise i to 1 and 2 and sleep; the
    /// third makes i 3 and stops. Any other SCADASystemException also stops without rethrowing,
    /// leaving whatever the action had assigned; other exception types propagate.
    /// </summary>
    private static void Retry(Action action)
    {
        for (int i = 0; ; )
        {
            try
            {
                action();
                break;
            }
            catch (SCADASystemException e)
            {
                // The unchecked cast turns the uint above int.MaxValue into the matching negative
                // int, so it compares with HResult.
                if (e.Error.HResult != unchecked((int)ErrorSharingViolation) || ++i >= RetryCount)
                    break;

                Thread.Sleep(RetryDelay);
            }
        }
    }

    /// <summary>
    /// Positions 0 to 3 of indexes are NAME, CLUSTER, EQUIP and ITEM, following VariableTagColumns.
    /// </summary>
    private static TagInfo CreateTagInfo(IEntity entity, int[] indexes, TypeCode dataType) =>
        new((string)entity[indexes[0]].Value, (string)entity[indexes[1]].Value, (string)entity[indexes[2]].Value, (string)entity[indexes[3]].Value, dataType);

    private static TypeCode GetVariableTagType(IEntity entity, int[] indexes)
    {
        // Position 4 is TYPE; a type name missing from the map gives TypeCode.Empty.
        return TagConstants.VariableTagTypes.TryGetValue((string)entity[indexes[4]].Value, out TypeCode type) ? type : TypeCode.Empty;
    }

    private static ILookup<string, TagInfo> GetEquipmentLookup(ILookup<string, TagInfo> nameLookup)
    {
        // Regroups every tag under "Equipment.Item", ignoring case; equipment "Pump1.Motor" with
        // item "Speed" gives "Pump1.Motor.Speed".
        return nameLookup.SelectMany(g => g).ToLookup(t => $"{t.Equipment}.{t.Item}", t => t, StringComparer.CurrentCultureIgnoreCase);
    }

    private void InitFieldIndexes()
    {
        var definitions = scadaSystem.GetEntityDefinitions();

        void GetIndexes(string repository, string[] fields)
        {
            // First throws if the repository or any listed field is not defined, so construction
            // fails in that case.
            var def = definitions.First(d => d.EntityDefinitionRef == repository);
            fieldIndexes[repository] = fields.Select(f => def.FieldDefinitions.First(d => d.FieldDefinitionRef == f).Index).ToArray();
            scadaSystem.GetRepository(repository);
        }

        GetIndexes(TagConstants.ClusterRepo, TagConstants.ClusterColumns);
        GetIndexes(TagConstants.VariableTagRepo, TagConstants.VariableTagColumns);
    }

    private void OnActiveProjectChanged(object? sender, EventArgs? e)
    {
        // Later queued requests read this new list, including updates already queued for the old
        // project.
        projects = scadaSystem.GetIncludedProjects(activeProjectManager.ActiveProject, true).ToList();
        // Cleared so GetCache does not return the previous project's tags while InitTagCache waits
        // in the queue.
        cache = null;
        requestQueue.QueueRequest(InitTagCache);
    }

    private void OnEntityChanged(object? sender, EntityChangedEventArgs e)
    {
        if (suspended)
        {
            pendingChanges.Add(e.RepositoryRef);
            return;
        }

        requestQueue.QueueRequest(() => UpdateTagCache(e.RepositoryRef));
    }

    private volatile TagCache cache;
    /// <summary>
    /// Order matters: GetEquipments reads Clusters.Count and VariableTagsByEquipment, so clusters
    /// and tags are loaded first.
    /// </summary>
    private void InitTagCache()
    {
        var cache = new TagCache();

        Retry(() => GetClusters(cache));
        Retry(() => GetVariableTags(cache));
        Retry(() => GetEquipments(cache));

        this.cache = cache;
    }

    /// <summary>
    /// The copy shares the unchanged collections and recomputes only what the repository feeds; a
    /// cluster change replaces Clusters only, any unknown repository rebuilds Equipments only. With
    /// no snapshot yet it returns, leaving the pending full build to cover the change.
    /// </summary>
    private void UpdateTagCache(string repository)
    {
        var currentCache = this.cache;
        if (currentCache is null) return;
        var cache = new TagCache(currentCache);

        switch (repository)
        {
            case TagConstants.ClusterRepo:
                Retry(() => GetClusters(cache));
                break;

            case TagConstants.VariableTagRepo:
                Retry(() => GetVariableTags(cache));
                Retry(() => GetEquipments(cache));
                break;

            default:
                Retry(() => GetEquipments(cache));
                break;
        }

        this.cache = cache;
    }

    private void GetClusters(TagCache cache)
    {
        int index = fieldIndexes[TagConstants.ClusterRepo][0];
        // Null or empty names are dropped; the set ignores case.
        cache.Clusters = scadaSystem.EnumerateEntities(TagConstants.ClusterRepo, projects, TagConstants.ClusterColumns)
            .Select(e => (string)e[index].Value)
            .Where(c => !string.IsNullOrEmpty(c))
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
    }

    private void GetVariableTags(TagCache cache)
    {
        int[] indexes = fieldIndexes[TagConstants.VariableTagRepo];

        // Tags with an empty name are dropped before grouping by name.
        cache.VariableTagsByName = scadaSystem.EnumerateEntities(TagConstants.VariableTagRepo, projects, TagConstants.VariableTagColumns)
            .Select(e => CreateTagInfo(e, indexes, GetVariableTagType(e, indexes)))
            .Where(t => !string.IsNullOrEmpty(t.Name))
            .ToLookup(t => t.Name, t => t, StringComparer.CurrentCultureIgnoreCase);

        cache.VariableTagsByEquipment = GetEquipmentLookup(cache.VariableTagsByName);
    }

    private void GetEquipments(TagCache cache)
    {
        Dictionary<string, EquipmentInfo> roots = new(StringComparer.CurrentCultureIgnoreCase);

        AddRootEquipmentsFromTags(roots, cache.VariableTagsByEquipment, cache.Clusters.Count == 1);

        // Roots with the same name in different clusters fall into one lookup group.
        cache.Equipments = roots.ToLookup(e => e.Value.Name, e => e.Value, StringComparer.CurrentCultureIgnoreCase);
    }

    private void AddRootEquipmentsFromTags(IDictionary<string, EquipmentInfo> roots, ILookup<string, TagInfo> tagsByEquipment, bool isSingleCluster)
    {
        foreach (var group in tagsByEquipment)
        {
            // The last segment is the item; the ones before it form the equipment path, so
            // ".Speed" from an empty equipment is skipped.
            string[] path = group.Key.Split('.');
            if (path.Any(p => p.Length == 0)) continue; // invalid tag name or equipment path

            foreach (var tag in group.Where(t => !string.IsNullOrEmpty(t.Item)))
            {
                // With one cluster the root key is ".Pump1"; otherwise "C1.Pump1", keeping roots
                // from separate clusters apart.
                string clusterName = isSingleCluster ? string.Empty : tag.Cluster!;
                string rootPath = string.Join(".", clusterName, path[0]);

                if (!roots.TryGetValue(rootPath, out EquipmentInfo? value))
                {
                    value = new EquipmentInfo(path[0], clusterName);
                    roots[rootPath] = value;
                }

                // Stops before the last segment: "Pump1.Motor.Speed" makes root Pump1 with child
                // Motor, and the tag goes into Motor's Items.
                for (int i = 1; i < path.Length - 1; i++)
                {
                    var equipment = value!;

                    if (!equipment.Children.TryGetValue(path[i], out value))
                    {
                        value = new EquipmentInfo(path[i], clusterName);
                        equipment.Children[path[i]] = value;
                    }
                }

                value!.Items.Add(tag);
            }
        }
    }

    /// <summary>
    /// Each snapshot is filled before it is assigned to the shared field; the copy constructor
    /// shares references, so updates replace properties instead of mutating collections.
    /// </summary>
    private sealed class TagCache : ITagCache
    {
        public TagCache()
        {
            Clusters = Array.Empty<string>();
            // Both tag lookups start as one shared static empty lookup.
            VariableTagsByName = VariableTagsByEquipment = emptyLookup!;
            Equipments = Enumerable.Empty<string>().ToLookup(x => x, _ => (EquipmentInfo?)null)!;
        }

        public TagCache(TagCache cache)
        {
            Clusters = cache.Clusters;
            VariableTagsByName = cache.VariableTagsByName;
            VariableTagsByEquipment = cache.VariableTagsByEquipment;
            Equipments = cache.Equipments;
        }

        public IReadOnlyCollection<string> Clusters { get; set; }
        public ILookup<string, TagInfo> VariableTagsByName { get; set; }
        public ILookup<string, TagInfo> VariableTagsByEquipment { get; set; }
        public ILookup<string, EquipmentInfo> Equipments { get; set; }

        private static readonly ILookup<string, TagInfo> emptyLookup = Enumerable.Empty<string>().ToLookup(x => x, _ => (TagInfo?)null)!;
    }
}

/// <summary>
/// Column order here fixes the positions that CreateTagInfo and GetVariableTagType index into.
/// </summary>
internal static class TagConstants
{
    public const string ClusterRepo = "cluster";
    public const string VariableTagRepo = "variable";
    public const string ValueItem = "v";
    public const string QualityItem = "q";
    public static readonly string[] ClusterColumns = ["NAME"];
    public static readonly string[] VariableTagColumns = ["NAME", "CLUSTER", "EQUIP", "ITEM", "TYPE"];
    /// <summary>
    /// Keys ignore case; several names map to the same TypeCode, such as "bcd" and "uint" to
    /// UInt16.
    /// </summary>
    public static readonly IDictionary<string, TypeCode> VariableTagTypes = new Dictionary<string, TypeCode>(StringComparer.CurrentCultureIgnoreCase)
    {
        ["bcd"] = TypeCode.UInt16,
        ["byte"] = TypeCode.Byte,
        ["digital"] = TypeCode.Boolean,
        ["int"] = TypeCode.Int16,
        ["long"] = TypeCode.Int32,
        ["longbcd"] = TypeCode.UInt32,
        ["real"] = TypeCode.Single,
        ["string"] = TypeCode.String,
        ["uint"] = TypeCode.UInt16,
        ["ulong"] = TypeCode.UInt32,
    };
    public static readonly ICollection<string> ExtensionElements = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase)
    {
        "field", "valid", "override", "overridemode", "controlmode", "status"
    };
    public static readonly ICollection<string> ExtensionItems = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase)
    {
        "v", "vt", "q", "qt", "t"
    };
}

/// <summary>
/// Immutable description of one variable tag; Cluster may be null.
/// </summary>
internal sealed class TagInfo : IClusterItem
{
    public TagInfo(string name, string? cluster, string equipment, string item, TypeCode dataType) =>
        (Name, Cluster, Equipment, Item, DataType) = (name, cluster, equipment, item, dataType);

    public string Name { get; }
    public string? Cluster { get; }
    public string Equipment { get; }
    public string Item { get; }
    public TypeCode DataType { get; }
}
