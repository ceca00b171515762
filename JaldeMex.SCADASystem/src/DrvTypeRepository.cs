/*
 * Serves driver type records read from one DBF table as read-only entities, each holding a DRIVER
 * and a DESC field with surrounding whitespace trimmed. The table is read once, on the first query
 * that needs it, into a lazily built list that every later query reuses. The file is not read
 * again, so later changes to it are not seen. Count, paging and full-list queries work on that
 * cached list. The project-based, import, refresh, offset and lookup-by-id operations only report
 * NotSupported.
 */
namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using JaldeMex.Common.ThrowHelper;

    internal class DrvTypeRepository : IRepository
    {
        /// <summary>
        /// Column names looked up in the DBF table; the same strings also become the field keys of
        /// each created entity.
        /// </summary>
        private const string DriverField = "DRIVER";
        private const string DescriptionField = "DESC";

        private readonly string drvTypeDbfPath;
        private readonly IDbfDataAccessFactory dataAccessFactory;
        /// <summary>
        /// Cached result of LoadEntities; ExecutionAndPublication lets only one thread run the
        /// load, while concurrent first callers wait for and share the same list.
        /// </summary>
        private readonly Lazy<List<IEntity>> entities;

        public DrvTypeRepository(string drvTypeDbfPath, IDbfDataAccessFactory dataAccessFactory)
        {
            ThrowHelper.ThrowIfArgumentNull(drvTypeDbfPath, nameof(drvTypeDbfPath));
            ThrowHelper.ThrowIfArgumentNull(dataAccessFactory, nameof(dataAccessFactory));

            this.drvTypeDbfPath = drvTypeDbfPath;
            this.dataAccessFactory = dataAccessFactory;
            this.entities = new Lazy<List<IEntity>>(this.LoadEntities, LazyThreadSafetyMode.ExecutionAndPublication);
            // Set after the Lazy is created but read only inside LoadEntities, so entity ids use
            // whatever RepositoryRef holds when the first query triggers the load.
            this.RepositoryRef = "DRVTYPE";
        }

        /// <summary>
        /// The accessors are empty, so handlers passed to += are discarded and never called.
        /// </summary>
        public event EventHandler<EntityChangedEventArgs> EntityChangedEvent { add { } remove { } }

        public string RepositoryRef { get; set; }

        public IError GetEntityCount(Expression expression, out int count)
        {
            // Only a lambda of Predicate<IEntity> is accepted; any other expression, including
            // null, makes the cast yield null, and the next line raises an ArgumentException.
            var predicate = expression as Expression<Predicate<IEntity>>;
            ThrowHelper.ThrowArgumentException(predicate == null, nameof(expression), "expression is not a predicate of IEntity");
            // Reading entities.Value triggers the one-time load if no earlier query has done it.
            count = predicate.FilterEntities(this.entities.Value).Count();
            return new TorlerenError();
        }

        public IError GetEntities(Expression expression, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            var predicate = expression as Expression<Predicate<IEntity>>;
            ThrowHelper.ThrowArgumentException(predicate == null, nameof(expression), "expression is not a predicate of IEntity");
            // Paging runs after filtering: with 12 matches, startAt 10 and count 5 return the last
            // 2 entities, and a startAt past the end yields an empty list.
            entities = predicate.FilterEntities(this.entities.Value).Skip(startAt).Take(count).ToList();
            return new TorlerenError();
        }

        public IError GetAllEntities(out IReadOnlyCollection<IEntity> entities)
        {
            // A new list is returned so callers cannot add to or remove from the shared cache; the
            // entity objects themselves are shared.
            entities = this.entities.Value.ToList();
            return new TorlerenError();
        }

        /// <summary>
        /// Project filtering is not available here; the out value is set to 0 and the error carries
        /// NotSupported, as in the other project-based overloads, which hand back an empty list.
        /// </summary>
        public IError GetEntityCount(ICollection<string> projects, out int count)
        {
            count = 0;
            return new TorlerenError(ErrorCode.NotSupported);
        }

        public IError GetEntities(ICollection<string> projects, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.NotSupported);
        }

        public IError RefreshView(Expression expression)
        {
            return new TorlerenError(ErrorCode.NotSupported);
        }

        public IError GetAllEntities(ICollection<string> projects, out IReadOnlyCollection<IEntity> entities)
        { entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.NotSupported); }

        public IError GetEntityById(string id, out IEntity entity)
        {
            entity = null;
            return new TorlerenError(ErrorCode.NotSupported);
        }

        public IError Import(IEnumerable<IDictionary<string, string>> entities, bool firstBatch, bool lastBatch)
        {
            return new TorlerenError(ErrorCode.NotSupported);
        }

        public IError ImportCancel()
        {
            return new TorlerenError(ErrorCode.NotSupported);
        }

        public IError GetOffsetFromEntityId(Expression expression, string entityId, out int offset)
        {
            offset = -1;
            return new TorlerenError(ErrorCode.NotSupported);
        }

        private List<IEntity> LoadEntities()
        {
            // Open access to data
            var entities = new List<IEntity>();
            var dbf = this.dataAccessFactory.GetDbfDataAccess(this.drvTypeDbfPath);
            try
            {
                // Read access with ReadWrite sharing lets the table be opened while another handle
                // has it open for writing.
                dbf.Open(FileAccess.Read, FileShare.ReadWrite);

                // Get all available column indexes
                var driverColumn = dbf.GetColumnIndex(DriverField);
                var descriptionColumn = dbf.GetColumnIndex(DescriptionField);

                var recordsCount = dbf.RecordCount;
                // The loop walks every record position, deleted ones included, which is why each
                // record is checked for the deleted flag below.
                for (var i = 0; i < recordsCount; i++)
                {
                    // Create an entity for every driver type record
                    var record = dbf.Read(i);
                    // Deleted records are only flagged, so they are skipped here.
                    if (record.IsDeleted)
                    {
                        continue;
                    }

                    // The dictionary ignores case, so ReadOnlyEntity finds the same field for
                    // "driver" and "DRIVER".
                    var fields = new Dictionary<string, IField>(StringComparer.OrdinalIgnoreCase)
                                     {
                                         { DriverField, new TorlerenField(DriverField, record[driverColumn].Trim(), true) },
                                         { DescriptionField, new TorlerenField(DescriptionField, record[descriptionColumn].Trim(), true) }
                                     };
                    // The id uses the raw record position rather than a running count, so deleted
                    // records leave gaps: if record 1 is deleted, the ids are DRVTYPE_0, DRVTYPE_2
                    // and so on; the entity definition reference is left empty.
                    entities.Add(new ReadOnlyEntity(string.Empty, string.Format(CultureInfo.InvariantCulture, "{0}_{1}", this.RepositoryRef, i), fields));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            finally
            {
                // Close runs on every path; after a caught IOException or
                // UnauthorizedAccessException, loading stops and the entities read before the
                // failure are returned and cached.
                dbf.Close();
            }

            return entities;
        }
    }
}
