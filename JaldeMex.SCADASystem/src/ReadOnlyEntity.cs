/*
 * Wraps a fixed name-to-field dictionary as an IEntity whose fields can be read by name or by
 * position but never assigned; both setters and Clone throw NotSupportedException. The error is
 * the default TorlerenError created in the constructor.
 */
namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using JaldeMex.Common.ThrowHelper;

    internal class ReadOnlyEntity : IEntity
    {
        private readonly IDictionary<string, IField> fields;

        public ReadOnlyEntity(string entityDefinitionRef, string id, IDictionary<string, IField> fields)
        {
            this.EntityDefinitionRef = entityDefinitionRef;
            this.Id = id;
            this.Error = new TorlerenError();
            // The caller's dictionary is kept by reference, so name lookup follows its comparer;
            // DrvTypeRepository passes one that ignores case.
            this.fields = fields;
        }

        public string EntityDefinitionRef { get; private set; }

        public string Id { get; private set; }

        public IError Error { get; private set; }

        public int FieldLength => this.fields.Count;

        public IField this[int fieldIndex]
        {
            get
            {
                if (fieldIndex < 0 || fieldIndex >= this.FieldLength)
                {
                    throw new IndexOutOfRangeException();
                }

                // Position follows the dictionary's enumeration order, and ElementAt walks from
                // the start, so each access costs time proportional to the index.
                return this.fields.ElementAt(fieldIndex).Value;
            }

            set
            {
                throw new NotSupportedException("Entity is readonly");
            }
        }

        public IField this[string field]
        {
            get
            {
                ThrowHelper.ThrowIfArgumentNull(field, nameof(field));

                IField f;
                if (!this.fields.TryGetValue(field, out f))
                {
                    // An unknown name goes to ThrowHelper.ThrowInvalidOperation, with the
                    // requested name in the message.
                    ThrowHelper.ThrowInvalidOperation(string.Format(CultureInfo.CurrentCulture, "field name does not exist: '{0}'", field));
                }

                return f;
            }

            set
            {
                throw new NotSupportedException("Entity is readonly");
            }
        }

        public IEntity Clone()
        {
            throw new NotSupportedException();
        }
    }
}
