/*
 * Streams entities from a sequence of (project name, DBF accessor) pairs as a lazy enumerable,
 * reading one DBF file at a time. Each enumeration gets a new nested enumerator. It opens a file
 * only when the previous one is used up, reads rows into one reused DbfRecord, skips deleted rows
 * and passes each live row with its project name to the entity factory. I/O and permission
 * failures are rethrown as a SCADASystemException that carries the project name, and the
 * enumerator then stays finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SocialExplorer.IO.FastDBF;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Enumerates the entities of multiple DBF files, whilst maintaining the current file being read.
    /// </summary>
    internal sealed class EntitiesEnumerable : IEnumerable<IEntity>
    {
        /// <summary>
        /// Pairs are taken in order, and each file is opened and read to its end before the next
        /// pair is taken.
        /// </summary>
        private readonly IEnumerable<(string ProjectName, IDbfDataAccess DbfAccesses)> dbfAccesses;
        private readonly IEntityFileAccess entityFileAccess;
        private readonly IEntityFactory entityFactory;
        /// <summary>
        /// Passed to every enumerator, where it picks the sharing mode for each file it opens.
        /// </summary>
        private readonly bool lockDbf;

        public EntitiesEnumerable(IEnumerable<(string ProjectName, IDbfDataAccess DbfAccesses)> dbfAccesses, IEntityFactory entityFactory, IEntityFileAccess entityFileAccess, bool lockDbf)
        {
            this.dbfAccesses = dbfAccesses;
            this.entityFactory = entityFactory;
            this.entityFileAccess = entityFileAccess;
            this.lockDbf = lockDbf;
        }


        /// <summary>
        /// Each call builds a new enumerator that starts again from the first pair; no reading
        /// state is kept in this class.
        /// </summary>
        public IEnumerator<IEntity> GetEnumerator()
        {
            return new EntitiesEnumerator(dbfAccesses, entityFactory, entityFileAccess, lockDbf);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private sealed class EntitiesEnumerator : IEnumerator<IEntity>
        {
            private readonly IEnumerator<(string ProjectName, IDbfDataAccess DbfAccesses)> dbfAccesses;
            private readonly IEntityFactory entityFactory;
            private readonly IEntityFileAccess entityFileAccess;
            private readonly bool lockDbf;
            
            /// <summary>
            /// currentDbfAccess is null before the first file and between files, and that null is
            /// what makes MoveNext open the next pair's file.
            /// </summary>
            private string currentProject;
            private IDbfDataAccess currentDbfAccess;
            /// <summary>
            /// One buffer per file, sized from that file's header and overwritten by every
            /// ReadNext.
            /// </summary>
            private DbfRecord record;
            /// <summary>
            /// Cleared after an I/O failure so every later MoveNext returns false instead of
            /// resuming mid-file.
            /// </summary>
            private bool isValid = true;

            public EntitiesEnumerator(IEnumerable<(string ProjectName, IDbfDataAccess DbfAccesses)> dbfAccesses,
                IEntityFactory entityFactory, IEntityFileAccess entityFileAccess, bool lockDbf)
            {
                this.dbfAccesses = dbfAccesses.GetEnumerator();
                this.entityFactory = entityFactory;
                this.entityFileAccess = entityFileAccess;
                this.lockDbf = lockDbf;
            }

            public IEntity Current { get; private set; }

            object IEnumerator.Current => this.Current;

            /// <summary>
            /// Loops until it finds a live record or runs out of pairs; an empty file, or one whose
            /// rows are all deleted, is closed and skipped. Example: with a file of 0 rows followed
            /// by one of 2 rows whose first is deleted, the first call opens and closes the empty
            /// file, opens the second, skips its deleted row and returns its second row.
            /// </summary>
            public bool MoveNext()
            {
                if (!this.isValid)
                {
                    return false;
                }

                while (true)
                {
                    try
                    {
                        if (this.currentDbfAccess == null)
                        {
                            if (!this.dbfAccesses.MoveNext())
                            {
                                return false;
                            }

                            var next = this.dbfAccesses.Current;

                            this.currentProject = next.ProjectName;
                            this.currentDbfAccess = next.DbfAccesses;
                            // With lockDbf, FileShare.Read lets other processes read but not write
                            // the file while it is being enumerated; otherwise FileShare.ReadWrite
                            // also lets them write.
                            var fileShare = this.lockDbf ? FileShare.Read : FileShare.ReadWrite;
                            this.currentDbfAccess.Open(FileAccess.Read, fileShare);
                            // Built only after Open, because it needs the header of the file that
                            // was just opened.
                            this.record = new DbfRecord(this.currentDbfAccess.DbfFile.Header);
                        }

                        // Skip deleted records
                        do
                        {
                            // False means end of file: the accessor is closed and released right
                            // here, so at most one file is open at a time.
                            if (!this.currentDbfAccess.ReadNext(this.record))
                            {
                                // End of the current project's dbf
                                this.currentDbfAccess.Close();
                                this.currentDbfAccess = null;
                                this.record = null;
                                break;
                            }
                        }
                        while (this.record?.IsDeleted == true);

                        if (this.record == null)
                        {
                            // Move to next project's dbf
                            continue;
                        }

                        // record is only valid until the next iteration
                        // Consumers must call before the next iteration
                        this.Current = this.entityFactory.CreateEntity(this.currentProject, this.record, this.entityFileAccess);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Current is cleared so it no longer returns the entity from the last good
                        // row.
                        this.Current = null;
                        this.isValid = false;
                        // Only IOException and UnauthorizedAccessException are wrapped, and the
                        // wrapper keeps the original HResult and the project being read. Other
                        // exceptions, such as those raised by the factory, pass through unchanged
                        // and leave isValid set.
                        throw new SCADASystemException(new TorlerenError(ErrorCode.File_Access)
                        {
                            HResult = ex.HResult,
                            ProjectName = this.currentProject
                        });
                    }

                    return true;
                }
            }

            public void Reset()
            {
                // A finished or failed pass cannot be rewound; call GetEnumerator again to start a
                // new pass.
                throw new NotSupportedException();
            }

            /// <summary>
            /// Closes the accessor that is still held when enumeration stops early or after an I/O
            /// failure; after a normal end it is already null and nothing happens.
            /// </summary>
            public void Dispose()
            {
                // Close the current DBF file
                if (this.currentDbfAccess != null)
                {
                    this.currentDbfAccess.Close();
                    this.currentDbfAccess = null;
                }
            }
        }
    }
}
