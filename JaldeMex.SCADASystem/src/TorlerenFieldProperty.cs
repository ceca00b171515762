/*
 * Mutable struct holding one typed property value; setting Value through its interface changes the
 * boxed copy in place.
 */
namespace JaldeMex.SCADASystem
{
    internal struct TorlerenFieldProperty<T> : IFieldProperty<T>
    {
        public TorlerenFieldProperty(T value) : this()
        {
            this.Value = value;
        }

        #region IFieldProperty<T>

        public T Value { get; set; }

        #endregion
    }
}
