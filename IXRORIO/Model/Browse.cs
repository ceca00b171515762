/*
 * Holds the data types of browse requests and results: relationships, the branch and leaf nodes of
 * a namespace tree, entities with their attributes and properties, and filters. Each result type
 * inherits its ErrorCode from BrowseResultBase. The browse and browse-next results also carry a
 * list of nodes and a continuation point. Several result types add nothing beyond the error code.
 */
namespace IXRORIO.Model
{
    using System;
    using System.Collections.Generic;

    public enum RelationshipType
    {
        Unknown,
        OrganizesNamespace,
        StructuredNamespace
    }

    public enum Direction
    {
        Forward,
        Inverse
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public sealed class Relationship
    {
        public ulong Id { get; set; }

        public string Name { get; set; }

        public string NamespaceIdentifier { get; set; }

        public RelationshipType Type { get; set; }
    }

    public abstract class BrowseNode
    {
        public ulong NodeId { get; set; }

        public ulong RelationshipId { get; set; }

        public string DisplayName { get; set; }

        public string UniqueName { get; set; }

        /// <summary>
        /// Gives the concrete kind, the node id and the unique name, e.g. "BrowseLeaf 42
        /// Tank1.Level". A null UniqueName leaves the string ending in a space.
        /// </summary>
        public override string ToString() => GetType().Name + " " + NodeId + " " + UniqueName;
    }

    /// <summary>
    /// BrowseBranch and BrowseLeaf add no members, so only the runtime type tells a branch from a
    /// leaf, and ToString shows that type.
    /// </summary>
    public sealed class BrowseBranch : BrowseNode
    {
    }

    public sealed class BrowseLeaf : BrowseNode
    {
    }

    public sealed class BrowseProperty
    {
        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public IValue Value { get; set; }
    }

    public sealed class BrowseAttribute
    {
        public string Name { get; set; }

        public string UniqueName { get; set; }

        public TypeCode Type { get; set; }

        public bool IsArray { get; set; }

        /// <summary>
        /// The list is created with the attribute and has no setter. Callers fill it through
        /// AddProperty or through the list itself, and cannot replace it.
        /// </summary>
        public IList<BrowseProperty> Properties { get; } = new List<BrowseProperty>();

        public void AddProperty(BrowseProperty property)
        {
            Properties.Add(property);
        }
    }

    public sealed class BrowseEntity
    {
        public ulong NodeId { get; set; }

        public string UniqueName { get; set; }

        public IList<BrowseAttribute> Attributes { get; } = new List<BrowseAttribute>();
    }

    public sealed class BrowseFilter
    {
        public IList<string> Elements { get; } = new List<string>();
    }

    public class BrowseResultBase
    {
        public ErrorCode ErrorCode { get; set; }
    }

    public sealed class GetRelationshipsResult : BrowseResultBase
    {
        public IList<Relationship> Relationships { get; } = new List<Relationship>();
    }

    /// <summary>
    /// BrowseResult and BrowseNextResult have identical members and differ only as types.
    /// </summary>
    public sealed class BrowseResult : BrowseResultBase
    {
        public IList<BrowseNode> Nodes { get; } = new List<BrowseNode>();

        public ulong ContinuationPoint { get; set; }
    }

    public sealed class BrowseNextResult : BrowseResultBase
    {
        public IList<BrowseNode> Nodes { get; } = new List<BrowseNode>();

        public ulong ContinuationPoint { get; set; }
    }

    public sealed class GetNodeDetailResult : BrowseResultBase
    {
        public IList<BrowseEntity> Entities { get; } = new List<BrowseEntity>();
    }

    public sealed class AddBrowseFilterResult : BrowseResultBase
    {
    }

    public sealed class DeleteBrowseFilterResult : BrowseResultBase
    {
    }

    public sealed class GetBrowseFiltersResult : BrowseResultBase
    {
    }

    public sealed class SelectBrowseFilterResult : BrowseResultBase
    {
    }

    public sealed class GetAttributeDetailResult : BrowseResultBase
    {
    }

    public sealed class GetAutoCompleteListResult : BrowseResultBase
    {
    }
}
