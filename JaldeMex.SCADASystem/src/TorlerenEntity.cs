/*
 * Represents one record as a fixed array of IField values in the order of its entity definition,
 * reachable by position or, through DynamicObject, by field name. One constructor wraps raw values
 * positionally, one takes ready-made fields, and one copies another entity field by field for
 * Clone. Each new instance starts with a fresh TorlerenError whatever its source.
 */
namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Dynamic;
    using System.Linq;
    using Common.ThrowHelper;

    internal partial class TorlerenEntity : DynamicObject, IEntity
    {
        public const string ProjectNameField = "PROJECTNAME";
        public const string ClusterField = "CLUSTER";
        public const string ServerField = "SERVER";
        private readonly IEntityDefinition entityDefinition;
        private readonly IField[] fields;

        public TorlerenEntity(string entityId, IEntityDefinition entityDefinition, params object[] values)
        {
            ThrowHelper.ThrowIfArgumentNull(entityId, "entityId");
            ThrowHelper.ThrowIfArgumentNull(entityDefinition, "entityDefinition");
            ThrowHelper.ThrowIfArgumentNull(values, "values");

            this.entityDefinition = entityDefinition;
            Id = entityId;
            Error = new TorlerenError();
            // Value i is paired with FieldDefinitions[i], so values must follow the definition's
            // field order; each field gets one boolean property set to false.
            var fields = values.Select((value, index) => new TorlerenField(entityDefinition.FieldDefinitions[index], value, new IFieldProperty[] { new TorlerenFieldProperty<bool>(false) }));
            this.fields = fields.ToArray();
        }

        public TorlerenEntity(string entityId, IEntityDefinition entityDefinition, params IField[]  fields)
        {
            ThrowHelper.ThrowIfArgumentNull(entityId, "entityId");
            ThrowHelper.ThrowIfArgumentNull(entityDefinition, "entityDefinition");
            ThrowHelper.ThrowIfArgumentNull(fields, "fields");
            this.entityDefinition = entityDefinition;
            Id = entityId;
            Error = new TorlerenError();
            // The caller's array is stored as given, so later changes to that array are seen by
            // this entity.
            this.fields = fields;
        }

        public TorlerenEntity(TorlerenEntity entity)
        {
            ThrowHelper.ThrowIfArgumentNull(entity, "entity");

            entityDefinition = entity.entityDefinition;
            Id = entity.Id;
            Error = new TorlerenError();
            // Each field goes through its own Clone instead of sharing the source's array, and the
            // source's Error is not carried over.
            this.fields = entity.fields.Select(field => field.Clone()).ToArray();
        }

        public string EntityDefinitionRef
        {
            get { return entityDefinition.EntityDefinitionRef; }
        }

        public string Id { get; set; }

        public IError Error { get; set; }

        public int FieldLength
        {
            get { return fields.Length; }
        }

        [Browsable(false)]
        public IField this[int fieldIndex]
        {
            get
            {
                // Out-of-range indexes, negatives included, yield null instead of throwing.
                if (fieldIndex < 0 || fieldIndex >= fields.Length)
                {
                    return null;
                }

                return fields[fieldIndex];
            }
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return entityDefinition.FieldDefinitions.Select(x => x.FieldDefinitionRef);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // The member name is upper-cased before lookup, so entity.cluster and entity.CLUSTER
            // reach the same key; an unknown name returns false, which makes the dynamic binder
            // raise its missing-member error.
            var field = this[binder.Name.ToUpperInvariant()];
            if (field == null)
            {
                result = null;
                return false;
            }

            // A field that exists but holds null reports success and yields null.
            result = field.Value;
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var field = this[binder.Name.ToUpperInvariant()];
            if (field == null)
            {
                return false;
            }

            field.Value = value;
            return true;
        }

        public IEntity Clone()
        {
            return new TorlerenEntity(this);
        }

        private static IField ProcessFieldSetValue(IFieldDefinition fieldDefinition, IField field)
        {
            var strValue = field.Value as string;
            if (strValue != null)
            {
                // Strings longer than the field's MaxLength are cut to that length, so "ABCDEFG"
                // with MaxLength 5 becomes "ABCDE"; non-string values pass through unchanged, and
                // the same field object is returned.
                var truncateValue = strValue.Length <= fieldDefinition.MaxLength ? strValue : strValue.Substring(0, fieldDefinition.MaxLength);
                field.Value = truncateValue;
            }

            return field;
        }
    }
}
