namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// Типы запросов манипулирования данными
    /// </summary>
    public enum CommandType
    {
        Insert,
        Update,
        Delete,
    }
}
