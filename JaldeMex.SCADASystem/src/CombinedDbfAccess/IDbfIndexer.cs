using System;
using System.Collections.Generic;

namespace JaldeMex.SCADASystem.CombinedDbfAccess
{
    /// <summary>
    /// Builds, extends and checks ndx key files that sit beside a dbf. Whether an index is current
    /// is judged by write times stored in a matching xml file.
    /// </summary>
    internal interface IDbfIndexer
    {
        /// <summary>
        /// Completely (re)indexes a dbf file based upon the supplied column definition.
        /// </summary>
        /// <param name="keys">Ordered enumerable of strings based upon the or =</param>
        /// <param name="key">The key (field) to index."/></param>
        /// <param name="repositoryPath">The repository to which the index will be written.</param>
        /// <param name="repositoryName">The internal name of the repostiory to which the index will be written.</param>
        /// <returns>An interface for monitoring the results of the task. Unless completely caceled
        /// the task will set the IsComplete property upon finishing and all indexing information 
        /// should have been updated in the repository named in the input parameters.If the task
        /// erros out the ReIndexTask.Result will contain an error.</returns>
        IReIndexTask IndexDbf(
            IEnumerable<Tuple<string, int>> keys,
            KeyDefinition key,
            string repositoryPath,
            string repositoryName);

        /// <summary>
        /// Adds index keys (rows) to an existing dbf file based upon the supplied column definition.
        /// </summary>
        /// <param name="newKeys">Enumerable of tuples where the first member of the tuple
        /// is the value to index and the second is the row number in the original file.</param>
        /// <param name="key">The key (field) to index."/></param>
        /// <param name="repositoryPath">The repository to which the index will be written.</param>
        /// <param name="repositoryName">
        /// The internal name of the repository to which the index will be written.
        /// </param>
        /// <returns>An interface for monitoring the results of the task.</returns>
        IError AddIndexKeys(
            IEnumerable<Tuple<string, int>> newKeys,
            KeyDefinition key,
            string repositoryPath,
            string repositoryName);

        /// <summary>
        /// Determines if the existing dbf and repository are current.
        /// </summary>
        /// <param name="repositoryPath">The path where the repository was found.</param>
        /// <param name="repositoryName">The name of the repository.</param>
        /// <returns>True if the index reflects the current state of the dbf.</returns>
        bool IndexIsCurrent(string repositoryPath, string repositoryName);
    }
}
