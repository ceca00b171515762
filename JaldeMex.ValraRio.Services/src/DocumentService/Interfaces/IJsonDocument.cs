/*
 * A document with an object Content plus included projects, which are opened and saved by methods
 * separate from the document's own Open and Save.
 */
using JaldeMex.SCADASystem;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Services.DocumentService.Interfaces
{
    /// <summary>
    /// Represents a JSON document.
    /// </summary>
    public interface IJsonDocument : IDocument
    {
        object Content { get; }

        IEnumerable<Tuple<string, object>> IncludeProjectContents { get; }

        Task OpenIncludedProjects();

        Task<IError> SaveIncludedProjects();
    }
}
