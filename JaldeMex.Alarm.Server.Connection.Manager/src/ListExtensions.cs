/*
 * Extends List so one list can be appended onto another in place; the first list is returned for
 * chaining.
 */
using System.Collections.Generic;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    static public class ListExtensions
    {
        static public List<T> CheckedAddRange<T>(this List<T> lhs, List<T> rhs)
        {
            // If either list is null, nothing is added and lhs is returned unchanged.
            if (lhs != null && rhs != null)
            {
                lhs.AddRange(rhs);
            }
            return lhs;
        }
    }
}
