/*
 * The factory looks up a cached enumeration for a field definition using a Try pattern. LoadAsync
 * is the asynchronous step, and GetEnumeration is the synchronous read of its strings.
 */
using JaldeMex.SCADASystem;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Services
{
    public interface ICachedFieldEnumeration
    {
        string ForeignLinkRef { get; }

        Task LoadAsync();
        IList<string> GetEnumeration();
    }

    public interface ICachedFieldEnumerationFactory
    {
        bool TryGetCachedFieldEnumeration(IFieldDefinition fieldDefinition, out ICachedFieldEnumeration cachedFieldEnumeration);
    }
}
