/*
 * A field value with named properties such as ReadOnly, which are looked up ignoring case. At
 * construction the Properties array and the name-keyed dictionary point at the same boxed
 * TorlerenFieldProperty structs, so SetFieldProperty changes what Properties shows. Equality and
 * hashing throw, so a field cannot be compared or used as a key, and Clone is the way to get an
 * independent copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.SCADASystem
{
    internal class TorlerenField : IField
    {
        private readonly IFieldDefinition fieldDefinition;
        private object value;
        private readonly Dictionary<string, IFieldProperty> properties = new Dictionary<string, IFieldProperty>(StringComparer.OrdinalIgnoreCase);

        public TorlerenField(IFieldDefinition fieldDefinition, object value, params IFieldProperty[] properties)
        {
            ThrowHelper.ThrowIfArgumentNull(fieldDefinition, nameof(fieldDefinition));
            ThrowHelper.ThrowArgumentException(fieldDefinition.FieldPropertyDefinitions.Count != properties.Length, nameof(properties), "properties size must be the same as field property definitions count.");
            
            this.fieldDefinition = fieldDefinition;
            this.FieldDefinitionRef = fieldDefinition.FieldDefinitionRef;
            this.Value = value;
            for (int i = 0, fieldPropertyDefinitionsCount = fieldDefinition.FieldPropertyDefinitions.Count; i < fieldPropertyDefinitionsCount; i++)
            {
                // Properties pair with definitions by position. A repeated name keeps the later
                // property in the dictionary, while Properties keeps both.
                this.properties[fieldDefinition.FieldPropertyDefinitions[i].PropertyName] = properties[i];
            }

            this.Properties = properties;
        }

        /// <summary>
        /// Used without a field definition: the field gets only a ReadOnly property and
        /// fieldDefinition stays null, which Clone checks to choose this constructor again.
        /// </summary>
        public TorlerenField(string fieldDefinitionRef, object value, bool readOnly)
        {
            this.FieldDefinitionRef = fieldDefinitionRef;
            this.Value = value;
            this.properties["ReadOnly"] = new TorlerenFieldProperty<bool>(readOnly);
            this.Properties = this.properties.Values.ToArray();
        }


        #region IField

        public string FieldDefinitionRef { get; private set; }

        public object Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        public IFieldProperty[] Properties { get; set; }

        #endregion

        /// <summary>
        /// Every form of equality is refused, so even a null check with == on a TorlerenField
        /// variable throws.
        /// </summary>
        public static bool operator ==(TorlerenField a, TorlerenField b)
        {
            throw new NotSupportedException();
        }

        public static bool operator !=(TorlerenField a, TorlerenField b)
        {
            throw new NotSupportedException();
        }

        public override bool Equals(object obj)
        {
            throw new NotSupportedException();
        }

        public override int GetHashCode()
        {
            throw new NotSupportedException();
        }

        public override string ToString()
        {
            return this.Value.ToString();
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name and InvalidCastException when T does not
        /// match the stored type, for example asking for int on ReadOnly.
        /// </summary>
        public T GetFieldProperty<T>(string fieldPropertyName)
        {
            return ((IFieldProperty<T>)this.properties[fieldPropertyName]).Value;
        }

        /// <summary>
        /// Writes into the boxed struct in place, which works because the dictionary holds the box
        /// itself rather than a copy.
        /// </summary>
        public void SetFieldProperty<T>(string fieldPropertyName, T propertyValue)
        {
            ((IFieldProperty<T>)this.properties[fieldPropertyName]).Value = propertyValue;
        }

        /// <summary>
        /// Creates a duplicate field that also has a separate ICloneable.Clone version of its value (if applicable).
        /// </summary>
        public IField Clone()
        {
            var cloneableValue = this.Value as ICloneable;
            var valueCopy = cloneableValue != null ? cloneableValue.Clone() : this.Value;

            if (this.fieldDefinition != null)
            {
                // The properties are boxed structs, so each one is copied into a new box to give
                // the clone independent property values.
                var propertiesCopy = this.Properties.Select(p => (IFieldProperty)RuntimeHelpers.GetObjectValue(p)).ToArray();
                return new TorlerenField(this.fieldDefinition, valueCopy, propertiesCopy);
            }

            return new TorlerenField(this.FieldDefinitionRef, valueCopy, this.GetFieldProperty<bool>("ReadOnly"));
        }
    }
}
