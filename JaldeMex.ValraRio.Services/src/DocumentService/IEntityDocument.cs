/*
 * A document whose Contents are queryable dynamic objects, with change tracking through
 * ModifiedEntities and field value lists through EnumerationProvider.
 */
using JaldeMex.SCADASystem;
using System.Dynamic;
using System.Linq;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Represents a document of entities.
    /// </summary>
    public interface IEntityDocument : IDocument
    {
        string MainProjectName { get; }

        IQueryable<DynamicObject> Contents { get; }

        /// <summary>
        /// Holds the added, modified and deleted IClientEntity items.
        /// </summary>
        IModifiedEntities ModifiedEntities { get; }

        IRepository Repository { get; }

        IEnumerationProvider EnumerationProvider { get; }

        bool CanAddRows { get; }

        IClientEntity CreateDefaultEntity();
    }
}
