using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// DBFs can contain multi-line entries, just store and retrieve on-disk with another file.
    /// Usage: technically should be operating on an Entity, but the interpretation of how
    /// to get a file and the data are complex.
    /// </summary>
    internal interface IEntityFileAccess
    {
        /// <summary>
        /// The collection of extensions supported.
        /// </summary>
        /// <remarks>
        /// Most files will have no extensions (dictionary will be empty). This sets up
        /// a key value pair mapping where the key is the field name and the value is the lowercase
        /// file extension including the dot.
        /// For example:
        /// "Cff" => ".cff", "Actions" => ".act"
        /// </remarks>
        IDictionary<string, string> FileExtensions { get; }

        /// <summary>
        /// Retrieves the file-based data for a given field on a DBF item.
        /// </summary>
        /// <param name="projectName">The name of the project being viewed.</param>
        /// <param name="entityKey">
        /// The key of the DBF item associated with file-based data. This is the same
        /// as the field contents of the primary key (commonly the first field of the DBF).
        /// </param>
        /// <param name="entityReference">
        /// The field name under which the key is cataloged. This should allow the
        /// implementation to look up the appropriate file extension, or signal and error if the
        /// name is not found.
        /// </param>
        /// <param name="data">
        /// The resultant data, or null if the data is not accessible for some reason.
        /// </param>
        /// <returns>
        /// Always returns an error structure, some results are invalid.
        /// </returns>
        IError ReadFileData(string projectName, string entityKey, string entityDefinitionRef, out byte[] data);

        /// <summary>
        /// Writes the data to the specified file location. Generally should not be called
        /// directly.
        /// </summary>
        /// <param name="projectName">The name of the project being written to.</param>
        /// <param name="entityKey">
        /// The key of the DBF item associated with file-based data. This is the same
        /// as the field contents of the primary key (commonly the first field of the DBF).
        /// </param>
        /// <param name="entityReference">
        /// The field name under which the key is cataloged. This should allow the
        /// implementation to look up the appropriate file extension, or signal and error if the
        /// name is not found.
        /// </param>
        /// <param name="data">
        /// The resultant data
        /// </param>
        /// <returns>
        /// The error result of the attempted write.
        /// </returns>
        IError WriteFileData(string projectName, string entityKey, string entityDefinitionRef, byte[] data);

        /// <summary>
        /// Delete the file.
        /// </summary>
        /// <param name="projectName">The name of the project being written to.</param>
        /// <param name="entityKey">
        /// The key of the DBF item associated with file-based data. This is the same
        /// as the field contents of the primary key (commonly the first field of the DBF).
        /// </param>
        /// <param name="entityReference">
        /// The field name under which the key is cataloged. This should allow the
        /// implementation to look up the appropriate file extension, or signal and error if the
        /// name is not found.
        /// </param>
        /// <returns></returns>
        IError DeleteFile(string projectName, string entityKey, string entityDefinitionRef);
        /// <summary>
        /// Registers a project with this file access; the project is passed as an entity.
        /// </summary>
        void AddProject(IEntity project);
        /// <summary>
        /// Removes a project that was registered through AddProject.
        /// </summary>
        void RemoveProject(IEntity project);
    }
}
