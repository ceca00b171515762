using SocialExplorer.IO.FastDBF;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Turns dbf rows or errors into entities tagged with their project.
    /// </summary>
    internal interface IEntityFactory
    {
        /// <summary>
        /// Creates an IEntity which represents a row in a dbf.
        /// Ties in the DbfRecord, the EntityDefinition and the file access

        /// </summary>
        /// <param name="projectName">The name of the project.</param>
        /// <param name="record">The record in the dbf.</param>
        /// <param name="fileAccess">Any file extensions existing for this entity</param>
        /// <returns></returns>
        IEntity CreateEntity(string projectName, DbfRecord record, IEntityFileAccess fileAccess);

        /// <summary>
        /// Creates an ErrorEntity which represents an error only.
        /// </summary>
        /// <param name="projectName">The name of the project.</param>
        /// <param name="error">The error to convey.</param>
        /// <returns></returns>
        IEntity CreateErrorEntity(string projectName, IError error);
    }
}
