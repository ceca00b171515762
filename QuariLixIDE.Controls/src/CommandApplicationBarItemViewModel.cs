/*
 * Wraps an ICommandable as an application bar entry. The base class gets the commandable's name,
 * and Tags are read live from the commandable. The entry never reports itself as a divider.
 * Running the entry's command invokes the commandable's Action.
 */
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
	public class CommandApplicationBarItemViewModel : ApplicationItemViewModelBase, IApplicationBarItem
	{
		private readonly ApplicationBarViewModel applicationBarViewModel;

		public CommandApplicationBarItemViewModel(ICommandable commandable,
												ApplicationBarViewModel applicationBarViewModel) : base(commandable.CommandName)
		{
			this.applicationBarViewModel = applicationBarViewModel;
			Commandable = commandable;
		}

		public Tags Tags { get { return Commandable.Tags; } }

		public bool IsDivider { get { return false; } }

		internal ICommandable Commandable { get; private set; }

		protected override void OnCommand()
		{
			Commandable.Action.Invoke();
		}
	}
}
