using System;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Services.DocumentService
{
  /// <summary>
  /// Interaction logic for AddServerView.xaml
  /// </summary>
  public partial class AddServerView : UserControl
  {
    public AddServerView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Update the combobox text when a new item is selected in the drop down.
    /// </summary>
    private void ServerComboBox_DropDownClosed(object sender, EventArgs e)
    {
      // Copies the chosen item into the editable text, since Text binds only on LostFocus and
      // would otherwise keep the typed value.
      ComboBox cb = sender as ComboBox;
      if (cb != null)
      {
        var selectedItem = cb.SelectedValue;
        if (selectedItem != null)
        {
          if (!cb.Text.Equals(selectedItem.ToString(), StringComparison.OrdinalIgnoreCase))
          {
            cb.Text = selectedItem.ToString();
          }
        }
      }
    }
  }
}
