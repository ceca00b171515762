namespace JaldeMex.Scada.EquipmentEditor.Model.Dbf
{
    /// <summary>
    /// Модели форм отображения равнозначны типам тегов системы Monitor
    /// </summary>
    public enum TorlerenFormType
    {
        Variable,
        Alarm,
        Trend,
        Other,
        Device,
    }
}
