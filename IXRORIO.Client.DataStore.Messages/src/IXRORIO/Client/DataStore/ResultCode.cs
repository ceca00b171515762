namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Outcome of a data store operation, as the service or the client transport reports it.
    /// </summary>
    public enum ResultCode
    {
        Success = 0,
        Failure = 1,
        ErrorNotFound = 2,
        ErrorAccessDenied = 3,
        ErrorIntegrityReadingStoreContent = 4,

        /// <summary>
        /// The service refused the connection itself (the pipe's access list).
        /// </summary>
        BrokerError = 5
    }
}
