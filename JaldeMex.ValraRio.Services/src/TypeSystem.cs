/*
 * Finds the element type of a sequence type for the query provider's non-generic CreateQuery.
 * FindIEnumerable looks for an IEnumerable<T> the type implements, in this order: array, its own
 * generic arguments, its interfaces, then its base classes.
 */
namespace JaldeMex.ValraRio.Services
{
    using System;
    using System.Linq;

    internal static class TypeSystem
    {
        /// <summary>
        /// Returns seqType itself when no IEnumerable&lt;T&gt; is found, so int gives int and
        /// string gives string.
        /// </summary>
        public static Type GetElementType(Type seqType)
        {
            var ienum = FindIEnumerable(seqType);
            if (ienum == null)
            {
                return seqType;
            }

            // For List<int>, FindIEnumerable gives IEnumerable<int>, so this returns int.
            return ienum.GetGenericArguments()[0];
        }

        private static Type FindIEnumerable(Type seqType)
        {
            while (true)
            {
                // string is treated as a single value rather than a sequence of char.
                if (seqType == null || seqType == typeof(string))
                {
                    return null;
                }

                if (seqType.IsArray)
                {
                    return typeof(System.Collections.Generic.IEnumerable<>).MakeGenericType(seqType.GetElementType());
                }

                if (seqType.IsGenericType)
                {
                    var seqCapture = seqType;
                    // Each generic argument is tried as IEnumerable<arg>; for Dictionary<K,V>
                    // neither IEnumerable<K> nor IEnumerable<V> fits, so the interface search
                    // below finds IEnumerable<KeyValuePair<K,V>>.
                    foreach (var arg in seqType.GetGenericArguments().Select(arg => typeof(System.Collections.Generic.IEnumerable<>).MakeGenericType(arg))
                             .Where(ienum => ienum.IsAssignableFrom(seqCapture)))
                    {
                       return arg;
                    }
                }

                var ifaces = seqType.GetInterfaces();
                if (ifaces.Length > 0)
                {
                    foreach (var iface in ifaces.Select(FindIEnumerable).Where(ienum => ienum != null))
                    {
                       return iface;
                    }
                }

                // Moves up to the base class and tries again, stopping at object.
                if (seqType.BaseType != null && seqType.BaseType != typeof(object))
                {
                    seqType = seqType.BaseType;
                    continue;
                }

                break;
            }

            return null;
        }
    }
}
