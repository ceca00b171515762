namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Linq;
    using JaldeMex.Common.ThrowHelper;

    /// <summary>
    /// Entity representing an Torleren err log entry
    /// </summary>
    internal partial class ErrorLogEntity : DynamicObject, IEntity
    {
        // pre-defined error message fields from err log definition
        private const string RecordField = "E_REC";
        /// <summary>
        /// Virtual field added on top of the raw err log record. It holds the id of the entity that
        /// caused the error.
        /// </summary>
        private const string LinkedEntityIdField = "LINKEDENTITYID";
        private const string TableField = "E_TABLE";
        private const string ProjectNameField = "PROJECTNAME";
        private const string ProjectPathField = "PATH";

        private readonly IEntity rawErrorLogEntity;
        private readonly IEntityDefinition entityDefinition;
        private readonly IReadOnlyCollection<IProjectTree> projectTrees;
        private readonly int linkedEntityIdIndex;
        private readonly IField linkedEntityId;

        /// <summary>
        /// Gets reference to entity definition of the entity
        /// </summary>
        public string EntityDefinitionRef
        {
            get { return this.rawErrorLogEntity.EntityDefinitionRef; }
        }

        /// <summary>
        /// Gets the id of the entity
        /// </summary>
        /// <remarks>The id is generated from all fields described as PrimaryKey in entity definition</remarks>
        public string Id
        {
            get { return this.rawErrorLogEntity.Id; }
        }

        /// <summary>
        /// Gets the error of the entity
        /// </summary>
        /// <remarks>An error can be set to communicate failures to upper layers</remarks>
        public IError Error
        {
            get { return this.rawErrorLogEntity.Error; }
        }

        /// <summary>
        /// Gets the number of fields of this entity
        /// </summary>
        /// <remarks>May be greater as the number of available field definitions</remarks>
        public int FieldLength
        {
            get { return this.rawErrorLogEntity.FieldLength; }
        }

        /// <summary>
        /// Gets or sets a field at given index
        /// </summary>
        /// <param name="fieldIndex">index</param>
        /// <returns>field</returns>
        public IField this[int fieldIndex]
        {
            get
            {
                if (fieldIndex < 0 || fieldIndex >= this.FieldLength)
                {
                    throw new IndexOutOfRangeException();
                }

                // The linked id replaces the raw field at its index. Other indices pass through to
                // the raw entity.
                if (fieldIndex == this.linkedEntityIdIndex)
                {
                    return this.linkedEntityId;
                }

                return this.rawErrorLogEntity[fieldIndex];
            }

            set
            {
                throw new NotSupportedException("Entity is readonly");
            }
        }

        /// <summary>
        /// Gets or sets a field by given name
        /// </summary>
        /// <param name="field">name of the field</param>
        /// <returns>field</returns>
        public IField this[string field]
        {
            get
            {
                ThrowHelper.ThrowIfArgumentNull(field, nameof(field));

                // Matched without regard to case, ahead of the raw lookup, so a raw field of the
                // same name is hidden.
                if (field.Equals(LinkedEntityIdField, StringComparison.OrdinalIgnoreCase))
                {
                    return this.linkedEntityId;
                }

                return this.rawErrorLogEntity[field];
            }

            set
            {
                throw new NotSupportedException("Entity is readonly");
            }
        }

        /// <summary>
        /// Returns the enumeration of all dynamic member names.
        /// </summary>
        /// <returns>
        /// The list of dynamic member names.
        /// </returns>
        public override IEnumerable<string> GetDynamicMemberNames()
        {
            // Lists only the defined fields, so LINKEDENTITYID is included only when the
            // definition declares it.
            return this.entityDefinition.FieldDefinitions.Select(x => x.FieldDefinitionRef);
        }

        /// <summary>
        /// Provides the implementation for operations that get member values. Classes derived from the <see cref="T:System.Dynamic.DynamicObject"/> class can override this method to specify dynamic behavior for operations such as getting a value for a property.
        /// </summary>
        /// <param name="binder">Provides information about the object that called the dynamic operation. The binder.Name property provides the name of the member on which the dynamic operation is performed. For example, for the Console.WriteLine(sampleObject.SampleProperty) statement, where sampleObject is an instance of the class derived from the <see cref="T:System.Dynamic.DynamicObject"/> class, binder.Name returns "SampleProperty". The binder.IgnoreCase property specifies whether the member name is case-sensitive.</param>
        /// <param name="result">The result of the get operation. For example, if the method is called for a property, you can assign the property value to <paramref name="result"/>.</param>
        /// <returns>
        /// true if the operation is successful; otherwise, false. If this method returns false, the run-time binder of the language determines the behavior. (In most cases, a run-time exception is thrown.)
        /// </returns>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Names are uppercased before lookup. An unknown name throws from the raw indexer
            // instead of returning false.
            result = this[binder.Name.ToUpperInvariant()];
            return result != null;
        }

        /// <summary>
        /// Provides the implementation for operations that set member values. Classes derived from the <see cref="T:System.Dynamic.DynamicObject"/> class can override this method to specify dynamic behavior for operations such as setting a value for a property.
        /// </summary>
        /// <param name="binder">Provides information about the object that called the dynamic operation. The binder.Name property provides the name of the member to which the value is being assigned. For example, for the statement sampleObject.SampleProperty = "Test", where sampleObject is an instance of the class derived from the <see cref="T:System.Dynamic.DynamicObject"/> class, binder.Name returns "SampleProperty". The binder.IgnoreCase property specifies whether the member name is case-sensitive.</param><param name="value">The value to set to the member. For example, for sampleObject.SampleProperty = "Test", where sampleObject is an instance of the class derived from the <see cref="T:System.Dynamic.DynamicObject"/> class, the <paramref name="value"/> is "Test".</param>
        /// <returns>
        /// true if the operation is successful; otherwise, false. If this method returns false, the run-time binder of the language determines the behavior. (In most cases, a run-time exception is thrown.)
        /// </returns>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // Always throws through the read-only setter, so the return true is never reached.
            this[binder.Name.ToUpperInvariant()] = (IField)value;
            return true;
        }

        /// <summary>
        /// Deep copy of the entity
        /// </summary>
        /// <returns>new copy of the entity</returns>
        public IEntity Clone()
        {
            // The new instance shares the same raw entity and tree collection. Only the wrapper is
            // new.
            return new ErrorLogEntity(this.projectTrees, this.rawErrorLogEntity, this.entityDefinition);
        }

        /// <summary>
        /// Get the linked entity id
        /// </summary>
        /// <returns>linked entity id</returns>
        private string GetLinkedEntityId()
        {
            // Get the "linked" entity id of the database file
            var record = this.rawErrorLogEntity[RecordField].Value.ToString();

            // Convert to int and skip invalid conversion
            int recordIndex;
            // E_REC must parse as an int. Otherwise the entry has an empty linked id.
            if (!int.TryParse(record, out recordIndex))
            {
                return string.Empty;
            }

            // Extract the table path
            var tablePath = this.rawErrorLogEntity[TableField].Value.ToString();

            // File name without extensions is the table id
            var extension = Path.GetExtension(tablePath);
            // Only .dbf table paths can be linked.
            if (!extension.Equals(".dbf", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // Get the table id
            var tableId = Path.GetFileNameWithoutExtension(tablePath);
            if (string.IsNullOrEmpty(tableId))
            {
                return string.Empty;
            }

            // Need to find out the project name the tableId belongs to
            string projectName;
            if (!this.TryGetProjectNameFromDirectory(Path.GetDirectoryName(tablePath), out projectName))
            {
                return string.Empty;
            }

            // Create the entity id of the database file
            return TorlerenEntityId.CreateEntityId(projectName, recordIndex - 1);
        }

        /// <summary>
        /// Try to get a project name from a given project directory
        /// </summary>
        /// <param name="projectDirectory">project directory</param>
        /// <param name="projectName">project name OUT</param>
        /// <returns>true on success, false on error</returns>
        private bool TryGetProjectNameFromDirectory(string projectDirectory, out string projectName)
        {
            // Cleanup directory path
            string projectPath;
            projectName = null;
            try
            {
                // Trailing separators are removed so "C:\P\" and "C:\P" compare equal.
                projectPath = Path.GetFullPath(projectDirectory).TrimEnd(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            }
            catch (Exception ex)
            {
                // Only path format errors count as no match. Any other exception propagates.
                if (ex is ArgumentException || ex is System.Security.SecurityException || ex is NotSupportedException || ex is PathTooLongException)
                {
                    // Invalid characters in path or similar error
                    return false;
                }

                throw;
            }

            // Find out project path
            var project = this.projectTrees.FirstOrDefault(p =>
                {
                    // Compare projects without directory seperators at the end
                    var path = p.ProjectEntity[ProjectPathField].Value.ToString();
                    return projectPath.Equals(path.TrimEnd(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }), StringComparison.OrdinalIgnoreCase);
                });

            // No match found?
            if (project == null)
            {
                return false;
            }

            projectName = project.ProjectEntity[ProjectNameField].Value.ToString();
            return true;
        }
    }
}
