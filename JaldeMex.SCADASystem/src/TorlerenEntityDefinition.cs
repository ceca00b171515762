namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.FrmModel.Model;

    /// <summary>
    /// Represents definition of an entity.
    /// </summary>
    internal class TorlerenEntityDefinition : ITorlerenEntityDefinition
    {
        /// <summary>
        /// Length limit given to the PROJECTNAME field definition.
        /// </summary>
        private const Int32 MaxProjectNameLength = 64;

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenEntityDefinition"/> class.
        /// </summary>
        /// <param name="formDefinition">The definition of the entity and its fields.</param>
        /// <param name="primaryKey">The primary key fields.</param>
        /// <param name="expressionFields">The expression fields.</param>
        /// <param name="fileExtension">The file extension that is linked to the database.</param>
        public TorlerenEntityDefinition(FrmFormDefinition formDefinition, IList<String> primaryKey, IList<String> expressionFields, String fileExtension)
        {
            // Set property to be the same as dbf file name to use as an endpoint in API and its route path.
            this.EntityDefinitionRef = formDefinition.DatabaseFileName;

            // An empty or null extension means records have no attached file and no FILEDATA field
            // is added.
            this.DataFileExtension = fileExtension;

            // Add project field first.
            var fieldDefinitions = new List<IFieldDefinition>
            {
                new InternalFieldDefinition(
                    this.EntityDefinitionRef,
                    "PROJECTNAME",
                    formDefinition.ProjectColumnDisplayName,
                    Resources.FieldDefinitionResources.Category_Project,
                    0,
                    MaxProjectNameLength),
            };

            // Add all other fields and ignore duplicates.
            foreach (var fieldDefinition in formDefinition.Fields)
            {
                // Names compare upper-cased against existing refs, so a form field named
                // "ProjectName" is dropped in favour of the built-in one, and a later duplicate
                // name loses to the first.
                if (fieldDefinitions.FirstOrDefault(f => f.FieldDefinitionRef == fieldDefinition.Name.ToUpperInvariant()) is null)
                {
                    // Each added field keeps the Index from its form definition, not its position
                    // in this list.
                    fieldDefinitions.Add(new TorlerenFieldDefinition(this.EntityDefinitionRef, fieldDefinition));
                }
            }

            // If there is a file extension add a field to contain the file data for this record.
            if (!String.IsNullOrEmpty(fileExtension))
            {
                // Index is the list count so FILEDATA always follows every other field; it has no
                // length limit.
                fieldDefinitions.Add(new InternalFieldDefinition(this.EntityDefinitionRef, "FILEDATA", String.Empty, String.Empty, fieldDefinitions.Count, Int32.MaxValue)
                {
                    IsHidden = true, // This field should never be seen by the user, as it can be a lot of data in a database. It is for internal use by the workstation only.
                });
            }

            // PROJECTNAME is always element 0, which the entity factory relies on.
            this.FieldDefinitions = fieldDefinitions;

            this.IndexMode = formDefinition.IndexMode;
            this.Title = formDefinition.TitleName;
            this.Menu = formDefinition.MenuName;
            this.PrimaryKey = primaryKey;
            this.ExpressionFields = expressionFields;
            // Only the first key field is used as the display key; null when none are given.
            this.KeyField = formDefinition.KeyFields?.FirstOrDefault() ?? null;
            if (this.KeyField != null)
            {
                // Matching is case-sensitive and First throws if no field has exactly that name.
                this.KeyFieldLength = formDefinition.Fields.First(x => x.Name.Equals(this.KeyField)).MaxLength;
            }
        }

        /// <summary>
        /// Gets or sets the entity definition reference.
        /// </summary>
        public String EntityDefinitionRef { get; set; }

        /// <summary>
        /// Gets the title.
        /// </summary>
        public String Title { get; private set; }

        /// <summary>
        /// Gets the Torleren parent menu of this item.
        /// </summary>
        public String Menu { get; private set; }

        /// <summary>
        /// Gets the PrimaryKey.
        /// </summary>
        public IList<String> PrimaryKey { get; private set; }

        /// <summary>
        /// Gets an expression of the fields which make up the expression field.
        /// Format is [Database]Field, with Database optional if not included will use current database.
        /// i.e. ([DatabaseTag] + NAME).
        /// </summary>
        public IList<String> ExpressionFields { get; private set; }

        /// <summary>
        /// Gets the field definitions which include the project name one first plus
        /// the Torleren specific fields and definitions plus any from repositories.
        /// </summary>
        public IReadOnlyList<IFieldDefinition> FieldDefinitions { get; private set; }

        /// <summary>
        /// Gets the index mode for this entity definition.
        /// </summary>
        public IndexModes IndexMode { get; private set; }

        /// <summary>
        /// Gets or sets the name of the primary display key.
        /// </summary>
        public String KeyField { get; private set; }

        /// <summary>
        /// Gets or sets the max length of the primary display key.
        /// </summary>
        public Int32 KeyFieldLength { get; private set; }

        /// <summary>
        /// Gets or sets the file extension linked to the database.
        /// </summary>
        public String DataFileExtension { get; private set; }
    }
}
