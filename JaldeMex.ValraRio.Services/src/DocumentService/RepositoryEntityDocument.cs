/*
 * Presents one repository, named by the document identity, as an editable document. Open loads the
 * entity definition, the main project, the system and an enumeration provider, seeds placeholder
 * rows and builds the queryable Contents. Contents sits over a ModifiableRepository that records
 * edits in a shared ModifiedEntities tracker, and the tracker drives IsDirty. Save gathers
 * modified, added and deleted entities, may ask whether linked-field changes should cascade, and
 * sends one bulk update with retries; Discard clears the tracker. Export writes the main project
 * tree's entities as CSV, and Import reads CSV back in batches. Open must run first, because
 * system, entityDefinition and enumerationProvider are set only there.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Util;
using JaldeMex.ValraRio.Services.Entities;
using JaldeMex.ExpressionParser;
using JaldeMex.SCADASystem;
using ErrorCode = JaldeMex.SCADASystem.ErrorCode;
using TorlerenError = JaldeMex.SCADASystem.TorlerenError;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    internal class RepositoryEntityDocument : Document, IEntityDocument
    {
        /// <summary>
        /// Number of CSV rows Import buffers before each Repository.Import call.
        /// </summary>
        private const int EntityBatchSize = 5000;
        /// <summary>
        /// Fallback for MaxFieldEnumeration when the MaxHelpRec ini value is missing, not an
        /// integer, or not positive.
        /// </summary>
        private const int DefaultMaxEnumeration = 5000;
        /// <summary>
        /// Command ids returned by the cascade confirmation dialog, which Save switches on to
        /// decide whether the update cascades.
        /// </summary>
        private const string CascadeChangesButtonId = "Cascade";
        private const string DontCascadeChangesButtonId = "DontCascade";
        /// <summary>
        /// Repositories that, if they appear anywhere in a field's RepositoryLinkPath, stop that
        /// field from getting a cached enumeration. Entries are upper-cased so they match the
        /// upper-cased path names in CanFieldHaveCachedFieldEnumeration.
        /// </summary>
        private static readonly string[] nonCachableRepositories = new string[] { "FUNCTIONLIST".ToUpperInvariant(), "DRVTYPE".ToUpperInvariant(), "HELP".ToUpperInvariant(), "SCADAHELP".ToUpperInvariant(), "INCLUDE".ToUpperInvariant() };
        /// <summary>
        /// Entity definition refs that get no placeholder rows on Open; they are compared against
        /// the upper-cased ref.
        /// </summary>
        private static readonly string[] readOnlyEntities = new string[] { "ERRLOG" };
        /// <summary>
        /// Pending edits for this document, shared with the ModifiableRepository wrapper and
        /// cleared by Save and Discard.
        /// </summary>
        private readonly ModifiedEntities modifiedEntities = new ModifiedEntities();
        /// <summary>
        /// Number of extra save attempts after the first one, clamped to 0..10 in the constructor.
        /// </summary>
        private readonly int saveRetries;
        /// <summary>
        /// Set only from the placeholderRows query value and 0 otherwise; a negative value yields
        /// no rows because CreatePlaceholderEntities' loop never runs.
        /// </summary>
        private readonly int placeholderRows;

        private ISystem system;
        private IEnumerationProvider enumerationProvider;
        private IEntityDefinition entityDefinition;
        private ModifiableRepository modifiableRepository;
        private IAsbClientManager clientManager;
        private IDialogService dialogService;
        private int? maxFieldEnumeration;

        public RepositoryEntityDocument(IDocumentIdentity documentId, IServiceProvider serviceProvider)
            : base(documentId, serviceProvider)
        {
            // Optional per-document settings come from the query string of the identity URI.
            NameValueCollection values = Identity.Uri.ParseQueryString();
            string placeholderRowsString = values["placeholderRows"];

            if (placeholderRowsString != null
                && int.TryParse(placeholderRowsString, out int placeholderRowsValue))
            {
                placeholderRows = placeholderRowsValue;
            }

            // Rows can be added by default; only a canAddRows value that parses as a bool
            // overrides this.
            CanAddRows = true;
            string canAddRowsString = values["canAddRows"];

            if (canAddRowsString != null
                && bool.TryParse(canAddRowsString, out bool canAddRowsValue))
            {
                CanAddRows = canAddRowsValue;
            }

            // ClientManager is already needed here, so the IAsbClientManager service must be
            // resolvable at construction. For example, "abc" gives 3, "-2" is clamped to 0 and
            // "25" to 10.
            string saveRetriesString = ClientManager.IniFile.GetString("CtEdit", "SaveRetries", "3");
            if (!int.TryParse(saveRetriesString, out saveRetries))
            {
                saveRetries = 3;
            }

            if (saveRetries < 0)
            {
                saveRetries = 0;
            }

            if (saveRetries > 10)
            {
                saveRetries = 10;
            }

            // Every Changed event copies HasUpdates into IsDirty, so the dirty flag follows the
            // tracker without extra bookkeeping.
            this.modifiedEntities.Changed += (sender, args) => this.IsDirty = args.HasUpdates;
        }

        public string MainProjectName { get; private set; }

        public IQueryable<DynamicObject> Contents { get; private set; }

        public IModifiedEntities ModifiedEntities => this.modifiedEntities;

        /// <summary>
        /// Lazily wraps the system repository named by the identity, so reads and writes pass
        /// through the edit tracker. It dereferences system, so Open must have run first.
        /// </summary>
        public JaldeMex.SCADASystem.IRepository Repository
        {
            get
            {
                if (this.modifiableRepository == null)
                {
                    var repository = this.system.GetRepository(this.Identity.Name);
                    this.modifiableRepository = new ModifiableRepository(repository, this.modifiedEntities);
                }

                return this.modifiableRepository;
            }
        }

        /// <summary>
        /// Gets the enumeration provider used to populate the enumeration values.
        /// </summary>
        public IEnumerationProvider EnumerationProvider => this.enumerationProvider;

        public bool CanAddRows { get; private set; }

        /// <summary>
        /// Resolved once from the service provider and cached; the constructor, Open, Save and the
        /// enumeration settings all use it.
        /// </summary>
        private IAsbClientManager ClientManager
        {
            get
            {
                if (this.clientManager == null)
                {
                    this.clientManager = (IAsbClientManager)this.ServiceProvider.GetService(typeof(IAsbClientManager));
                }

                return this.clientManager;
            }
        }

        private IDialogService DialogService
        {
            get
            {
                if (this.dialogService == null)
                {
                    this.dialogService = (IDialogService)this.ServiceProvider.GetService(typeof(IDialogService));
                }

                return this.dialogService;
            }
        }

        /// <summary>
        /// Read once from the CTEDIT ini section and cached. For example, "200" gives 200, while
        /// "", "x" or "0" all give 5000.
        /// </summary>
        private int MaxFieldEnumeration
        {
            get
            {
                if (!this.maxFieldEnumeration.HasValue)
                {
                    var maxHelpRec = this.ClientManager.IniFile.GetString("CTEDIT", "MaxHelpRec", string.Empty);
                    if (int.TryParse(maxHelpRec, out int maxHelpRecValue) && maxHelpRecValue > 0)
                    {
                        this.maxFieldEnumeration = maxHelpRecValue;
                    }
                    else
                    {
                        this.maxFieldEnumeration = DefaultMaxEnumeration;
                    }
                }

                return this.maxFieldEnumeration.Value;
            }
        }

        /// <summary>
        /// Wraps the definition's default entity with the enumeration provider and the client
        /// encoding. It needs entityDefinition and enumerationProvider, so it works only after
        /// Open.
        /// </summary>
        public IClientEntity CreateDefaultEntity()
        {
            return new ClientEntity(this.entityDefinition.CreateDefaultEntity(), this.entityDefinition, this.enumerationProvider, this.ClientManager.Encoding);
        }

        /// <summary>
        /// The order matters. The definition and main project name come first, because the
        /// enumeration provider needs the system and MainProjectName. Placeholders need that
        /// provider through CreateDefaultEntity, and Contents is built last over Repository, which
        /// needs system.
        /// </summary>
        public override async Task Open()
        {
            IEntityDefinitionFactory entityDefinitionFactory = await this.ClientManager.GetEntityDefinitionCache();
            this.entityDefinition = entityDefinitionFactory.Create(this.Identity.Name);
            this.DisplayName = this.entityDefinition.Title;

            var mainProject = await this.GetMainProjectAsync();
            // With no main project the name is empty, which later makes Export and Import report
            // ProjectNotFound.
            this.MainProjectName = mainProject == null ? string.Empty : mainProject.GetProjectName();

            this.system = await this.ClientManager.GetSystem();
            // Materialized so the proxy gets a fixed set of cached enumerations rather than a
            // deferred query.
            var cachedFieldEnumerations = (await this.GetCachedFieldEnumerations(this.entityDefinition)).ToArray();
            this.enumerationProvider = new EnumerationProxy(new LegacyEnumerationProvider(this.system, this.MainProjectName, MaxFieldEnumeration), cachedFieldEnumerations);

            // Read-only entities such as ERRLOG get no blank rows for entry.
            if (!readOnlyEntities.Contains(this.entityDefinition.EntityDefinitionRef.ToUpperInvariant()))
            {
                this.CreatePlaceholderEntities();
            }

            this.Contents = this.CreateRepositoryQuery(this.Repository, new ClientEntitySelector(entityDefinitionFactory, this.enumerationProvider, this.ClientManager.Encoding));
        }

        public override async Task<IError> Save()
        {
            // Only already-existing modified entities are checked for cascading fields; added
            // entities are not passed to GetModifiedLinkedFields.
            List<IClientEntity> entities = this.ModifiedEntities.GetModifiedEntities().ToList();
            bool cascadeChanges = false;

            // Only allow cascading changes when destination is a regular client
            string clusterReplication = this.ClientManager.IniFile.GetString("General", "ClusterReplication", "0");

            // Any value other than "1", including the default "0", counts as a regular client and
            // allows the cascade prompt.
            if (clusterReplication != "1")
            {
                var modifiedLinkedFields = this.GetModifiedLinkedFields(entities);

                if (modifiedLinkedFields.Any())
                {
                    // An unrecognised dialog result is treated like cancel. The save stops with
                    // SaveDocumentCancelled and the tracker keeps all edits.
                    switch (this.ShouldCascadeChanges(modifiedLinkedFields))
                    {
                        case CascadeChangesButtonId:
                            cascadeChanges = true;
                            break;
                        case DontCascadeChangesButtonId:
                            cascadeChanges = false;
                            break;
                        case "CancelButton":
                        default:
                            return new TorlerenError(ErrorCode.SaveDocumentCancelled);
                    }
                }
            }

            // Modified and added entities travel together as updates, and deletions travel
            // separately in the same bulk request.
            var update = new TorlerenBulkUpdate
            {
                Updates = entities.Concat(this.ModifiedEntities.GetAddedEntities()).ToArray(),
                Deletes = this.ModifiedEntities.GetDeletedEntities().ToArray()
            };

            // Runs on the thread pool because the retry loop blocks with Thread.Sleep between
            // attempts.
            var error = await Task.Run(() =>
            {
                IError result = null;
                // Up to saveRetries + 1 calls. With the default 3, a persistently locked database
                // is tried 4 times with about 3 seconds of waiting in total.
                for (int attempt = 0; attempt <= this.saveRetries; attempt++)
                {
                    bool tryAgain = false;
                    result = this.system.UpdateEntities(update, cascadeChanges);
                    ErrorCode errorCode = result.ErrorCode;

                    // Only these transient-looking codes are retried; any other result, success
                    // included, ends the loop at once.
                    if ((ErrorCode.DBLocked == errorCode) || (ErrorCode.IOError == errorCode) || (ErrorCode.DBAPIUnexpected == errorCode) || (ErrorCode.LongTransaction == errorCode))
                    {
                        tryAgain = true;
                    }

                    if (!tryAgain || (attempt == this.saveRetries))
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(1000);
                }

                return result;
            });
            // Warnings count as success, so the tracker is cleared and fresh placeholders are
            // added. On any other failure the edits stay pending so the user can save again.
            if ((error.ErrorCode == ErrorCode.ERR_OK) || (error.Severity == ErrorSeverity.WARNING))
            {
                this.ModifiedEntities.Clear();
                this.CreatePlaceholderEntities();
            }

            return error;
        }

        /// <summary>
        /// The tracker is cleared and reseeded through DispatcherHelper.RunAsync rather than on the
        /// calling thread, and a default TorlerenError is returned.
        /// </summary>
        public override async Task<IError> Discard()
        {
            await DispatcherHelper.RunAsync(() =>
                {
                    this.ModifiedEntities.Clear();
                    this.CreatePlaceholderEntities();
                });

            return new TorlerenError();
        }

        /// <summary>
        /// Writes a header of display names (falling back to FieldDefinitionRef) in DisplayIndex
        /// order, then pages of up to 10000 entities from every project in the main project tree.
        /// With 25000 entities, pages start at 0, 10000 and 20000, and the empty page at 25000 ends
        /// the loop with ERR_OK. A non-OK page result ends the loop and is returned as is.
        /// </summary>
        public override Task<IError> Export(Stream outputStream)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // Disposing the StreamWriter also closes outputStream, so the caller cannot
                    // keep using it afterwards.
                    using (StreamWriter stream = new StreamWriter(outputStream))
                    {
                        // This is a deferred query, so it is sorted again on each use: once for
                        // the header and once per exported entity.
                        var orderedFieldDefinitions = this.entityDefinition.FieldDefinitions.OrderBy(x => x.DisplayIndex);

                        stream.WriteLine(string.Join(",", orderedFieldDefinitions.Select(f => string.IsNullOrWhiteSpace(f.DisplayName) ? f.FieldDefinitionRef : f.DisplayName)));

                        int pageStart = 0;
                        this.system.GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees);
                        IProjectTree projectTree = projectTrees.FirstOrDefault(t => t.ProjectName.Equals(this.MainProjectName, StringComparison.OrdinalIgnoreCase));
                        if (projectTree == null)
                        {
                            return new TorlerenError()
                            {
                                ErrorCode = ErrorCode.ProjectNotFound,
                                Message = Resources.Export_Error + string.Format(Resources.Export_Error_InvalidProject, this.MainProjectName)
                            };
                        }

                        // Depth-first traversal includes the main project and all projects under
                        // it, so included projects are exported too.
                        var projectNames = projectTree.DepthFirstTraversal().Select(x => x.ProjectName).ToList();

                        var repository = this.system.GetRepository(this.Identity.Name);

                        IReadOnlyCollection<IEntity> entities;
                        IError error;
                        while ((error = repository.GetEntities(projectNames, pageStart, 10000, out entities)).ErrorCode == ErrorCode.ERR_OK)
                        {
                            if (!entities.Any())
                            {
                                break;
                            }

                            foreach (var entity in entities)
                            {
                                // Every value is quoted and embedded quotes are doubled, so He
                                // said "hi" becomes "He said ""hi""". The header row is written
                                // unquoted.
                                var values = string.Join(",", orderedFieldDefinitions.Select(x => "\"" + entity[x.Index].Value.ToString().Replace("\"", "\"\"") + "\""));
                                await stream.WriteLineAsync(values);
                            }
                            pageStart += entities.Count;
                        }

                        stream.Flush();

                        return error;
                    }
                }
                catch (SCADASystemException ex)
                {
                    return ex.Error;
                }
            });
        }

        /// <summary>
        /// Expects the same layout Export writes: an exact display-name header, then rows whose
        /// columns map by position onto FieldDefinitionRef names in DisplayIndex order. Rows go to
        /// Repository.Import in batches flagged first and last.
        /// </summary>
        public override Task<IError> Import(Stream inputStream)
        {
            return Task.Run(async () =>
            {
                using (TextFieldParser reader = new TextFieldParser(inputStream))
                {
                    // Quoted fields let values containing commas or doubled quotes, as Export
                    // writes them, parse back to the original text.
                    reader.HasFieldsEnclosedInQuotes = true;
                    reader.SetDelimiters(",");
                    try
                    {
                        TorlerenError error = new TorlerenError();
                        var displayHeaders = this.entityDefinition.FieldDefinitions.OrderBy(f => f.DisplayIndex)
                            .Select(f => string.IsNullOrWhiteSpace(f.DisplayName) ? f.FieldDefinitionRef : f.DisplayName)
                            .ToArray();

                        var headers = this.entityDefinition.FieldDefinitions.OrderBy(f => f.DisplayIndex)
                            .Select(f => f.FieldDefinitionRef)
                            .ToArray();

                        // Check that the first line of the csv file is a header row with the expected headers.
                        string headerCSV = reader.ReadLine();

                        // The raw header line is compared as a whole, so case, spacing or quoting
                        // that differs from the joined display names fails with InvalidHeader.
                        if (headerCSV != string.Join(",", displayHeaders))
                        {
                            error.ErrorCode = ErrorCode.InvalidHeader;
                            error.Message = Resources.Import_Error + Resources.Import_Error_InvalidHeader;
                            return error;
                        }

                        // A file with only a header is reported as NothingToImport instead of
                        // starting an empty import.
                        if (reader.EndOfData == true)
                        {
                            error.ErrorCode = ErrorCode.NothingToImport;
                            error.Message = Resources.Import_Error + Resources.Import_Error_NothingToImport;
                            return error;
                        }

                        // Holds the last batch result, which is what a completed import returns.
                        IError importResult = new TorlerenError();

                        // Get Project Names to check for valid projects
                        this.system.GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees);
                        IProjectTree projectTree = projectTrees.FirstOrDefault(t => string.Equals(t.ProjectName, this.MainProjectName, StringComparison.OrdinalIgnoreCase));

                        if (projectTree == null)
                        {
                            error.ErrorCode = ErrorCode.ProjectNotFound;
                            error.Message = Resources.Import_Error + string.Format(Resources.Import_Error_InvalidProject, this.MainProjectName);
                            return error;
                        }

                        // Deferred and upper-cased, so each Contains walks the tree again and
                        // project names match case-insensitively.
                        var projectNameFinder = projectTree.DepthFirstTraversal().Select(p => p.ProjectName.ToUpperInvariant());

                        // Read the data and write them into the table
                        int batchCountDown = EntityBatchSize;
                        // firstRead marks the batch that opens the import and lastRead the one
                        // that closes it; both are passed to Repository.Import.
                        bool firstRead = true;
                        bool lastRead = false;
                        List<Dictionary<string, string>> entityBuffer = new List<Dictionary<string, string>>();
                        while (!reader.EndOfData)
                        {
                            // Decremented before the row is read, so a batch is sent once the
                            // 5000th row is buffered.
                            batchCountDown--;
                            var values = new Dictionary<string, string>();
                            int i = 0;
                            var lineFields = reader.ReadFields();
                            // Column i is stored under the i-th FieldDefinitionRef, so column
                            // order must match the export order.
                            foreach (var item in lineFields)
                            {
                                values[headers[i]] = item;
                                i++;
                            }

                            // Check that the project name is valid
                            if (!projectNameFinder.Contains(values["PROJECTNAME"].ToUpperInvariant()))
                            {
                                error.ErrorCode = ErrorCode.ProjectNotFound;
                                error.Message = Resources.Import_Error + string.Format(Resources.Import_Error_InvalidProject, values["PROJECTNAME"]);

                                this.Repository.ImportCancel();
                                return error;
                            }

                            // Populate the table with a new guid if required.
                            if (values.ContainsKey("GUID") && string.IsNullOrWhiteSpace(values["GUID"]))
                            {
                                values["GUID"] = Guid.NewGuid().ToString();
                            }

                            entityBuffer.Add(values);

                            // A batch is sent when 5000 rows are buffered or the file ends. For
                            // 12000 rows the calls are 5000 (first), 5000 and 2000 (last). Exactly
                            // 5000 rows give one call flagged both first and last.
                            if ((batchCountDown == 0) || reader.EndOfData)
                            {
                                if (reader.EndOfData)
                                {
                                    lastRead = true;
                                }

                                importResult = this.Repository.Import(entityBuffer, firstRead, lastRead);

                                // A failed batch or the final batch ends reading; importResult
                                // then carries that batch's result back to the caller.
                                if (importResult.ErrorCode != ErrorCode.ERR_OK || lastRead)
                                { 
                                    // No more processing
                                    break; 
                                }
                                else
                                {
                                    if (firstRead)
                                    {
                                        firstRead = false;
                                    }

                                    // The countdown and buffer are reset only after a successful
                                    // non-final batch, so the next batch starts empty.
                                    batchCountDown = EntityBatchSize;
                                    entityBuffer.Clear();
                                }
                            }
                        }

                        if (error.ErrorCode == ErrorCode.ERR_OK)
                        {
                            // Adds a dummy record to the changes DBF for the main project once
                            // reading ends.
                            await this.UpdateChangesDbf();
                        }

                        return importResult;
                    }
                    catch (SCADASystemException ex)
                    {
                        return ex.Error;
                    }
                }
            });
        }

        /// <summary>
        /// Returns false when any repository in the field's link path is in
        /// nonCachableRepositories, compared upper-cased. For example, a path containing "Help"
        /// becomes "HELP" and excludes the field.
        /// </summary>
        private static bool CanFieldHaveCachedFieldEnumeration(IFieldDefinition fieldDefinition)
        {
            // Guard against large enumerations.
            return !fieldDefinition.RepositoryLinkPath.Select(repositoryName => repositoryName.ToUpperInvariant()).Intersect(nonCachableRepositories).Any();
        }

        /// <summary>
        /// Contents is this query: the selector turns each repository IEntity into a DynamicObject
        /// for display.
        /// </summary>
        private IQueryable<DynamicObject> CreateRepositoryQuery(IRepository repository, IQueryableDataSelector<IEntity, DynamicObject> selector)
        {
            return new QueryableEntities<DynamicObject>(repository, selector, this.ServiceProvider);
        }

        /// <summary>
        /// Records a dummy change against the main project's id through the system.
        /// </summary>
        private async Task UpdateChangesDbf()
        {
            var project = await this.GetMainProjectAsync();
            this.system.AddDummyRecordToChangesDBF(project.Id);
        }

        /// <summary>
        /// Adds placeholderRows default entities to the tracker; Open, Save and Discard all call it
        /// after the tracker is ready.
        /// </summary>
        private void CreatePlaceholderEntities()
        {
            for (int i = 0; i < this.placeholderRows; i++)
            {
                this.modifiedEntities.AddPlaceholder(this.CreateDefaultEntity());
            }
        }

        /// <summary>
        /// The INCLUDE repository works against the selected project, while every other repository
        /// uses the active project.
        /// </summary>
        private async Task<IEntity> GetMainProjectAsync()
        {
            var projectManager = await this.ClientManager.GetProjectManager();

            IEntity project;

            if (this.Identity.Name == "INCLUDE")
            {
                project = await projectManager.GetSelectedProjectAsync();
            }
            else
            {
                project = await projectManager.GetActiveProjectAsync();
            }

            return project;
        }

        /// <summary>
        /// Collects cached enumerations only for fields that pass
        /// CanFieldHaveCachedFieldEnumeration and for which the factory actually holds one; other
        /// fields are left out.
        /// </summary>
        private async Task<IEnumerable<ICachedFieldEnumeration>> GetCachedFieldEnumerations(IEntityDefinition entityDefinition)
        {
            var cachedFieldEnumerations = new List<ICachedFieldEnumeration>();
            var factory = await this.ClientManager.GetCachedFieldEnumerationFactory();

            foreach (var fieldDefinition in entityDefinition.FieldDefinitions.Where(CanFieldHaveCachedFieldEnumeration))
            {
                if(factory.TryGetCachedFieldEnumeration(fieldDefinition, out ICachedFieldEnumeration cachedFieldEnumeration))
                {
                    cachedFieldEnumerations.Add(cachedFieldEnumeration);
                }
            }

            return cachedFieldEnumerations;
        }

        /// <summary>
        /// Returns each cascading field at most once, in the order its first modification is found.
        /// For example, if two entities both change field index 3, that field is listed once.
        /// Cascading fields are those with dependents outside pg-prefixed definitions, plus the
        /// expression-field owner and, for most repositories, CLUSTER.
        /// </summary>
        private IReadOnlyCollection<IFieldDefinition> GetModifiedLinkedFields(IEnumerable<IClientEntity> entities)
        {
            // Collect the fields whose changes can cascade into linked repositories.
            var cascadingFieldIndexes = new Dictionary<int, IFieldDefinition>(entityDefinition.FieldDefinitions
                .Where(x => x.DependentRepositoryFields.Any(f => !f.EntityDefinitionRef.StartsWith("pg"))) // Exclude PAGE fields
                .ToDictionary(x => x.Index));

            // Some classes are not real repositories and their fields are part of other class.
            // e.g. DISPLAYS and LINKS are part of PAGEs
            // Therefore, the critical input fields can be on other classes
            // For these cases, we use the ExpressionField internal field to indicate the 'owner' and find its cascading nature
            string expressionField = Variable.GetExpressionField(entityDefinition.EntityDefinitionRef);

            // An empty expression field, or one naming CLUSTER, adds nothing here; CLUSTER is
            // handled by the check below.
            if (expressionField != string.Empty && expressionField != "CLUSTER")
            {
                var dependentField = entityDefinition.FieldDefinitions.FirstOrDefault(x => x.FieldDefinitionRef == expressionField);
                if (!cascadingFieldIndexes.ContainsKey(dependentField.Index))
                {
                    cascadingFieldIndexes.Add(dependentField.Index, dependentField);
                }
            }

            // These repositories are affected by any cascading changes in another repository Cluster
            if (cascadingFieldIndexes.Any()
                && entityDefinition.EntityDefinitionRef.ToUpperInvariant() != "CLUSTER"
                && entityDefinition.EntityDefinitionRef.ToUpperInvariant() != "SCANNER"
                && entityDefinition.EntityDefinitionRef.ToUpperInvariant() != "ALMSRV"
                && entityDefinition.EntityDefinitionRef.ToUpperInvariant() != "TRNSRV"
                && entityDefinition.EntityDefinitionRef.ToUpperInvariant() != "REPSRV"
                && entityDefinition.EntityDefinitionRef.ToUpperInvariant() != "DEVICES")
            {
                // CLUSTER is added only when at least one other cascading field exists and the
                // repository is not one of those listed above.
                var fieldDefinition = entityDefinition.FieldDefinitions.FirstOrDefault(f => f.FieldDefinitionRef == "CLUSTER");
                if (fieldDefinition != null && !cascadingFieldIndexes.ContainsKey(fieldDefinition.Index))
                {
                    cascadingFieldIndexes.Add(fieldDefinition.Index, fieldDefinition);
                }
            }

            var modifiedCascadingFields = new List<IFieldDefinition>();

            // With no candidate fields the entities are not scanned, and Save skips the prompt.
            if (!cascadingFieldIndexes.Any())
            {
                // No fields to cascade.
                return modifiedCascadingFields;
            }

            foreach (var entity in entities)
            {
                foreach (var modifiedField in entity.GetModifiedIndexes())
                {
                    if (cascadingFieldIndexes.TryGetValue(modifiedField, out IFieldDefinition fieldDefinition))
                    {
                        // Removing a found field keeps it from being listed twice and lets both
                        // loops stop early once every candidate has been seen.
                        cascadingFieldIndexes.Remove(modifiedField);
                        modifiedCascadingFields.Add(fieldDefinition);

                        if (!cascadingFieldIndexes.Any())
                        {
                            break;
                        }
                    }
                }

                if (!cascadingFieldIndexes.Any())
                {
                    break;
                }
            }

            return modifiedCascadingFields;
        }

        /// <summary>
        /// Shows a three-button confirmation listing the changed fields' display names, one per
        /// line. Cascade is the default button, and auto-response is enabled with the
        /// CascadeChanges ini setting. It returns the chosen command id, which Save maps to a
        /// cascade choice or a cancellation.
        /// </summary>
        private string ShouldCascadeChanges(IEnumerable<IFieldDefinition> modifiedLinkedFields)
        {
            IDialogService dialogService = (IDialogService)this.ServiceProvider.GetService(typeof(IDialogService));
            var dialogParameters = new ConfirmationDialogParameters
            {
                Title = Resources.CascadeChangesDialog_Title,
                ConfirmText = string.Format(Resources.CascadeChangesDialog_Message, string.Join(Environment.NewLine, modifiedLinkedFields.Select(x => x.DisplayName))),
                AutoResponseEnabled = true,
                AutoResponseIniSetting = "CascadeChanges",
                AutoResponseMessage = Resources.CascadeChangesDialog_AutoResponseMessage,
                AutoResponseInformation = Resources.CascadeChangesDialog_AutoResponseMessageInformation,
                Commands =
                {
                    new ConfirmationDialogSimpleCommand(CascadeChangesButtonId, Resources.CascadeButton_Label, isDefault: true),
                    new ConfirmationDialogSimpleCommand(DontCascadeChangesButtonId, Resources.DontCascadeButton_Label),
                    new ConfirmationDialogCancelCommand()
                }
            };

            return dialogService.DisplayConfirmationSimpleDialog(dialogParameters);
        }
    }
}
