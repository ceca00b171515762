using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Writes record changes in bulk and keeps a placeholder record at the top of a project dbf.
    /// </summary>
    internal interface IDbfBulkUpdater
    {
        /// <summary>
        /// Updates individual records in bulk with the specified values.
        /// </summary>
        /// <param name="dbfBulkUpdates">
        /// A collection of row numbers, fields and values specifying where and 
        /// what to update.
        /// </param>
        /// <returns>A result indicating success or failure of the operation</returns>
        TorlerenError BulkUpdateRecords(ICollection<DbfBulkUpdate> dbfBulkUpdates);

        /// <summary>
        /// Checks if a dummy record exists in the dbf project and adds a dummy record to the top
        /// if there's not one.
        /// </summary>
        /// <param name="projectPath">Path to the project to add the dummy record to.</param>
        /// <returns>The result of the checking process -- Encloses all errors from other
        /// operations.</returns>
        TorlerenError AddDummyRecord(string projectPath);
    }
}
