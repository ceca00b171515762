namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.Common.ThrowHelper;

    internal partial class ErrorLogEntity
    {
        /// <summary>
        /// Wraps an ERRLOG record. Its LINKEDENTITYID field (when the definition has one) holds the id of
        /// the record the error is about, found from the E_TABLE path and E_REC number.
        /// </summary>
        public ErrorLogEntity(IReadOnlyCollection<IProjectTree> projectTrees, IEntity rawErrorLogEntity, IEntityDefinition entityDefinition)
        {
            ThrowHelper.ThrowIfArgumentNull(projectTrees, nameof(projectTrees));
            ThrowHelper.ThrowIfArgumentNull(rawErrorLogEntity, nameof(rawErrorLogEntity));
            ThrowHelper.ThrowIfArgumentNull(entityDefinition, nameof(entityDefinition));

            this.projectTrees = projectTrees;
            this.rawErrorLogEntity = rawErrorLogEntity;
            this.entityDefinition = entityDefinition;
            var linkedField = entityDefinition.FieldDefinitions.FirstOrDefault(f => string.Equals(f.FieldDefinitionRef, LinkedEntityIdField, StringComparison.OrdinalIgnoreCase));
            this.linkedEntityIdIndex = linkedField?.Index ?? -1;
            this.linkedEntityId = new TorlerenField(LinkedEntityIdField, this.GetLinkedEntityId(), true);
        }
    }
}
