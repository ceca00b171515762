/*
 * Exposes a settable flag marking whether an item is being renamed.
 */
namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
	public interface IRenamable
	{
		bool IsRenaming { get; set; }
	}
}
