using System.Collections.Generic;
using System.Linq;

using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    public static class ClientEntityExtensions
    {
        /// <summary>
        /// Checks to see if the entity has any modified fields.
        /// </summary>
        /// <param name="entity">The entity to check.</param>
        /// <returns>True if the entity has modified fields, otherwise false.</returns>
        public static bool HasModifiedFields(this IClientEntity entity)
        {
            // A non-null slot in ModifiedFields marks that field as changed.
            return entity.ModifiedFields.Any(x => x != null);
        }

        /// <summary>
        /// Gets all of the field's index that have been modified.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>An enumerable collection of ints that represent the mofied field indexes.</returns>
        public static IEnumerable<int> GetModifiedIndexes(this IClientEntity entity)
        {
            // Walks only the first FieldLength slots, so ModifiedFields must have at least that
            // many entries.
            for (var i = 0; i < entity.FieldLength; ++i)
            {
                if (entity.ModifiedFields[i] != null)
                {
                    yield return i;
                }
            }
        }
    }
}
