/*
 * Declares the read-only source of obsolete element type names.
 */
using System.Collections.Generic;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Configuration
{
	interface IConfiguration
	{
		IEnumerable<string> ObsoleteElementTypes { get; }
	}
}
