using System;
using System.Collections.Concurrent;

namespace JaldeMex.SCADASystem
{
    /// <summary>Gives the definition of a table by its reference.</summary>
    public interface IEntityDefinitionFactory
    {
        /// <summary>The definition of the table, or null when the system has none of that name.</summary>
        IEntityDefinition Create(string entityDefinitionRef);
    }

    /// <summary>Looks each table definition up in the system once and keeps it (names ignore case).</summary>
    public class EntityDefinitionCache : IEntityDefinitionFactory
    {
        private readonly ISystem system;
        private readonly ConcurrentDictionary<string, IEntityDefinition> definitions = new ConcurrentDictionary<string, IEntityDefinition>(StringComparer.OrdinalIgnoreCase);

        public EntityDefinitionCache(ISystem system)
        {
            this.system = system;
        }

        public IEntityDefinition Create(string entityDefinitionRef)
        {
            return this.definitions.GetOrAdd(entityDefinitionRef, this.system.GetEntityDefinition);
        }
    }
}
