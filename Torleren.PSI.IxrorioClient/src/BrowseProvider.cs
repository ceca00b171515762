/*
 * Adapts a client that browses an item-id based server namespace, with string continuation points
 * and flag-typed elements, to a browse provider that uses numeric node ids, one relationship and
 * numeric continuation points. A top-level browse of node 0 resets the shared maps and the node-id
 * counter. Each later browse assigns ids to item ids it has not seen before, and browse,
 * browse-next and node-detail calls resolve node ids through those maps. When property browsing is
 * disabled, leaf elements are left out of browse results, stored per branch item id, and reported
 * as attributes of that branch by GetNodeDetailAsync; otherwise leaves are returned and their
 * details come from server property queries. The namespace organization is queried once, lazily,
 * and decides both the relationship type and whether leaves are requested.
 */
namespace Torleren.PSI.IxrorioClient;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IXRORIO.Model;
using IXRORIO.Provider;
using MELTALIX.OPC.DaServer;
using MELTALIX.OPC.DaServer.ExternalInterfaces;
using MELTALIX.OPC.DaServer.ExternalInterfaces.Da205;
using MELTALIX.OPC.DaServer.ExternalInterfaces.Da300;
using MELTALIX.OPC.DaServer.Interfaces;

public sealed class BrowseProvider : IBrowseProvider
{
    /// <summary>
    /// A new value per instance; Dispose uses it to remove this provider from the factory.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public BrowseProvider(IBrowseClient browseClient, ILogger<BrowseProvider> logger, UaBrowseOptions browseOptions, IBrowseProviderFactory factory)
    {
        this.browseClient = browseClient ?? throw new ArgumentNullException(nameof(browseClient));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.browseOptions = browseOptions ?? throw new ArgumentNullException(nameof(browseOptions));
        this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <inheritdoc/>
    public IIxrorioContext? Context { get; set; }

    /// <inheritdoc/>
    public async Task<GetRelationshipsResult> GetRelationshipsAsync()
    {
        var result = new GetRelationshipsResult { ErrorCode = ErrorCode.None };

        // The type is resolved before it is copied into the relationship below, so the reported
        // type is one of the two namespace kinds and never Unknown.
        await UpdateRelationShipTypeAsync().ConfigureAwait(false);

        // Only one relationship is reported, and its id is the one BrowseAsync requires.
        result.Relationships.Add(new Relationship
        {
            Id = BrowseProvider.RelationshipId,
            Name = BrowseProvider.RootBrowseNode,
            NamespaceIdentifier = "PlantSCADA.OPCUA.Browse",
            Type = relationshipType,
        });

        return result;
    }

    /// <inheritdoc/>
    public async Task<BrowseResult> BrowseAsync(ulong relationshipId, ulong nodeToBrowse, Direction direction, uint maxItems, bool allDescendents)
    {
        // Only forward, single-level browsing over relationship 1 is served; any other combination
        // gets InvalidArgument without touching the maps.
        if ((relationshipId != BrowseProvider.RelationshipId) || (direction != Direction.Forward) || (allDescendents == true))
        {
            return new BrowseResult
            {
                ErrorCode = ErrorCode.InvalidArgument,
            };
        }

        var browseResult = new BrowseResult
        {
            ErrorCode = ErrorCode.None,
        };

        List<BrowseNode>? elements;
        ulong continuationPoint;

        // Node 0 starts a new browse session: node ids and continuation keys handed out before
        // become unknown, and numbering restarts so the root holds 0. Example: if the server
        // returns items A then B under the root, they get node ids 1 and 2.
        if (nodeToBrowse == 0)
        {
            // Top level browse.
            id = 0;
            names.Clear();
            nodes.Clear();
            continuationPoints.Clear();
            continuationItemIds.Clear();

            // The root is registered under the empty item id, which is also the item id passed to
            // the client for a root browse.
            names.Add(string.Empty, id);
            nodes.Add(id, Tuple.Create(string.Empty, BrowseElementType.Branch));
            id++;

            (elements, continuationPoint) = await BrowseAsync(string.Empty, maxItems, string.Empty).ConfigureAwait(false);
            // A null element list means the client browse failed; it becomes InternalError and no
            // partial result is returned.
            if (elements != null)
            {
                foreach (var item in elements)
                {
                    browseResult.Nodes.Add(item);
                }

                browseResult.ContinuationPoint = continuationPoint;
            }
            else
            {
                return new BrowseResult
                {
                    ErrorCode = ErrorCode.InternalError,
                };
            }
        }
        else
        {
            // A nonzero id must have been assigned by a browse since the last reset. Its stored
            // item id is browsed, and the stored type is not checked, so leaf ids are browsed as
            // well.
            if (nodes.TryGetValue(nodeToBrowse, out var nodeToElement))
            {
                var (itemId, flags) = nodeToElement;
                (elements, continuationPoint) = await BrowseAsync(itemId, maxItems, string.Empty).ConfigureAwait(false);
                if (elements != null)
                {
                    foreach (var item in elements)
                    {
                        browseResult.Nodes.Add(item);
                    }

                    browseResult.ContinuationPoint = continuationPoint;
                }
                else
                {
                    return new BrowseResult
                    {
                        ErrorCode = ErrorCode.InternalError,
                    };
                }
            }
            else
            {
                return new BrowseResult
                {
                    ErrorCode = ErrorCode.EntityNotFound,
                };
            }
        }

        return browseResult;
    }

    /// <inheritdoc/>
    public async Task<BrowseNextResult> BrowseNextAsync(ulong continuationPoint, uint maxItems)
    {
        var browseNextResult = new BrowseNextResult
        {
            ErrorCode = ErrorCode.None,
        };

        // The key must come from an earlier browse; unknown keys, including 0, give
        // EntityNotFound.
        if (continuationPoints.TryGetValue(continuationPoint, out var opcContinuationPoint))
        {
            // The branch this paging belongs to; a key with no recorded item id falls back to the
            // root.
            var browsedItemId = continuationItemIds.TryGetValue(continuationPoint, out var storedItemId) ? storedItemId : string.Empty;
            // The root's held-back leaves are saved first, because the paged browse below passes
            // an empty item id and so overwrites the list under the empty key.
            browseLeafElements.TryGetValue(string.Empty, out var rootLeaves);
            // The stored server continuation string is passed together with an empty item id.
            var (elements, newContinuationPoint) = await BrowseAsync(string.Empty, maxItems, opcContinuationPoint).ConfigureAwait(false);
            if (elements != null)
            {
                foreach (var item in elements)
                {
                    browseNextResult.Nodes.Add(item);
                }

                // Move the held-back leaves of this page from the empty key to the browsed branch.
                if (browseOptions.DisablePropertyAndExtensionBrowsing)
                {
                    // Always present here, since BrowseAsync has just stored this page's leaves
                    // under the empty key.
                    var pageLeaves = browseLeafElements[string.Empty];
                    // Restores the root's own list, or drops the key if the root had none, so the
                    // root does not keep this page's leaves.
                    if (rootLeaves != null)
                    {
                        browseLeafElements[string.Empty] = rootLeaves;
                    }
                    else
                    {
                        browseLeafElements.Remove(string.Empty);
                    }

                    // Leaves accumulate across pages: an existing list for the branch is extended,
                    // so a branch paged in three parts ends up with the leaves of all three pages.
                    if (browseLeafElements.TryGetValue(browsedItemId, out var branchLeaves))
                    {
                        foreach (var leaf in pageLeaves)
                        {
                            branchLeaves.Add(leaf);
                        }
                    }
                    else
                    {
                        browseLeafElements[browsedItemId] = pageLeaves;
                    }
                }

                if (newContinuationPoint != 0)
                {
                    // BrowseAsync recorded the empty item id for this new key; overwriting it
                    // keeps the next page tied to the branch.
                    continuationItemIds[newContinuationPoint] = browsedItemId;
                }

                browseNextResult.ContinuationPoint = newContinuationPoint;
            }
            else
            {
                return new BrowseNextResult
                {
                    ErrorCode = ErrorCode.InternalError,
                };
            }
        }
        else
        {
            return new BrowseNextResult
            {
                ErrorCode = ErrorCode.EntityNotFound,
            };
        }

        return browseNextResult;
    }

    /// <inheritdoc/>
    public async Task<GetNodeDetailResult> GetNodeDetailAsync(IEnumerable<ulong> nodeIds)
    {
        if (nodeIds == null)
        {
            throw new ArgumentNullException(nameof(nodeIds));
        }

        var getNodeDetailResult = new GetNodeDetailResult { ErrorCode = ErrorCode.None };

        // Entities are added in request order. The first unknown id aborts the whole request with
        // EntityNotFound, and the entities gathered so far are discarded.
        foreach (var nodeId in nodeIds)
        {
            if (nodeId == 0)
            {
                // The root has no stored item id and is reported under the provider's fixed root
                // name.
                var rootBrowseNode = new BrowseEntity { NodeId = nodeId, UniqueName = BrowseProvider.RootBrowseNode };
                getNodeDetailResult.Entities.Add(rootBrowseNode);
            }
            else
            {
                if (!nodes.TryGetValue(nodeId, out var nameAndFlag))
                {
                    return new GetNodeDetailResult
                    {
                        ErrorCode = ErrorCode.EntityNotFound,
                    };
                }

                var (itemId, itemType) = nameAndFlag;
                // Elements without the Leaf flag are reported as branches.
                if (!itemType.HasFlag(BrowseElementType.Leaf))
                {
                    var uaBrowseNode = new BrowseEntity { NodeId = nodeId, UniqueName = itemId };
                    getNodeDetailResult.Entities.Add(uaBrowseNode);

                    // Check if properties/extensions are disabled
                    if (browseOptions.DisablePropertyAndExtensionBrowsing)
                    {
                        // Earlier browse calls stored held-back leaves under this branch's item
                        // id; a branch that was never browsed has none and keeps only its item id.
                        if (browseLeafElements.TryGetValue(itemId, out var foundAttributes))
                        {
                            string itemIdWithoutProperty = string.Empty;

                            foreach (var attribute in foundAttributes)
                            {
                                // Get the attribute name and set it in the node.
                                var propertyIds = attribute.szItemID.Split('.');

                                // Get the display name of the first attribute
                                if (string.IsNullOrEmpty(itemIdWithoutProperty))
                                {
                                    itemIdWithoutProperty = propertyIds[0];
                                }

                                // Process the attribute
                                var browseAttribute = new BrowseAttribute
                                {
                                    Name = attribute.szName,
                                    UniqueName = propertyIds.Length > 1 ? propertyIds[1] : propertyIds[0],
                                };
                                uaBrowseNode.Attributes.Add(browseAttribute);
                            }

                            // Set the UniqueName to the first attribute, (if it exists)
                            if (!string.IsNullOrEmpty(itemIdWithoutProperty))
                            {
                                uaBrowseNode.UniqueName = itemIdWithoutProperty;
                            }
                        }
                    }
                }
                else
                {
                    // With property browsing disabled, a leaf is reported by item id alone and no
                    // server property query is made.
                    if (browseOptions.DisablePropertyAndExtensionBrowsing)
                    {
                        var uaBrowseNode2 = new BrowseEntity { NodeId = nodeId, UniqueName = itemId };
                        getNodeDetailResult.Entities.Add(uaBrowseNode2);

                        // Not bothered about returning properties/extensions on a leaf.
                        continue;
                    }

                    // Grab the properties and extensions
                    var availableOpcProperties = await browseClient.QueryAvailablePropertiesAsync(itemId).ConfigureAwait(false);
                    // When the server returns no property id list, no entity is added for this
                    // leaf and the loop moves on without an error.
                    if (availableOpcProperties.Item1 is not null)
                    {
                        var opcProperties = new List<uint>();
                        var opcPropertyDisplayNames = new List<string>();

                        // Ids and display names are filtered together, so position n in both lists
                        // refers to the same property; the values below are named through this
                        // shared index.
                        for (int index = 0; index < availableOpcProperties.Item1.Length; index++)
                        {
                            if (OpcPropertyIdLookups.IsOpcuaSupported((PropertyIDEnum)availableOpcProperties.Item1[index]))
                            {
                                opcProperties.Add(availableOpcProperties.Item1[index]);
                                opcPropertyDisplayNames.Add(availableOpcProperties.Item2[index]);
                            }
                        }

                        // Values are paired with display names by their position in the requested
                        // id order.
                        var propertyValues = await browseClient.GetItemPropertiesAsync(itemId, [.. opcProperties]).ConfigureAwait(false);
                        if (propertyValues is not null)
                        {
                            var uaBrowseNode3 = new BrowseEntity { NodeId = nodeId, UniqueName = itemId };
                            for (int index = 0; index < propertyValues.Length; index++)
                            {
                                // A null entry skips that property, so the attribute list can be
                                // shorter than the list of requested ids.
                                if (propertyValues[index] != null)
                                {
                                    var tagValue = psiOpcConverter.CreatePsiValue(new OpcValue(propertyValues[index]));
                                    var valueType = tagValue.Value!.TypeInformation;
                                    var isArray = tagValue.Value.IsArray;

                                    var browseAttribute = new BrowseAttribute
                                    {
                                        Name = opcPropertyDisplayNames[index],
                                        Type = valueType,
                                        IsArray = isArray,
                                    };

                                    // Each attribute carries a single default property holding the
                                    // current value; array values are rebuilt from the value's raw
                                    // bytes, scalars from the value itself.
                                    var attributeProperty = new BrowseProperty
                                    {
                                        Name = "DefaultValue",
                                        IsDefault = true,
                                        Value = isArray ?
                                        IValue.CreateValueArray(valueType, tagValue.Value.GetAsBytes()) :
                                        IValue.CreateValue(valueType, tagValue.Value),
                                    };
                                    browseAttribute.AddProperty(attributeProperty);
                                    uaBrowseNode3.Attributes.Add(browseAttribute);
                                }
                            }

                            getNodeDetailResult.Entities.Add(uaBrowseNode3);
                        }
                        else
                        {
                            // A failed value query aborts the whole request with InternalError.
                            return new GetNodeDetailResult
                            {
                                ErrorCode = ErrorCode.InternalError,
                            };
                        }
                    }
                }
            }
        }

        return getNodeDetailResult;
    }

    /// <summary>
    /// Add a browse filter.
    /// </summary>
    /// <param name="filters">The browse filters.</param>
    /// <returns><see cref="AddBrowseFilterResult"/>.</returns>
    public Task<AddBrowseFilterResult> AddBrowseFilterAsync(IEnumerable<BrowseFilter> filters)
    {
        if (filters == null)
        {
            throw new ArgumentNullException(nameof(filters));
        }

        AddBrowseFilterResult addBrowseFilterResult = new();

        foreach (var filter in filters)
        {
            foreach (var element in filter.Elements)
            {
            }
        }

        return Task.FromResult(addBrowseFilterResult);
    }

    /// <inheritdoc/>
    public Task<DeleteBrowseFilterResult> DeleteBrowseFilterAsync(IEnumerable<string> filters)
    {
        if (filters == null)
        {
            throw new ArgumentNullException(nameof(filters));
        }

        DeleteBrowseFilterResult deleteBrowseFilterResult = new();

        foreach (var filter in filters)
        {
        }

        return Task.FromResult(deleteBrowseFilterResult);
    }

    /// <inheritdoc/>
    public Task<GetBrowseFiltersResult> GetBrowseFiltersAsync()
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc/>
    public Task<SelectBrowseFilterResult> SelectBrowseFiltersAsync(string filterName)
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc/>
    public Task<GetAttributeDetailResult> GetAttributeDetailAsync(string attributeFullName)
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc/>
    public Task<GetAutoCompleteListResult> GetAutoCompleteListAsync(string filter, int startIndex, int requestedElementCount, SortOrder sortOrder)
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc/>
    public Task<SetSessionUserResult> SetSessionUserAsync(UserToken userToken)
    {
        // The Browse provider doesn't support the user token.
        var setSessionUserResult = new SetSessionUserResult { ErrorCode = ErrorCode.None };
        return Task.FromResult(setSessionUserResult);
    }

    /// <summary>
    /// Runs the full cleanup once and suppresses finalization.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Fetches one server page for an item id (empty for the root), registers node ids, converts
    /// elements and turns a server continuation string into a numeric key. It returns a null list
    /// when the client reports failure, which callers turn into InternalError; the second value is
    /// 0 when no more pages remain.
    /// </summary>
    private async Task<(List<BrowseNode>?, ulong)> BrowseAsync(string itemId, uint maxItems, string browseContinuationPoint)
    {
        await UpdateRelationShipTypeAsync().ConfigureAwait(false);

        // A hierarchical namespace is browsed for branches only; otherwise leaves are requested as
        // well.
        var filter = relationshipType == RelationshipType.OrganizesNamespace ? BrowseFilterType.Branch : (BrowseFilterType.Branch | BrowseFilterType.Leaf);
        var result = await browseClient.BrowseAsync(itemId, browseContinuationPoint, maxItems, (int)filter).ConfigureAwait(false);
        if (result.Item1 == null)
        {
            return (null, 0);
        }

        var browseNodes = new List<BrowseNode>();
        var pseudoBranches = new List<OpcBrowseElement>();
        foreach (var element in result.Item1)
        {
            BrowseNode psiBrowseNode;
            // The element's raw flag value is read as its element type and stored with its node
            // id.
            var itemType = (BrowseElementType)element.dwFlagValue;

            // An item id keeps the node id it first received since the last reset, so browsing the
            // same branch twice returns the same ids; the counter only grows.
            if (!names.TryGetValue(element.szItemID, out var nodeId))
            {
                nodeId = id++;
                names.Add(element.szItemID, nodeId);
                nodes.Add(nodeId, Tuple.Create(element.szItemID, itemType));
            }

            // The Branch flag takes precedence: an element flagged as both branch and leaf is
            // returned as a branch.
            if (itemType.HasFlag(BrowseElementType.Branch))
            {
                psiBrowseNode = new BrowseBranch();
            }
            else
            {
                // If the full item path refers to an attribute, convert it to a psuedo branch.
                if (browseOptions.DisablePropertyAndExtensionBrowsing)
                {
                    // A held-back leaf has already received a node id above, but it is not
                    // returned to the caller.
                    pseudoBranches.Add(element);
                    continue;
                }

                psiBrowseNode = new BrowseLeaf();
            }

            psiBrowseNode.DisplayName = element.szName;
            psiBrowseNode.NodeId = nodeId;
            psiBrowseNode.RelationshipId = BrowseProvider.RelationshipId;
            psiBrowseNode.UniqueName = element.szItemID;
            browseNodes.Add(psiBrowseNode);
        }

        // Leaves held back while property browsing is disabled are stored under the browsed item
        // id, replacing any earlier list for it, so a later node-detail request for that branch
        // can list them as attributes. Calls from BrowseNextAsync pass an empty item id, so their
        // leaves are stored under the empty key and BrowseNextAsync then moves them to the branch.
        if (browseOptions.DisablePropertyAndExtensionBrowsing)
        {
            // We need to store the pseudo branches so we can populate them as attributes when processing the leaf node detail.
            browseLeafElements[itemId] = pseudoBranches;
        }

        ulong newContinuationPoint = 0;
        // A non-empty server continuation string means more items remain.
        if (!string.IsNullOrEmpty(result.Item2))
        {
            do
            {
                // Keys are drawn from 1 to int.MaxValue - 1 and redrawn when one is already in
                // use, so 0 stays free to mean no more pages.
                newContinuationPoint = (ulong)random.Next(1, int.MaxValue);
            }
            while (continuationPoints.ContainsKey(newContinuationPoint));

            continuationPoints[newContinuationPoint] = result.Item2;
            continuationItemIds[newContinuationPoint] = itemId;
        }

        return (browseNodes, newContinuationPoint);
    }

    private async Task UpdateRelationShipTypeAsync()
    {
        // The organization is queried on the first call only; afterwards the field holds one of
        // the two known types and the query is skipped.
        if (relationshipType == RelationshipType.Unknown)
        {
            var namespaceType = await browseClient.QueryOrganizationAsync().ConfigureAwait(false);
            // Any namespace type other than Hierarchical is treated as structured.
            relationshipType = namespaceType == OpcNamespaceType.Hierarchical ? RelationshipType.OrganizesNamespace : RelationshipType.StructuredNamespace;
            logger.LogInformation("BrowseProvider.UpdateRelationShipType {0}", relationshipType);
        }
    }

    /// <summary>
    /// The disposed flag makes repeated calls do nothing. The factory entry is removed even when
    /// disposing is false, but the maps and the client are released only when disposing is true.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        factory.Remove(Id);

        if (disposing)
        {
            browseLeafElements.Values.ToList().ForEach(l => l.Clear());
            browseLeafElements.Clear();
            nodes.Clear();
            continuationPoints.Clear();
            continuationItemIds.Clear();

            browseClient.Dispose();
        }

        disposed = true;
    }

