using System.Windows.Controls;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{ 

	/// <summary>
	/// Interaction logic for EquipmentView.xaml
	/// </summary>
	public partial class EquipmentView 
	{
		/// <summary>
		/// The view has an empty grid and no code-behind logic.
		/// </summary>
		public EquipmentView()
		{
			InitializeComponent();
		}
	}

}
