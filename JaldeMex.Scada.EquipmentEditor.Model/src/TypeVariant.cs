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
        // Names the shell uses for the same DBF-backed type.
        Normal = DbfType,
        WithEquipmentTorlerenName = DbfType,
    }
}
