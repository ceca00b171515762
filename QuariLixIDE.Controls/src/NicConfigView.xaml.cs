/*
 * When a single item is added to the list's source collection, the list scrolls to it and keyboard
 * focus goes to the masked text box inside that item's row. If the row container does not exist
 * yet, a flag is set and the container generator's status change finishes the work on the last
 * item. If the container exists but is not loaded, its Loaded event finishes the work. Handlers
 * are attached in OnLoaded, so ItemsSource must implement INotifyCollectionChanged by then or the
 * cast throws.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace JaldeMex.ValraRio.Controls
{
	/// <summary>
	/// Interaction logic for NicConfigView.xaml
	/// </summary>
	public partial class NicConfigView : UserControl
	{
		/// <summary>
		/// Set when an added item had no container yet; cleared only once focus has been given.
		/// </summary>
		private bool waitingForNewItemContainer = false;

		public NicConfigView()
		{
			InitializeComponent();
			Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
		{
			((INotifyCollectionChanged)nicListView.ItemsSource).CollectionChanged += NicItemCollectionChanged;
			nicListView.ItemContainerGenerator.StatusChanged += ItemContainerGeneratorOnStatusChanged;
		}

		private void ItemContainerGeneratorOnStatusChanged(object sender, System.EventArgs eventArgs)
		{
			var itemContainerGenerator = sender as ItemContainerGenerator;
			if (itemContainerGenerator != null
				&& itemContainerGenerator.Status == GeneratorStatus.ContainersGenerated
				&& waitingForNewItemContainer)
			{
				// The awaited item is taken to be the last one in the list, which matches items
				// appended at the end.
				var newItem = nicListView.Items.GetItemAt(nicListView.Items.Count - 1);
				nicListView.ScrollIntoView(newItem);
				var listViewItem = nicListView.ItemContainerGenerator.ContainerFromItem(newItem) as ListViewItem;
				if (listViewItem == null)
				{
					return;
				}
				FocusNewItemWhenLoaded(listViewItem);
			}
		}

		private void FocusNewItemWhenLoaded(ListViewItem listViewItem)
		{
			if (!listViewItem.IsLoaded)
			{
				listViewItem.Loaded += ListViewItemOnLoaded;
				return;
			}
			FocusNewItem(listViewItem);
		}

		private void ListViewItemOnLoaded(object sender, RoutedEventArgs routedEventArgs)
		{
			var listViewItem = sender as ListViewItem;
			if (listViewItem == null)
			{
				return;
			}
			// Detached so the item is focused only on its first load, not on later reloads.
			listViewItem.Loaded -= ListViewItemOnLoaded;

			FocusNewItem(listViewItem);
		}

		private void FocusNewItem(ListViewItem listViewItem)
		{
			var textBox = listViewItem.FindVisualChild<ActiproSoftware.Windows.Controls.Editors.MaskedTextBox>();
			textBox.Focus();
			waitingForNewItemContainer = false;
		}

		private void NicItemCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only single-item adds qualify; bulk adds, removes and resets leave focus alone.
			if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems.Count == 1)
			{
				object newItem = e.NewItems[0];
				// Scrolling first may cause the container to be generated, so ContainerFromItem
				// can find it right away.
				nicListView.ScrollIntoView(newItem);

				ListViewItem listViewItem = nicListView.ItemContainerGenerator.ContainerFromItem(newItem) as ListViewItem;
				if (listViewItem == null)
				{
					waitingForNewItemContainer = true;
					return;
				}
				FocusNewItemWhenLoaded(listViewItem);
			}
		}
	}
}
