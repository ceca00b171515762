/*
 * Defines one configuration entry with a required Name attribute, read from the element's property
 * bag by that key.
 */
using System.Configuration;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Configuration
{
	public class ElementTypeEntry : ConfigurationElement
	{
		[ConfigurationProperty(Property.Name, IsRequired = true)]
		public string Name
		{
			get { return (string)this[Property.Name]; }
		}

		private static class Property
		{
			internal const string Name = "Name";
		}
	}
}
