/*
 * Wraps one editable string value for a name source and tells the view whether to edit it with a
 * combo box or a text box. The constructor picks the editor once: an EquipmentFieldViewModel with
 * HasCombo, or a ParameterViewModel whose Parameter.Options is non-null, gets a combo filled with
 * its distinct available values, and anything else gets a text box. Each assignment to Value
 * raises change notification and then hands this field to the owner's update callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
	public class EditableField : ViewModelBase
	{
		private readonly INameSource _nameSource;
		private readonly Action<EditableField> _onUpdate;
		private string _value;

		public EditableField(INameSource nameSource, string value, Action<EditableField> onUpdate)
		{
			_onUpdate = onUpdate;
			_nameSource = nameSource;

			_value = value;


			var source = nameSource as EquipmentFieldViewModel;
			if (source != null)
			{
				if (source.HasCombo)
				{
					HasComboBox = true;
					ComboBoxVisibility = Visibility.Visible;
					AvailableValues = source.GetAvailableValues().Distinct();
				}
				else
				{
					HasComboBox = false;
					ComboBoxVisibility = Visibility.Collapsed;
				}
			}
			else
			{
				var parameter = nameSource as ParameterViewModel;
				if (parameter != null)
				{
					if(parameter.Parameter.Options != null)
					{
						HasComboBox = true;
						ComboBoxVisibility = Visibility.Visible;
						AvailableValues = parameter.GetAvailableValues().Distinct();
					}
					else
					{
						HasComboBox = false;
						ComboBoxVisibility = Visibility.Collapsed;
					}
				}
				else
				{
					// With any other name source, HasComboBox keeps its default of false and
					// AvailableValues stays null, so the text box is used.
					ComboBoxVisibility = Visibility.Collapsed;
				}
			}

		}

		public INameSource NameSource
		{
			get { return _nameSource; }
		}

		public string Value
		{
			get
			{
				var source = NameSource as ParameterViewModel;
				// For a parameter, an unset value falls back to the parameter's default: with
				// _value null and Default "10", Value reads "10".
				return source != null ? _value??source.Default : _value;
			}
			set
			{
				base.SetProperty(ref _value, value, () => Value);
				// The callback runs after every assignment, even one that does not change the
				// value.
				if (_onUpdate != null)
				{
					_onUpdate(this);
				}
			}
		}

		#region ComboBoxBinding
		public bool HasComboBox { get; private set; }
		public bool HasTextBox { get { return !HasComboBox; } }

		public Visibility ComboBoxVisibility { get; private set; }
		public Visibility TextBoxVisibility {
			get
			{
				// The text box is shown whenever the combo box is not Visible, so exactly one of
				// the two editors is visible.
				return ComboBoxVisibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
			}
		}
		public IEnumerable<string> AvailableValues { get; private set; }
		#endregion
	}
}
