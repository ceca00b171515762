namespace JaldeMex.SCADASystem
{
    using JaldeMex.Common.RequestQueue;
    using JaldeMex.Common.ThrowHelper;

    /// <summary>
    /// Extension methods for IEntityDefinition type
    /// </summary>
    internal static class EntityDefinitionExtensions
    {
        /// <summary>
        /// Create an entity factory for the given entity definition
        /// </summary>
        /// <param name="entityDefinition">entity definition</param>
        /// <param name="projectRepository">project repository</param>
        /// <param name="requestQueue">request queue</param>
        /// <returns>entity factory</returns>
        internal static IEntityFactory CreateEntityFactory(this IEntityDefinition entityDefinition, ProjectRepository projectRepository, IRequestQueue requestQueue)
        {
            // Definition refs are matched without regard to case. Unknown refs get the generic
            // factory.
            switch (entityDefinition.EntityDefinitionRef.ToUpperInvariant())
            {
                case "UNITS":
                    return new IODeviceEntityFactory(entityDefinition, new TorlerenEntityFactory(entityDefinition, null));
                case "ERRLOG":
                    return new ErrorLogEntityFactory(projectRepository, requestQueue, entityDefinition, new TorlerenEntityFactory(entityDefinition, null));
                default:
                    break;
            }

            // Return generic Torleren entity factory
            return new TorlerenEntityFactory(entityDefinition, null);
        }

        /// <summary>
        /// Get the primary key value of the given entity
        /// </summary>
        /// <param name="entityDefinition">entity definition</param>
        /// <param name="entity">entity</param>
        /// <returns>value of the primary key</returns>
        internal static string GetPrimaryKeyValue(this IEntityDefinition entityDefinition, IEntity entity)
        {
            ThrowHelper.ThrowIfArgumentNull(entityDefinition, nameof(entityDefinition));
            ThrowHelper.ThrowIfArgumentNull(entity, nameof(entity));
            // Fields with a null value are skipped, so keys {A, null, C} give "A.C". This can make
            // different records produce the same key.
            ThrowHelper.ThrowArgumentException(entity.EntityDefinitionRef != entityDefinition.EntityDefinitionRef, nameof(entity), "Entity does not belong to definition");

            var key = string.Empty;
            foreach (var fieldDefinitionRef in entityDefinition.PrimaryKey)
            {
                if (entity[fieldDefinitionRef].Value != null)
                {
                    // The cast assumes each key value is a string. Any other type throws
                    // InvalidCastException.
                    key += (string)entity[fieldDefinitionRef].Value + ".";
                }
            }

            // Drops the trailing separator. When every key value is null the result is empty.
            if (key.EndsWith("."))
            {
                return key.Substring(0, key.Length - 1);
            }

            return key;
        }
    }
}
