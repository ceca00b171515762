using System.Collections.Generic;

namespace JaldeMex.ValraRio.Asb.Web.CommonV1
{
    /// <summary>One page of results with the links to the next and previous pages.</summary>
    public class PagedCollection<T>
    {
        public PagedCollection(IList<T> results, int offset, int limit, string next, string previous)
        {
            this.Results = results;
            this.Offset = offset;
            this.Limit = limit;
            this.Next = next;
            this.Previous = previous;
        }

        public IList<T> Results { get; }

        public int Offset { get; }

        public int Limit { get; }

        public string Next { get; }

        public string Previous { get; }
    }

    /// <summary>A node of a browse tree; Entity is the object the node stands for.</summary>
    public class Node
    {
        public ulong Id { get; set; }

        public string Name { get; set; }

        public string EntityType { get; set; }

        public object Entity { get; set; }

        public List<Node> Children { get; set; } = new List<Node>();
    }

    /// <summary>A named browse tree.</summary>
    public class Hierarchy
    {
        public string Name { get; set; }

        public Node RootNode { get; set; }
    }

    /// <summary>An entity type a provider serves.</summary>
    public class EntityDefinition
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
