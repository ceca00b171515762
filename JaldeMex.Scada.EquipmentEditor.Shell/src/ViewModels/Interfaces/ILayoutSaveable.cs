/*
 * Exposes a docking site and a string naming its layout file.
 */
using ActiproSoftware.Windows.Controls.Docking;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels.Interfaces
{
	public interface ILayoutSaveable
	{
		DockSite LayoutDockSite { get; }
		string LayoutFile { get; }
	}
}
