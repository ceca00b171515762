/*
 * Shows a dialog bound to a NewEquipmentViewModel, and switches its title when the view model is
 * set up for a move. OK sets DialogResult to true and closes, which requires the dialog to be
 * opened with ShowDialog.
 */
using System.CodeDom.Compiler;
using System.Windows;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{
	public partial class AddEquipmentDialog
	{
		public AddEquipmentDialog(NewEquipmentViewModel viewModel)
		{
			this.InitializeComponent();
			DataContext = viewModel;
            if (viewModel.IsMoveDialog)
            {
                this.Title = Strings.AddEquipmentDialog_MoveEquipmentDialogTitle;
            }

            // Focus and select-all are deferred until the text box has loaded, so typing replaces
            // the existing name at once.
            _nameTextBox.Loaded += (sender, args) =>
            {
                _nameTextBox.Focus();
                _nameTextBox.SelectAll();
            };
		}

        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }
    }
}
