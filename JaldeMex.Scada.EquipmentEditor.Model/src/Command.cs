namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// One data change (insert, update or delete) on a DBF table: the values to set and the
    /// parameters that pick the records.
    /// </summary>
    public class Command
    {
        public Command(CommandType type, string dbfName, CommandParameter[] setValues, CommandParameter[] whereParameters)
        {
            Type = type;
            DbfName = dbfName;
            SetValues = setValues;
            WhereParameters = whereParameters;
        }

        public CommandType Type { get; private set; }

        public string DbfName { get; private set; }

        public CommandParameter[] SetValues { get; private set; }

        public CommandParameter[] WhereParameters { get; private set; }
    }
}
