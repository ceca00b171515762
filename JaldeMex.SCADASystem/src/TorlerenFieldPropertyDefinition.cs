/*
 * Describes a named field property: its value type, taken from T, and a default value that is
 * boxed once as a TorlerenFieldProperty at construction and returned as that same object every
 * time.
 */
using System;

namespace JaldeMex.SCADASystem
{
    internal class TorlerenFieldPropertyDefinition<T> : IFieldPropertyDefinition
    {
        public TorlerenFieldPropertyDefinition(string propertName, T defaultValue)
        {
            this.Type = typeof(T);
            this.PropertyName = propertName;
            this.DefaultFieldProperty = new TorlerenFieldProperty<T>(defaultValue);
        }


        #region IFieldPropertyDefinition

        public Type Type { get; private set; }

        public string PropertyName { get; private set; }

        public IFieldProperty DefaultFieldProperty { get; private set; }

        #endregion
    }
}
