namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
	public interface ISaveable : IRenamable, IDeletable
	{
		void Save();

		/// <summary>
		/// This is paired with RevertChanges, which restores the state captured by Backup.
		/// </summary>
		void Backup();

		void RevertChanges();

		/// <summary>
		/// Indicates that the Save/Save As fields should be enabled.
		/// </summary>
		bool IsDirty { get; }
	}
}
