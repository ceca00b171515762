namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.FrmModel.Model;

    /// <summary>
    /// Repository for functions.
    /// </summary>
    internal class FunctionListRepository : IRepository
    {
        /// <summary>
        /// Column read from the DBF and also the only field exposed on each entity.
        /// </summary>
        private const String NameField = "NAME";
        /// <summary>
        /// Names starting with this prefix are treated as internal and never listed.
        /// </summary>
        private const String InternalFunctionPrefix = "_";
        private readonly String func0DbfPath;
        private readonly IDbfDataAccessFactory dataAccessFactory;
        /// <summary>
        /// Loaded once on first access and then reused for the life of the repository; later
        /// changes to the file are not seen.
        /// </summary>
        private readonly Lazy<List<IEntity>> entities;

        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionListRepository"/> class.
        /// </summary>
        /// <param name="func0DbfPath">The path to the FUNC0.DBF file contains the array
        /// argument names for each function.</param>
        /// <param name="dataAccessFactory">The DBF Data Access Factory.</param>
        public FunctionListRepository(String func0DbfPath, IDbfDataAccessFactory dataAccessFactory)
        {
            // Check arguements.
            ThrowHelper.ThrowIfArgumentNull(func0DbfPath, nameof(func0DbfPath));
            // Both arguments are required; failure here stops construction before any file is
            // touched.
            ThrowHelper.ThrowIfArgumentNull(dataAccessFactory, nameof(dataAccessFactory));

            // Initialize properties.
            this.func0DbfPath = func0DbfPath;
            this.dataAccessFactory = dataAccessFactory;
            // ExecutionAndPublication lets only one thread run LoadEntities; the others wait and
            // share the same list.
            this.entities = new Lazy<List<IEntity>>(this.LoadEntities, LazyThreadSafetyMode.ExecutionAndPublication);

            // Repository definition ref is the same as its EndPoint.
            this.RepositoryRef = "FUNCTIONLIST";
        }

        /// <summary>
        /// Event raised when a entity value has changed.
        /// </summary>
        public event EventHandler<EntityChangedEventArgs> EntityChangedEvent
        {
            // Handlers are discarded, so subscribers are never called and removing is a no-op.
            add
            {
                // We do not need this event so do nothing.
            }

            remove
            {
                // We do not need this event so do nothing.
            }
        }

        /// <summary>
        /// Gets or sets the reference name for the this repository that matches the database name.
        /// </summary>
        public String RepositoryRef { get; set; }

        /// <summary>
        /// Gets the number of entities.
        /// </summary>
        /// <param name="expression">The LINQ expression to use.</param>
        /// <param name="count">The number of entities.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        public IError GetEntityCount(Expression expression, out Int32 count)
        {
            // Only a Predicate<IEntity> expression is accepted; any other expression type throws
            // ArgumentException.
            var predicate = expression as Expression<Predicate<IEntity>>;
            ThrowHelper.ThrowArgumentException(predicate == null, nameof(expression), "expression is not a predicate of IEntity");
            // Counts over the cached list, so the result never reflects file changes after the
            // first load.
            count = predicate.FilterEntities(this.entities.Value).Count();
            return new TorlerenError();
        }

        /// <summary>
        /// Gets entities from this repository.
        /// </summary>
        /// <param name="expression">The LINQ expression to use.</param>
        /// <param name="startAt">Position in the result set to start from.</param>
        /// <param name="count">Number of entities to return.</param>
        /// <param name="entities">Returns entities.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        [SuppressMessage("Design", "CA1062:Check parameters for null on exported methods", Justification = "Error due to use of in and out parameters - https://github.com/microsoft/vs-threading/issues/848")]
        public IError GetEntities(Expression expression, Int32 startAt, Int32 count, out IReadOnlyCollection<IEntity> entities)
        {
            var predicate = expression as Expression<Predicate<IEntity>>;
            ThrowHelper.ThrowArgumentException(predicate == null, nameof(expression), "expression is not a predicate of IEntity");
            // Paging is applied after filtering: startAt 10 and count 5 give the 11th to 15th
            // matches, fewer if the list is shorter.
            entities = predicate.FilterEntities(this.entities.Value).Skip(startAt).Take(count).ToList();
            return new TorlerenError();
        }

        /// <summary>
        /// Gets all entities from this repository.
        /// </summary>
        /// <param name="entities">Returns a collection of items.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        [SuppressMessage("Design", "CA1062:Check parameters for null on exported methods", Justification = "Error due to use of in and out parameters - https://github.com/microsoft/vs-threading/issues/848")]
        public IError GetAllEntities(out IReadOnlyCollection<IEntity> entities)
        {
            // A copy is returned so callers cannot alter the cached list.
            entities = this.entities.Value.ToList();
            return new TorlerenError();
        }

        /// <summary>
        /// Gets the number of entities.
        /// </summary>
        /// <param name="projects">Collection of project names to use.</param>
        /// <param name="count">The number of entities.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        public IError GetEntityCount(ICollection<String> projects, out Int32 count)
        {
            // Project-based queries are unsupported here; count is set only because out parameters
            // must be assigned.
            count = 0;
            return new TorlerenError(ErrorCode.NotSupported);
        }

        /// <summary>
        /// Gets entities from this repository.
        /// </summary>
        /// <param name="projects">Collection of project names to use.</param>
        /// <param name="startAt">Position in the result set to start from.</param>
        /// <param name="count">Number of entities to return.</param>
        /// <param name="entities">Returns entities.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        [SuppressMessage("Design", "CA1062:Check parameters for null on exported methods", Justification = "Error due to use of in and out parameters - https://github.com/microsoft/vs-threading/issues/848")]
        public IError GetEntities(ICollection<String> projects, Int32 startAt, Int32 count, out IReadOnlyCollection<IEntity> entities)
        {
            // An empty list rather than null, so callers can enumerate without a null check.
            entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.NotSupported);
        }

        /// <summary>
        /// Refresh the entity set so all entity repositories are reset.
        /// </summary>
        /// <param name="expression">The filter expression applied to the entity set.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        public IError RefreshView(Expression expression)
        {
            // Do not need to do anything as will change on every request.
            return new TorlerenError(ErrorCode.NotSupported);
        }

        /// <summary>
        /// Gets all entities from this repository.
        /// </summary>
        /// <param name="projects">Collection of project names to use.</param>
        /// <param name="entities">Returns a collection of items.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        [SuppressMessage("Design", "CA1062:Check parameters for null on exported methods", Justification = "Error due to use of in and out parameters - https://github.com/microsoft/vs-threading/issues/848")]
        public IError GetAllEntities(ICollection<string> projects, out IReadOnlyCollection<IEntity> entities)
        {
            entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.NotSupported);
        }

        /// <summary>
        /// GetEntity from repository.
        /// </summary>
        /// <param name="id">Id.</param>
        /// <param name="entity">Returns value.</param>
        /// <returns>Zero if no error; Otherwise -1.</returns>
        [SuppressMessage("Design", "CA1062:Check parameters for null on exported methods", Justification = "Error due to use of in and out parameters - https://github.com/microsoft/vs-threading/issues/848")]
        public IError GetEntityById(String id, out IEntity entity)
        {
            // No lookup by id is supported; entity is always null here.
            entity = null;
            return new TorlerenError(ErrorCode.NotSupported);
        }

        /// <summary>
        /// Imports entities into the repository.
        /// </summary>
        /// <param name="entities">A collection of entity dictionaries
        /// that contain a field name as the key and field value as the value.</param>
        /// <param name="firstBatch">Indicates if this is the first set of entities being imported.</param>
        /// <param name="lastBatch">Indicates if this is the last set of entities being imported.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        public IError Import(IEnumerable<IDictionary<String, String>> entities, Boolean firstBatch, Boolean lastBatch)
        {
            // The list is read-only, so import is always refused.
            return new TorlerenError(ErrorCode.NotSupported);
        }

        /// <summary>
        /// Cancel import.
        /// </summary>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        public IError ImportCancel()
        {
            return new TorlerenError(ErrorCode.NotSupported);
        }

        /// <summary>
        /// Returns the offset position of the entity in the results.
        /// </summary>
        /// <param name="expression">The LINQ expression to use.</param>
        /// <param name="entityId">Unique identifier for an entity to find.</param>
        /// <param name="offset">Updated to the position of the entity.</param>
        /// <returns>Zero if successful; Otherwise -1.</returns>
        [SuppressMessage("Design", "CA1062:Check parameters for null on exported methods", Justification = "Error due to use of in and out parameters - https://github.com/microsoft/vs-threading/issues/848")]
        public IError GetOffsetFromEntityId(Expression expression, String entityId, out Int32 offset)
        {
            // Do not need this so just return all data if asked.
            offset = -1;
            // -1 means no position; no search is made.
            return new TorlerenError(ErrorCode.NotSupported);
        }

        private List<IEntity> LoadEntities()
        {
            var entities = new List<IEntity>();

            // The data access object is created before the try so finally can always close it.
            var dataAccess = this.dataAccessFactory.GetDbfDataAccess(this.func0DbfPath);
            try
            {
                // ReadWrite sharing lets other processes keep writing the file while it is read
                // here.
                dataAccess.Open(FileAccess.Read, FileShare.ReadWrite);

                var nameColumnIndex = dataAccess.GetColumnIndex(NameField);
                // Argument names are appended to the function name to form the displayed value.
                var argumentNamesColumnIndex = dataAccess.GetColumnIndex("ARGNAMES");

                var recordCount = dataAccess.RecordCount;
                // The row index is the DBF row, so ids keep their row number even when internal
                // rows are skipped: rows 0 to 2 with row 1 internal give ids FUNCTIONLIST_0 and
                // FUNCTIONLIST_2.
                for (Int32 rowIndex = 0; rowIndex < recordCount; rowIndex++)
                {
                    var record = dataAccess.Read(rowIndex);
                    // Deleted records are only flagged, so they are skipped here.
                    if (record.IsDeleted)
                    {
                        continue;
                    }

                    // Trimmed so padded DBF values match the prefix test and join cleanly.
                    var nameValue = record[nameColumnIndex].Trim();

                    // Skip internal functions.
                    if (nameValue.StartsWith(InternalFunctionPrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var fields = new Dictionary<String, IField>(StringComparer.OrdinalIgnoreCase)
                    {
                        {
                            NameField, new TorlerenField(
                                NameField,
                                nameValue + record[argumentNamesColumnIndex].Trim(),
                                true)
                        },
                    };

                    // Entities have no project, so the project argument is empty.
                    entities.Add(new ReadOnlyEntity(String.Empty, String.Format(CultureInfo.InvariantCulture, "{0}_{1}", this.RepositoryRef, rowIndex), fields));
                }
            }
            catch (IOException)
            {
                // Return the entities read so far.
            }
            catch (UnauthorizedAccessException)
            {
                // Return the entities read so far.
            }
            finally
            {
                // Runs on success and on the caught errors; other exceptions still close the file
                // before leaving.
                dataAccess.Close();
            }

            // On an IO or access error this is a partial list, and the Lazy caches it, so the
            // missing rows stay missing.
            return entities;
        }
    }
}
