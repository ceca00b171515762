namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System.Collections.Generic;
    using System.Data;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// An interface for much of the functionality associated with building an ALMDataAccess query.
    /// </summary>
    internal interface IDataAccessQueryBuilder
    {
        /// <summary>
        /// Gets or sets the cluster name.
        /// </summary>
        string ClusterName { get; set; }

        /// <summary>
        /// Generates a query from a filter and cluster name. Any filter properties specifically required to be
        /// resolved from other tables, such as a culture name, will be done so based on the provided
        /// localized dictionaries keyed by culture name.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="localizedDictionary">The localized dictionary.</param>
        /// <returns>A query string.</returns>
        string GenerateQuery(
            IAlarmFilter filter,
            string cluster,
            Dictionary<string, string> localizedDictionary);

        /// <summary>
        /// Same as the three-argument overload, with options such as filtering out deleted CAE
        /// records applied to the generated query.
        /// </summary>
        string GenerateQuery(
            IAlarmFilter filter, 
            string cluster, 
            Dictionary<string, string> localizedDictionary, 
            QueryOptions options);

        /// <summary>
        /// Generates a query from a filter and cluster name. Any filter properties specifically required to be
        /// resolved from other tables, such as a culture name, will be done so based on the provided
        /// localized dictionaries keyed by culture name.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="cluster">The cluster.</param>
        /// <param name="localizedDictionary">The localized dictionary.</param>
        /// <returns>A query string.</returns>
        string GenerateQuery(
            IAlarmFilter filter, 
            string cluster, 
            Dictionary<string, string> localizedDictionary, 
            string[] extraConstraints);

        /// <summary>
        /// Combines both the options and the extra constraints in a single call.
        /// </summary>
        string GenerateQuery(
            IAlarmFilter filter, 
            string cluster, 
            Dictionary<string, string> localizedDictionary, 
            QueryOptions options, 
            string[] extraConstraints);

        /// <summary>
        /// Formats the table based on query builder type.
        /// </summary>
        /// <param name="table">The table.</param>
        void FormatTable(DataTable table);
    }
}
