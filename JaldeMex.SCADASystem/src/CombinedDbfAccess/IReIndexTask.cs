namespace JaldeMex.SCADASystem.CombinedDbfAccess
{
    /// <summary>
    /// Details the status of an indexing request in IDbfIndexer
    /// </summary>
    internal interface IReIndexTask
    {
        /// <summary>
        /// Becomes true only after Result is set and the completion event is signalled.
        /// </summary>
        bool IsComplete { get; }

        /// <summary>
        /// If the index was completed successfully there will be children of the 
        /// ErrorCode.Success errorcode (e.g. ErrorCode.IndexerPartialIndex).
        /// </summary>
        TorlerenError Result { get; }

        string RespositoryPath { get; }

        string RepositoryName { get; }

        /// <summary>
        /// Blocks with no timeout. A task that is skipped or that fails still completes, so waiters
        /// are released.
        /// </summary>
        void WaitForCompletion();

        /// <summary>
        /// Requests a stop and then blocks until the task completes.
        /// </summary>
        void Cancel();
    }

    /// <summary>
    /// Key name and size passed to the indexer. KeySize becomes the key length of the text key.
    /// </summary>
    internal struct KeyDefinition
    {
        public string KeyName;
        public int KeySize;
    }
}
