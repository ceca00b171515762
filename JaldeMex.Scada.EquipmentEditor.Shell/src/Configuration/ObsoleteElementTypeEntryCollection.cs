/*
 * Holds the obsolete element type entries, each written as an "elementType" element; the
 * collection creates an ElementTypeEntry for each one it reads and keys it by Name.
 */
using System.Configuration;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Configuration
{
	[ConfigurationCollection(typeof(ElementTypeEntry), AddItemName = "elementType")]
	public class ObsoleteElementTypeEntryCollection : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement()
		{
			return new ElementTypeEntry();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((ElementTypeEntry)element).Name;
		}
	}
}
