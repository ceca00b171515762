/*
 * Turns a sequence of entities into dynamic row objects for a paged query, numbering rows from an
 * offset. An entity that already implements IClientEntity passes through as it is. Any other
 * entity is wrapped in a ClientEntity built from its definition, the shared enumeration provider
 * and encoding, and its row number. The result is lazy, so nothing is read or wrapped until it is
 * enumerated.
 */
using System.Collections.Generic;
using System.Text;
using System.Dynamic;

using JaldeMex.Common.ThrowHelper;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    class ClientEntitySelector : IQueryableDataSelector<IEntity, DynamicObject>
    {
        readonly IEntityDefinitionFactory entityDefinitionFactory;
        readonly IEnumerationProvider enumerationProvider;
        readonly Encoding encoding;

        public ClientEntitySelector(IEntityDefinitionFactory entityDefinitionFactory, IEnumerationProvider enumerationProvider, Encoding encoding)
        {
            ThrowHelper.ThrowIfArgumentNull(entityDefinitionFactory, nameof(entityDefinitionFactory));
            ThrowHelper.ThrowIfArgumentNull(enumerationProvider, nameof(enumerationProvider));
            ThrowHelper.ThrowIfArgumentNull(encoding, nameof(encoding));

            this.entityDefinitionFactory = entityDefinitionFactory;
            this.enumerationProvider = enumerationProvider;
            this.encoding = encoding;
        }

        public IEnumerable<DynamicObject> Select(IEnumerable<IEntity> source, int startIndex)
        {
            ThrowHelper.ThrowIfArgumentNull(source, nameof(source));

            // The counter is bumped before use, so the first row gets startIndex + 1; with
            // startIndex 20, the rows are numbered 21, 22 and so on.
            var rowNumber = startIndex;

            foreach (var entity in source)
            {
                ++rowNumber;
                var clientEntity = entity as IClientEntity;
                if (clientEntity == null)
                {
                    clientEntity = new ClientEntity(entity, entityDefinitionFactory.Create(entity.EntityDefinitionRef), enumerationProvider, encoding, rowNumber);
                }

                // An item that is not a DynamicObject yields nothing but still uses up a row
                // number.
                if (clientEntity is DynamicObject dynamicEntity)
                {
                    yield return dynamicEntity;
                }
            }
        }
    }
}
