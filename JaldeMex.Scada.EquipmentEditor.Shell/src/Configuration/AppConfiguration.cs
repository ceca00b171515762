/*
 * Reads the names of obsolete element types from the "elementTypes" configuration section and
 * exposes them through a single lazily created instance behind the configuration interface.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Configuration
{
	public class AppConfiguration : IConfiguration
	{
		private static AppConfiguration _instance;
		public static AppConfiguration Instance
		{
			get
			{
				if (_instance == null)
					_instance = new AppConfiguration();

				return _instance;
			}
		}

		private AppConfiguration()
		{
		}

		public IEnumerable<string> ObsoleteElementTypes
		{
			get
			{
                var section = ConfigurationManager.GetSection("elementTypes") as ElementTypesSection;
				// The section is looked up again on every read; a missing section or collection
				// yields an empty sequence, not null.
				if (section == null || section.ObsoleteElementTypeEntries == null)
					return Enumerable.Empty<string>();

				return section.ObsoleteElementTypeEntries.OfType<ElementTypeEntry>().Select(entry => entry.Name);
			}
		}
	}
}
