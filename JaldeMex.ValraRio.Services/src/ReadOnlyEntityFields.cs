/*
 * Wraps an entity's field array in a read-only view that can be addressed by position or by field
 * name. A name lookup goes through the entity definition, which resolves the name to a field
 * definition whose Index selects the slot. For this to work, the array must be laid out in the
 * definition's index order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using JaldeMex.Common.ThrowHelper;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    public class ReadOnlyEntityFields : IReadOnlyEntityFields
    {
        readonly IEntityDefinition entityDefinition;
        readonly IField[] fields;

        public ReadOnlyEntityFields(IEntityDefinition entityDefinition, IField[] fields)
        {
            ThrowHelper.ThrowIfArgumentNull(entityDefinition, nameof(entityDefinition));
            ThrowHelper.ThrowIfArgumentNull(fields, nameof(fields));

            this.entityDefinition = entityDefinition;
            this.fields = fields;
        }

        public int Count
        {
            get { return this.fields.Length; }
        }

        public IField this[int index]
        {
            get { return this.fields[index]; }
        }

        public IField this[string key]
        {
            get
            {
                // Get the fields index
                if (!this.entityDefinition.TryGetFieldDefinition(key, out IFieldDefinition fieldDefinition))
                {
                    // An unknown name returns null instead of throwing, whereas the integer
                    // indexer throws IndexOutOfRangeException for a bad position.
                    return null;
                }

                return this.fields[fieldDefinition.Index];
            }
        }

        #region Implementation of IEnumerable

        public IEnumerator<IField> GetEnumerator()
        {
            foreach (var field in fields)
            {
                yield return field;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