    private readonly IBrowseClient browseClient;
    private readonly ILogger logger;
    private readonly UaBrowseOptions browseOptions;
    private readonly IBrowseProviderFactory factory;
    /// <summary>
    /// Item id to node id; together with nodes it forms a two-way map that is reset by each
    /// top-level browse.
    /// </summary>
    private readonly Dictionary<string, ulong> names = new ();
    /// <summary>
    /// Node id to item id and element flags, used to resolve ids in browse and node-detail
    /// requests.
    /// </summary>
    private readonly Dictionary<ulong, Tuple<string, BrowseElementType>> nodes = new ();
    /// <summary>
    /// Numeric continuation key given to callers, mapped to the server's continuation string.
    /// </summary>
    private readonly Dictionary<ulong, string> continuationPoints = new ();
    /// <summary>
    /// Numeric continuation key to the item id whose children are being paged, so later pages store
    /// their held-back leaves under the right branch.
    /// </summary>
    private readonly Dictionary<ulong, string> continuationItemIds = new ();
    /// <summary>
    /// Branch item id to the leaf elements held back from its browse results while property
    /// browsing is disabled.
    /// </summary>
    private readonly Dictionary<string, IList<OpcBrowseElement>> browseLeafElements = new ();
    private readonly Random random = new ();
    private readonly IPsiOpcConverter psiOpcConverter = new PsiOpcConverter();
    /// <summary>
    /// Stays Unknown until UpdateRelationShipTypeAsync resolves it.
    /// </summary>
    private RelationshipType relationshipType = RelationshipType.Unknown;
    /// <summary>
    /// Next node id to assign; 0 belongs to the root after a top-level browse.
    /// </summary>
    private ulong id;

    /// <summary>
    /// The only relationship id that BrowseAsync accepts.
    /// </summary>
    private const ulong RelationshipId = 1;
    private const string RootBrowseNode = "BrowseProvider";
    private bool disposed;
}
