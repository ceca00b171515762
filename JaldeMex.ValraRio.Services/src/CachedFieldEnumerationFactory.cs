/*
 * Hands out one cached field enumeration per foreign link reference. Each one is created on first
 * request and kept in a concurrent dictionary for the factory's lifetime, so fields that share a
 * link share one instance.
 */
using System.Collections.Concurrent;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.ValraRio.Services.Annotations;
using JaldeMex.ValraRio.Services.Entities;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    internal class CachedFieldEnumerationFactory : ICachedFieldEnumerationFactory
    {
        private readonly IProjectManager projectManager;
        private readonly ISystem system;
        private readonly ConcurrentDictionary<string, ICachedFieldEnumeration> caches = new ConcurrentDictionary<string, ICachedFieldEnumeration>();

        public CachedFieldEnumerationFactory(ISystem system, IProjectManager projectManager)
        {
            ThrowHelper.ThrowIfArgumentNull(system, nameof(system));
            ThrowHelper.ThrowIfArgumentNull(projectManager, nameof(projectManager));
            this.system = system;
            this.projectManager = projectManager;
        }

        public bool TryGetCachedFieldEnumeration(IFieldDefinition fieldDefinition, out ICachedFieldEnumeration cachedFieldEnumeration)
        {
            // A field without a foreign link reference gets no enumeration: the method returns
            // false with a null result.
            if (!fieldDefinition.TryGetForeignLinkRef(out var foreignLink))
            {
                cachedFieldEnumeration = null;
                return false;
            }

            if (!caches.TryGetValue(foreignLink, out cachedFieldEnumeration))
            {
                var fieldEnum = new CachedFieldEnumeration(this.system, this.projectManager, fieldDefinition);
                cachedFieldEnumeration = caches.GetOrAdd(foreignLink, fieldEnum);

                // When two threads miss the cache at the same time, both build an instance, but
                // GetOrAdd stores only one. The instance that lost is disposed, and every caller
                // gets the stored one.
                if (!ReferenceEquals(fieldEnum, cachedFieldEnumeration))
                {
                    fieldEnum.Dispose();
                }
            }

            return true;
        }
    }
}
