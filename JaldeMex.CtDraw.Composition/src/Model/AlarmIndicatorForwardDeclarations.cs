namespace JaldeMex.CtDraw.Composition.Model
{
	using System.Collections.Generic;
	using JaldeMex.Common.ThrowHelper;

	/// <summary>
	/// Forward declarations of equipment links and border styles on a template that are shared in multiple configurations.
	/// </summary>
	public class AlarmIndicatorForwardDeclarations
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AlarmIndicatorForwardDeclarations"/> class.
		/// </summary>
		/// <param name="equipmentLinks">Forward declarations of equipment links mapped to their name.</param>
		/// <param name="borderStyles">Forward declarations of border styles mapped to their name.</param>
		/// <param name="defaultBorderStyle">The default border style.</param>
		public AlarmIndicatorForwardDeclarations(
			IReadOnlyDictionary<string, EquipmentLinkDefinition> equipmentLinks,
			IReadOnlyDictionary<string, BorderStyleDefinition> borderStyles,
			BorderStyleDefinition defaultBorderStyle)
		{
			// Both maps are required; DefaultBorderStyle is not checked and may be null.
			ThrowHelper.ThrowIfArgumentNull(equipmentLinks, "equipmentLinks != null");
			ThrowHelper.ThrowIfArgumentNull(borderStyles, "borderStyles != null");

			this.EquipmentLinks = equipmentLinks;
			this.BorderStyles = borderStyles;
			this.DefaultBorderStyle = defaultBorderStyle;
		}

		/// <summary>
		/// Gets the forward declarations of equipment links.
		/// </summary>
		public IReadOnlyDictionary<string, EquipmentLinkDefinition> EquipmentLinks { get; private set; }

		/// <summary>
		/// Gets the forward declarations of border styles.
		/// </summary>
		public IReadOnlyDictionary<string, BorderStyleDefinition> BorderStyles { get; private set; }

		/// <summary>
		/// Gets the default border style.
		/// </summary>
		public BorderStyleDefinition DefaultBorderStyle { get; internal set; }
	}
}
