/*
 * Stands in for an IClientEntity in a property grid. Property descriptors are taken from the
 * entity once and returned from then on. Display values are read from an override dictionary
 * before falling back to the entity. Writes go to the entity and drop that field's override, and
 * notifications go out per field, or once with an empty name for bulk updates. Every notification
 * also passes through NotifyLinkableProperties.
 */
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.Entities;
using JaldeMex.SCADASystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JaldeMex.ValraRio.Controls
{
	internal class PropertyGridEntityProxy : ILinkable, IClientEntityMutator, ICustomTypeDescriptor, INotifyPropertyChanged
	{
		/// <summary>
		/// Descriptors of the entity given at construction; SetClientEntity swaps the entity but
		/// leaves this cache as it is.
		/// </summary>
		private PropertyDescriptorCollection propertyDescriptorCache;

		private IClientEntity clientEntity;

		/// <summary>
		/// Display values keyed by field name; they take priority over the entity's values until
		/// that field is updated or ClearOverrides runs.
		/// </summary>
		private readonly Dictionary<string, object> overriddenFields = new Dictionary<string, object>();

		public PropertyGridEntityProxy(IClientEntity clientEntity)
		{
			this.clientEntity = clientEntity;
			// The entity must implement ICustomTypeDescriptor, or this cast throws.
			propertyDescriptorCache = ((ICustomTypeDescriptor)clientEntity).GetProperties();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool Linked
		{
			get
			{
				return ((ILinkable)clientEntity).Linked;
			}
		}

		public bool IsDatabaseTypeDefined
		{
			get
			{
				return ((ILinkable)clientEntity).IsDatabaseTypeDefined;
			}
		}

		public string EntityDefinitionRef
		{
			get
			{
				return clientEntity.EntityDefinitionRef;
			}
		}

		public void UpdateField(string fieldName, object fieldValue)
		{
			UpdateField(fieldName, fieldValue, true);
		}

		public void UpdateFields(IDictionary<string, object> values)
		{
			foreach (KeyValuePair<string, object> current in values)
			{
				UpdateField(current.Key, current.Value, false);
			}
			// An empty property name tells bindings that every property may have changed, in place
			// of one event per field.
			OnPropertyChanged(string.Empty);
		}

		public object GetFieldDisplayValue(string fieldName)
		{
			object result;
			if (overriddenFields.TryGetValue(fieldName, out result))
			{
				return result;
			}
			return ((IClientEntityMutator)clientEntity).GetFieldDisplayValue(fieldName);
		}

		public object GetFieldDisplayValue(int fieldIndex)
		{
			IFieldDefinition fieldDefinition;
			// An index with no field definition gives null; otherwise the field's reference name
			// is the override key, so an override set by name also applies to index lookups.
			if (!clientEntity.EntityDefinition.TryGetFieldDefinition(fieldIndex, out fieldDefinition))
			{
				return null;
			}
			object result;
			if (overriddenFields.TryGetValue(fieldDefinition.FieldDefinitionRef, out result))
			{
				return result;
			}
			return ((IClientEntityMutator)clientEntity).GetFieldDisplayValue(fieldIndex);
		}

		public AttributeCollection GetAttributes()
		{
			throw new NotImplementedException();
		}

		public string GetClassName()
		{
			throw new NotImplementedException();
		}

		public string GetComponentName()
		{
			throw new NotImplementedException();
		}

		public TypeConverter GetConverter()
		{
			throw new NotImplementedException();
		}

		public EventDescriptor GetDefaultEvent()
		{
			throw new NotImplementedException();
		}

		public PropertyDescriptor GetDefaultProperty()
		{
			throw new NotImplementedException();
		}

		public object GetEditor(Type editorBaseType)
		{
			throw new NotImplementedException();
		}

		public EventDescriptorCollection GetEvents()
		{
			throw new NotImplementedException();
		}

		public EventDescriptorCollection GetEvents(Attribute[] attributes)
		{
			throw new NotImplementedException();
		}

		public PropertyDescriptorCollection GetProperties()
		{
			return propertyDescriptorCache;
		}

		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			return GetProperties();
		}

		public object GetPropertyOwner(PropertyDescriptor pd)
		{
			// Descriptors taken from the entity are given the proxy as their component, not the
			// wrapped entity.
			return this;
		}

		public void OverrideField(string fieldName, object fieldValue)
		{
			// Replaces any earlier override for the name and raises no notification; NotifyChanges
			// can be called afterwards to refresh bindings.
			overriddenFields[fieldName] = fieldValue;
		}

		public void ClearOverrides()
		{
			overriddenFields.Clear();
		}

		public IClientEntity GetClientEntity()
		{
			return clientEntity;
		}

		public void SetClientEntity(IClientEntity clientEntity)
		{
			this.clientEntity = clientEntity;
		}

		public void NotifyChanges()
		{
			// Raises four notifications per field: its value plus the standard-values, read-only
			// and multi-field property names that PropertyMetadataHelper derives from it.
			foreach (IFieldDefinition current in clientEntity.EntityDefinition.FieldDefinitions)
			{
				OnPropertyChanged(current.FieldDefinitionRef);
				OnPropertyChanged(PropertyMetadataHelper.ToStandardValuesEnumerationProperty(current.FieldDefinitionRef));
				OnPropertyChanged(PropertyMetadataHelper.ToReadOnlyProperty(current.FieldDefinitionRef));
				OnPropertyChanged(PropertyMetadataHelper.ToMultiFieldProperty(current.FieldDefinitionRef));
			}
		}

		private void UpdateField(string fieldName, object fieldValue, bool notify)
		{
			// The override is dropped first, so the display value afterwards comes from the
			// entity.
			overriddenFields.Remove(fieldName);
			((IClientEntityMutator)clientEntity).UpdateField(fieldName, fieldValue);
			if (notify)
			{
				OnPropertyChanged(fieldName);
			}
		}

		private void NotifyLinkableProperties(string changedProperty)
		{
			// The definition name is compared case-insensitively and the property name exactly:
			// "units" with "DRIVERID" raises the extra event, "DriverId" does not. The raised
			// IsDatabaseTypeDefined change passes through here again but matches nothing, so it
			// doesn't recurse.
			if (EntityDefinitionRef.Equals("UNITS", StringComparison.OrdinalIgnoreCase) && changedProperty == "DRIVERID")
			{
				OnPropertyChanged("IsDatabaseTypeDefined");
			}
		}

		private void OnPropertyChanged(string propertyName)
		{
			// Copying to a local means a handler removed between the check and the call cannot
			// cause a call through null.
			PropertyChangedEventHandler propertyChanged = PropertyChanged;
			if (propertyChanged != null)
			{
				propertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
			NotifyLinkableProperties(propertyName);
		}
	}
}
