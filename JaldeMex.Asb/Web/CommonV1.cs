/*
 * Holds one page of a listing: its items, plus the offset, the limit and the next and previous
 * links that come with the page.
 */
using System.Collections.Generic;

namespace JaldeMex.Asb.Web.CommonV1.Model
{
    /// <summary>One page of results with the links to the next and previous pages.</summary>
    public class PagedCollection<T>
    {
        public PagedCollection()
        {
            // Starts with an empty list, so a page made with this constructor reads as empty, not
            // null, until Results is set.
            this.Results = new List<T>();
        }

        public PagedCollection(IList<T> results, int offset, int limit, string next, string previous)
        {
            this.Results = results;
            this.Offset = offset;
            this.Limit = limit;
            this.Next = next;
            this.Previous = previous;
        }

        public IList<T> Results { get; set; }

        public int Offset { get; set; }

        public int Limit { get; set; }

        public string Next { get; set; }

        public string Previous { get; set; }
    }
}
