namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System.Collections.Generic;
    using System.Data;
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// Query manager abstraction.
    /// </summary>
    public interface IQueryManager : IReleasable
    {
        /// <summary>
        /// Asynchronously set the SystemXMLPath value.
        /// </summary>
        /// <param name="systemXmlPath">The SystemXML path.</param>
        /// <returns>An asynchronous task.</returns>
        ITask SetSystemXmlPath(string systemXmlPath);
        
        /// <summary>
        /// Asynchronously set the user credentials.
        /// </summary>
        /// <param name="credential">The user credentials.</param>
        /// <returns>An asynchronous task.</returns>
        ITask SetCredential(IDBCredential credential);

        /// <summary>
        /// Asynchronously set the localeId.
        /// </summary>
        /// <param name="localeId">The localeId.</param>
        /// <returns>An asynchronous task.</returns>
        ITask SetLocaleId(int localeId);

        /// <summary>
        /// Asynchronously attempt to execute a collection of queries in the alarms database.
        /// </summary>
        /// <param name="queries">The collection of queries and their result tables.</param>
        /// <returns>An asynchronous task.</returns>
        ITask<bool> ExecuteQueries(IEnumerable<System.Tuple<string, DataTable>> queries);
    }
}
