using System;

namespace JaldeMex.Scada.EquipmentEditor.Model.Dbf
{
    /// <summary>
    /// An open DBF table handed out by IDbfOperations.GetTableAccess; disposing it closes the table.
    /// </summary>
    public interface IDisposableAccess : IDisposable
    {
    }
}
