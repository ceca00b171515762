using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.SCADASystem;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Track (persist) the usage of a library object on a page
    /// </summary>
    public class LibraryObjectTracker
    {
        #region Private
        /****** Last Error ******/
        private static LibraryObjectTrackException lastException;
        #endregion

        #region Public
        /// <summary>
        /// Tracks the specified library objects for the specified page, replacing any object that has been tracked on this page before
        /// </summary>
        /// <param name="projectName">The name of the SCADA project the page resides in</param>
        /// <param name="pageName">The name of the page</param>
        /// <param name="pageStyle">The style of the page</param>
        /// <param name="libraryObjects">The library objects tracked on the specified page</param>
        /// <returns>Whether tracking the library objects has succeeded for the southbound service</returns>
        public static bool Save(string projectName, string pageName, short pageStyle, List<LibraryObjectInfo> libraryObjects)
        {
            // The error slot is static and shared by every caller, so it is reset first;
            // GetLastErrorMessage only describes the latest Save.
            lastException = null;

            var system = CtDrawConnector.ScadaSystem;

            IEntityQueryable query;
            var result = system.CreateQuery("pglibobj", out query);
            if (result.ErrorCode != ErrorCode.NoError)
            {
                lastException = new LibraryObjectTrackException(string.Format(Resources.ErrorMessage_LibraryObjectTrackSave_ErrorResult, result.ErrorCode));
                // The query was not created, so there is nothing to dispose and no change is sent.
                return false;
            }

            using (query)
            {
                try
                {
                    // Find the previously persisted library objects for the specified page
                    var existingObjectsQuery = query.WhereProjectIs(projectName).WherePageIs(pageName);
                    // Materialised here because the same rows are later compared, edited in place
                    // and deleted.
                    var existingObjects = existingObjectsQuery.ToList();

                    // Construct the library objects first
                    var entityDefinition = system.GetEntityDefinition("pglibobj");

                    var newObjects = new List<IEntity>();

                    foreach (var item in libraryObjects)
                    {
                        // New entities are only built for comparison at this point; nothing is
                        // persisted until UpdateEntities.
                        var newObject = entityDefinition.CreateEntity(Tuple.Create("PROJECTNAME", (object)projectName));
                        newObject["PAGE"].Value = pageName;
                        newObject["PAGETYPE"].Value = pageStyle.ToInvariantString();
                        newObject["LIBPROJ"].Value = item.Project;
                        newObject["LIBFILE"].Value = item.File;
                        newObject["LIBPAGE"].Value = item.Page;
                        newObject["LIBTYPE"].Value = item.Type.ToInvariantString();
                        newObject["VERSION"].Value = item.Version.ToString();

                        newObjects.Add(newObject);
                    }

                    var bulkUpdate = new TorlerenBulkUpdate
                    {
                        Updates = new List<IEntity>(),
                        Deletes = new List<IEntity>()
                    };

                    // Delete outdated library objects
                    var outDatedObjects = existingObjects.Except(newObjects, LibraryObjectComparer.Instance).ToList();
                    // Update new library objects
                    foreach (var item in newObjects.Except(existingObjects, LibraryObjectComparer.Instance))
                    {
                        // An outdated row is reused and overwritten instead of deleting it and
                        // inserting a new one. For example, with 3 outdated rows and 1 new object,
                        // one row is updated and 2 are deleted.
                        if (outDatedObjects.Count > 0)
                        {
                            outDatedObjects[0]["PAGETYPE"].Value = item["PAGETYPE"].Value;
                            outDatedObjects[0]["LIBPROJ"].Value = item["LIBPROJ"].Value;
                            outDatedObjects[0]["LIBFILE"].Value = item["LIBFILE"].Value;
                            outDatedObjects[0]["LIBPAGE"].Value = item["LIBPAGE"].Value;
                            outDatedObjects[0]["LIBTYPE"].Value = item["LIBTYPE"].Value;
                            outDatedObjects[0]["VERSION"].Value = item["VERSION"].Value;
                            bulkUpdate.Updates.Add(outDatedObjects[0]);
                            outDatedObjects.RemoveAt(0);
                        }
                        else
                        {
                            // Once no outdated rows remain, the new entity is added as an insert.
                            bulkUpdate.Updates.Add(item);
                        }
                    }
                    // Only the outdated rows that were not reused are deleted.
                    bulkUpdate.Deletes = outDatedObjects;

                    // Persist the changes in batch
                    result = system.UpdateEntities(bulkUpdate, false);
                    if (result.ErrorCode != ErrorCode.NoError)
                    {
                        lastException = new LibraryObjectTrackException(string.Format(Resources.ErrorMessage_LibraryObjectTrackSave_ErrorResult, result.ErrorCode));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from querying, building or updating is stored rather than
                    // thrown, so Save reports failure only through its return value.
                    lastException = new LibraryObjectTrackException(Resources.ErrorMessage_LibraryObjectTrackSave_Exception, ex);
                }
            }

            // Success means that no error was recorded on any path above.
            return lastException == null;
        }
        /// <summary>
        /// Gets the last error message that might occur from the Save method
        /// </summary>
        /// <returns>The last error message that might occur from the Save method</returns>
        public static string GetLastErrorMessage()
        {
            var errorMessage = string.Empty;
            if (lastException != null)
            {
                // Inner exception messages are included, one per line.
                errorMessage = LibraryObjectTrackException.GetFullMessage(lastException);
            }
            return errorMessage;
        }
        #endregion

        /// <summary>
        /// Encapsulates the information for a library object
        /// </summary>
        public class LibraryObjectInfo
        {
            #region Private
            /// <summary>
            /// Initializes an instance of LibraryObjectInfo with the specified information
            /// </summary>
            /// <param name="type">The type of the library object</param>
            /// <param name="project">The SCADA project that the library object source page belongs to</param>
            /// <param name="file">The graphics library file that the library object source page belongs to</param>
            /// <param name="page">The source page of the library object</param>
            /// <param name="version">The version (ID) of the library object source page</param>
            public LibraryObjectInfo(short type, string project, string file, string page, Guid version)
            {
                Type = type;
                Project = project;
                File = file;
                Page = page;
                Version = version;
            }
            #endregion

            #region Public
            /// <summary>
            /// Gets the type of the library object (eg: synoptic object, visual template)
            /// </summary>
            public short Type
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the SCADA project that the library object source page belongs to
            /// </summary>
            public string Project
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the graphics library file that the library object source page belongs to
            /// </summary>
            public string File
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the source page of the library object
            /// </summary>
            public string Page
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the version (Id) of the library object source page
            /// </summary>
            public Guid Version
            {
                get;
                private set;
            }
            #endregion
        }
    }
}
