using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Supports entity mutation operations.
    /// </summary>
    public interface IClientEntityMutator
    {
        /// <summary>
        /// Updates the entity with the specified field name and value.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="fieldValue">The field value.</param>
        void UpdateField(string fieldName, object fieldValue);

        /// <summary>
        /// Updates multiple fields atomically with a single property change notification.
        /// </summary>
        /// <param name="values">A collection of field Names and Values.</param>
        void UpdateFields(IDictionary<string, object> values);

        /// <summary>
        /// Gets a string display value for the field with the specified field name.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>A display ready string of the field's current value.</returns>
        object GetFieldDisplayValue(string fieldName);

        /// <summary>
        /// Gets a string display value for the field with the specified field index.
        /// </summary>
        /// <param name="fieldIndex">Index of the field.</param>
        /// <returns>A display ready string of the field's current value.</returns>
        object GetFieldDisplayValue(int fieldIndex);
    }
}
