/*
 * Small helpers over the framework's collection and service-lookup interfaces: a typed lookup that
 * casts the untyped result, a lazy filter that drops every item equal to one value, and loops that
 * add or remove each item of a sequence one at a time.
 */
namespace JaldeMex.Graphics.Editor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal static class ServiceProviderExtensions
    {
        /// <summary>The service registered for <typeparamref name="T"/>.</summary>
        public static T GetService<T>(this IServiceProvider serviceProvider)
        {
            // An unregistered service yields null, and the cast then throws when T is a value
            // type.
            return (T)serviceProvider.GetService(typeof(T));
        }

        /// <summary>The elements except those equal to <paramref name="element"/>.</summary>
        public static IEnumerable<T> Exclude<T>(this IEnumerable<T> source, T element)
        {
            // The filter is lazy and uses the default comparer, so passing null drops every null
            // item.
            return source.Where(e => !EqualityComparer<T>.Default.Equals(e, element));
        }

        public static void AddRange<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            foreach (T element in source)
            {
                target.Add(element);
            }
        }

        public static void RemoveRange<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            foreach (T element in source)
            {
                // Each item removes at most one matching entry, and items the target lacks are
                // passed over without error.
                target.Remove(element);
            }
        }
    }
}
