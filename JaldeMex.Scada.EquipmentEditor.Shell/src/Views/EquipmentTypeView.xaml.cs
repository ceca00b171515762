using System.Windows;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{
	/// <summary>
	/// Interaction logic for EquipmentTypeView.xaml
	/// </summary>
	public partial class EquipmentTypeView : UserControl
	{
		public EquipmentTypeView()
		{
			InitializeComponent();

			/* We want newly added controls to be clearly visible to the user.
			* Unfortunately we dont know when anything has been added to the 
			* Items control as it does not have a loaded control from the xaml
			* markup. Hence we need to handle the CollectionChanged event.
			*/
			((INotifyCollectionChanged)ElementsListItemsControl.Items).CollectionChanged += EquipmentTypeView_CollectionChanged;
		}

		/// <summary>
		/// Only the first new item is brought into view; the container may still be null if it has
		/// not been generated yet, in which case nothing scrolls.
		/// </summary>
		void EquipmentTypeView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if(e.Action == NotifyCollectionChangedAction.Add)
			{
				var item = ElementsListItemsControl.ItemContainerGenerator.ContainerFromItem(e.NewItems[0]) as FrameworkElement;

				if(item != null)
				{
					item.BringIntoView();
				}
			}
		}
	}
}
