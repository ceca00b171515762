using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// A Torleren system folder: its projects, their include trees and the tables (repositories) of
    /// every project.
    /// </summary>
    public interface ISystem : IDisposable
    {
        event EventHandler<EntityChangedEventArgs> EntityChangedEvent;

        bool IsSuspendedProjectRepositoryRefresh { get; }

        IError GetEntityDefinitions(out IReadOnlyCollection<IEntityDefinition> entityDefs);

        IError GetRepository(string entityDefinitionRef, out IRepository repository);

        IError GetRepositories(out IReadOnlyCollection<IRepository> repositories);

        IError AddRepository(IRepository repository);

        IError GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees);

        IError GetProjects(out IEntityDefinition projectEntityDefinition, out IReadOnlyCollection<IEntity> projectEntities);

        IError RemoveProject(string projectName);

        IError UnlinkProjectTree(string projectName);

        IError LinkProjectTree(string projectPath);

        IError UpdateEntities(IBulkUpdate update, bool cascadeUpdates);

        IError RegisterTransactionProcessor(ITransactionProcessor transactionProcessor);

        IError UnregisterTransactionProcessor(ITransactionProcessor transactionProcessor);

        IError IndexRepositories(string projectName);

        IError CreateQuery(string repositoryRef, out IEntityQueryable entityQuery);

        IError SuspendProjectRepositoryRefresh();

        IError ResumeProjectRepositoryRefresh();

        /// <summary>Clears the compiled flag of the projects (and, when asked, of every project including them).</summary>
        IError MarkProjectsAsUncompiled(IEnumerable<string> projects, bool forceMarkUncompiled);

        void AddDummyRecordToChangesDBF(string projectPath);

        /// <summary>Streams a table's records of the given projects; <paramref name="fields"/> null means all.</summary>
        IEnumerable<IEntity> EnumerateEntities(string repositoryRef, IEnumerable<string> projects, IEnumerable<string> fields, bool lockDbf);
    }

    /// <summary>
    /// One table across the projects of a system.
    /// </summary>
    public interface IRepository
    {
        event EventHandler<EntityChangedEventArgs> EntityChangedEvent;

        string RepositoryRef { get; set; }

        IError GetEntityCount(Expression expression, out int count);

        IError GetEntityCount(ICollection<string> projects, out int count);

        IError GetEntities(Expression expression, int startAt, int count, out IReadOnlyCollection<IEntity> entities);

        IError GetEntities(ICollection<string> projects, int startAt, int count, out IReadOnlyCollection<IEntity> entities);

        IError RefreshView(Expression expression);

        IError GetAllEntities(ICollection<string> projects, out IReadOnlyCollection<IEntity> entities);

        IError GetAllEntities(out IReadOnlyCollection<IEntity> entities);

        IError GetEntityById(string id, out IEntity entity);

        IError Import(IEnumerable<IDictionary<string, string>> entities, bool firstBatch, bool lastBatch);

        IError ImportCancel();

        IError GetOffsetFromEntityId(Expression expression, string entityId, out int offset);
    }

    /// <summary>A project and the projects it includes (children) or is included by (parents).</summary>
    public interface IProjectTree
    {
        string ProjectName { get; }

        IEntity ProjectEntity { get; }

        IList<IProjectTree> Children { get; }

        IList<IProjectTree> Parents { get; }

        IEnumerable<IProjectTree> DepthFirstTraversal();

        IEnumerable<IProjectTree> BreadthFirstTraversal();

        bool ContainsProject(Func<IEntity, string> fieldGetter, List<string> projects);
    }

    public interface IBulkUpdate
    {
        ICollection<IEntity> Updates { get; }

        ICollection<IEntity> Deletes { get; }
    }

    /// <summary>Adds and changes (an entity with a new id is an add) plus deletes, saved together.</summary>
    public class TorlerenBulkUpdate : IBulkUpdate
    {
        public ICollection<IEntity> Updates { get; set; } = new List<IEntity>();

        public ICollection<IEntity> Deletes { get; set; } = new List<IEntity>();
    }

    public enum EntityTransactionType
    {
        Add,
        Update,
        IndirectUpdate,
        Delete,
    }

    /// <summary>One saved record change, as reported to transaction processors.</summary>
    public class EntityTransaction
    {
        public EntityTransactionType Type { get; set; }

        public string EntityDefinitionRef { get; set; }

        public string ProjectName { get; set; }

        public string PrimaryKey { get; set; }

        public IDictionary<string, string> OldFields { get; set; }

        public IDictionary<string, string> NewFields { get; set; }

        public IError Error { get; set; }
    }

    /// <summary>Told of every saved batch of changes.</summary>
    public interface ITransactionProcessor
    {
        void ProcessTransaction(IEnumerable<EntityTransaction> transactions, IError error);
    }

    public enum EntityChangedEventAction
    {
        Created,
        Updated,
        Update = Updated,
        Modified,
        Deleted,
        Import,
        Reset,
        Externally_Modified,
        Query,
    }

    public class EntityChangedEventArgs : EventArgs
    {
        public EntityChangedEventArgs(EntityChangedEventAction action, string repositoryRef, string project)
        {
            this.Action = action;
            this.RepositoryRef = repositoryRef;
            this.Project = project;
        }

        public EntityChangedEventAction Action { get; }

        public string RepositoryRef { get; }

        /// <summary>The project changed, or empty when several (or none in particular) changed.</summary>
        public string Project { get; }

        /// <summary>Set when the change follows from a rename cascaded out of another table.</summary>
        public bool IsCascade { get; set; }
    }

    /// <summary>A LINQ query over one repository.</summary>
    public interface IEntityQueryable : IQueryable<IEntity>, IDisposable
    {
        IError LastExecuteError { get; }
    }

    public interface IQueryStatus
    {
        IError LastExecuteError { get; }
    }

    public static class SystemExtensions
    {
        /// <summary>The project entities; throws <see cref="SCADASystemException"/> on failure.</summary>
        public static IReadOnlyCollection<IEntity> GetProjects(this ISystem system)
        {
            ThrowOnError(system.GetProjects(out _, out IReadOnlyCollection<IEntity> projects));
            return projects;
        }

        public static IReadOnlyCollection<IEntityDefinition> GetEntityDefinitions(this ISystem system)
        {
            ThrowOnError(system.GetEntityDefinitions(out IReadOnlyCollection<IEntityDefinition> definitions));
            return definitions;
        }

        /// <summary>The definition with this reference (case-insensitive), or null.</summary>
        public static IEntityDefinition GetEntityDefinition(this ISystem system, string entityDefinitionRef)
        {
            return system.GetEntityDefinitions().FirstOrDefault(d => string.Equals(d.EntityDefinitionRef, entityDefinitionRef, StringComparison.OrdinalIgnoreCase));
        }

        public static IRepository GetRepository(this ISystem system, string entityDefinitionRef)
        {
            ThrowOnError(system.GetRepository(entityDefinitionRef, out IRepository repository));
            return repository;
        }

        /// <summary>
        /// The project and every project it includes; with <paramref name="includeLinkedProjects"/>, every
        /// project of every tree the project belongs to. Throws when the project is unknown.
        /// </summary>
        public static IReadOnlyCollection<string> GetIncludedProjects(this ISystem system, string projectName, bool includeLinkedProjects = false)
        {
            ThrowOnError(system.GetProjectTrees(out IReadOnlyCollection<IProjectTree> trees));
            IProjectTree tree = trees.FirstOrDefault(t => string.Equals(t.ProjectName, projectName, StringComparison.OrdinalIgnoreCase));
            if (tree == null)
            {
                throw new SCADASystemException(new TorlerenError(ErrorCode.ProjectNotFound) { ProjectName = projectName });
            }

            var names = new List<string>(tree.DepthFirstTraversal().Select(t => t.ProjectName));
            if (includeLinkedProjects)
            {
                var filter = new List<string> { projectName };
                foreach (var other in trees.Where(t => t.ContainsProject(e => e.GetProjectName(), filter)))
                {
                    names.AddRange(other.DepthFirstTraversal().Select(t => t.ProjectName));
                }
            }

            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void ThrowOnError(IError error)
        {
            if (error != null && error.HasError())
            {
                throw new SCADASystemException(error);
            }
        }
    }
}
