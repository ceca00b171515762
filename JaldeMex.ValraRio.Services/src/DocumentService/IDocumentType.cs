/*
 * Each document type supplies a factory, its mode names and a default mode, and
 * RepositoryEntityDocumentType returns no modes and a null default.
 */
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Describes a type of document.
    /// </summary>
    public interface IDocumentType
    {
        IDocumentFactory Factory { get; }

        IEnumerable<string> SupportedModes { get; }

        string DefaultMode { get; }

        object GetContextFromParameters(IDictionary<string, string> parameters);
    }
}
