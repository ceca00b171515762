/*
 * Turns one bulk edit into work lists grouped per "project\entity" key: record adds, record
 * updates, record deletes, file writes and file deletes. PrepareUpdateData first trims string
 * fields and then loads the stored version of each edited row. It queues a row as a move between
 * projects (a delete plus an add) or as an add or update in place. When cascading is requested and
 * a key, cluster or expression value has changed, the cascade helpers find rows elsewhere that
 * refer to the old value. They record replacements in one dictionary shared across the whole
 * batch, which is then turned into indirect updates. Deletes are queued last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JaldeMex.ExpressionParser;
using JaldeMex.SCADASystem.Resources;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Holds no instance state. Every method gets its data through parameters, apart from the two
    /// static lookup tables csvFields and cascadeToAllClusters, which are only read here.
    /// </summary>
    static class TorlerenSystemUpdateHelper
    {
        /// <summary>
        /// Fills the caller's dictionaries in place instead of returning new ones. Each key placed
        /// in projAdds, projUpdates or projDeletes is also added to bulkUpdatesIds, and each
        /// touched entity definition ref goes into repositoriesAffected. A failed repository read
        /// or a bad file name returns at once, leaving the dictionaries partly filled. Otherwise
        /// the result is rv.
        /// </summary>
        internal static IError PrepareUpdateData(this TorlerenSystem system, TorlerenBulkUpdate dbfBulkUpdates, IDictionary<string, ICollection<EntityUpdate>> projAdds, IDictionary<string, ICollection<EntityUpdate>> projUpdates, IDictionary<string, ICollection<EntityUpdate>> projDeletes, IDictionary<string, ICollection<Tuple<string, byte[]>>> fileUpdates, IDictionary<string, ICollection<string>> fileDeletes, ISet<string> bulkUpdatesIds, ISet<string> repositoriesAffected, bool cascadeChanges)
        {
            // Starts as no error and is replaced only when PrepareCascadingUpdates returns an
            // error. It therefore keeps the latest non-NoError cascade result, even if later rows
            // cascade cleanly.
            var rv = new TorlerenError();
            // Must run before anything else, so that every ordinal comparison and primary key
            // below sees trimmed text. For example, " PUMP1 " in an update is compared as "PUMP1".
            PrepareFieldStrings(system, dbfBulkUpdates);
            // Shared by every row in the batch and keyed "project\entity\rowIndex",
            // case-insensitively. A row reached by several cascades therefore builds up one entry
            // whose field changes chain on each other.
            Dictionary<string, EntityCascadingChange> changes = new Dictionary<string, EntityCascadingChange>(StringComparer.OrdinalIgnoreCase);
            // find all of the updates/adds that affect each project/entityType combination.
            foreach (IEntity updateEntity in dbfBulkUpdates.Updates)
            {
                // First throws when no definition has this ref, so each updated entity must belong
                // to a known definition.
                IEntityDefinition updateEntityDef = system.GetEntityDefinitions().First(x => x.EntityDefinitionRef == updateEntity.EntityDefinitionRef);
                // Records the entity type of every updated row, whether it ends up as a move, an
                // add or an update.
                repositoriesAffected.Add(updateEntityDef.EntityDefinitionRef);

                // before checking if update uses a project's filter, let us verify if the update command
                // is trying to move Entity data from one projec to another and if the master entity exists.
                var repository = system.GetRepository(updateEntity.EntityDefinitionRef);
                // Stays null for rows with an empty Id, meaning rows not yet stored. The cascade
                // step further down is skipped for them.
                IEntity masterEntity = null;
                // Only stored rows are looked up. An empty Id skips the lookup and is later routed
                // as an add.
                if (updateEntity.Id != string.Empty)
                {
                    // Loads the row as currently stored. The update, move and cascade logic
                    // compares it with the edited copy.
                    IError err = repository.GetEntityById(updateEntity.Id, out masterEntity);
                    // Either a repository error or a missing row aborts the whole preparation,
                    // before anything is queued for this row.
                    if (err.ErrorCode != ErrorCode.NoError || masterEntity == null)
                    {
                        return CreateError(ErrorCode.RepositoryAccessFailed, string.Format(ScadaSystemResources.Error_FileAccess, updateEntity["PROJECTNAME"], repository.RepositoryRef));
                    }
                }

                // The PROJECTNAME field holds the project the row should end up in. The Id, read
                // on the next line, encodes the project it currently lives in.
                var originalProjectName = (string)updateEntity["PROJECTNAME"].Value;

                // Read from the stored Id, so it names the source project. It is compared with
                // originalProjectName to detect a move.
                var projectName = TorlerenEntityId.GetProjectName(updateEntity.Id);
                // True when the Id's project is not among the projects relevant to the target
                // project. Such rows still get queued, but no cascade is attempted for them.
                bool anyProject = !system.GetAllRelevantProjects(originalProjectName).Contains(projectName, StringComparer.OrdinalIgnoreCase);
                
                // If project names don't match, move entity from one repository to another
                if (updateEntity.Id != string.Empty && !(string.Equals(originalProjectName, projectName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Keyed by the source project. For example, a row stored in "A" whose
                    // PROJECTNAME is now "B", for entity "ALARM", is deleted under "A\ALARM" and
                    // added under "B\ALARM".
                    var moveKey = projectName + "\\" + updateEntity.EntityDefinitionRef;
                    // The source key joins the batch ids so that the delete side of the move is
                    // processed too.
                    bulkUpdatesIds.Add(moveKey);
                    // Lists are created on first use. This holds for every dictionary below, so
                    // callers always find a list for any key in bulkUpdatesIds that received
                    // entries of that kind.
                    if (!projDeletes.ContainsKey(moveKey))
                    {
                        projDeletes[moveKey] = new List<EntityUpdate>();
                    }
                    // The record index inside the Id picks which stored record the delete removes.
                    var rowIndex = TorlerenEntityId.GetRecordIndex(updateEntity.Id);
                    // get primary key because some repos use it to track source files
                    var primaryKey = system.GetPrimaryKeyValue(masterEntity);
                    // Built entirely from the stored row (its project and key), because it
                    // describes the record as it exists before the move.
                    projDeletes[moveKey].Add(new EntityUpdate
                    {
                        EntityDefinitionRef = masterEntity.EntityDefinitionRef,
                        ProjectName = (string)masterEntity["PROJECTNAME"].Value,
                        PrimaryKey = primaryKey,
                        DbfUpdate = new DbfRecordUpdate()
                        {
                            RowIndex = rowIndex,
                        },
                        Error = new TorlerenError()
                    });
                    // Only definitions that have a FILEDATA field keep a file per row. The old
                    // file is removed under the stored primary key.
                    if (updateEntityDef.FieldDefinitions.Any(f => f.FieldDefinitionRef == "FILEDATA"))
                    {
                        if (!fileDeletes.ContainsKey(moveKey))
                        {
                            fileDeletes[moveKey] = new List<string>();
                        }
                        fileDeletes[moveKey].Add(primaryKey);
                    }
                    // The add goes to the target project, taken from PROJECTNAME rather than from
                    // the Id.
                    var addKey = originalProjectName + "\\" + updateEntityDef.EntityDefinitionRef;
                    bulkUpdatesIds.Add(addKey);
                    if (!projAdds.ContainsKey(addKey))
                    {
                        // Every key that ends up in bulkUpdatesIds gets a list created on first
                        // use before anything is added to it.
                        projAdds[addKey] = new List<EntityUpdate>();
                    }

                    // Revise the Entity to remove the Identifier and replace the Project name with our Project.  The rest remains unchanged.
                    primaryKey = system.GetPrimaryKeyValue(updateEntity);
                    // Holds only the DBF columns to write. PROJECTNAME and FILEDATA are kept out,
                    // and null values are left out.
                    var fields = new Dictionary<string, string>();

                    // Columns are taken from the definition, so fields of the entity that the
                    // definition does not list are never copied.
                    foreach (var col in updateEntityDef.FieldDefinitions.Select(d => d.FieldDefinitionRef))
                    {
                        // PROJECTNAME is not written as a column. The target project is carried by
                        // the key and by EntityUpdate.ProjectName instead.
                        if (col == "PROJECTNAME") // Points to the Project to Move towards
                        {
                            // continue on... since it isn't necessary to move.
                        }
                        else if (col == "FILEDATA")
                        {
                            // The file write for a moved row is grouped under the target key, next
                            // to the add.
                            if (!fileUpdates.ContainsKey(addKey))
                            {
                                fileUpdates[addKey] = new List<Tuple<string, byte[]>>();
                            }
                            // The new primary key becomes the file name, so it is checked before
                            // queueing. A bad name ends the whole preparation with that error.
                            var validationResult = ValidateFileName(primaryKey, updateEntityDef);
                            if (validationResult != null)
                            {
                                // Returning here leaves the delete already queued for this move in
                                // projDeletes. The caller receives the error instead of rv.
                                return validationResult;
                            }

                            // Queues the FILEDATA bytes under the new primary key. The value is
                            // cast, so FILEDATA is expected to hold a byte array or null.
                            fileUpdates[addKey].Add(Tuple.Create(primaryKey, (byte[])updateEntity[col].Value));
                        }
                        else
                        {
                            // A null column is omitted, so that column is not written for the new
                            // record.
                            if (updateEntity[col].Value != null)
                            {
                                // Non-FILEDATA values are cast to string. Only string-valued
                                // columns reach the DBF record.
                                fields[col] = (string)updateEntity[col].Value;
                            }
                        }
                    }

                    // NewRecordId asks the data layer to append a record in the target project,
                    // since the old row index belongs to the source project.
                    projAdds[addKey].Add(new EntityUpdate
                    {
                        EntityDefinitionRef = updateEntity.EntityDefinitionRef,
                        ProjectName = (string)updateEntity["PROJECTNAME"].Value,
                        PrimaryKey = primaryKey,
                        DbfUpdate = new DbfRecordUpdate()
                        {
                            RowIndex = DbfDataAccess.NewRecordId,
                            Fields = fields
                        },
                        Error = new TorlerenError()
                    });
                }
                else
                {
                    // Regular Updates
                    var key = originalProjectName + "\\" + updateEntityDef.EntityDefinitionRef;
                    // Regular adds and updates share one key, built from the target project.
                    bulkUpdatesIds.Add(key);
                    // Both an add list and an update list are created for the key even though only
                    // one of them will get this row.
                    if (!projAdds.ContainsKey(key))
                    {
                        projAdds[key] = new List<EntityUpdate>();
                    }
                    // Created up front so the update branch below can add to it without checking.
                    if (!projUpdates.ContainsKey(key))
                    {
                        projUpdates[key] = new List<EntityUpdate>();
                    }

                    // A row without a stored record gives -1 here. That value decides between add
                    // and update further down.
                    var rowIndex = TorlerenEntityId.GetRecordIndex(updateEntity.Id);
                    // The key of the edited values. It can differ from the stored key when a key
                    // column was changed.
                    var primaryKey = system.GetPrimaryKeyValue(updateEntity);
                    // The key as stored. It stays null for new rows, which also turns off the
                    // old-file delete below.
                    var sourcePrimaryKey = masterEntity != null ? system.GetPrimaryKeyValue(masterEntity) : null;
                    var fields = new Dictionary<string, string>();

                    // Walks every column of the definition, sorting each into the DBF fields or
                    // the file write.
                    foreach (var col in updateEntityDef.FieldDefinitions.Select(d => d.FieldDefinitionRef))
                    {
                        // PROJECTNAME is left out of the written columns for in-place updates as
                        // well.
                        if (col == "PROJECTNAME") // change to a new Project
                        { }
                        else if (col == "FILEDATA")
                        {
                            // File writes for regular rows share the same key as the record add or
                            // update.
                            if (!fileUpdates.ContainsKey(key))
                            {
                                fileUpdates[key] = new List<Tuple<string, byte[]>>();
                            }
                            // Checked before queueing, as in the move branch. An invalid key
                            // aborts the whole preparation.
                            var validationResult = ValidateFileName(primaryKey, updateEntityDef);
                            if (validationResult != null)
                            {
                                return validationResult;
                            }

                            // Queues the file content under the new key, even when the key is
                            // unchanged.
                            fileUpdates[key].Add(Tuple.Create(primaryKey, (byte[])updateEntity[col].Value));
                            // A change of key renames the file. For example, a key changed from
                            // "VALVE1" to "VALVE2" writes "VALVE2" and deletes "VALVE1". The
                            // comparison is ordinal, so a case-only change also counts.
                            if (sourcePrimaryKey != null && sourcePrimaryKey != primaryKey)
                            {
                                if (!fileDeletes.ContainsKey(key))
                                {
                                    fileDeletes[key] = new List<string>();
                                }
                                fileDeletes[key].Add(sourcePrimaryKey);
                            }
                        }
                        else
                        {
                            // Null values are left out, so those columns keep their stored
                            // contents.
                            if (updateEntity[col].Value != null)
                            {
                                fields[col] = (string)updateEntity[col].Value;
                            }
                        }
                    }

                    // add new record
                    if (rowIndex == -1)
                    {
                        // A row index of -1 means a new record. It is queued as an add with
                        // RowIndex -1, not NewRecordId.
                        projAdds[key].Add(new EntityUpdate()
                        {
                            EntityDefinitionRef = updateEntity.EntityDefinitionRef,
                            ProjectName = (string)updateEntity["PROJECTNAME"].Value,
                            PrimaryKey = primaryKey,
                            DbfUpdate = new DbfRecordUpdate()
                            {
                                RowIndex = rowIndex,
                                Fields = fields
                            },
                            Error = new TorlerenError()
                        });
                    }
                    else
                    {
                        // If record has been rearranged since last update then we need to get 
                        // original value from the DB
                        var oldFields = new Dictionary<string, string>();
                        // Collects the stored value only for columns that actually change. For
                        // example, stored DESC "Pump" against edited "Pump A" gives
                        // oldFields["DESC"] = "Pump". Unchanged columns still go into fields but
                        // not into oldFields.
                        foreach (var kvp in fields)
                        {
                            if (string.Equals((string)masterEntity[kvp.Key].Value, (string)updateEntity[kvp.Key].Value, StringComparison.Ordinal))
                            {
                                continue;
                            }

                            oldFields[kvp.Key] = (string)masterEntity[kvp.Key].Value;
                        }

                        // Identified by the stored row's project and stored primary key, while
                        // Fields carries the new values, including any new key columns.
                        projUpdates[key].Add(new EntityUpdate()
                        {
                            EntityDefinitionRef = masterEntity.EntityDefinitionRef,
                            ProjectName = (string)masterEntity["PROJECTNAME"].Value,
                            PrimaryKey = sourcePrimaryKey,
                            OldFields = oldFields,
                            DbfUpdate = new DbfRecordUpdate()
                            {
                                RowIndex = rowIndex,
                                Fields = fields
                            },
                            Error = new TorlerenError()
                        });
                    }
                }

                // handle cascading changes
                if (cascadeChanges && updateEntity.Id != string.Empty && !anyProject)
                {
                    // The candidates are CLUSTER, every field that other repositories depend on,
                    // and the definition's expression field. A candidate counts only if both its
                    // old and new values are non-empty and differ ordinally. For example, "TAG1"
                    // to "tag1" counts, but "" to "TAG1" does not. The query is lazy and runs at
                    // Any().
                    var childUpdatedFields =
                        updateEntityDef.FieldDefinitions.Where(f => f.FieldDefinitionRef == "CLUSTER" || f.DependentRepositoryFields.Any() || f.FieldDefinitionRef == Variable.GetExpressionField(updateEntityDef.EntityDefinitionRef))
                        .Select(f => f.FieldDefinitionRef)
                        .Where(f => (string)masterEntity[f].Value != string.Empty && (string)updateEntity[f].Value != string.Empty && !string.Equals((string)masterEntity[f].Value, (string)updateEntity[f].Value, StringComparison.Ordinal));

                    // Cascading is only prepared when at least one such field really changes,
                    // which avoids locking queues and scanning repositories for other edits.
                    if (childUpdatedFields.Any())
                    {
                        // lock queues to current thread to allow asynchronous lookups within process of saving cascading changes values.
                        IReadOnlyCollection<IRepository> repositories;
                        // Every Torleren repository's queue is locked. The finally block unlocks
                        // the same set even if preparing the cascade throws.
                        system.GetRepositories(out repositories);
                        try
                        {
                            // Locks queues one after another. If locking throws partway through,
                            // the finally block still calls UnlockQueue on every repository's
                            // queue.
                            foreach (TorlerenRepository currentRepository in repositories.OfType<TorlerenRepository>())
                            {
                                var requestQueue = currentRepository.GetRequestQueue();
                                requestQueue.LockQueueToCurrentThread();
                            }

                            List<string> clusters;
                            // For CONTYPE and DEVICES the list stays empty. GetMatchCriteria then
                            // adds no cluster context, so matching rows in every cluster are
                            // cascaded.
                            if (!cascadeToAllClusters.Contains(masterEntity.EntityDefinitionRef))
                            {
                                // Passes the stored row's own cluster so that it is in the list
                                // even when no stored or edited cluster names it. Definitions
                                // without a CLUSTER field pass an empty string.
                                clusters = BuildClusterList(system, originalProjectName, dbfBulkUpdates, masterEntity["CLUSTER"] != null ? (string)masterEntity["CLUSTER"].Value : string.Empty);
                            }
                            else
                            {
                                clusters = new List<string>();
                            }

                            // Passes the shared changes dictionary, so the cascade for this row
                            // builds on values queued by earlier rows in the batch.
                            TorlerenError workOutErr = system.PrepareCascadingUpdates(updateEntity, masterEntity, clusters, changes);
                            if (workOutErr.ErrorCode != ErrorCode.NoError)
                            {
                                // Keeps the error, whether a warning or a hard failure, and
                                // carries on with the next row instead of returning.
                                rv = workOutErr;
                            }
                        }
                        finally
                        {
                            // Unlocks each Torleren repository's request queue, whether the
                            // cascade finished normally or threw.
                            foreach (TorlerenRepository currentRepository in repositories.OfType<TorlerenRepository>())
                            {
                                var requestQueue = currentRepository.GetRequestQueue();
                                requestQueue.UnlockQueue();
                            }
                        }
                    }
                }

            } // end of foreach (IEntity updateEntity in dbfBulkUpdates.Updates)

            // Convert dict of entity cascading changes into our usual add updates format
            foreach (var entity in changes.Values)
            {
                // Groups cascaded rows by project and entity, dropping the row index used in the
                // changes key.
                var cascadeKey = entity.Project + "\\" + entity.Entity;
                // A key new to projUpdates is also registered in bulkUpdatesIds and
                // repositoriesAffected. A key that already exists got both when its direct update
                // was queued.
                if (!projUpdates.ContainsKey(cascadeKey))
                {
                    projUpdates[cascadeKey] = new List<EntityUpdate>();
                    bulkUpdatesIds.Add(cascadeKey);
                    repositoriesAffected.Add(entity.Entity);
                }

                // Groups the changed fields of one row by the error they carry. For example, NAME
                // carrying warning W and CLUSTER carrying a fresh no-error object give two
                // separate updates with the same RowIndex.
                var errors = new HashSet<IError>(entity.Fields.Values.Select(f => f.Error).ToList()); // list is to avoid list modification inside loop
                foreach (var error in errors)
                {
                    // New values for this error group, keyed by field name. Keys are already
                    // unique because Fields is a dictionary.
                    var fields = entity.Fields.Values.Where(f => f.Error == error).ToDictionary(f => f.Field, f => f.Value);
                    // Matches fields to the same group in the same way, so each update carries old
                    // and new values for the same columns.
                    var oldFields = entity.Fields.Values.Where(f => f.Error == error).ToDictionary(f => f.Field, f => f.OldValue);

                    // Marked Indirect to set it apart from updates the user asked for directly.
                    // The group's error is attached so callers can tell warnings from clean
                    // changes.
                    projUpdates[cascadeKey].Add(new EntityUpdate()
                    {
                        ProjectName = entity.Project,
                        EntityDefinitionRef = entity.Entity,
                        PrimaryKey = entity.PrimaryKey,
                        DbfUpdate = new DbfRecordUpdate()
                        {
                            RowIndex = entity.RowIndex,
                            Fields = fields,
                        },
                        OldFields = oldFields,
                        Indirect = true,
                        Error = error
                    });
                }
            }

            // Prepares the deletes, any source row we are removing from the DB.
            foreach (IEntity deleteEntity in dbfBulkUpdates.Deletes)
            {
                // Each deleted entity must have a known definition, or First throws.
                var entityDefinition = system.GetEntityDefinitions().First(x => x.EntityDefinitionRef == deleteEntity.EntityDefinitionRef);
                repositoriesAffected.Add(deleteEntity.EntityDefinitionRef);

                // Unlike updates, deletes do not check for an empty Id. Each one must resolve to a
                // stored row, or preparation stops with RepositoryAccessFailed.
                var repository = system.GetRepository(deleteEntity.EntityDefinitionRef);
                IEntity masterEntity;
                // The delete is built from the stored row so that the project and primary key are
                // the ones on disk, not the ones in the request.
                IError err = repository.GetEntityById(deleteEntity.Id, out masterEntity);
                if (err.ErrorCode != ErrorCode.NoError || masterEntity == null)
                {
                    return CreateError(ErrorCode.RepositoryAccessFailed, string.Format(ScadaSystemResources.Error_FileAccess, deleteEntity["PROJECTNAME"], repository.RepositoryRef));
                }

                // The project comes from the Id, so a delete always targets the project the row is
                // stored in.
                var projectName = TorlerenEntityId.GetProjectName(deleteEntity.Id);

                // Same "project\entity" key format as adds and updates, so one key can carry all
                // kinds of work.
                var key = projectName + "\\" + entityDefinition.EntityDefinitionRef;
                bulkUpdatesIds.Add(key);
                if (!projDeletes.ContainsKey(key))
                {
                    projDeletes[key] = new List<EntityUpdate>();
                }

                // Record index of the stored row to remove.
                var rowIndex = TorlerenEntityId.GetRecordIndex(deleteEntity.Id);
                // get primary key because some repos use it to track source files
                var primaryKey = system.GetPrimaryKeyValue(masterEntity);
                // Queued with no Fields. Only RowIndex and the stored key identify the record.
                projDeletes[key].Add(new EntityUpdate()
                {
                    EntityDefinitionRef = masterEntity.EntityDefinitionRef,
                    ProjectName = (string)masterEntity["PROJECTNAME"].Value,
                    PrimaryKey = primaryKey,
                    DbfUpdate = new DbfRecordUpdate()
                    {
                        RowIndex = rowIndex,
                    },
                    Error = new TorlerenError()
                });
                // Definitions with FILEDATA also lose the file named by the stored primary key.
                if (entityDefinition.FieldDefinitions.Any(f => f.FieldDefinitionRef == "FILEDATA"))
                {
                    if (!fileDeletes.ContainsKey(key))
                    {
                        fileDeletes[key] = new List<string>();
                    }
                    fileDeletes[key].Add(primaryKey);
                }
            }

            // Reached only when no early return happened. Holds no error, or the last cascade
            // error, which may be only a warning.
            return rv;
        }


        /// <summary>
        /// Runs the checks and then the changes in a fixed order: dependent-field conflicts,
        /// expression conflicts, dependent-field changes, expression changes. A hard error from any
        /// step returns at once. A warning becomes rv and is attached to every change recorded
        /// afterwards, so each change carries the warning it was made under.
        /// </summary>
        private static TorlerenError PrepareCascadingUpdates(this TorlerenSystem system, IEntity updateEntity, IEntity masterEntity, List<string> clusters, Dictionary<string, EntityCascadingChange> changes)
        {
            var rv = new TorlerenError();
            // The definition of the edited row supplies the fields that other repositories depend
            // on.
            IEntityDefinition updateEntityDef = system.GetEntityDefinitions().First(x => x.EntityDefinitionRef == updateEntity.EntityDefinitionRef);

            // Preload the dependent fields for the entity we are updating
            // Duplicate fields are removed since many times ALMGROUP is a foreign key from both ALARM and TRND
            List<KeyValuePair<IFieldDefinition, IList<IFieldDefinition>>> dependentFields =
                updateEntityDef.FieldDefinitions.Where(def => def.DependentRepositoryFields.Any())
                .Select(def => new KeyValuePair<IFieldDefinition, IList<IFieldDefinition>>(def, def.DependentRepositoryFields.ToList()))
                .ToList();

            // Checking the NAME value to the mode is to permit Standby Server Controls to work properly
            if (String.Equals(updateEntity.EntityDefinitionRef, "UNITS", StringComparison.OrdinalIgnoreCase))
            {
                // For a UNITS row whose MODE starts with "STANDBY" (any case), NAME is taken out
                // of the cascade. Changing the name of such a unit then does not rewrite
                // references to it.
                if (dependentFields.Select(d => d.Key.FieldDefinitionRef).Contains("NAME") && ((string)updateEntity["MODE"].Value).StartsWith("STANDBY", StringComparison.OrdinalIgnoreCase))
                {
                    dependentFields.RemoveAll(d => d.Key.FieldDefinitionRef == "NAME");
                }
            }

            IList<IFieldDefinition> dependentFieldList = new List<IFieldDefinition>();
            var keyFieldName = string.Empty;
            // Only the first field with dependents is used as the key field. Any others in the
            // list are not cascaded by this call.
            if (dependentFields.Count > 0)
            {
                // With no dependent fields this stays empty. That makes
                // CheckConflictsInDependentFields return no error and gives
                // WorkOutChangesInDependentFields an empty list.
                keyFieldName = dependentFields.First().Key.FieldDefinitionRef;
                dependentFieldList = dependentFields.First().Value;
            }

            // do the checks 
            // If there is an expression with a value that also exists in the field foreign key you have just altered, then an expected result is to cause an error due to a mapping failure in the Foreign Field Matching algorithm.
            var error = system.CheckConflictsInDependentFields(updateEntity, masterEntity, dependentFieldList, keyFieldName, clusters);
            // Any error that is not a warning stops the cascade for this row before anything is
            // recorded.
            if (error.ErrorCode != ErrorCode.NoError && error.Severity != ErrorSeverity.Warning)
            {
                return error;
            }
            // A warning is kept as rv and does not stop the cascade.
            if (error.ErrorCode != ErrorCode.NoError)
            {
                rv = error;
            }

            // True when the stored row and the edited row differ in cluster or in expression text.
            var expressionIsChanging = CheckExpressions(masterEntity, updateEntity);
            // The expression conflict check is skipped once a dependent-field warning is pending,
            // but the expression changes are still recorded below.
            if (expressionIsChanging && rv.Severity != ErrorSeverity.Warning)
            {
                // Looks for rows whose expressions already use the new value.
                error = system.CheckConflictsInExpressions(updateEntity, masterEntity, clusters);
                if (error.ErrorCode != ErrorCode.NoError && error.Severity != ErrorSeverity.Warning)
                {
                    return error;
                }
                // As with the dependent fields, a warning is kept and work continues.
                if (error.ErrorCode != ErrorCode.NoError)
                {
                    rv = error;
                }
            }

            // Now that the checks have passed, just do the changes
            error = system.WorkOutChangesInDependentFields(masterEntity, updateEntity, dependentFieldList, keyFieldName, rv, clusters, changes);
            // Only repository read failures come back as errors here. Warnings travel inside the
            // recorded changes, not in this result.
            if (error.ErrorCode != ErrorCode.NoError)
            {
                return error;
            }

            // If there is a expressionField, then go through all of the definitions
            if (expressionIsChanging)
            {
                // Records renames in every expression field that refers to the old value.
                error = system.WorkOutChangesInExpressions(masterEntity, updateEntity, clusters, rv, changes);
                if (error.ErrorCode != ErrorCode.NoError)
                {
                    return error;
                }
            }

            // If changes list has no items but we're supposedly raising a warning then get rid of the warning instead
            if (!changes.Any() && rv.Severity == ErrorSeverity.Warning)
            {
                // changes is shared across the whole batch, so the warning is dropped only when no
                // row so far has queued any cascade.
                rv = new TorlerenError();
            }

            return rv;
        }
        
        /// <summary>
        /// Returns a warning when a dependent repository already has a row, in the edited row's
        /// project, that refers to the new key value, so renaming would merge two references. It
        /// returns a fresh no-error object when there is nothing to check or nothing matches.
        /// </summary>
        private static TorlerenError CheckConflictsInDependentFields(this TorlerenSystem system, IEntity updateEntity, IEntity masterEntity, IList<IFieldDefinition> dependentFields, string keyFieldName, List<string> clusters)
        {
            // No key field means nothing can conflict.
            if (string.IsNullOrEmpty(keyFieldName))
            {
                return new TorlerenError();
            }

            // A change of case only, such as "Pump1" to "PUMP1", needs no conflict check, because
            // matching elsewhere ignores case.
            if (string.Equals((string)updateEntity[keyFieldName].Value, (string)masterEntity[keyFieldName].Value, StringComparison.OrdinalIgnoreCase) && !string.Equals((string)updateEntity[keyFieldName].Value, (string)masterEntity[keyFieldName].Value, StringComparison.Ordinal))
            {
                return new TorlerenError();
            }

            foreach (var field in dependentFields)
            {
                // Only non-page dependents are searched.
                if (!field.EntityDefinitionRef.StartsWith("pg", StringComparison.OrdinalIgnoreCase)) // Pages can't have a key - skip them
                {
                    Func<IEntity, bool> matchCriteria;
                    string logicalCluster;
                    // Matches rows whose dependent field equals (or, for CSV fields, contains) the
                    // new key value. When no criteria can be built, GetMatchCriteria returns false
                    // and this dependent is skipped.
                    if (system.GetMatchCriteria(updateEntity, new Dictionary<string,string>{{field.FieldDefinitionRef, (string)updateEntity[keyFieldName].Value}}, clusters, null, out matchCriteria, out logicalCluster))
                    {
                        // Looks in the repository of the dependent field, not the edited row's
                        // repository.
                        var repository = system.GetRepository(field.EntityDefinitionRef) as TorlerenRepository;
                        var projectName = (string)updateEntity["PROJECTNAME"].Value;
                        
                        bool matchedOne = false;

                        // We don't want to check the same file twice. Use this closure to capture that state.
                        Func<IEntity, bool> onlyCheckOncePerFile = (entity) =>
                        {
                            // Once a match has been seen, the filter rejects all later rows, so at
                            // most one row is collected. The answer only needs to know whether a
                            // match exists.
                            if (matchedOne)
                            {
                                // The file was seen earlier. No need to continue check against subsequent entities.
                                return false;
                            }

                            // Records the result of the real criteria, so the outer code can read
                            // matchedOne after the scan.
                            matchedOne = matchCriteria(entity);
                            return matchedOne;
                        };

                        List<IEntity> entities;
                        // Searches only the edited row's project, with no special projects.
                        IError error = repository.GetEntities(projectName, new List<string>(), onlyCheckOncePerFile , out entities);
                        if (error.ErrorCode != ErrorCode.NoError)
                        {
                            // A failed read is reported as a hard failure with the repository's
                            // message appended.
                            return CreateError(ErrorCode.RepositoryAccessFailed, ScadaSystemResources.Error_SaveFailed + error.Message);
                        }

                        // As we cannot anymore guarantee the order of check when multiple clusters are involved, we need
                        // keep this state outside the loop to behave like an "OR" logic. That is, if we have matched something
                        // in any cluster then we are albe to raise a warning.

                        // Change: Since we only check once, we don't iterate over matchedentities. Rather we inspect state of matchedOne. If
                        // it got set to true during lookup, next function executes and as it is not set to false again by entity matching, it
                        // stays as true and we can still rely on it to raise the warning.
                        
                        if (matchedOne)
                        {
                            // raise a warning about cascading changes
                            return CreateError(ErrorCode.SaveFailedWarningOnly);

                        }
                    }
                }
            }

            // No dependent repository held a row matching the new value.
            return new TorlerenError();
        }

        /// <summary>
        /// For each dependent field, finds rows that match the old key value and records the new
        /// value in changes. The callback records into the shared dictionary and returns null, so
        /// matchedEntities is not used. The conflict error passed in is stored with each recorded
        /// field unless that field already carries its own error.
        /// </summary>
        private static TorlerenError WorkOutChangesInDependentFields(this TorlerenSystem system, IEntity masterEntity, IEntity updateEntity, IList<IFieldDefinition> dependentFields, string keyFieldName, TorlerenError conflictError, List<string> clusters, Dictionary<string, EntityCascadingChange> changes)
        {
            // Handles each dependent field the same way; only the skip rules below differ.
            foreach (var dependentField in dependentFields)
            {
                if (dependentField.EntityDefinitionRef.StartsWith("pg", StringComparison.OrdinalIgnoreCase)) // Pages are not user-defined, so no need to check for cascades
                {
                    continue;
                }

                // The dependent field's own definition is needed to see which of its fields are
                // expression fields.
                var entityDef = system.GetEntityDefinition(dependentField.EntityDefinitionRef) as TorlerenEntityDefinition;

                // Handle the case of alarms without object indexes to match against
                if (entityDef.ExpressionFields.Contains(dependentField.FieldDefinitionRef, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                Func<IEntity, bool> matchCriteria;
                string logicalCluster;
                // Unlike the conflict check, matching uses the stored (old) key value, because
                // those are the references that must be rewritten.
                if (system.GetMatchCriteria(masterEntity, new Dictionary<string,string>{{dependentField.FieldDefinitionRef, (string)masterEntity[keyFieldName].Value}}, clusters, null, out matchCriteria, out logicalCluster))
                {
                    var repository = system.GetRepository(dependentField.EntityDefinitionRef) as TorlerenRepository;
                    var projectName = (string)updateEntity["PROJECTNAME"].Value;
                    // Worked out once per dependent repository. When true, every matched row also
                    // gets the new cluster.
                    var updateCluster = system.ClusterChanged(masterEntity, updateEntity, repository);

                    Func<IEntity, EntityUpdate> fillCascadingChange = entity =>
                    {
                        // When the cascaded field is CLUSTER, rows with an empty CLUSTER are left
                        // as they are.
                        if (dependentField.FieldDefinitionRef == "CLUSTER" && (string)entity["CLUSTER"].Value == string.Empty)
                        {
                            // skip!
                            return null;
                        }

                        var entityProjectName = (string)entity["PROJECTNAME"].Value;
                        var rowIndex = TorlerenEntityId.GetRecordIndex(entity.Id);
                        var primaryKey = system.GetPrimaryKeyValue(entity);
                        EntityCascadingChange cascadingChange = null;
                        // Same key format as the shared dictionary, for example "PROJ\ALARM\12",
                        // so a row found by several cascades lands in one entry.
                        var updateKey = entityProjectName + "\\" + entity.EntityDefinitionRef + "\\" + rowIndex.ToString();
                        changes.TryGetValue(updateKey, out cascadingChange);

                        FieldCascadingChange fieldCascadingChange = null;
                        
                        if (cascadingChange != null)
                        {
                            cascadingChange.Fields.TryGetValue(dependentField.FieldDefinitionRef, out fieldCascadingChange);
                        }
                        
                        // Starts from the row's stored value. For CSV fields an already queued
                        // value replaces it so that substitutions stack.
                        var existingChunks = (string)entity[dependentField.FieldDefinitionRef].Value;
                        string newChunks;
                        // CSV fields have the old value swapped for the new one inside the list.
                        // For example, ROLES "Admin, Ops" with "Ops" renamed to "Operators"
                        // becomes "Admin,Operators". Untouched chunks keep their spacing.
                        if (IsCsvField(entity, dependentField.FieldDefinitionRef))
                        {
                            if (fieldCascadingChange != null)
                            {
                                existingChunks = fieldCascadingChange.Value;
                            }
                            newChunks = SubstituteCsvField(existingChunks, (string)masterEntity[keyFieldName].Value, (string)updateEntity[keyFieldName].Value);
                        }
                        else // just subst subvalue as-is
                        {
                            // A plain field is overwritten with the new key value as a whole.
                            newChunks = (string)updateEntity[keyFieldName].Value;
                        }
                        
                        if (cascadingChange == null)
                        {
                            // A row seen for the first time gets an entry whose Fields ignore
                            // case, so "cluster" and "CLUSTER" meet in one slot.
                            var c = new EntityCascadingChange
                            {
                                Project = entityProjectName,
                                Entity = entity.EntityDefinitionRef,
                                RowIndex = rowIndex,
                                PrimaryKey = primaryKey,
                                Fields = new Dictionary<string, FieldCascadingChange>(StringComparer.OrdinalIgnoreCase)
                            };
                            cascadingChange = c; // use tmp var for CoreUnix. Possibly resharper bug.
                            changes[updateKey] = c;
                        }

                        // We have already checked above that there are no conflicts inside any dependent fields
                        // so only the changes to the values of expressions can really lead to conflicts.
                        // So first of, forget the conflict error if there is none for sure. If we don't do this
                        // then we might attempt to write values in attempt to fix errors in other dependent fields.
                        TorlerenError effectiveError = conflictError;
                        // A field with its own stored error keeps that error instead of the
                        // conflict error passed in, so a later cascade does not attach a different
                        // error to it.
                        if (fieldCascadingChange != null && fieldCascadingChange.Error.ErrorCode != ErrorCode.NoError)
                        {
                            // If we did have an error stored, use that instead of general one. This allows for adding
                            // cleaning up of fields in other touched entities instead of failing the whole cascade op.
                            effectiveError = fieldCascadingChange.Error;
                        }

                        // The new field value is recorded only when it differs ordinally from the
                        // old key value. The recorded OldValue is always the row's stored value,
                        // even when an earlier cascade already changed the field.
                        if (!string.Equals((string)masterEntity[keyFieldName].Value, newChunks, StringComparison.Ordinal))
                        {
                            cascadingChange.Fields[dependentField.FieldDefinitionRef] = new FieldCascadingChange
                            {
                                Field = dependentField.FieldDefinitionRef,
                                Value = newChunks,
                                OldValue = (string)entity[dependentField.FieldDefinitionRef].Value,
                                Error = effectiveError
                            }; 
                        }

                        // The row's CLUSTER is set to the edited row's new cluster. OldValue is
                        // taken from the stored copy of the edited row.
                        if (updateCluster)
                        {
                            cascadingChange.Fields["CLUSTER"] = new FieldCascadingChange
                            {
                                Field = "CLUSTER",
                                Value = (string)updateEntity["CLUSTER"].Value,
                                OldValue = (string)masterEntity["CLUSTER"].Value,
                                Error = effectiveError
                            };
                        }

                        // Returning null keeps nothing in matchedEntities. All results live in
                        // changes.
                        return null;
                    };

                    List<EntityUpdate> matchedEntities;
                    // The scan also covers the system's special projects, so references held there
                    // are cascaded too.
                    IError error = repository.GetEntities(projectName, system.SpecialProjects, matchCriteria, fillCascadingChange, out matchedEntities);
                    if (error.ErrorCode != ErrorCode.NoError)
                    {
                        // A failed scan stops the cascade with a hard error. Changes already
                        // recorded for this row stay in the shared dictionary.
                        return CreateError(ErrorCode.RepositoryAccessFailed, ScadaSystemResources.Error_SaveFailed + error.Message);
                    }
                }
            }

            return new TorlerenError();
        }

        /// <summary>
        /// Tells whether expressions elsewhere need rewriting. Returns false for entities that are
        /// not expression entities. Otherwise it returns true when the cluster differs ignoring
        /// case, or when the expression field differs ordinally. For example, cluster "C1" to "C2"
        /// with the same tag gives true.
        /// </summary>
        private static bool CheckExpressions(IEntity masterEntity, IEntity updateEntity)
        {
            if (!Variable.IsExpressionEntity(masterEntity.EntityDefinitionRef))
            {
                return false;
            }

            string exprFieldName = Variable.GetExpressionField(updateEntity.EntityDefinitionRef);
            // A definition without a CLUSTER field is judged only on its expression field.
            if (masterEntity["CLUSTER"] == null || string.Equals((string)masterEntity["CLUSTER"].Value, (string)updateEntity["CLUSTER"].Value, StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals((string)masterEntity[exprFieldName].Value, (string)updateEntity[exprFieldName].Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a warning when any definition with expression fields has a row whose expressions
        /// already use the new value, in the edited row's project. A case-only change returns no
        /// error straight away.
        /// </summary>
        private static TorlerenError CheckConflictsInExpressions(this TorlerenSystem system, IEntity updateEntity, IEntity masterEntity, List<string> clusters)
        {
            string exprFieldName = Variable.GetExpressionField(updateEntity.EntityDefinitionRef);
            if (string.Equals((string)updateEntity[exprFieldName].Value, (string)masterEntity[exprFieldName].Value, StringComparison.OrdinalIgnoreCase) && !string.Equals((string)updateEntity[exprFieldName].Value, (string)masterEntity[exprFieldName].Value, StringComparison.Ordinal))
            {
                return new TorlerenError();
            }

            // Every entity definition is scanned, but only those that declare expression fields
            // can match.
            foreach (IEntityDefinition d in system.GetEntityDefinitions())
            {
                var definition = d as TorlerenEntityDefinition;
                if (definition.ExpressionFields.Any())
                {
                    // Pairs the fields to search with the value to look for, which is the new
                    // value here.
                    var exprSpec = new Tuple<IList<string>, string>(definition.ExpressionFields, (string)updateEntity[exprFieldName].Value);

                    Func<IEntity, bool> matchCriteria;
                    string logicalCluster;
                    // No plain fields are required, so only the cluster context and the expression
                    // match decide.
                    if (system.GetMatchCriteria(updateEntity, new Dictionary<string,string>(), clusters, exprSpec, out matchCriteria, out logicalCluster))
                    {
                        var repository = system.GetRepository(definition.EntityDefinitionRef) as TorlerenRepository;
                        var projectName = (string)updateEntity["PROJECTNAME"].Value;

                        List<IEntity> entities;
                        IError error = repository.GetEntities(projectName, new List<string>(), matchCriteria, out entities);
                        if (error.ErrorCode != ErrorCode.NoError)
                        {
                            return CreateError(ErrorCode.RepositoryAccessFailed, ScadaSystemResources.Error_SaveFailed + error.Message);
                        }

                        // A single matching row is enough to raise the cascading-changes warning.
                        if (entities.Any())
                        {
                            // raise a warning about cascading changes
                            return CreateError(ErrorCode.SaveFailedWarningOnly);
                        }
                    }
                }
            }

            return new TorlerenError();
        }
        
        /// <summary>
        /// For each definition with expression fields, rewrites expressions that refer to the old
        /// value so that they use the new one. Results go into changes. The method reports only
        /// repository read failures, as RepositoryAccessFailed.
        /// </summary>
        private static TorlerenError WorkOutChangesInExpressions(this TorlerenSystem system, IEntity masterEntity, IEntity updateEntity, List<string> clusters, TorlerenError conflictError, Dictionary<string,EntityCascadingChange> changes)
        {
            var rv = new TorlerenError();

            var exprFieldName = Variable.GetExpressionField(updateEntity.EntityDefinitionRef);
            foreach (IEntityDefinition d in system.GetEntityDefinitions())
            {
                var definition = d as TorlerenEntityDefinition;
                if (definition.ExpressionFields.Any())
                {
                    // The search value is the old one, taken from the stored row, because those
                    // references must be renamed.
                    var exprSpec = new Tuple<IList<string>, string>(definition.ExpressionFields, (string)masterEntity[exprFieldName].Value);
                    Func<IEntity, bool> matchCriteria;
                    string clusterContext;
                    // clusterContext receives the logical cluster of the match and is passed to
                    // Parser.Replace for each row.
                    if (system.GetMatchCriteria(masterEntity, new Dictionary<string,string>(), clusters, exprSpec, out matchCriteria, out clusterContext))
                    {
                        var repository = system.GetRepository(definition.EntityDefinitionRef) as TorlerenRepository;
                        var projectName = (string)updateEntity["PROJECTNAME"].Value;
                        // Worked out per repository. It decides whether matched rows also get the
                        // new cluster.
                        var updateCluster = system.ClusterChanged(masterEntity, updateEntity, repository);

                        Func<IEntity, EntityUpdate> fillCascadingChange = entity =>
                        {
                            var entityProjectName = (string)entity["PROJECTNAME"].Value;
                            var rowIndex = TorlerenEntityId.GetRecordIndex(entity.Id);
                            var primaryKey = system.GetPrimaryKeyValue(entity);
                            EntityCascadingChange cascadingChange = null;
                            var updateKey = entityProjectName + "\\" + entity.EntityDefinitionRef + "\\" + rowIndex.ToString();
                            changes.TryGetValue(updateKey, out cascadingChange);

                            FieldCascadingChange fieldCascadingChange = null;
                            
                            if (cascadingChange == null)
                            {
                                var c = new EntityCascadingChange
                                {
                                    Project = entityProjectName,
                                    Entity = entity.EntityDefinitionRef,
                                    RowIndex = rowIndex,
                                    PrimaryKey = primaryKey,
                                    Fields = new Dictionary<string, FieldCascadingChange>(StringComparer.OrdinalIgnoreCase)
                                };
                                cascadingChange = c; // use tmp var for CoreUnix. Possibly resharper bug.
                                changes[updateKey] = c;
                            }
                            
                            // We have already checked above that there are no conflicts inside any dependent fields
                            // so only the changes to the values of expressions can really lead to conflicts.
                            // So first of, forget the conflict error if there is none for sure. If we don't do this
                            // then we might attempt to write values in attempt to fix errors in other dependent fields.
                            TorlerenError effectiveError = conflictError;
                            // Rows without a CLUSTER field pass an empty cluster to the parser.
                            var entityCluster = entity["CLUSTER"] != null ? (string)entity["CLUSTER"].Value : string.Empty;
                            // Each expression field of the row gets the matched names renamed in its text, on top of
                            // a rename earlier in this batch; a field without the name is left alone.
                            foreach (var exprField in definition.ExpressionFields)
                            {
                                // Takes the value already queued for this field, if any, so that
                                // several renames in one batch build on each other.
                                cascadingChange.Fields.TryGetValue(exprField, out fieldCascadingChange);
                                var expression = fieldCascadingChange != null ? fieldCascadingChange.Value : (string)entity[exprField].Value;
                                var renamed = system.Parser.Replace(entityCluster, clusterContext, expression, (string)masterEntity[exprFieldName].Value, (string)updateEntity[exprFieldName].Value);
                                // Fields in which the parser changed nothing are not recorded, so
                                // a matched row may end up with no field changes.
                                if (string.Equals(renamed, expression, StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                // Once replaced by a field's own error, effectiveError stays
                                // replaced for the rest of this row's expression fields and for
                                // CLUSTER.
                                if (fieldCascadingChange != null && fieldCascadingChange.Error.ErrorCode != ErrorCode.NoError)
                                {
                                    // If we did have an error stored, use that instead of general one. This allows for adding
                                    // cleaning up of fields in other touched entities instead of failing the whole cascade op.
                                    effectiveError = fieldCascadingChange.Error;
                                }

                                // Overwrites any earlier queued value for the field. OldValue
                                // stays the row's stored text.
                                cascadingChange.Fields[exprField] = new FieldCascadingChange
                                {
                                    Field = exprField,
                                    Value = renamed,
                                    OldValue = (string)entity[exprField].Value,
                                    Error = effectiveError
                                };
                            }

                            if (updateCluster)
                            {
                                // Unlike the dependent-field cascade, OldValue here is the matched
                                // row's own cluster.
                                cascadingChange.Fields["CLUSTER"] = new FieldCascadingChange
                                {
                                    Field = "CLUSTER",
                                    Value = (string)updateEntity["CLUSTER"].Value,
                                    OldValue = (string)entity["CLUSTER"].Value,
                                    Error = effectiveError
                                };
                            }

                            return null;
                        };

                        List<EntityUpdate> matchedEntities;
                        // Scans the edited row's project plus the special projects.
                        IError error = repository.GetEntities(projectName, system.SpecialProjects, matchCriteria, fillCascadingChange, out matchedEntities);
                        if (error.ErrorCode != ErrorCode.NoError)
                        {
                            return CreateError(ErrorCode.RepositoryAccessFailed, ScadaSystemResources.Error_SaveFailed + error.Message);
                        }

                    }
                }
            }

            return rv;
        }

        /// <summary>
        /// Builds a predicate that matches rows against required field values, the source row's
        /// cluster context and, optionally, an expression search. Returns false without criteria
        /// only when clusters are listed but the source's CLUSTER is empty and cannot be settled.
        /// That happens when there is no implicit cluster, or when more than one cluster is listed.
        /// </summary>
        private static bool GetMatchCriteria(this TorlerenSystem system, IEntity sourceEntity, Dictionary<string, string> fields, List<string> clusters, Tuple<IList<string>, string> exprSpec, out Func<IEntity, bool> matchCriteria, out string logicalCluster)
        {
            matchCriteria = null;
            logicalCluster = string.Empty;
            string originalProject = (string)sourceEntity["PROJECTNAME"].Value;

            // Holds CLUSTER, or SERVER plus the cluster resolved from it, or nothing.
            var clusterContext = system.GetClusterContext(sourceEntity);

            string implicitCluster;
            // Set only when the project's relevant projects contain exactly one cluster.
            bool hasImplicitCluster = system.TryGetImplicitCluster(originalProject, out implicitCluster);
            
            // With an empty cluster list, as for CONTYPE and DEVICES, the context is not added and
            // rows in every cluster can match.
            if (clusters.Count > 0)
            {
                string clusterName;
                // For example, a source with CLUSTER "" while the project has only "MAIN" and one
                // cluster is listed gets "MAIN" as its context.
                if (clusterContext.TryGetValue("CLUSTER", out clusterName) && clusterName == string.Empty)
                {
                    if (!hasImplicitCluster || clusters.Count > 1)
                    {
                        // defer these checks for worse cases
                        return false;
                    }
                    clusterContext["CLUSTER"] = implicitCluster;
                }
                
                if (clusterContext.Count > 0)
                {
                    // Context pairs become required fields too. For example, {NAME=TAG1} becomes
                    // {NAME=TAG1, CLUSTER=C1}, or also gains SERVER when the source has one.
                    fields = fields.Union(clusterContext).ToDictionary(key => key.Key, value => value.Value);
                }
            }

            // Reports the cluster that matching is bound to, or empty when none is required.
            logicalCluster = fields.ContainsKey("CLUSTER") ? fields["CLUSTER"] : string.Empty;
            bool isClusterContextSameAsImplicit = false;
            if (hasImplicitCluster && fields.ContainsKey("CLUSTER"))
            {
                isClusterContextSameAsImplicit = fields["CLUSTER"].Equals(implicitCluster, StringComparison.OrdinalIgnoreCase);
            }
            // True when CLUSTER is the only required field and no expression is searched. In that
            // case the implicit-cluster allowance below is turned off.
            bool renamingClusterOnly = (fields.Count == 1 && fields.ContainsKey("CLUSTER") && exprSpec == null);
            
            matchCriteria = (entity) =>
            {
                // A field the entity lacks (the indexer returns null) counts as matched. Present
                // fields fail when the entity has an empty CLUSTER, several clusters are listed
                // and no expression is searched. Otherwise they must match under one of the rules
                // below.
                var matchedFields = from fieldKeyValuePair in fields
                                    // ignore fields not found in entity; an entity with an empty cluster (yes, this does happen) never matches
                                    // when several clusters are involved and no expressions are used; otherwise compare the values
                    where entity[fieldKeyValuePair.Key] == null ||
                    !(entity["CLUSTER"] != null && (string)entity["CLUSTER"].Value == string.Empty && clusters.Count > 1 && exprSpec == null) &&
                    (
                    // don't check implicit cluster when no expressions are used; this is because implicit clusters may not be the same!
                    (!renamingClusterOnly && hasImplicitCluster && isClusterContextSameAsImplicit && fieldKeyValuePair.Key == "CLUSTER" && (string)entity[fieldKeyValuePair.Key].Value == string.Empty) ||
                        (!IsCsvField(entity, fieldKeyValuePair.Key)
                            ? string.Equals((string)entity[fieldKeyValuePair.Key].Value, fieldKeyValuePair.Value, StringComparison.OrdinalIgnoreCase) || (fieldKeyValuePair.Key == "CLUSTER" && exprSpec != null)
                            : MatchCsvField((string)entity[fieldKeyValuePair.Key].Value, fieldKeyValuePair.Value)))
                    select fieldKeyValuePair;

                // Every required field must pass. An empty fields dictionary passes trivially.
                var fieldsMatched = matchedFields.Count() == fields.Count;

                var exprValueMatched = false;
                if (fieldsMatched)
                {
                    // With an expression search, the row also needs at least one expression field
                    // that the parser matches against the search value.
                    if (exprSpec != null)
                    {
                        var entityCluster = entity["CLUSTER"] != null ? (string)entity["CLUSTER"].Value : string.Empty;
                        // The cluster the search runs in comes from the source's context, not from
                        // the matched row.
                        var lookAtCluster = clusterContext.Keys.Contains("CLUSTER") ? clusterContext["CLUSTER"] : string.Empty;
                        foreach (var exprField in exprSpec.Item1)
                        {
                            // Stops at the first expression field that matches.
                            if (system.Parser.Match(sourceEntity.EntityDefinitionRef, entityCluster, lookAtCluster, (string)entity[exprField].Value, exprSpec.Item2, clusters))
                            {
                                exprValueMatched = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Without an expression search, the field test alone decides.
                        exprValueMatched = true;
                    }
                }

                // The non-short-circuit & gives the same result as && here, since both sides are
                // plain bools.
                return fieldsMatched & exprValueMatched;
            };
            
            return true;
        }

        /// <summary>
        /// Describes where a row lives. A CLUSTER field wins. Otherwise a SERVER field is kept and
        /// its cluster is looked up as the CLUSTER of the SCANNER row with the same NAME, ignoring
        /// case. A row with neither field gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> GetClusterContext(this TorlerenSystem system, IEntity entity)
        {
            var rv = new Dictionary<string, string>();
            if (entity["CLUSTER"] != null)
            {
                rv.Add("CLUSTER", (string)entity["CLUSTER"].Value);
            }
            else if (entity["SERVER"] != null)
            {
                var server = (string)entity["SERVER"].Value;
                rv.Add("SERVER", server);

                // For example, SERVER "IOSrv1" with a scanner row named "iosrv1" in cluster "C1"
                // gives {SERVER: IOSrv1, CLUSTER: C1}.
                var scannerRepo = system.GetRepository("SCANNER") as TorlerenRepository;
                List<IEntity> entities;
                scannerRepo.GetEntities((string)entity["PROJECTNAME"].Value, new List<string>(), e => ((string)e["NAME"].Value).Equals(server, StringComparison.OrdinalIgnoreCase), e => e, out entities);

                // Only the first matching scanner row is used. With no match, the context has
                // SERVER but no CLUSTER.
                IEntity servernameMatch = entities.FirstOrDefault();
                if (servernameMatch != null)
                {
                    // there should always be one only
                    rv.Add("CLUSTER", (string)servernameMatch["CLUSTER"].Value);
                }
            }

            return rv;
        }

        /// <summary>
        /// This resolves the case where some of the server objects don't have a CLUSTER value set in clientreg.dbf,
        /// implying that they are bound to a unique cluster as defined in cluster.dbf
        /// </summary>
        /// <param name="system"></param>
        /// <param name="projectFilter"></param>
        /// <param name="implicitCluster">The value of the unique cluster</param>
        /// <returns></returns>
        private static bool TryGetImplicitCluster(this TorlerenSystem system, string projectFilter, out string implicitCluster)
        {
            // Stays null whenever the method returns false.
            implicitCluster = null;

            var clusterRepo = system.GetRepository("CLUSTER") as TorlerenRepository;
            var projects = system.GetAllRelevantProjects(projectFilter);

            IReadOnlyCollection<IEntity> allClusters;
            // Reads cluster rows across all projects relevant to the filter, not just the one
            // project.
            clusterRepo.GetAllEntities(projects.ToList(), out allClusters);

            // For example, zero cluster rows or two cluster rows both give false. Exactly one
            // gives true with that row's NAME.
            if (allClusters.Count == 0 || allClusters.Count > 1)
            {
                return false;
            }

            implicitCluster = (string)allClusters.First()["NAME"].Value;
            return true;
        }

        /// <summary>
        /// True only when the edited row is not itself a CLUSTER row, its definition and the target
        /// repository's definition both have a CLUSTER field, both old and new clusters are
        /// non-empty, and they differ under current-culture case-insensitive comparison.
        /// </summary>
        private static bool ClusterChanged(this TorlerenSystem system, IEntity masterEntity, IEntity updateEntity, IRepository repository)
        {
            IEntityDefinition updateEntityDef = system.GetEntityDefinitions().First(x => x.EntityDefinitionRef == updateEntity.EntityDefinitionRef);
            IEntityDefinition repositoryDef = system.GetEntityDefinitions().First(e => e.EntityDefinitionRef == repository.RepositoryRef);

            // Rows of the CLUSTER entity never count as a cluster change here.
            if (updateEntityDef.EntityDefinitionRef.ToUpperInvariant() != "CLUSTER" && updateEntityDef.FieldDefinitions.FirstOrDefault(f => f.FieldDefinitionRef == "CLUSTER") != null)
            {
                if (repositoryDef.FieldDefinitions.FirstOrDefault(f => f.FieldDefinitionRef == "CLUSTER") != null && (string)masterEntity["CLUSTER"].Value != string.Empty && (string)updateEntity["CLUSTER"].Value != string.Empty)
                {
                    return !string.Equals((string)masterEntity["CLUSTER"].Value, (string)updateEntity["CLUSTER"].Value, StringComparison.CurrentCultureIgnoreCase);
                }
            }

            return false;
        }


        /// <summary>
        /// Pairs of entity ref and field whose value is a comma-separated list. They are looked up
        /// with KeyValuePair equality, which compares the strings ordinally, so "users" matches but
        /// "USERS" does not.
        /// </summary>
        static List<KeyValuePair<string, string>> csvFields = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("almsrv", "NETADDR"),
            new KeyValuePair<string, string>("repsrv", "NETADDR"),
            new KeyValuePair<string, string>("trnsrv", "NETADDR"),
            new KeyValuePair<string, string>("scanner", "NETADDR"),
            new KeyValuePair<string, string>("OPCSrv", "NETADDR"),
            new KeyValuePair<string, string>("users", "ROLES"),
            new KeyValuePair<string, string>("variable", "WRITEROLES")
        };

        /// <summary>
        /// Entities whose cascades are not limited to any cluster: PrepareUpdateData gives them an
        /// empty cluster list. The set ignores case.
        /// </summary>
        private static HashSet<string> cascadeToAllClusters = new HashSet<string>(new[] { "CONTYPE", "DEVICES" }, StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// With a message, the error keeps that message and its default severity. Without one,
        /// SaveFailedWarningOnly and DataValueTooLong become warnings with their resource text, and
        /// other codes get an empty message.
        /// </summary>
        private static TorlerenError CreateError(ErrorCode errCode, string msg = null)
        {
            var rv = new TorlerenError()
            {
                ErrorCode = errCode,
                Message = msg ?? string.Empty
            };

            if (msg == null)
            {
                switch (errCode)
                {
                    case ErrorCode.SaveFailedWarningOnly:
                        rv.Severity = ErrorSeverity.Warning;
                        rv.Message = ScadaSystemResources.Error_SaveCascadingChanges;
                        break;
                    case ErrorCode.DataValueTooLong:
                        rv.Severity = ErrorSeverity.Warning;
                        rv.Message = ScadaSystemResources.Error_FieldValueTooLong;
                        break;
                }
            }

            return rv;
        }

        private static bool IsCsvField(IEntity entity, string field)
        {
            // A new pair is built for the lookup. Only an exact, case-sensitive match of both
            // entity ref and field returns true.
            return csvFields.Contains(new KeyValuePair<string, string>(entity.EntityDefinitionRef, field));
        }

        /// <summary>
        /// Splits on commas and trims each chunk before comparing, ignoring case. For example,
        /// "Admin, Ops" matched against "ops" returns true. The value itself is not trimmed.
        /// </summary>
        private static bool MatchCsvField(string expression, string value)
        {
            var chunks = expression.Split(new[] { ',' });
            foreach (var chunk in chunks)
            {
                if (string.Equals(chunk.Trim(), value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces every chunk that equals oldChunk (trimmed, ignoring case) with newChunk as
        /// given. Other chunks keep their spacing. For example, "A, B, b" with "b" to "C" gives
        /// "A,C,C".
        /// </summary>
        private static string SubstituteCsvField(string expression, string oldChunk, string newChunk)
        {
            var chunks = expression.Split(new[] { ',' });
            for (int i = 0; i < chunks.Length; i++)
            {
                if (string.Equals(chunks[i].Trim(), oldChunk, StringComparison.OrdinalIgnoreCase))
                {
                    chunks[i] = newChunk;
                }
            }
            // Joined with bare commas, so a replaced chunk loses any space that came before it.
            return string.Join(",", chunks);
        }

        /// <summary>
        /// Collects the cluster names that cascades may cover. It merges stored cluster names from
        /// the relevant projects, NAMEs of CLUSTER rows being saved in this batch, and CLUSTER
        /// values assigned in the batch, without duplicates when case is ignored. additionalCluster
        /// is appended if it is still missing. For example, stored {C1}, a new cluster "C2" and
        /// additional "c1" give {C1, C2}.
        /// </summary>
        private static List<string> BuildClusterList(this ISystem system, string project, IBulkUpdate bulkUpdate, string additionalCluster)
        {
            var clusterRepo = system.GetRepository("CLUSTER");
            var projects = ((TorlerenSystem)system).GetAllRelevantProjects(project);

            IReadOnlyCollection<IEntity> allClusters;
            clusterRepo.GetAllEntities(projects.ToList(), out allClusters);
            // Distinct ignores case, so "Main" and "MAIN" across projects count once.
            var rv = allClusters.Select(e => (string)e["NAME"].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Empty and missing NAMEs are left out, so only real new cluster names are added.
            var newNames = from u in bulkUpdate.Updates
                           where string.Equals(u.EntityDefinitionRef, "CLUSTER", StringComparison.OrdinalIgnoreCase) && u["NAME"] != null && (string)u["NAME"].Value != string.Empty
                           select (string)u["NAME"].Value;

            // Looks at every updated entity with a non-empty CLUSTER, not only CLUSTER rows.
            var assignedClusters = from u in bulkUpdate.Updates
                                   where u["CLUSTER"] != null && (string)u["CLUSTER"].Value != string.Empty
                                   select (string)u["CLUSTER"].Value;

            var allCombined = rv.Union(newNames, StringComparer.OrdinalIgnoreCase).Union(assignedClusters, StringComparer.OrdinalIgnoreCase).ToList();

            // Add the named cluster to update list if not already in it
            if (additionalCluster != string.Empty && !allCombined.Contains(additionalCluster, StringComparer.OrdinalIgnoreCase))
            {
                allCombined.Add(additionalCluster);
            }

            return allCombined;
        }

        /// <summary>
        /// Trims every string field of every updated entity in place. This changes the caller's
        /// bulk update objects. Non-string values such as FILEDATA bytes are left untouched.
        /// </summary>
        private static void PrepareFieldStrings(this ISystem system, TorlerenBulkUpdate dbfBulkUpdates)
        {
            foreach (IEntity e in dbfBulkUpdates.Updates)
            {
                var entityDef = system.GetEntityDefinition(e.EntityDefinitionRef);
                foreach (var fd in entityDef.FieldDefinitions)
                {
                    // Fields the definition lists but the entity does not carry are skipped.
                    if (e[fd.FieldDefinitionRef] != null)
                    {
                        var field = e[fd.FieldDefinitionRef];
                        // take care of trimming a string!
                        if (field.Value is string)
                        {
                            field.Value = ((string)field.Value).Trim();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the entity's definition for the key, so the result depends on which fields that
        /// definition treats as the primary key.
        /// </summary>
        private static string GetPrimaryKeyValue(this ISystem system, IEntity entity)
        {
            var ed = system.GetEntityDefinition(entity.EntityDefinitionRef);
            return ed.GetPrimaryKeyValue(entity);
        }

        /// <summary>
        /// Returns null when the primary key can be used as a file name. Otherwise it returns an
        /// InvalidPrimaryKeyForFileName error whose message names the key fields and the characters
        /// not allowed.
        /// </summary>
        private static IError ValidateFileName(string name, IEntityDefinition entityDef)
        {
            // A null or empty key, or one made only of dots such as "." or "..", counts as empty.
            var empty = string.IsNullOrEmpty(name) || name.All(c => c == '.');
            // Only non-empty names are checked for characters that the platform forbids in file
            // names.
            var hasIllegalChars = !empty && name.IndexOfAny(Path.GetInvalidFileNameChars()) != -1;

            // Almost no repo, other than the Symbol Manager uses file names in a way that prevents it from accepting 
            // no file name or a file name with illegal characters, so check every file update.
            if (!empty && !hasIllegalChars)
            {
                return null;
            }

            string messageFormat;
            // Picks the singular or multi-field wording from how many fields make up the primary
            // key, then picks between the empty and bad-character variants.
            if (entityDef.PrimaryKey.Count == 1)
            {
                if (empty)
                {
                    messageFormat = ScadaSystemResources.Error_InvalidPrimaryKeyForFileName_Empty;
                }
                else
                {
                    messageFormat = ScadaSystemResources.Error_InvalidPrimaryKeyForFileName_Chars;
                }
            }
            else
            {
                if (empty)
                {
                    messageFormat = ScadaSystemResources.Error_InvalidPrimaryKeyForFileName_EmptyMulti;
                }
                else
                {
                    messageFormat = ScadaSystemResources.Error_InvalidPrimaryKeyForFileName_CharsMulti;
                }
            }
            
            // Lists the display names of the key fields, quoted and separated by commas. For
            // example, two key fields give "'X', 'Y'".
            var pkString = string.Join(", ", entityDef.PrimaryKey.Select(key => "'" + entityDef.FieldDefinitions.First(f => f.FieldDefinitionRef == key).DisplayName + "'"));

            // Shows the forbidden characters, separated by spaces, leaving out control characters,
            // which cannot be printed.
            var unprintables = string.Join(" ", Path.GetInvalidFileNameChars().Where(c => !char.IsControl(c)));
            // Formats with the invariant culture. Argument 0 is the key field list and argument 1
            // is the forbidden characters.
            return CreateError(ErrorCode.InvalidPrimaryKeyForFileName, string.Format(CultureInfo.InvariantCulture, messageFormat, pkString, unprintables));
        }
    }
}
