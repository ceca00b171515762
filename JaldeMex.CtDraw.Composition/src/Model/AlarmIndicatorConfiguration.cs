/*
 * Bundles the settings of one alarm indicator: its equipment link, border style, conditional flag
 * style, and a visibility predicate. The constructor stores all four without checking them, and
 * the private setters keep them fixed afterwards.
 */
namespace JaldeMex.CtDraw.Composition.Model
{
	using System;
	using System.Collections.Generic;
	using JaldeMex.CtDraw.Composition.VisualTemplate;

	/// <summary>
	/// Defines configuration of an alarm indicator on the template. Forward declarations enable configuration sharing.
	/// </summary>
	internal class AlarmIndicatorConfiguration
	{
		public AlarmIndicatorConfiguration(
			EquipmentLinkDefinition equipmentLink,
			BorderStyleDefinition borderStyle,
			ConditionalProperty<AlarmFlagStyle> flagStyle,
			Func<IReadOnlyDictionary<string, object>, bool> visibleWhen)
		{
			this.EquipmentLink = equipmentLink;
			this.BorderStyle = borderStyle;
			this.AlarmFlagStyle = flagStyle;
			this.VisibleWhen = visibleWhen;
		}

		public EquipmentLinkDefinition EquipmentLink { get; private set; }

		public BorderStyleDefinition BorderStyle { get; private set; }

		public ConditionalProperty<AlarmFlagStyle> AlarmFlagStyle { get; private set; }

		/// <summary>
		/// Takes the parameter inputs keyed by name and returns whether the indicator is shown.
		/// </summary>
		public Func<IReadOnlyDictionary<string, object>, bool> VisibleWhen { get; private set; }
	}
}
