/*
 * Reads, writes and deletes per-entity data files, building each path from a project name, an
 * entity key and an entity definition ref. The map from project to folder starts from the project
 * entities passed in and can be changed later through AddProject and RemoveProject. The map from
 * definition to extension is fixed at construction. Each operation reports failure through the
 * returned IError instead of throwing: I/O failures become File_Access and permission failures
 * become File_Permissions, and only reads retry, and only on a sharing violation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JaldeMex.SCADASystem.Resources;

namespace JaldeMex.SCADASystem
{
    internal sealed class EntityFileAccess : IEntityFileAccess
    {
        /// <summary>
        /// Compared with IOException.HResult in ReadFileData to decide whether a failed read should
        /// be retried.
        /// </summary>
        private const uint ErrorSharingViolation = 0x80070020;
        /// <summary>
        /// Total number of read attempts, counting the first one.
        /// </summary>
        private const int MaxRetries = 3;

        private readonly IDictionary<string, string> projectPaths;
        private readonly IDictionary<string, string> fileExtensions;

        public EntityFileAccess(IEnumerable<IEntity> projectEntities, IEnumerable<IEntityDefinition> entityDefinitions)
        {
            // Keys use ToDictionary's default case-sensitive string comparison, and two project
            // entities with the same PROJECTNAME make ToDictionary throw.
            this.projectPaths = projectEntities.ToDictionary(
                e => (string)e["PROJECTNAME"].Value,
                e => (string)e["Path"].Value);

            // Only ITorlerenEntityDefinition instances with a non-empty extension get an entry, so
            // GetFilename fails for entities of any other definition. A repeated
            // EntityDefinitionRef makes ToDictionary throw.
            this.fileExtensions = entityDefinitions
                .OfType<ITorlerenEntityDefinition>()
                .Where(d => !string.IsNullOrEmpty(d.DataFileExtension))
                .ToDictionary(
                    d => d.EntityDefinitionRef,
                    d => d.DataFileExtension);
        }

        public IDictionary<string, string> FileExtensions => this.fileExtensions;

        /// <summary>
        /// Worked example: the first two attempts hit a sharing violation, so retries becomes 1 and
        /// then 2, with a 100 ms sleep after each. If the third attempt also fails, ++retries
        /// reaches 3 and a File_Access error is returned. Any other IOException fails at once,
        /// including the FileNotFoundException that GetFilename throws for an unknown project or
        /// definition.
        /// </summary>
        public IError ReadFileData(string projectName, string entityKey, string entityDefinitionRef, out byte[] data)
        {
            data = null;

            var error = new TorlerenError();

            var retries = 0;
            while (retries < MaxRetries)
            {
                try
                {
                    data = File.ReadAllBytes(this.GetFilename(projectName, entityKey, entityDefinitionRef));
                }
                catch (IOException ex)
                {
                    if (ex.HResult == unchecked((int)ErrorSharingViolation) && ++retries < MaxRetries)
                    {
                        // HResult INFO: https://learn.microsoft.com/en-us/windows/win32/winauto/uiauto-error-codes
                        // 80070020 - The process cannot access the file because it is being used by another process.
                        Thread.Sleep(100);
                        continue;
                    }

                    error.ErrorCode = ErrorCode.File_Access;
                    error.Severity = ErrorSeverity.Error;
                    error.Message = string.Format(ScadaSystemResources.Error_FileAccess, projectName, entityDefinitionRef);
                    error.ProjectName = projectName;
                    error.EntityDefinitionRef = entityDefinitionRef;
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    // HResult INFO: https://learn.microsoft.com/en-us/windows/win32/winauto/uiauto-error-codes
                    // 80070005 - Access is denied
                    error.ErrorCode = ErrorCode.File_Permissions;
                    error.Severity = ErrorSeverity.Error;
                    error.Message = string.Format(ScadaSystemResources.Error_FileAccess, projectName, entityDefinitionRef);
                    error.ProjectName = projectName;
                    error.EntityDefinitionRef = entityDefinitionRef;
                }
            
                // Reached after a successful read or a permission failure; neither one is retried.
                break;
            }

            // On success this is an empty TorlerenError. Check ErrorCode rather than null, and data
            // stays null whenever an error is returned.
            return error;
        }

        public IError WriteFileData(string projectName, string entityKey, string entityDefinitionRef, byte[] data)
        {
            var error = new TorlerenError();
            try
            {
                // A null payload writes an empty file instead of failing. Writes are never
                // retried, and their error messages start with the save-failed text.
                File.WriteAllBytes(this.GetFilename(projectName, entityKey, entityDefinitionRef), data ?? new byte[0]);
            }
            catch (IOException)
            {
                error.ErrorCode = ErrorCode.File_Access;
                error.Severity = ErrorSeverity.Error;
                error.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_FileAccess, projectName, entityDefinitionRef);
                error.ProjectName = projectName;
                error.EntityDefinitionRef = entityDefinitionRef;
            }
            catch (UnauthorizedAccessException)
            {
                // HResult INFO: https://learn.microsoft.com/en-us/windows/win32/winauto/uiauto-error-codes
                error.ErrorCode = ErrorCode.File_Permissions;
                error.Severity = ErrorSeverity.Error;
                error.Message = ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_FileAccess, projectName, entityDefinitionRef);
                error.ProjectName = projectName;
                error.EntityDefinitionRef = entityDefinitionRef;
            }

            return error;
        }

        public IError DeleteFile(string projectName, string entityKey, string entityDefinitionRef)
        {
            var error = new TorlerenError();
            try
            {
                // File.Delete does not throw when the file is missing from an existing folder, but
                // an unknown project or definition still returns File_Access through GetFilename.
                File.Delete(this.GetFilename(projectName, entityKey, entityDefinitionRef));
            }   
            catch (IOException)
            {
                error.ErrorCode = ErrorCode.File_Access;
                error.Severity = ErrorSeverity.Error;
                error.Message = string.Format(ScadaSystemResources.Error_FileAccess, projectName, entityDefinitionRef);
                error.ProjectName = projectName;
                error.EntityDefinitionRef = entityDefinitionRef;
            }
            catch (UnauthorizedAccessException)
            {
                // HResult INFO: https://learn.microsoft.com/en-us/windows/win32/winauto/uiauto-error-codes
                error.ErrorCode = ErrorCode.File_Permissions;
                error.Severity = ErrorSeverity.Error;
                error.Message = string.Format(ScadaSystemResources.Error_FileAccess, projectName, entityDefinitionRef);
                error.ProjectName = projectName;
                error.EntityDefinitionRef = entityDefinitionRef;
            }

            return error;
        }

        public void AddProject(IEntity project)
        {
            // Adds the folder for this project name or replaces it, so later file calls for that
            // project use the new path at once.
            this.projectPaths[(string)project["PROJECTNAME"].Value] = (string)project["Path"].Value;
        }

        public void RemoveProject(IEntity project)
        {
            // Removing an unknown name does nothing; after removal, file calls for that project
            // return File_Access errors.
            this.projectPaths.Remove((string)project["PROJECTNAME"].Value);
        }

        /// <summary>
        /// Throws FileNotFoundException for an unknown project or definition, and the public
        /// methods catch it as an IOException. Path.ChangeExtension replaces any extension already
        /// on the entity name and adds the dot when it is missing: folder root, entity ABC and
        /// extension dat give root\ABC.dat on Windows.
        /// </summary>
        private string GetFilename(string projectName, string entityName, string entityDefinitionRef)
        {
            if (!this.projectPaths.TryGetValue(projectName, out var projectPath) ||
                !this.fileExtensions.TryGetValue(entityDefinitionRef, out var fileExtension))
            {
                throw new FileNotFoundException();
            }

            return Path.ChangeExtension(Path.Combine(projectPath, entityName), fileExtension);
        }
    }
}
