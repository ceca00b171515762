namespace JaldeMex.SCADASystem
{
    using System.Collections.Generic;
    using System.Threading;
    using SocialExplorer.IO.FastDBF;
    using JaldeMex.Common.RequestQueue;

    /// <summary>
    /// Factory to create entries of an err log
    /// </summary>
    internal class ErrorLogEntityFactory : IEntityFactory
    {
        /// <summary>
        /// Wraps entities from the generic factory so error-log entries can expose LINKEDENTITYID.
        /// </summary>
        private readonly IEntityFactory torlerenEntityFactory; // used to create entities that do not need post-processing
        private readonly IEntityDefinition errorLogEntityDefinition;
        private readonly IRequestQueue requestQueue;
        private IReadOnlyCollection<IProjectTree> projectTrees;

        /// <summary>
        /// Initializes a new instance of the ErrorLogEntityFactory class
        /// </summary>
        /// <param name="projectRepository">project repository</param>
        /// <param name="requestQueue">request queue</param>
        /// <param name="errorLogEntityDefinition">entity definition of an err log</param>
        /// <param name="torlerenEntityFactory">torleren entity factory</param>
        public ErrorLogEntityFactory(ProjectRepository projectRepository, IRequestQueue requestQueue, IEntityDefinition errorLogEntityDefinition, IEntityFactory torlerenEntityFactory)
        {
            this.requestQueue = requestQueue;
            this.errorLogEntityDefinition = errorLogEntityDefinition;
            this.torlerenEntityFactory = torlerenEntityFactory;

            // Load project trees to have all available projects ready
            projectRepository.GetProjectTrees(out this.projectTrees);
            projectRepository.ProjectTreeChangedEvent += delegate(object sender, ProjectTreeChangedEventArgs args)
            {
                // Queue an update of the project trees to get updates about changes
                this.requestQueue.QueueRequest(() => { this.projectTrees = args.ProjectTrees; }, CancellationToken.None);
            };
        }

        /// <summary>
        /// Create an ErrorLogEntity
        /// </summary>
        /// <param name="projectName">name of project</param>
        /// <param name="record">record from database</param>
        /// <param name="fileAccess">file access</param>
        /// <returns>error log entity</returns>
        public IEntity CreateEntity(string projectName, DbfRecord record, IEntityFileAccess fileAccess)
        {
            // First use plain Torleren entity factory to create an entity entry
            var errorLogEntity = this.torlerenEntityFactory.CreateEntity(projectName, record, fileAccess);

            // Now wrap into an error log entitiy
            return new ErrorLogEntity(this.projectTrees, errorLogEntity, this.errorLogEntityDefinition);
        }

        /// <summary>
        /// Create an error entity
        /// </summary>
        /// <param name="projectName">name of project</param>
        /// <param name="error">error communicated from to upper layers</param>
        /// <returns>error entity</returns>
        public IEntity CreateErrorEntity(string projectName, IError error)
        {
            // Error entities are not wrapped and carry no linked id.
            return this.torlerenEntityFactory.CreateErrorEntity(projectName, error);
        }
    }
}
