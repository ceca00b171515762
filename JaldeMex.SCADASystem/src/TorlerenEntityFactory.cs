namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SocialExplorer.IO.FastDBF;

    /// <summary>
    /// Supports creating entities.
    /// </summary>
    internal sealed partial class TorlerenEntityFactory : IEntityFactory
    {
        /// <summary>
        /// Field 0 of this definition must be PROJECTNAME, as CreateEntity writes it there.
        /// </summary>
        private readonly IEntityDefinition entityDefinition;
        private readonly IFieldDefinition editCodeFieldDefinition;
        private readonly IFieldDefinition linkedProjectFieldDefinition;
        private readonly IFieldDefinition fileDataFieldDefinition;
        /// <summary>
        /// Cached array length for created entities, computed on first use.
        /// </summary>
        private Int32? fieldArraySize;

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenEntityFactory"/> class.
        /// </summary>
        /// <param name="entityDefinition">Definition of the entity.</param>
        /// <param name="requestedFields">The collection of filter/sortby/field/field=fieldvalue selections.</param>
        public TorlerenEntityFactory(IEntityDefinition entityDefinition, IEnumerable<String>? requestedFields)
        {
            this.entityDefinition = entityDefinition;

            // Null means no selection was given, so every field is included.
            var fields = requestedFields != null ? requestedFields.ToHashSet(StringComparer.OrdinalIgnoreCase) : null;
            this.NonProjectFields = this.GetNonProjectFields(fields);

            // Null when not requested or absent; linked-project locking then stays off for all
            // fields.
            this.editCodeFieldDefinition = this.NonProjectFields.FirstOrDefault(@field => @field.FieldDefinitionRef.Equals("EDITCODE", StringComparison.OrdinalIgnoreCase));
            this.linkedProjectFieldDefinition = this.NonProjectFields.FirstOrDefault(@field => @field.FieldDefinitionRef.Equals("LINKED", StringComparison.OrdinalIgnoreCase));

            // With no requested fields FILEDATA is included; otherwise only if it is named.
            if (fields?.Contains("FILEDATA") ?? true)
            {
                this.fileDataFieldDefinition = this.entityDefinition.FieldDefinitions.FirstOrDefault(@field => @field.FieldDefinitionRef.Equals("FILEDATA", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Gets the non-project fields.
        /// </summary>
        private IReadOnlyCollection<IFieldDefinition> NonProjectFields { get; }

        /// <summary>
        /// Returns an entity.
        /// </summary>
        /// <param name="projectName">The project the entity is in.</param>
        /// <param name="record">The record to create the entity from.</param>
        /// <param name="fileAccess">The file access object.</param>
        /// <returns>IEntity.</returns>
        public IEntity CreateEntity(String projectName, DbfRecord record, IEntityFileAccess fileAccess)
        {
            // Create array to fill with field definitions.
            var fieldDefinitions = new IField[this.FieldArraySize];

            var editCode = 0L;
            var linked = false;

            // Set project name.
            fieldDefinitions[0] = new TorlerenField(this.entityDefinition.FieldDefinitions[0], projectName, new TorlerenFieldProperty<Boolean>(false));

            // Both fields are needed to decide locking; if either is missing no field is marked
            // linked.
            if (this.editCodeFieldDefinition is not null && this.linkedProjectFieldDefinition is not null)
            {
                var editCodeFieldIndex = record.FindColumn(this.editCodeFieldDefinition.FieldDefinitionRef);
                var linkedFieldIndex = record.FindColumn(this.linkedProjectFieldDefinition.FieldDefinitionRef);
                var editCodeString = editCodeFieldIndex == -1 ? String.Empty : record[editCodeFieldIndex];
                var linkedString = linkedFieldIndex == -1 ? String.Empty : record[linkedFieldIndex].Trim();
                // Linked only when EDITCODE parses as a number and LINKED is neither blank nor
                // "0"; a bad EDITCODE leaves editCode 0.
                linked = Int64.TryParse(editCodeString, out editCode) && (linkedString is not "" and not "0");
            }

            // Each field goes to its definition Index, so array slots for unrequested fields stay
            // null.
            foreach (var fieldDefinition in this.NonProjectFields)
            {
                var fieldIndex = record.FindColumn(fieldDefinition.FieldDefinitionRef);

                // Field not in dbf then just return an empty field so free form entry is possible.
                if (fieldIndex == -1)
                {
                    // Absent columns give an empty, read-only-flag-set field rather than an error.
                    fieldDefinitions[fieldDefinition.Index] = new TorlerenField(fieldDefinition, String.Empty, new TorlerenFieldProperty<Boolean>(true));
                }
                else
                {
                    // Otherwise fill field with value from database.
                    fieldDefinitions[fieldDefinition.Index] = new TorlerenField(fieldDefinition, record[fieldIndex].Trim(), new TorlerenFieldProperty<Boolean>((editCode & (1L << (fieldDefinition.Index - 1))) != 0L && linked));
                }
            }

            // Add filedata field to array.
            if (this.fileDataFieldDefinition is not null)
            {
                // Set to empty array to start with.
                fieldDefinitions[this.fileDataFieldDefinition.Index] = new TorlerenField(this.fileDataFieldDefinition, Array.Empty<Byte>(), new TorlerenFieldProperty<Boolean>(false));
            }

            // Create entity.
            var entity = (IEntity)new TorlerenEntity(TorlerenEntityId.CreateEntityId(projectName, record.RecordIndex), this.entityDefinition, fieldDefinitions);

            // File data is read after the entity exists because the primary key value is taken
            // from it.
            if (this.fileDataFieldDefinition is not null)
            {
                // Read the file data.
                var error = fileAccess.ReadFileData(projectName, this.entityDefinition.GetPrimaryKeyValue(entity), this.entityDefinition.EntityDefinitionRef, out var fileData);
                // On success the value is set in the shared array that the entity holds.
                if (error.ErrorCode == ErrorCode.Success)
                {
                    fieldDefinitions[this.fileDataFieldDefinition.Index].Value = fileData;
                }
                else
                {
                    // If there is an error then create a default empty entity and set the error on at the entity level.
                    entity = this.CreateErrorEntity(projectName, error);
                }
            }

            return entity;
        }

        /// <summary>
        /// Create an error entity.
        /// </summary>
        /// <param name="projectName">The project the entity is in.</param>
        /// <param name="error">The error to set in the entity.</param>
        /// <returns>IEntity.</returns>
        public IEntity CreateErrorEntity(String projectName, IError error)
        {
            // Create array to fill with field definitions.
            var fieldDefinitions = new IField[this.FieldArraySize];

            // Set project name.
            fieldDefinitions[0] = new TorlerenField("PROJECTNAME", projectName, false);

            foreach (var fieldDefinition in this.NonProjectFields)
            {
                fieldDefinitions[fieldDefinition.Index] = new TorlerenField(fieldDefinition, String.Empty, new TorlerenFieldProperty<Boolean>(true));
            }

            // Add dummy filedata field to array if it exists.
            if (this.fileDataFieldDefinition is not null)
            {
                // Set to empty array to start with.
                fieldDefinitions[this.fileDataFieldDefinition.Index] = new TorlerenField("FILEDATA", Array.Empty<Byte>(), false);
            }

            // Id ends in -2 so it cannot match a real record index.
            return new TorlerenEntity(projectName + "_" + (-2).ToString(), this.entityDefinition, fieldDefinitions)
            {
                Error = error,
            };
        }

        /// <summary>
        /// PROJECTNAME and FILEDATA are set separately, so they are always excluded here.
        /// </summary>
        private IReadOnlyCollection<IFieldDefinition> GetNonProjectFields(IEnumerable<String>? requestedFields)
        {
            // Exclude the project and file data fields.
            IEnumerable<IFieldDefinition> fields = this.entityDefinition.FieldDefinitions.Where(f => f.FieldDefinitionRef != "PROJECTNAME" && f.FieldDefinitionRef != "FILEDATA");

            if (requestedFields is not null)
            {
                // Remove any fields not required.
                fields = fields.Where(f => requestedFields.Contains(f.FieldDefinitionRef));
            }

            // Materialised so the filter is not re-run on each enumeration.
            return fields.ToList();
        }
    }
}
