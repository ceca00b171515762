/*
 * Holds an ordered, observable list of editable fields under one name source, plus an expand state
 * that the view can flip through a command. Fields are looked up by their name source's name, so
 * callers can find where a field sits in the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels.Interfaces;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
	public class EditableFieldGroup : ViewModelBase
	{
		private readonly ObservableCollection<EditableField> _editableFields;
		private bool _isExpanded;

		public bool IsExpanded
		{
			get
			{
				return _isExpanded;
			}

			set
			{
				SetProperty(ref _isExpanded, value, () => IsExpanded);
			}
		}

		public ICommand ToggleIsExpandedCommand { get; private set; }

		public EditableFieldGroup(INameSource nameSource)
		{
			NameSource = nameSource;
			_editableFields = new ObservableCollection<EditableField>();
			// The command ignores its parameter and simply inverts IsExpanded, which raises change
			// notification through the setter.
			ToggleIsExpandedCommand = new DelegateCommand(o => ToggleIsExpanded());
		}

		private void ToggleIsExpanded()
		{
			IsExpanded = !IsExpanded;
		}


		public INameSource NameSource { get; private set; }

		public ObservableCollection<EditableField> EditableFields { get { return _editableFields; } }

		/// <summary>
		/// Returns the index of the first field whose name matches ignoring case under the
		/// invariant culture, so "speed" finds "Speed"; returns -1 when nothing matches or the list
		/// is empty.
		/// </summary>
		public int FindFieldIndexWithName(String name)
		{
			foreach (var editableField in EditableFields)
			{
				if (editableField.NameSource.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
				{
					return EditableFields.IndexOf(editableField);
				}
			}
			return -1;
		}
	}
}
