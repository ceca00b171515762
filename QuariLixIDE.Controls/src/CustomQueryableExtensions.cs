/*
 * Applies filter descriptors to a query one at a time, with one Where call per descriptor, so each
 * narrows the previous result; an empty list leaves the source unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Data;

namespace JaldeMex.ValraRio.Controls
{
    internal static class CustomQueryableExtensions
    {
        public static IQueryable SplitWhere(this IQueryable source, IEnumerable<IFilterDescriptor> descriptors)
        {
            IQueryable result = source;
            foreach (var d in descriptors)
            {
                result = result.Where(new[] { d });
            }
            return result;
        }
    }
}
