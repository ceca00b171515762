/*
 * Serves field enumerations by first looking for a cached enumeration that matches the field's
 * foreign link reference, and falling back to the wrapped provider when there is none. LoadAsync
 * starts the provider's load and every cache's load together. The returned task completes when all
 * of them finish, and it faults if any of them faults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Answers linked fields from the shared cached enumerations where one exists for the field's link, and every
    /// other field from the provider.
    /// </summary>
    internal sealed class EnumerationProxy : IEnumerationProvider
    {
        private readonly IEnumerationProvider provider;
        private readonly IReadOnlyCollection<ICachedFieldEnumeration> cachedFieldEnumerations;

        public EnumerationProxy(IEnumerationProvider provider, IReadOnlyCollection<ICachedFieldEnumeration> cachedFieldEnumerations)
        {
            this.provider = provider;
            this.cachedFieldEnumerations = cachedFieldEnumerations;
        }

        public Task LoadAsync()
        {
            return Task.WhenAll(new[] { this.provider.LoadAsync() }.Concat(this.cachedFieldEnumerations.Select(c => c.LoadAsync())));
        }

        public IList<string> GetFieldEnumeration(IFieldDefinition fieldDefinition, IEntity parentEntity)
        {
            // Fields without a foreign link skip the cache lookup. When several caches match one
            // link, the first in collection order wins.
            var cached = fieldDefinition.TryGetForeignLinkRef(out var foreignLinkRef)
                ? this.cachedFieldEnumerations.FirstOrDefault(c => c.ForeignLinkRef == foreignLinkRef)
                : null;
            return cached != null ? cached.GetEnumeration() : this.provider.GetFieldEnumeration(fieldDefinition, parentEntity);
        }
    }
}
