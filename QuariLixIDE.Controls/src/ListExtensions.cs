/*
 * Lazily yields a list's items from last to first by index, without copying the list.
 */
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Controls
{
    internal static class ListExtensions
    {
        public static IEnumerable<T> ReverseList<T>(this IList<T> list)
        {
            for(int i = list.Count - 1; i >= 0; i--)
            {
                yield return list[i];
            }
        }
    }
}
