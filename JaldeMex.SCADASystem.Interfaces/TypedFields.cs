namespace JaldeMex.SCADASystem
{
    /// <summary>A field holding a value of one type, for entities that are not read from a table.</summary>
    public class StrongTypedField<T> : Field
    {
        public StrongTypedField(string fieldDefinitionRef, T value)
            : base(fieldDefinitionRef, value)
        {
        }

        public T TypedValue => this.Value is T value ? value : default(T);
    }

    /// <summary>A field with no value.</summary>
    public class NullField : Field
    {
        public NullField(string fieldDefinitionRef)
            : base(fieldDefinitionRef, null)
        {
        }
    }
}
