/*
 * Keeps a list of item view models paired one-to-one with a caller-owned list of network address
 * entities, and changes both lists together so they stay aligned. The add command appends a blank
 * entity and item, and is enabled only when the list is empty or the last item has a computer or
 * an address. Changing the selection removes a trailing item whose computer and address are both
 * empty, except on the first selection change after an add.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ArchestrA.Visualization.Controls;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
	public class NicConfigViewModel : ViewModelBase
	{
		private System.Windows.Input.ICommand onAddNicCommand;
		private NicConfigItemViewModel selectedNicConfigItemViewModel;
		/// <summary>
		/// Set by the add command so the next selection change keeps the new blank row; that change
		/// resets it.
		/// </summary>
		private bool addingNicConfigItemViewModel;

		public NicConfigViewModel(IList<NetworkAddressEntity> networkAddressEntities)
		{
			ThrowHelper.ThrowIfArgumentNull(networkAddressEntities, "networkAddressEntities");

			NetworkAddressEntities = networkAddressEntities;

			NicConfigItemViewModels = new ObservableCollection<NicConfigItemViewModel>();
			// Items are built in entity order; the entity list is kept by reference, so later adds
			// and removes also change the caller's list.
			foreach (var entity in NetworkAddressEntities)
			{
				NicConfigItemViewModels.Add(new NicConfigItemViewModel(this, entity));
			}
		}

		public System.Windows.Input.ICommand OnAddNicCommand => RelayCommand.Create(ref onAddNicCommand, () =>
		{
			addingNicConfigItemViewModel = true;
			var newEntity = new NetworkAddressEntity(string.Empty);
			NetworkAddressEntities.Add(newEntity);
			NicConfigItemViewModel newNicListViewModel = new NicConfigItemViewModel(this, newEntity);
			NicConfigItemViewModels.Add(newNicListViewModel);
			// Writes the field directly, so no change notification is raised and the blank-row
			// check in the setter does not run.
			selectedNicConfigItemViewModel = newNicListViewModel;
		}, () => (!NicConfigItemViewModels.Any()) || (NicConfigItemViewModels.Any() && (!string.IsNullOrEmpty(NicConfigItemViewModels.Last().Computer) || !string.IsNullOrEmpty(NicConfigItemViewModels.Last().Address))));

		public ObservableCollection<NicConfigItemViewModel> NicConfigItemViewModels { get; private set; }

		public IList<NetworkAddressEntity> NetworkAddressEntities { get; private set; }

		public NicConfigItemViewModel SelectedNicConfigItemViewModel
		{
			get
			{
				return selectedNicConfigItemViewModel;
			}
			set
			{
				SetProperty(ref selectedNicConfigItemViewModel, value, "SelectedNicConfigItemViewModel");

				// Example: after an add, the first selection change keeps the blank last row and
				// clears the flag; a later change while both fields are still empty removes that
				// row from both lists.
				if (NicConfigItemViewModels.Count > 0)
				{
					var lastNicItemViewModel = NicConfigItemViewModels.Last();
					if (!addingNicConfigItemViewModel && string.IsNullOrEmpty(lastNicItemViewModel.Computer) && string.IsNullOrEmpty(lastNicItemViewModel.Address))
					{
						NetworkAddressEntities.Remove(lastNicItemViewModel.NetworkAddressEntity);
						NicConfigItemViewModels.Remove(lastNicItemViewModel);
					}
					addingNicConfigItemViewModel = false;
				}
			}
		}
	}
}
