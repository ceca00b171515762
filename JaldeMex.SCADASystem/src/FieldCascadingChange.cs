/*
 * One field's new value and previous value, plus an error for that field.
 */
namespace JaldeMex.SCADASystem
{
    class FieldCascadingChange
    {
        public string Field { get; set; }
        public string Value { get; set; }
        public string OldValue { get; set; }
        public TorlerenError Error { get; set; }
    }
}
