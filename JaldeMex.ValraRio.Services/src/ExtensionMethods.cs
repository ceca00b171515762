/*
 * Standalone helpers grouped in one static class: null-tolerant event raising, typed service
 * lookup on an App, readable exception messages, and small sequence and collection operations. The
 * helpers share no state and none depends on another being called first. The message helpers
 * flatten aggregate exceptions and render HTTP response failures as a reason phrase with a status
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ArchestrA.Visualization.Client.Application.View;

using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Services
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Does nothing when the event has no subscribers.
        /// </summary>
        public static void Raise(this EventHandler eventHandler, object sender, EventArgs args)
        {
            var handler = eventHandler;
            if (handler != null)
            {
                handler(sender, args);
            }
        }

        /// <summary>
        /// Handlers receive null as the event arguments, not EventArgs.Empty.
        /// </summary>
        public static void Raise(this EventHandler eventHandler, object sender)
        {
            Raise(eventHandler, sender, null);
        }

        /// <summary>
        /// Returns null both when no service is registered and when the registered object is not a
        /// T.
        /// </summary>
        public static T Get<T>(this App app)
            where T : class
        {
            return app.GetService(typeof(T)) as T;
        }

        /// <summary>
        /// Filters by runtime type, so instances of types that derive from or implement T are
        /// included.
        /// </summary>
        public static IEnumerable<T> GetServices<T>(this App app)
            where T : class
        {
            return app.ServiceInstances.OfType<T>();
        }

        public static void Raise<T>(this EventHandler<T> eventHandler, object sender, T args)
        {
            var handler = eventHandler;
            if (handler != null)
            {
                handler(sender, args);
            }
        }

        /// <summary>
        /// Pairs elements by position and stops at the shorter sequence: [1,2,3] with [a,b] gives
        /// (1,a) and (2,b). Null arguments are checked when the method is called, not when the
        /// result is enumerated.
        /// </summary>
        public static IEnumerable<Tuple<TFirst, TSecond>> Zip<TFirst, TSecond>(this IEnumerable<TFirst> first, IEnumerable<TSecond> second)
        {
            ThrowHelper.ThrowIfArgumentNull(first, "first");
            ThrowHelper.ThrowIfArgumentNull(second, "second");

            return first.Zip(second, (x, y) => Tuple.Create(x, y));
        }

        /// <summary>
        /// Starts with the top-level message. An AggregateException adds one line per flattened
        /// inner exception, each formatted recursively; any other exception adds only its direct
        /// inner exception's message, not deeper ones.
        /// </summary>
        public static string GetDisplayMessage(this Exception ex)
        {
            string message = ex.GetMessage();
            var aggregateException = ex as AggregateException;
            if (aggregateException != null)
            {
                aggregateException = aggregateException.Flatten();
                message += System.Environment.NewLine + string.Join(System.Environment.NewLine, aggregateException.InnerExceptions.Select(exception => exception.GetDisplayMessage()));
            }
            else if (ex.InnerException != null)
            {
                message += System.Environment.NewLine + ex.InnerException.GetMessage();
            }
            return message;
        }

        /// <summary>
        /// An HTTP response exception becomes its reason phrase plus the numeric status, for
        /// example Not Found (404); other exceptions use Message.
        /// </summary>
        private static string GetMessage(this Exception ex)
        {
            var responseException = ex as System.Web.Http.HttpResponseException;
            if (responseException != null)
            {
                return responseException.Response.ReasonPhrase + string.Format(" ({0})", (int)responseException.Response.StatusCode);
            }
            else
            {
                return ex.Message;
            }
        }
        
        /// <summary>
        /// Keeps the first element for each key. The key set is created for each enumeration, so
        /// enumerating the result again yields the same elements.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }

        /// <summary>
        /// Empty body; calling it lets a caller explicitly discard a task it does not await.
        /// </summary>
        public static void Ignore(this Task task)
        {
        }

        /// <summary>
        /// Empty body; calling it lets a caller explicitly discard a dispatcher operation it does
        /// not wait on.
        /// </summary>
        public static void Ignore(this DispatcherOperation dispatcherOperation)
        {
        }

        /// <summary>
        /// Adds the elements in source order; duplicates follow the target collection's own Add
        /// rules.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            ThrowHelper.ThrowIfArgumentNull(target, "target");
            ThrowHelper.ThrowIfArgumentNull(source, "source");

            foreach (T element in source)
            {
                target.Add(element);
            }
        }

        /// <summary>
        /// Removes one matching occurrence per source element; elements missing from the target are
        /// skipped, as ICollection Remove returns false for them.
        /// </summary>
        public static void RemoveRange<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            ThrowHelper.ThrowIfArgumentNull(target, "target");
            ThrowHelper.ThrowIfArgumentNull(source, "source");

            foreach (T element in source)
            {
                target.Remove(element);
            }
        }

        /// <summary>
        /// An ObservableCollection uses its own Move, which raises a single move notification.
        /// Other lists remove the item first, so newIndex refers to the shortened list: moving 0 to
        /// 2 in [a,b,c] gives [b,c,a].
        /// </summary>
        public static void Move<T>(this IList<T> source, int oldIndex, int newIndex)
        {
            ThrowHelper.ThrowIfArgumentNull(source, "source");
            if (source is System.Collections.ObjectModel.ObservableCollection<T> observableCollection)
            {
                observableCollection.Move(oldIndex, newIndex);
                return;
            }

            T item = source[oldIndex];
            source.RemoveAt(oldIndex);

            source.Insert(newIndex, item);
        }

        public static IEnumerable<TSource> Exclude<TSource>(this IEnumerable<TSource> source, TSource element)
            where TSource : class
        {
            return source.Exclude(element, EqualityComparer<TSource>.Default);
        }

        /// <summary>
        /// Lazily drops every element the comparer finds equal to element, not just the first
        /// match.
        /// </summary>
        public static IEnumerable<TSource> Exclude<TSource>(this IEnumerable<TSource> source, TSource element, IEqualityComparer<TSource> comparer)
            where TSource : class
        {
            ThrowHelper.ThrowIfArgumentNull(source, "source");

            return source.Where(i => !comparer.Equals(i, element));
        }

        public static bool AllEqual<TSource>(this IEnumerable<TSource> source)
        {
            return source.AllEqual(EqualityComparer<TSource>.Default);
        }

        /// <summary>
        /// An empty or single-element sequence counts as all equal; every later element is compared
        /// with the first, and the first mismatch stops the loop.
        /// </summary>
        public static bool AllEqual<TSource>(this IEnumerable<TSource> source, IEqualityComparer<TSource> comparer)
        {
            ThrowHelper.ThrowIfArgumentNull(source, "source");
            ThrowHelper.ThrowIfArgumentNull(comparer, "comparer");

            using (IEnumerator<TSource> iterator = source.GetEnumerator())
            {
                if (!iterator.MoveNext())
                {
                    // If original list is empty, there's no need to continue checking.
                    return true;
                }

                TSource first = iterator.Current;
                while (iterator.MoveNext())
                {
                    if (!comparer.Equals(iterator.Current, first))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
