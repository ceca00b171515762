using System.Windows;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
	/// <summary>
	/// The message boxes asked before unsaved work is closed and before anything is deleted.
	/// </summary>
	public class DialogProvider : IDialogProvider
	{
		/// <returns>true to keep the window open (Cancel); Yes saves and No drops the changes</returns>
		public bool ShowSaveChangedDialog(ISaveable thing)
		{
			if (thing == null || !thing.IsDirty)
			{
				return false;
			}

			var result = MessageBox.Show(Strings.MessageBox_TabUnsavedChanges_Text, Strings.MessageBox_TabUnsavedChanges_Title, MessageBoxButton.YesNoCancel);
			if (result == MessageBoxResult.Yes)
			{
				thing.Save();
			}
			else if (result == MessageBoxResult.No)
			{
				thing.RevertChanges();
			}

			return result == MessageBoxResult.Cancel;
		}

		public void ShowConfirmDeleteDialog(IDeletable thing)
		{
			if (MessageBox.Show(thing.DeleteConfirmMessage, Strings.MainWindow_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
			{
				thing.Delete();
			}
		}
	}
}
