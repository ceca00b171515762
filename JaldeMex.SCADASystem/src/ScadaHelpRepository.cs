/*
 * Serves read-only help entities from a DBF table, plus one entity per installed font family. The
 * first query through the Lazy field runs LoadEntities, which reads each non-deleted record,
 * expands resource ids in DATA when LOCALIZE is "1", appends the font entities and caches the list
 * for the life of the instance. Predicate queries filter that cached list. The project-based,
 * lookup, import and refresh operations only return the
 * TagDatabaseRepositoryDoesNotSupportProjects code with empty or default outputs.
 */
namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Drawing.Text;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text;
    using System.Threading;
    using Resources;
    using JaldeMex.Common.ThrowHelper;
    using SocialExplorer.IO.FastDBF;

    internal class ScadaHelpRepository : IRepository
    {
        private const string EntityDefinitionRef = "SCADAHELP";
        private const string FontType = "FONTTYPE";
        private const string TypeField = "TYPE";
        private const string DataField = "DATA";
        private const string FilterField = "FILTER";
        private const string LocalizeField = "LOCALIZE";
        private const char LocalizePrefix = '$';
        private const char OpenBracket = '(';
        private const char CloseBracket = ')';
        private readonly string scadaHelpDbfPath;
        private readonly IDbfDataAccessFactory dataAccessFactory;
        /// <summary>
        /// ExecutionAndPublication runs LoadEntities once even when first callers race. The result
        /// is kept, including a list cut short by an IO or access error, so later changes to the
        /// DBF file are not seen.
        /// </summary>
        private readonly Lazy<List<IEntity>> entities;

        public ScadaHelpRepository(string repositoryRef, string scadaHelpDbfPath, IDbfDataAccessFactory dataAccessFactory)
        {
            ThrowHelper.ThrowIfArgumentNull(repositoryRef, nameof(repositoryRef));
            ThrowHelper.ThrowIfArgumentNull(scadaHelpDbfPath, nameof(scadaHelpDbfPath));
            ThrowHelper.ThrowIfArgumentNull(dataAccessFactory, nameof(dataAccessFactory));

            this.scadaHelpDbfPath = scadaHelpDbfPath;
            this.dataAccessFactory = dataAccessFactory;
            this.entities = new Lazy<List<IEntity>>(this.LoadEntities, LazyThreadSafetyMode.ExecutionAndPublication);

            this.RepositoryRef = repositoryRef;
        }

        /// <summary>
        /// Both accessors are empty, so handlers are neither stored nor raised; the cached list
        /// never changes after loading anyway.
        /// </summary>
        public event EventHandler<EntityChangedEventArgs> EntityChangedEvent
        {
            add
            {
            }

            remove
            {
            }
        }

        public string RepositoryRef { get; set; }

        public IError GetEntityCount(Expression expression, out int count)
        {
            // The cast succeeds only for exactly Expression<Predicate<IEntity>>; any other
            // expression, or null, leaves predicate null and is reported through
            // ThrowArgumentException.
            var predicate = expression as Expression<Predicate<IEntity>>;

            ThrowHelper.ThrowArgumentException(predicate == null, "expression", "expression is not a predicate of IEntity");
            
            // Reading entities.Value here or in GetEntities is what triggers the one-time file
            // load.
            count = predicate.FilterEntities(this.entities.Value).Count();
            return new TorlerenError();
        }

        public IError GetEntities(Expression expression, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            var predicate = expression as Expression<Predicate<IEntity>>;

            ThrowHelper.ThrowArgumentException(predicate == null, "expression", "expression is not a predicate of IEntity");

            // Paging runs after filtering: with 10 matches, startAt 8 and count 5 yield the last
            // 2, and a startAt past the end yields an empty list.
            entities = predicate.FilterEntities(this.entities.Value).Skip(startAt).Take(count).ToList();
            return new TorlerenError();
        }

        public IError GetAllEntities(out IReadOnlyCollection<IEntity> entities)
        {
            // ToList hands out a new list, so callers cannot add to or remove from the cached one,
            // though the entity objects themselves are shared.
            entities = this.entities.Value.ToList();
            return new TorlerenError();
        }

        public IError GetEntityCount(ICollection<string> projects, out int count)
        {
            // Project-scoped queries are not handled: outputs are set to zero or an empty list and
            // the error code is returned.
            count = 0;
            return new TorlerenError(ErrorCode.TagDatabaseRepositoryDoesNotSupportProjects);
        }

        public IError GetEntities(ICollection<string> projects, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.TagDatabaseRepositoryDoesNotSupportProjects);
        }

        public IError RefreshView(Expression expression)
        {
            return new TorlerenError(ErrorCode.TagDatabaseRepositoryDoesNotSupportProjects);
        }

        public IError GetAllEntities(ICollection<string> projects, out IReadOnlyCollection<IEntity> entities)
        {
            entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.TagDatabaseRepositoryDoesNotSupportProjects);
        }

        // ReSharper disable once UnusedParameter.Global
        public IError GetEntityById(string id, out IEntity entity)
        {
            entity = null;
            return new TorlerenError(ErrorCode.TagDatabaseRepositoryDoesNotSupportProjects);
        }

        public IError Import(IEnumerable<IDictionary<string, string>> entities, bool firstBatch, bool lastBatch)
        {
            return new TorlerenError(ErrorCode.TagDatabaseRepositoryDoesNotSupportProjects);
        }

        public IError ImportCancel()
        {
            return new TorlerenError(ErrorCode.TagDatabaseRepositoryDoesNotSupportProjects);
        }

        /// <summary>
        /// Gets the offset of the specified entity from a collection of IEntities.
        /// </summary>
        /// <param name="entityId">Id of the entity</param>
        /// <param name="expression">The expression to filter entities on</param>
        /// <param name="offset">The offset</param>
        /// <returns>A success or failure or warning error status</returns>
        public IError GetOffsetFromEntityId(Expression expression, string entityId, out int offset)
        {
            offset = -1;
            return new TorlerenError(ErrorCode.TagDatabaseRepositoryDoesNotSupportProjects);
        }

        private static IEnumerable<IEntity> CreateFontEntities()
        {
            using (var fontCollection = new InstalledFontCollection())
            {
                // Each font family becomes an entity whose id is its Name and whose DATA is its
                // name for the current culture's LCID. TYPE is FONTTYPE, and FILTER and LOCALIZE
                // are empty, giving the same four fields as the DBF entities.
                return fontCollection.Families.Select(fontFamily =>
                {
                    var fields = new Dictionary<string, IField>(StringComparer.OrdinalIgnoreCase)
                    {
                        { TypeField, new TorlerenField(TypeField, FontType, true) },
                        { DataField, new TorlerenField(DataField, fontFamily.GetName(CultureInfo.CurrentCulture.LCID), true) },
                        { FilterField, new TorlerenField(FilterField, string.Empty, true) },
                        { LocalizeField, new TorlerenField(LocalizeField, string.Empty, true) }
                    };

                    return new ReadOnlyEntity(string.Empty, fontFamily.Name, fields);
                });
            }
        }

        /// <summary>
        /// Builds the output one character at a time. '(' is dropped everywhere, '$' starts
        /// collecting a resource id, and ')' looks that id up in ScadaHelpResources, appends the
        /// text and returns to copying. "Press $(Start) now" becomes "Press " plus the resource
        /// text for Start plus " now". A ')' outside an id is also dropped, so "a(b)" becomes "ab",
        /// and an id with no closing ')' is discarded.
        /// </summary>
        private static string SubstituteResourceIds(string field)
        {
            var finalString = new StringBuilder();
            var resourceId = false;
            var resourceIdSb = new StringBuilder();
            
            foreach (var c in field)
            {
                switch (c)
                {
                    case OpenBracket:
                        continue;
                    case LocalizePrefix:
                        resourceId = true;
                        continue;
                    case CloseBracket:
                        // An empty id, as in "$()", appends nothing; Append also adds nothing when
                        // the resource lookup returns null.
                        if (resourceIdSb.Length > 0)
                        {
                            finalString.Append(ScadaHelpResources.ResourceManager.GetString(resourceIdSb.ToString()));
                            resourceIdSb.Clear();
                        }

                        resourceId = false;
                        continue;
                }

                if (resourceId)
                {
                    resourceIdSb.Append(c);
                }
                else
                {
                    finalString.Append(c);
                }
            }

            return finalString.ToString();
        }

        private List<IEntity> LoadEntities()
        {
            var entityList = new List<IEntity>();
            var dbfAccess = this.dataAccessFactory.GetDbfDataAccess(this.scadaHelpDbfPath);
            try
            {
                // FileShare.ReadWrite lets other processes keep the file open for reading or
                // writing while it is read here.
                dbfAccess.Open(FileAccess.Read, FileShare.ReadWrite);
                var typeIndex = dbfAccess.GetColumnIndex(TypeField);
                var dataIndex = dbfAccess.GetColumnIndex(DataField);
                var filterIndex = dbfAccess.GetColumnIndex(FilterField);
                var localizeIndex = dbfAccess.GetColumnIndex(LocalizeField);

                // rowCount is the record position, deleted records included, so ids keep their
                // record number. With RepositoryRef "HELP", record 3 gets id "HELP_3" even when
                // records 1 and 2 are deleted.
                var totalRecords = dbfAccess.RecordCount;
                var rowCount = 0;
                while (rowCount < totalRecords)
                {
                    var dbfRecord = dbfAccess.Read(rowCount);
                    // Deleted records are only flagged, so they are skipped here.
                    if (dbfRecord.IsDeleted)
                    {
                        rowCount++;
                        continue;
                    }

                    var localizeValue = dbfRecord[localizeIndex].Trim();
                    var dataValue = dbfRecord[dataIndex].Trim();

                    // Resource substitution happens only when the trimmed LOCALIZE value is
                    // exactly "1"; any other value keeps DATA as stored.
                    var fields = new Dictionary<string, IField>(StringComparer.OrdinalIgnoreCase)
                    {
                        { TypeField, new TorlerenField(TypeField, dbfRecord[typeIndex].Trim(), true) },
                        { DataField, new TorlerenField(DataField, localizeValue == "1" ? SubstituteResourceIds(dataValue) : dataValue, true) },
                        { FilterField, new TorlerenField(FilterField, dbfRecord[filterIndex].Trim(), true) },
                        { LocalizeField, new TorlerenField(LocalizeField, localizeValue, true) }
                    };

                    // RepositoryRef is read at load time, so setting it later does not change ids
                    // already built.
                    entityList.Add(new ReadOnlyEntity(string.Empty, string.Format(CultureInfo.InvariantCulture, "{0}_{1}", this.RepositoryRef, rowCount), fields));
                    rowCount++;
                }

                // Fonts are added only after all records are read, so an IO or access error skips
                // them.
                entityList.AddRange(CreateFontEntities());
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            finally
            {
                // Close runs whether loading succeeded or not; after a swallowed exception the
                // records read so far are still returned and cached.
                dbfAccess.Close();
            }

            return entityList;
        }
    }
}
