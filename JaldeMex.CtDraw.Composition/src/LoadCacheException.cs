/*
 * Defines the exception for a failed cache load, which carries, besides the message and inner
 * exception, the guid and name of the cache concerned; the constructor sets both, and they cannot
 * be changed afterwards.
 */
namespace JaldeMex.CtDraw.Composition
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.Usage", "CA2237", Justification = "No serialization needed")]
    public class LoadCacheException : Exception
    {
        public LoadCacheException(string message, Exception innerException, Guid cacheId, string cacheName)
            : base(message, innerException)
        {
            this.CacheId = cacheId;
            this.CacheName = cacheName;
        }

        /// <summary>
        /// Gets the cache identity guid
        /// </summary>
        public Guid CacheId { get; private set; }

        /// <summary>
        /// Gets the cache name
        /// </summary>
        public string CacheName { get; private set; }
    }
}
