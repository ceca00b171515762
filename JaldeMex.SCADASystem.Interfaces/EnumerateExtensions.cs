using System.Collections.Generic;

namespace JaldeMex.SCADASystem
{
    public static class EnumerateExtensions
    {
        /// <summary>Streams a table's records of the given projects without locking the table files.</summary>
        public static IEnumerable<IEntity> EnumerateEntities(this ISystem system, string repositoryRef, IEnumerable<string> projects, IEnumerable<string> fields)
        {
            return system.EnumerateEntities(repositoryRef, projects, fields, false);
        }
    }
}
