/*
 * Builds and maintains an ndx index file for a dbf repository, with an xml file beside it that
 * records the ndx and dbf write times from the last indexing. IndexDbf queues a full rebuild on
 * one of several request queues, one per processor, taken in turn, and returns a ReIndexTask that
 * the worker completes with a TorlerenError. The rebuild is skipped when the recorded times still
 * match the files. AddIndexKeys adds keys to an existing ndx synchronously and then updates the
 * recorded times, and IndexIsCurrent passes its check to IndexXmlWrapper. Both writing methods
 * delete the ndx when writing keys fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using JaldeMex.Common.RequestQueue;
using JaldeMex.Index;
using JaldeMex.SCADASystem.Resources;

namespace JaldeMex.SCADASystem.CombinedDbfAccess
{
    /// <summary>
    /// Encapsulates accesses to the IndexIO dll.
    /// </summary>
    internal class DbfIndexer : IDbfIndexer
    {
        /// <summary>
        /// Number of keys buffered before each AddKeys call during a full rebuild.
        /// </summary>
        private readonly int blockSize;
        private readonly int processorCount;
        /// <summary>
        /// One queue per processor, created in the constructor and never replaced, so at most
        /// processorCount rebuilds can run at once.
        /// </summary>
        private readonly List<RequestQueue> requestQueues = new List<RequestQueue>();
        /// <summary>
        /// Last queue slot handed out. IndexDbf advances it with Interlocked, never with a plain
        /// write.
        /// </summary>
        private int requestQueueIndex;
        private Encoding encoding;

        /// <summary>
        /// Primary constructor.
        /// </summary>
        /// <param name="blockSize">The block size to write indexed values in MELSALIO.IndexIO</param>
        /// <param name="encoding">The encoding used to generate IndexXml.</param>
        public DbfIndexer(int blockSize, Encoding encoding)
        {
            this.blockSize = blockSize;
            processorCount = Environment.ProcessorCount;
            this.encoding = encoding;
            // Queue names get a fresh Guid so that two DbfIndexer instances never share a name.
            for (int i = 0; i < processorCount; i++)
            {
                requestQueues.Add(new RequestQueue("DbfIndexer_" + Guid.NewGuid().ToString()));
            }
        }

        /// <summary>
        /// Completely (re)indexes a dbf file based upon the supplied column definition.
        /// </summary>
        /// <param name="keys">Ordered enumerable of strings based upon the KeyDefinition
        /// and the</param>
        /// <param name="key">The key (field) to index."/></param>
        /// <param name="repositoryPath">The repository to which the index will be written.</param>
        /// <param name="repositoryName">The internal name of the repostiory to which the index will be written.</param>
        /// <returns>An interface for monitoring the results of the task. Unless completely caceled
        /// the task will set the IsComplete property upon finishing and all indexing information 
        /// should have been updated in the repository named in the input parameters.If the task
        /// erros out the ReIndexTask.Result will contain an error.</returns>
        public IReIndexTask IndexDbf(
            IEnumerable<Tuple<string, int>> keys,
            KeyDefinition key,
            string repositoryPath,
            string repositoryName)
        {
            // This compare-and-swap loop moves requestQueueIndex forward by one, wrapping at
            // processorCount, and retries if another thread moved it first. Concurrent callers
            // therefore get successive slots. For example, with 4 processors and the index at 3,
            // newIndex is (3 + 1) % 4 = 0.
            int newIndex;
            int prevIndex;
            do
            {
                prevIndex = requestQueueIndex;
                newIndex = (prevIndex + 1) % processorCount;
            }
            while (prevIndex != Interlocked.CompareExchange(ref requestQueueIndex, newIndex, prevIndex));

            // The task is created before queuing so it can be returned at once. Its cancel flag is
            // read by the worker between keys.
            var indexTask = new ReIndexTask(repositoryPath, repositoryName);
            requestQueues[newIndex].QueueRequest(
                () =>
                    {
                        // Starts as the default TorlerenError. The early return below reports it
                        // unchanged, and each failure path overwrites its code and message before
                        // the finally block hands it to the task.
                        var result = new TorlerenError();
                        try
                        {
                            IndexXml indexXml;
                            try
                            {
                                // The stored times are compared exactly with the current write
                                // times of the ndx and the resolved dbf. Only an exact match of
                                // both counts as up to date and skips all work.
                                indexXml = IndexXmlFactory.CreateIndexXml(repositoryPath, repositoryName);
                                DateTime lastNdxIndexTime;
                                DateTime lastDbfIndexTime;
                                if (indexXml.GetLastIndexTime(out lastNdxIndexTime, out lastDbfIndexTime))
                                {
                                    var currentNdxWriteTimeUtc = File.GetLastWriteTimeUtc(Path.Combine(repositoryPath, repositoryName + ".ndx"));
                                    var currentDbfWriteTimeUtc = File.GetLastWriteTimeUtc(ExistingFile.Resolve(Path.Combine(repositoryPath, repositoryName + ".dbf")));
                                    if (lastNdxIndexTime == currentNdxWriteTimeUtc && lastDbfIndexTime == currentDbfWriteTimeUtc)
                                    {
                                        // Returning here still runs the finally block, so waiters
                                        // are released with the untouched result.
                                        return;
                                    }
                                }
                            }
                            catch (XmlException)
                            {
                                // Corrupt file -> do nothing
                            }
                            catch (XmlSchemaValidationException)
                            {
                                // Corrupt file -> do nothing
                            }
                            // From here on the index is rebuilt from scratch. The old xml and ndx
                            // are removed so the ndx can be opened with CreateNew, and a new xml
                            // is created for the times written at the end.
                            try
                            {
                                File.Delete(Path.Combine(repositoryPath, repositoryName + ".xml"));
                                File.Delete(Path.Combine(repositoryPath, repositoryName + ".ndx"));
                                indexXml = IndexXmlFactory.CreateIndexXml(repositoryPath, repositoryName);
                            }
                            catch (IOException)
                            {
                                // Every setup failure ends the request. The IO and xml cases
                                // report IndexerFileAccessError, and an access denial reports
                                // NoPermissionToIndexData, each naming the ndx with the trailing
                                // separator trimmed from the path.
                                result.ErrorCode = ErrorCode.IndexerFileAccessError;
                                result.Message = string.Format(ScadaSystemResources.Error_IndexFileAccess, repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), repositoryName + ".ndx");
                                return;
                            }
                            catch (UnauthorizedAccessException)
                            {
                                result.ErrorCode = ErrorCode.NoPermissionToIndexData;
                                result.Message = string.Format(ScadaSystemResources.Error_IndexFileAccess, repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), repositoryName + ".ndx");
                                return;
                            }
                            catch (XmlException)
                            {
                                result.ErrorCode = ErrorCode.IndexerFileAccessError;
                                result.Message = string.Format(ScadaSystemResources.Error_IndexFileAccess, repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), repositoryName + ".ndx");
                                return;
                            }
                            catch (XmlSchemaValidationException)
                            {
                                result.ErrorCode = ErrorCode.IndexerFileAccessError;
                                result.Message = string.Format(ScadaSystemResources.Error_IndexFileAccess, repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), repositoryName + ".ndx");
                                return;
                            }

                            // Keys are always stored as text with the length taken from the key
                            // definition.
                            var indexKeyProperties = new IndexKeyProperties();
                            indexKeyProperties.KeyName = key.KeyName;
                            indexKeyProperties.KeyType = IndexKeyProperties.KeyTypes.Text;
                            indexKeyProperties.KeyLength = key.KeySize;

                            IndexFileOpenProperties fileProperties;
                            fileProperties.FileOpenMode = IndexFileOpenProperties.FileOpenModes.CreateNew;
                            // The new ndx is opened without sharing, so no other reader or writer
                            // can use it while it is being built.
                            fileProperties.FileShareMode = IndexFileOpenProperties.FileShareModes.None;

                            var success = true;
                            try
                            {
                                using (var indexFile = new DBFIndexer(Path.Combine(repositoryPath, repositoryName + ".ndx"), indexKeyProperties, fileProperties, encoding))
                                {
                                    // Keys are buffered and sent in blocks of blockSize. With a
                                    // blockSize of 1000 and 2500 keys, two full blocks are sent
                                    // inside the loop and the last 500 in the flush after it.
                                    var nonIndexedKeys = new List<IndexKey>();
                                    foreach (var nonIndexedKey in keys)
                                    {
                                        nonIndexedKeys.Add(new IndexKey
                                                           {
                                                               Key = nonIndexedKey.Item1,
                                                               RowNumber = nonIndexedKey.Item2
                                                           });
                                        if (nonIndexedKeys.Count == blockSize)
                                        {
                                            var iResponse = indexFile.AddKeys(nonIndexedKeys);
                                            // The buffer is cleared before the error check, so
                                            // when a block fails the trailing flush finds nothing
                                            // to send.
                                            nonIndexedKeys.Clear();
                                            if (iResponse.Error != IndexerResponse.Errors.Success)
                                            {
                                                result.ErrorCode = ErrorCode.IndexerFileAccessError;
                                                result.Message = string.Format(ScadaSystemResources.Error_IndexFileAccess, repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), repositoryName + ".ndx");
                                                success = false;
                                                break;
                                            }
                                        }

                                        // Cancellation is checked after each key. Clearing the
                                        // buffer stops the trailing flush, and success is set to
                                        // false so the partial ndx is deleted below.
                                        if (indexTask.IsCancelationRequested)
                                        {
                                            success = false;
                                            nonIndexedKeys.Clear();
                                            break;
                                        }
                                    }
                                    // Sends the last partial block. This is reached with keys left
                                    // only when the loop ended normally.
                                    if (nonIndexedKeys.Count > 0)
                                    {
                                        if (indexFile.AddKeys(nonIndexedKeys).Error != IndexerResponse.Errors.Success)
                                        {
                                            result.ErrorCode = ErrorCode.IndexerFileAccessError;
                                            result.Message = string.Format(ScadaSystemResources.Error_IndexFileAccess, repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), repositoryName + ".ndx");
                                            success = false;
                                        }
                                    }
                                }
                            }
                            catch (IndexerResponseException)
                            {
                                result.ErrorCode = ErrorCode.IndexerFileAccessError;
                                result.Message = string.Format(ScadaSystemResources.Error_IndexFileAccess, repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), repositoryName + ".ndx");
                                success = false;
                            }
                            // Runs after the using block has disposed the index file, so the
                            // recorded ndx time is read once writing has finished. A later call
                            // compares against these times to decide whether to skip.
                            if (success)
                            {
                                var ndxFileLastWriteTimeUtc = File.GetLastWriteTimeUtc(Path.Combine(repositoryPath, repositoryName + ".ndx"));
                                var dbfFileLastWriteTimeUtc = File.GetLastWriteTimeUtc(ExistingFile.Resolve(Path.Combine(repositoryPath, repositoryName + ".dbf")));
                                indexXml.SetUpdateTime(
                                    ndxFileLastWriteTimeUtc,
                                    dbfFileLastWriteTimeUtc);
                            }
                            else
                            {
                                // Deletes a failed or cancelled ndx so that no partial index is
                                // left next to an xml that describes it. A file that cannot be
                                // deleted is left in place and ignored.
                                try
                                {
                                    File.Delete(Path.Combine(repositoryPath, repositoryName + ".ndx"));
                                }
                                catch (IOException)
                                {
                                }
                                catch (UnauthorizedAccessException)
                                {
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // An unexpected exception is also recorded in the result before it is
                            // rethrown, and the finally block still completes the task.
                            result.ErrorCode = ErrorCode.IndexerFileAccessError;
                            result.Message = string.Format(ScadaSystemResources.Error_IndexFileAccess, repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), repositoryName + ".ndx");
                            throw;
                        }
                        finally
                        {
                            indexTask.SetTaskComplete(result);
                        }
                    },
                CancellationToken.None);

            // The task is returned at once, while indexing continues on the queue thread.
            return indexTask;
        }

        /// <summary>
        /// Adds index keys (rows) to an existing dbf file based upon the supplied column definition.
        /// </summary>
        /// <param name="newKeys">Enumerable of tuples where the first member of the tuple
        /// to index and the second is the row number in the original file.</param>
        /// <param name="key">The key (field) to index."/></param>
        /// <param name="repositoryPath">The path to the repository where the index is to be written.</param>
        /// <param name="repositoryName">The name of the repository where the index is to be written.</param>
        /// <returns>An interface for monitoring the results of the task.</returns>
        public IError AddIndexKeys(
            IEnumerable<Tuple<string, int>> newKeys,
            KeyDefinition key,
            string repositoryPath,
            string repositoryName)
        {
            // Unlike IndexDbf, this runs on the caller's thread and returns only the error, not a
            // task.
            var result = new TorlerenError();

            var indexKeyProperties = new IndexKeyProperties();
            indexKeyProperties.KeyName = key.KeyName;
            indexKeyProperties.KeyType = IndexKeyProperties.KeyTypes.Text;
            indexKeyProperties.KeyLength = key.KeySize;

            IndexFileOpenProperties fileProperties;
            // The existing ndx is opened, so the new keys are appended to it.
            fileProperties.FileOpenMode = IndexFileOpenProperties.FileOpenModes.OpenExisting;
            fileProperties.FileShareMode = IndexFileOpenProperties.FileShareModes.None;

            IndexerResponse response;
            try
            {
                // All new keys are turned into a list and sent in a single AddKeys call, with no
                // blocking by blockSize.
                using (var indexFile = new DBFIndexer(Path.Combine(repositoryPath, repositoryName + ".ndx"), indexKeyProperties, fileProperties, encoding))
                {
                    response = indexFile.AddKeys(
                        newKeys.Select(
                            x => new IndexKey
                                 {
                                     Key = x.Item1,
                                     RowNumber = x.Item2
                                 }).ToList());
                }
            }
            catch (IndexerResponseException ex)
            {
                // The indexer's response is taken from the exception so that the check below
                // treats it as a failed response.
                result.ErrorCode = ErrorCode.IndexerFileAccessError;
                response = ex.Response;
            }
            // Only on success are the recorded ndx and dbf times refreshed, so the xml matches the
            // files after the update. An xml that cannot be read gives an error code but leaves
            // the ndx in place.
            if (response.Error == IndexerResponse.Errors.Success)
            {
                try
                {
                    var indexXml = IndexXmlFactory.CreateIndexXml(repositoryPath, repositoryName);
                    var ndxFileLastWriteTimeUtc = File.GetLastWriteTimeUtc(Path.Combine(repositoryPath, repositoryName + ".ndx"));
                    var dbfFileLastWriteTimeUtc = File.GetLastWriteTimeUtc(ExistingFile.Resolve(Path.Combine(repositoryPath, repositoryName + ".dbf")));
                    indexXml.SetUpdateTime(
                        ndxFileLastWriteTimeUtc,
                        dbfFileLastWriteTimeUtc);
                }
                catch (XmlException)
                {
                    result.ErrorCode = ErrorCode.IndexerFileAccessError;
                }
                catch (XmlSchemaValidationException)
                {
                    result.ErrorCode = ErrorCode.IndexerFileAccessError;
                }
            }
            else
            {
                // On a failed add the ndx is deleted, ignoring IO and access errors. Its write
                // time then no longer matches the recorded one.
                result.ErrorCode = ErrorCode.IndexerFileAccessError;
                try
                {
                    File.Delete(Path.Combine(repositoryPath, repositoryName + ".ndx"));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Determines if the existing dbf and repository are current.
        /// </summary>
        /// <param name="repositoryPath">The path where the repository was found.</param>
        /// <param name="repositoryName">The name of the repository.</param>
        /// <returns>True if the index reflects the current state of the dbf.</returns>
        public bool IndexIsCurrent(string repositoryPath, string repositoryName)
        {
            // No index work happens here. The answer comes from IndexXmlWrapper.
            return IndexXmlWrapper.IndexIsCurrent(repositoryPath, repositoryName);
        }
    }
}
