namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
	/// <summary>
	/// A name source that is only a name, for groups and fields with no model behind them.
	/// </summary>
	public class JustAName : INameSource
	{
		public string Name { get; set; }
	}
}
