/*
 * Wraps the generic entity factory for the UNITS definition only. Each entity is built as usual,
 * and then its DRIVERID field is made read-only whenever LASTVARMOD holds text. Error entities
 * pass through unchanged.
 */
using JaldeMex.Common.ThrowHelper;
using SocialExplorer.IO.FastDBF;
using System;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// An entity factory that creates IO Device entities with appropriate ReadOnly value
    /// on the DRIVERID field.
    /// </summary>
    internal class IODeviceEntityFactory : IEntityFactory
    {
        private readonly IEntityDefinition entityDefinition;
        private readonly TorlerenEntityFactory genericFactory;

        public IODeviceEntityFactory(IEntityDefinition entityDefinition, TorlerenEntityFactory genericFactory)
        {
            ThrowHelper.ThrowIfArgumentNull(entityDefinition, nameof(entityDefinition));
            ThrowHelper.ThrowIfArgumentNull(genericFactory, nameof(genericFactory));

            // Case is ignored here, so units and Units are accepted as well.
            if (!entityDefinition.EntityDefinitionRef.Equals("UNITS", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("entity definition should be UNITS but it is not.");
            }

            this.entityDefinition = entityDefinition;
            this.genericFactory = genericFactory;
        }

        public IEntity CreateEntity(string projectName, DbfRecord record, IEntityFileAccess fileAccess)
        {
            var entity = this.genericFactory.CreateEntity(projectName, record, fileAccess);

            // An empty LASTVARMOD leaves DRIVERID editable, while any non-empty text, even a
            // single space, locks it. The flag is set on the entity just built, so it applies to
            // that row only.
            var readOnly = !string.IsNullOrEmpty(entity["LASTVARMOD"].Value.ToString());

            entity["DRIVERID"].SetFieldProperty("ReadOnly", readOnly);

            return entity;
        }

        public IEntity CreateErrorEntity(string projectName, IError error)
        {
            return this.genericFactory.CreateErrorEntity(projectName, error);
        }
    }
}
