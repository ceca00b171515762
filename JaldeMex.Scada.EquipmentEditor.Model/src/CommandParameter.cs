namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// A field value of a command, with the field width it must fit; or, for a table already
    /// open, the index of the record a command acts on.
    /// </summary>
    public class CommandParameter
    {
        public CommandParameter(string name, string value, int maxSize)
        {
            Name = name;
            Value = value;
            MaxSize = maxSize;
            // Not a record address: rejected where commands address records by id.
            RecordId = -1;
        }

        public CommandParameter(int recordId)
        {
            RecordId = recordId;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        public int MaxSize { get; private set; }

        public int RecordId { get; private set; }
    }
}
