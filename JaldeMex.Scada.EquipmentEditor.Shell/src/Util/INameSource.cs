namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
	/// <summary>
	/// This is a bit of a hack, in that some Viewmodels contain models that have public names but don't contain the name property
	/// This allows such viewmodels to provide a name that forwards to their model's name.
	/// </summary>
	public interface INameSource
	{
		/// <summary>
		/// This is the model's name, forwarded by view models that have no name of their own.
		/// </summary>
		string Name { get; }
	}
}
