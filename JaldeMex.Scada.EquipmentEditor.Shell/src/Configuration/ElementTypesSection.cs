/*
 * Defines the configuration section holding the "obsoleteElementTypes" child collection; the
 * getter yields null if the stored value is not that collection type.
 */
using System.Configuration;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Configuration
{
	public class ElementTypesSection : ConfigurationSection
	{
		[ConfigurationProperty(Property.ObsoleteElementTypes)]
		public ObsoleteElementTypeEntryCollection ObsoleteElementTypeEntries
		{
			get { return base[Property.ObsoleteElementTypes] as ObsoleteElementTypeEntryCollection; }
		}

		private static class Property
		{
			internal const string ObsoleteElementTypes = "obsoleteElementTypes";
		}
	}
}
