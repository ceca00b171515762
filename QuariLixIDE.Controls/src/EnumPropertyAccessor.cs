using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
	/// <summary>
	/// Enum Property Accessor
	/// </summary>
	internal sealed class EnumPropertyAccessor : MetadataPropertyAccessor
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="EnumPropertyAccessor"/> class.
		/// </summary>
		/// <param name="target">The target object.</param>
		/// <param name="property">The target property.</param>
		/// <param name="metadata">The property metadata.</param>
		/// <param name="host">The property grid host.</param>
		/// <param name="culture">The culture to use when parsing or formatting the value for display.</param>
		public EnumPropertyAccessor(object target, PropertyDescriptor property, PropertyMetadataAttribute metadata, IPropertyGridHost host, CultureInfo culture)
			: base(target, property, metadata, host, culture)
		{ }

		/// <summary>
		/// Offers every value of the enum type as a wrapper, so the list shows localized names.
		/// </summary>
		protected override IEnumerable StandardValuesInternal
		{
			get
			{
				return Enum.GetValues(this.ValueType).Cast<object>().Select(x => new EnumWrapper(x, this));
			}
		}

		protected override object ValueInternal
		{
			get
			{
				// Wraps the raw value so the grid compares it with the standard values by the
				// wrapped enum, not by reference.
				return new EnumWrapper(base.ValueInternal, this);
			}
			set
			{
				// The grid must hand back an EnumWrapper; any other value throws on the cast.
				base.ValueInternal = ((EnumWrapper)value).Value;
			}
		}

		private sealed class EnumWrapper
		{
			private readonly object value;
			private readonly string displayName;

			public EnumWrapper(object value, EnumPropertyAccessor accessor)
			{
				this.value = value;
				// The resource key is built from type and member name, for example
				// "Color_Red_DisplayName"; when GetString returns null the enum name is shown.
				this.displayName = accessor.GetString(value.GetType().Name + "_" + value + "_DisplayName") ?? value.ToString();
			}

			public object Value => this.value;

			/// <summary>
			/// Equality and hash use only the wrapped value, so wrappers made at different times
			/// match.
			/// </summary>
			public override bool Equals(object obj)
			{
				var other = obj as EnumWrapper;
				return other != null && object.Equals(this.value, other.value);
			}

			public override int GetHashCode()
			{
				return this.value.GetHashCode();
			}

			public override string ToString()
			{
				return this.displayName;
			}
		}
	}
}
