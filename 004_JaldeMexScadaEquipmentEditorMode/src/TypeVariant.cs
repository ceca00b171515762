namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// Категории типов переменных
    /// </summary>
    public enum TypeVariant
    {
        DbfType,
        NoType,
        Container,
    }
}
