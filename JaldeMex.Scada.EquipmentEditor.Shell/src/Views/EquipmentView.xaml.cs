using System.Windows.Controls;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{ 

	/// <summary>
	/// Interaction logic for EquipmentView.xaml
	/// </summary>
	public partial class EquipmentView 
	{
		/// <summary>
		/// The view is all XAML bindings; it has no code-behind logic.
		/// </summary>
		public EquipmentView()
		{
			InitializeComponent();
		}
	}

}
