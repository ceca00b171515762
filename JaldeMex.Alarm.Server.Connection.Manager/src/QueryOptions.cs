namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Options applied when generating a query.
    /// </summary>
    internal struct QueryOptions
    {
        /// <summary>
        /// Whether deleted CAE records are filtered out.
        /// </summary>
        public bool FilterDeletedCAERecords;
    }
}
