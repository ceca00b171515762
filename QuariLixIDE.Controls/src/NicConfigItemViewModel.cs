using ArchestrA.Visualization.Controls;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
	/// <summary>
	/// One row of the network card list: edits the computer and address of its network address entity.
	/// </summary>
	public class NicConfigItemViewModel : ViewModelBase
	{
		private readonly NicConfigViewModel parent;

		public NicConfigItemViewModel(NicConfigViewModel parent, NetworkAddressEntity networkAddressEntity)
		{
			ThrowHelper.ThrowIfArgumentNull(networkAddressEntity, "networkAddressEntity");

			this.parent = parent;
			NetworkAddressEntity = networkAddressEntity;
		}

		public NetworkAddressEntity NetworkAddressEntity { get; private set; }

		public string Computer
		{
			get { return NetworkAddressEntity.Computer; }
			set
			{
				NetworkAddressEntity.Computer = value;
				OnPropertyChanged();
			}
		}

		public string Address
		{
			get { return NetworkAddressEntity.Address; }
			set
			{
				NetworkAddressEntity.Address = value;
				OnPropertyChanged();
			}
		}
	}
}
