using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
	public interface IDialogProvider
	{
		/// <returns>true if they don't want to close without saving</returns>
		bool ShowSaveChangedDialog(ISaveable thing);

		void ShowConfirmDeleteDialog(IDeletable thing);
	}
}
