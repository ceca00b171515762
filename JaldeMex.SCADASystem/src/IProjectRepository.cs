namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// An IProjectRepository is responsible for allowing access to the project's dbfs.
    /// </summary>
    internal interface IProjectRepository : IRepository
    {
        /// <summary>
        /// IsSuspended returns true if the repository has been suspended from refreshing.
        /// </summary>
        bool IsSuspended { get; }

        /// <summary>
        /// SuspendRefresh suspends updating the indexes in the projects.
        /// </summary>
        /// <returns>TorlerenError structure, the ErrorCode variable will be set to ErrorCode.Success if there are no
        /// errors.</returns>
        TorlerenError SuspendRefresh();

        /// <summary>
        /// ResumeRefresh re-enabled updating the indexes in the projects.
        /// </summary>
        /// <returns>TorlerenError structure, the ErrorCode variable will be set to ErrorCode.Success if there are no
        /// errors.</returns>
        TorlerenError ResumeRefresh();
    }
}
