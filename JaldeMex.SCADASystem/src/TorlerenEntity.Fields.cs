namespace JaldeMex.SCADASystem
{
    using System;
    using System.Linq;

    /// <summary>
    /// Field access by name: the name finds the field definition (ignoring case) and its Index gives the
    /// slot, as the entity factory lays fields out.
    /// </summary>
    internal partial class TorlerenEntity
    {
        /// <summary>
        /// An unknown name gives null. Setting a field cuts a string value to the definition's MaxLength.
        /// </summary>
        public IField this[string fieldName]
        {
            get
            {
                var fieldDefinition = this.FindFieldDefinition(fieldName);
                return fieldDefinition == null ? null : this[fieldDefinition.Index];
            }

            set
            {
                var fieldDefinition = this.FindFieldDefinition(fieldName);
                if (fieldDefinition == null || fieldDefinition.Index < 0 || fieldDefinition.Index >= this.fields.Length)
                {
                    throw new ArgumentException("field name does not exist: " + fieldName, nameof(fieldName));
                }

                this.fields[fieldDefinition.Index] = ProcessFieldSetValue(fieldDefinition, value);
            }
        }

        private IFieldDefinition FindFieldDefinition(string fieldName)
        {
            return this.entityDefinition.FieldDefinitions.FirstOrDefault(f => string.Equals(f.FieldDefinitionRef, fieldName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
