/*
 * Declares deletion with its confirmation message and a can-delete flag.
 */
namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
	public interface IDeletable
	{
		string DeleteConfirmMessage { get; }
		void Delete();
		bool CanDelete { get; }
	}
}
