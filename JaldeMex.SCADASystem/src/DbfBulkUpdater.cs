/*
 * Writes batches of record deletions, updates and additions into dbf files and logs each touched
 * record in a per-directory changes dbf. BulkUpdateRecords works in two passes: it first opens one
 * accessor per distinct entity dbf path and one per distinct changes directory, then walks the
 * same updates again, doing deletes before updates and adds and logging each record after it is
 * written. Both public methods report failures through a returned TorlerenError. Exception types
 * outside the listed set are the exception: they are rethrown once the handles are closed.
 * AddDummyRecord appends a single changes entry on its own.
 */
namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Common.ThrowHelper;
    using Resources;

    /// <summary>
    /// Every accessor comes from the injected factory, and each method closes what it opened before
    /// returning, so no file handle is held between calls.
    /// </summary>
    internal class DbfBulkUpdater : IDbfBulkUpdater
    {
        /// <summary>
        /// Name of the Name field within the Changes dbf file
        /// </summary>
        private const string ChangesDbfName = "NAME";

        /// <summary>
        /// Name of the Record No. field within the dbf file
        /// </summary>
        private const string ChangesDbfRecordNo = "RECORD_NO";

        /// <summary>
        /// The underlying dbf data access factory
        /// </summary>
        private readonly IDbfDataAccessFactory dbfDataAccessFactory;

        /// <summary>
        /// List of exceptions to catch and bundle into an error return status rather than throw up the call chain
        /// </summary>
        private List<Type> exceptions = new List<Type> 
                                              {
                                                  typeof(ArgumentException),
                                                  typeof(ArgumentNullException),
                                                  typeof(ArgumentOutOfRangeException), 
                                                  typeof(DirectoryNotFoundException),
                                                  typeof(FileNotFoundException),
                                                  typeof(IOException),
                                                  typeof(PathTooLongException),
                                                  typeof(NotSupportedException),
                                                  typeof(UnauthorizedAccessException)
                                              };

        public DbfBulkUpdater(IDbfDataAccessFactory dbfDataAccessFactory)
        {
            ThrowHelper.ThrowIfArgumentNull(dbfDataAccessFactory, "dbfDataAccessFactory");

            this.dbfDataAccessFactory = dbfDataAccessFactory;
        }

        public TorlerenError AddDummyRecord(string projectPath)
        {
            var status = new TorlerenError();
            // The accessor is created outside the try, so an exception from the factory reaches
            // the caller directly and no Close is attempted.
            var changesDbf = dbfDataAccessFactory.GetDbfDataAccess(Path.Combine(projectPath, "changes.DBF"));
            try
            {
                changesDbf.Open(FileAccess.ReadWrite, FileShare.ReadWrite);
                // The entry's NAME is the literal Variable and its RECORD_NO is left empty, unlike
                // the entries BulkUpdateRecords writes, which carry a 1-based record number.
                var fields = new Dictionary<string, string> { { ChangesDbfName, "Variable" }, { ChangesDbfRecordNo, string.Empty } };
                // NewRecordId makes Write append a fresh record; for a new record Write returns -1
                // only when a named column is missing from the file's header.
                var result = changesDbf.Write(DbfDataAccess.NewRecordId, fields);

                if (result == -1)
                {
                    status.ErrorCode = ErrorCode.InternalError;
                    status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_RecordUpdate, projectPath, "changes");
                }
            }
            catch (Exception e)
            {
                status.ErrorCode = ErrorCode.InternalError;
                status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_FileAccess, projectPath, "changes");

                // The list is matched by exact runtime type, so an exception derived from a listed
                // type but not itself listed is rethrown rather than turned into a status.
                if (!exceptions.Contains(e.GetType()))
                {
                    throw;
                }
            }
            finally
            {
                // Close returns at once on an accessor that never opened, so reaching here after a
                // failed Open does nothing further.
                if (changesDbf != null)
                {
                    changesDbf.Close();
                }
            }

            return status;
        }

        public TorlerenError BulkUpdateRecords(ICollection<DbfBulkUpdate> dbfBulkUpdates)
        {
            // Prepare the dbf's for update
            IDictionary<string, IDbfDataAccess> dataStores = new Dictionary<string, IDbfDataAccess>();
            IDictionary<string, IDbfDataAccess> changesStores = new Dictionary<string, IDbfDataAccess>();
            TorlerenError status = new TorlerenError();
            // In this first pass, paths already in a dictionary are skipped, so several updates
            // against the same entity dbf or the same directory share one open handle; three
            // updates to entity A in one directory open A.DBF and changes.DBF once each.
            foreach (var item in dbfBulkUpdates)
            {
                try
                {
                    // Open dbf for the entity type to update
                    var fullPath = Path.Combine(item.PathToDBF, item.EntityRef + ".DBF");
                    if (!dataStores.ContainsKey(fullPath))
                    {
                        var dataStore = dbfDataAccessFactory.GetDbfDataAccess(fullPath);
                        dataStore.Open(FileAccess.ReadWrite, FileShare.ReadWrite);
                        dataStores[fullPath] = dataStore;
                    }
                }
                catch (Exception e)
                {
                    status.ErrorCode = ErrorCode.InternalError;
                    status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_FileAccess, item.ProjectName, item.EntityRef);
                    // An accessor whose Open threw was never added to its dictionary, so CloseAll
                    // only reaches handles that did open.
                    CloseAll(changesStores, dataStores);

                    if (!exceptions.Contains(e.GetType()))
                    {
                        throw;
                    }

                    // The finally block only covers the write phase, so the handles already
                    // opened are closed above before returning.
                    return status;
                }

                try
                {
                    // Open dbf for the project changes dbf
                    if (!changesStores.ContainsKey(item.PathToDBF))
                    {
                        var changesStore = dbfDataAccessFactory.GetDbfDataAccess(Path.Combine(item.PathToDBF, "changes.DBF"));
                        changesStore.Open(FileAccess.ReadWrite, FileShare.ReadWrite);
                        changesStores[item.PathToDBF] = changesStore;
                    }
                }
                catch (Exception e)
                {
                    status.ErrorCode = ErrorCode.InternalError;
                    status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_FileAccess, item.ProjectName, "changes");
                    CloseAll(changesStores, dataStores);

                    if (!exceptions.Contains(e.GetType()))
                    {
                        throw;
                    }

                    return status;
                }
            }

            // Severity is set only after every open has succeeded, so it is carried by every
            // status the write phase returns, including a successful one; an empty collection
            // comes straight here.
            status.Severity = ErrorSeverity.UserError;

            // The finally attached to this try closes every handle whether the write phase
            // completes, breaks off with a status or throws.
            try
            {
                foreach (var item in dbfBulkUpdates)
                {
                    var fullPath = Path.Combine(item.PathToDBF, item.EntityRef + ".DBF");
                    // These lookups rely on the first pass having opened every path, so the
                    // collection must yield the same items in both passes.
                    var dataStore = dataStores[fullPath];
                    var changesStore = changesStores[item.PathToDBF];

                    // A failure in an earlier item only breaks that item's inner loop; this check
                    // then skips every later item, and writes already made are not undone.
                    if (status.ErrorCode == ErrorCode.OK)
                    {
                        // Process dbf deletes first
                        var recordDeleteIndexes = item.Deletes.Select(d => d.DbfUpdate.RowIndex);
                        foreach (var recordDeleteIndex in recordDeleteIndexes)
                        {
                            // Delete sets the record's deleted flag and writes it back, returning
                            // false when the row cannot be read.
                            var result = dataStore.Delete(recordDeleteIndex);
                            if (!result)
                            {
                                status.ErrorCode = ErrorCode.InternalError;
                                status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_RecordUpdate, item.ProjectName, item.EntityRef);
                                break;
                            }

                            // RECORD_NO is the 0-based row index plus one, so a delete at row
                            // index 4 is logged as 5.
                            var fields = new Dictionary<string, string> { { ChangesDbfName, item.EntityRef }, { ChangesDbfRecordNo, (recordDeleteIndex + 1).ToString() } };
                            var writeResult = changesStore.Write(DbfDataAccess.NewRecordId, fields);

                            if (writeResult == -1)
                            {
                                status.ErrorCode = ErrorCode.InternalError;
                                status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_RecordUpdate, item.ProjectName, "changes");
                                break;
                            }
                        }
                    }

                    if (status.ErrorCode == ErrorCode.OK)
                    {
                        // Then process dbf updates and adds
                        var recordChanges = item.Updates.Where(u => u.Error.ErrorCode == ErrorCode.OK).Select(u => u.DbfUpdate).Concat(item.Adds.Select(a => a.DbfUpdate));
                        // Updates whose own Error is not OK are left out, and adds follow after
                        // all remaining updates.
                        foreach (var recordChange in recordChanges)
                        {
                            // Write's return value overwrites RowIndex, so after an add the
                            // caller's DbfUpdate carries the index the record received, and after
                            // a failure it holds -1.
                            recordChange.RowIndex = dataStore.Write(recordChange.RowIndex, recordChange.Fields);

                            if (recordChange.RowIndex == -1)
                            {
                                status.ErrorCode = ErrorCode.InternalError;
                                status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_RecordUpdate, item.ProjectName, item.EntityRef);
                                break;
                            }

                            // The log uses the index Write returned, so an add that landed at
                            // index 9 is logged with RECORD_NO 10.
                            var fields = new Dictionary<string, string> { { ChangesDbfName, item.EntityRef }, { ChangesDbfRecordNo, (recordChange.RowIndex + 1).ToString() } };
                            var result = changesStore.Write(DbfDataAccess.NewRecordId, fields);

                            if (result == -1)
                            {
                                status.ErrorCode = ErrorCode.InternalError;
                                status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_RecordUpdate, item.ProjectName, "changes");
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                status.ErrorCode = ErrorCode.InternalError;
                // An exception here may come after some records were already written, so the
                // message reports a partial update together with the exception's own text.
                status.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_PartialUpdate, e.Message);

                if (!exceptions.Contains(e.GetType()))
                {
                    throw;
                }
            }
            finally
            {
                // Close all handles off
                CloseAll(changesStores, dataStores);
            }

            return status;
        }

        /// <summary>
        /// Changes accessors are closed before entity accessors.
        /// </summary>
        private static void CloseAll(IDictionary<string, IDbfDataAccess> changesStores, IDictionary<string, IDbfDataAccess> dataStores)
        {
            foreach (var store in changesStores.Values)
            {
                store.Close();
            }

            foreach (var store in dataStores.Values)
            {
                store.Close();
            }
        }
    }
}
