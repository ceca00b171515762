/*
 * Presents an entity and a separate extra object to the property grid as one component. The
 * constructor builds one descriptor list, with the entity's properties first and the extra
 * object's after. It also builds a definition whose fields are the entity's fields plus one field
 * per extra property marked with PropertyMetadataAttribute. Reads and writes by field name are
 * routed the same way: a name the entity's descriptors know goes to the entity, otherwise to a
 * matching extra property, and otherwise it yields null or is ignored. Change notifications from
 * the entity, and from the extra object when it supports them, are re-raised on this object's
 * PropertyChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.Entities;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Combines an entity, which can be edited by the property grid, with an extra property object.
    ///
    /// The combined entity is used by the grid.
    /// Editing the extra property object will directly update the underlying object.
    /// Editing the original entity will use the methods and properties defined by IClientEntityMutator.
    /// </summary>
    internal sealed class CombinedEntity : IClientEntity, ILinkable
    {
        /// <summary>
        /// The entity's descriptors are looked up again on each name lookup rather than cached, and
        /// its names win over extra properties of the same name.
        /// </summary>
        private readonly IClientEntity entity;
        private readonly object extra;
        /// <summary>
        /// Snapshot of the extra object's descriptors, taken once in the constructor; extra-side
        /// name lookups and GetPropertyOwner use only this set.
        /// </summary>
        private readonly PropertyDescriptorCollection extraProperties;
        /// <summary>
        /// What the grid sees: the entity's descriptors first, then the extra descriptors as they
        /// are, or relay and multi-field pairs in multi-select mode.
        /// </summary>
        private readonly PropertyDescriptorCollection combinedProperties;
        private readonly IEntityDefinition entityDefinition;

        /// <summary>
        /// Single-select form: extra descriptors are added to the grid list unchanged.
        /// </summary>
        public CombinedEntity(IClientEntity entity, object extra)
            : this(entity, extra, false)
        {
        }

        public CombinedEntity(IClientEntity entity, object extra, bool supportMultiSelect)
        {
            this.entity = entity;
            this.extra = extra;

            this.extraProperties = TypeDescriptor.GetProperties(extra);

            // Only extra properties carrying PropertyMetadataAttribute become field definitions;
            // the others still appear in the grid but are absent from EntityDefinition. The query
            // runs when ToList is called below.
            var metaDataFields = extraProperties.Cast<PropertyDescriptor>()
                .Where(p => p.Attributes.OfType<PropertyMetadataAttribute>().Any())
                .Select(p => new FieldDefinition(p.Name, p.DisplayName, true));

            this.entityDefinition = new CombinedEntityDefinition(entity.EntityDefinition, metaDataFields.ToList());

            // Copies the entity's descriptors into a new collection, so the Add calls below leave
            // the entity's own collection untouched.
            this.combinedProperties = new PropertyDescriptorCollection(((ICustomTypeDescriptor)entity).GetProperties().Cast<PropertyDescriptor>().ToArray());
            foreach (var property in extraProperties.Cast<PropertyDescriptor>())
            {
                // In multi-select mode each extra property contributes two entries, so an extra
                // object with three properties adds six descriptors.
                if (supportMultiSelect)
                {
                    // Ensure the properties on the dynamic class appear as multi-selectable.
                    // To do that we need 2 descriptors, one for the real value, and one that represents multiselect on that property
                    this.combinedProperties.Add(new CombinedEntityPropertyDescriptor(property));
                    // Boolean companion named by PropertyMetadataHelper.ToMultiFieldProperty;
                    // GetFieldDisplayValue reports it as false.
                    this.combinedProperties.Add(new MultiFieldPropertyDescriptor(property));
                }
                else
                {
                    this.combinedProperties.Add(property);
                }
            }

            // Entity changes are always forwarded; extra-object changes are forwarded only when
            // the extra object implements INotifyPropertyChanged.
            this.AddPropertyChangedPropagation(this.entity);

            var entityNotify = this.extra as INotifyPropertyChanged;
            if (entityNotify != null)
            {
                this.AddPropertyChangedPropagation(entityNotify);
            }
        }

        /// <summary>
        /// Raised with the original sender and arguments, so handlers see the entity or the extra
        /// object as sender, not this instance.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public string EntityDefinitionRef => ((IEntity)this.entity).EntityDefinitionRef;

        public string Id
        {
            get { throw new NotImplementedException(); }
        }

        public IError Error
        {
            get { throw new NotImplementedException(); }
        }

        public int FieldLength
        {
            get { throw new NotImplementedException(); }
        }

        public bool Linked
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsDatabaseTypeDefined
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Plain auto-properties held on this wrapper; they are not passed on to the entity.
        /// </summary>
        public EditState EditState
        {
            get;
            set;
        }

        public int AddedId
        {
            get;
            set;
        }

        public string RowNumber
        {
            get { throw new NotImplementedException(); }
        }

        public IEntityDefinition EntityDefinition
        {
            get
            {
                return this.entityDefinition;
            }
        }

        public IReadOnlyEntityFields ModifiedFields
        {
            get { throw new NotImplementedException(); }
        }

        IField IEntity.this[int fieldIndex]
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Entity names win. An extra property yields a new Field with an empty name and the value
        /// read now, and unknown names give null.
        /// </summary>
        IField IEntity.this[string field]
        {
            get
            {
                if (this.FindEntityProperty(field) != null)
                {
                    return ((IEntity)this.entity)[field];
                }

                var info = this.FindExtraProperty(field);
                if (info != null)
                {
                    return new Field(string.Empty, info.GetValue(this.extra));
                }

                return null;
            }
        }

        public IEntity Clone()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Routes by name like the indexer: entity names go through the entity's
        /// IClientEntityMutator, extra names are set through the descriptor, and names known to
        /// neither are ignored without error.
        /// </summary>
        public void UpdateField(string fieldName, object fieldValue)
        {
            if (this.FindEntityProperty(fieldName) != null)
            {
                ((IClientEntityMutator)this.entity).UpdateField(fieldName, fieldValue);
            }
            else
            {
                var info = this.FindExtraProperty(fieldName);
                if (info != null)
                {
                    info.SetValue(this.extra, fieldValue);
                }
            }
        }

        /// <summary>
        /// Each pair goes through UpdateField in the dictionary's key order, so entity and extra
        /// names can be mixed in one call.
        /// </summary>
        public void UpdateFields(IDictionary<string, object> values)
        {
            foreach (var key in values.Keys)
            {
                ((IClientEntityMutator)this).UpdateField(key, values[key]);
            }
        }

        /// <summary>
        /// Entity names use the entity's display value and extra names return the raw property
        /// value. A multi-field name whose base extra property exists reports false, so its
        /// checkbox starts unchecked, and anything else gives null.
        /// </summary>
        public object GetFieldDisplayValue(string fieldName)
        {
            var info = this.FindEntityProperty(fieldName);
            if (info != null)
            {
                return ((IClientEntityMutator)this.entity).GetFieldDisplayValue(fieldName);
            }
            else
            {
                var extraInfo = this.FindExtraProperty(fieldName);
                if (extraInfo != null)
                {
                    return extraInfo.GetValue(this.extra);
                }
                else if (PropertyMetadataHelper.IsMultiFieldProperty(fieldName) && this.FindExtraProperty(PropertyMetadataHelper.FromMultiFieldProperty(fieldName)) != null)
                {
                    // Show this as a checked/unchecked value
                    return false;
                }
            }

            return null;
        }

        public object GetFieldDisplayValue(int fieldIndex)
        {
            throw new NotImplementedException();
        }

        public void NotifyStandardValuesPropertyChanged(string field)
        {
            throw new NotImplementedException();
        }

        public void NotifyReadOnlyPropertyChanged(string field)
        {
            throw new NotImplementedException();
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

        /// <summary>
        /// Returns the collection built in the constructor, not a copy.
        /// </summary>
        public PropertyDescriptorCollection GetProperties()
        {
            return this.combinedProperties;
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Tells the grid which object to edit. Descriptors found in the extra snapshot map to the
        /// extra object, and every other descriptor maps to the entity.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            if (this.extraProperties.Contains(pd))
            {
                return this.extra;
            }

            return this.entity;
        }

        /// <summary>
        /// Registers through WPF's WeakEventManager, which references the handler weakly instead of
        /// through the source's own event field.
        /// </summary>
        private void AddPropertyChangedPropagation(INotifyPropertyChanged obj)
        {
            System.Windows.WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(
                obj,
                nameof(INotifyPropertyChanged.PropertyChanged),
                (sender, args) => this.PropertyChanged?.Invoke(sender, args));
        }

        /// <summary>
        /// Queries the entity's descriptors on every call, so each routed read or write scans the
        /// full list; matching is by exact, case-sensitive name.
        /// </summary>
        private PropertyDescriptor FindEntityProperty(string fieldName)
        {
            return ((ICustomTypeDescriptor)this.entity).GetProperties()
                .Cast<PropertyDescriptor>()
                .FirstOrDefault(p => p.Name == fieldName);
        }

        /// <summary>
        /// Searches the constructor's snapshot by exact name. Relay and multi-field descriptors are
        /// not in it, so multi-field names return null here.
        /// </summary>
        private PropertyDescriptor FindExtraProperty(string fieldName)
        {
            return this.extraProperties.Cast<PropertyDescriptor>()
                .FirstOrDefault(p => p.Name == fieldName);
        }
        
        /// <summary>
        /// The field list is the main definition's fields in order, followed by the extra metadata
        /// fields; duplicate names are not removed.
        /// </summary>
        private sealed class CombinedEntityDefinition : IEntityDefinition
        {
            private readonly IReadOnlyList<IFieldDefinition> fieldDefinitions;

            public CombinedEntityDefinition(IEntityDefinition mainDefinition, IReadOnlyList<IFieldDefinition> extraFieldDefinitions)
            {
                var result = new List<IFieldDefinition>();

                foreach (var main in mainDefinition.FieldDefinitions)
                {
                    result.Add(main);
                }

                foreach (var extra in extraFieldDefinitions)
                {
                    result.Add(extra);
                }

                this.fieldDefinitions = result;
            }

            public string EntityDefinitionRef
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public string Title
            {
                get { throw new NotImplementedException(); }
            }

            public IList<string> PrimaryKey
            {
                get { throw new NotImplementedException(); }
            }

            public IReadOnlyList<IFieldDefinition> FieldDefinitions
            {
                get { return this.fieldDefinitions; }
            }
        }

        /// <summary>
        /// Updates relay to call the correct object.
        /// </summary>
        private class CombinedEntityPropertyDescriptor : PropertyDescriptor
        {
            /// <summary>
            /// Descriptor of the extra object that reads and writes fall back to when the component
            /// is not a proxy.
            /// </summary>
            private readonly PropertyDescriptor baseProperty;

            /// <summary>
            /// Copies the name and attributes so the grid shows it like the original, while
            /// ComponentType reports CombinedEntity.
            /// </summary>
            public CombinedEntityPropertyDescriptor(PropertyDescriptor property)
                : base(property.Name, property.Attributes.Cast<Attribute>().ToArray())
            {
                this.baseProperty = property;
            }

            public override Type ComponentType
            {
                get { return typeof(CombinedEntity); }
            }

            public override bool IsReadOnly
            {
                get { return this.baseProperty.IsReadOnly; }
            }

            public override Type PropertyType
            {
                get { return this.baseProperty.PropertyType; }
            }

            public override bool CanResetValue(object component)
            {
                return false;
            }

            /// <summary>
            /// A PropertyGridEntityProxy is asked for its display value by name, so the proxy
            /// resolves the value; any other component is read through the base descriptor.
            /// </summary>
            public override object GetValue(object component)
            {
                var proxy = component as PropertyGridEntityProxy;
                if (proxy != null)
                {
                    return proxy.GetFieldDisplayValue(this.Name);
                }

                return this.baseProperty.GetValue(component);
            }

            public override void ResetValue(object component)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Through a proxy, writes go to UpdateField by name; otherwise they go straight to the
            /// base descriptor.
            /// </summary>
            public override void SetValue(object component, object value)
            {
                var proxy = component as PropertyGridEntityProxy;
                if (proxy != null)
                {
                    proxy.UpdateField(this.Name, value);
                    return;
                }

                // This runs only when the component is not a proxy.
                this.baseProperty.SetValue(component, value);
            }

            /// <summary>
            /// Never serialized and never resettable, matching CanResetValue.
            /// </summary>
            public override bool ShouldSerializeValue(object component)
            {
                return false;
            }
        }

        /// <summary>
        /// Boolean companion of one extra property, with no attributes and a name made by
        /// ToMultiFieldProperty; it keeps no reference to the original descriptor.
        /// </summary>
        private class MultiFieldPropertyDescriptor : PropertyDescriptor
        {
            public MultiFieldPropertyDescriptor(PropertyDescriptor property)
                : base(PropertyMetadataHelper.ToMultiFieldProperty(property.Name), new Attribute[0])
            {
            }

            public override bool IsReadOnly
            {
                get { return false; }
            }

            public override Type PropertyType
            {
                get { return typeof(bool); }
            }

            public override Type ComponentType
            {
                get { return typeof(CombinedEntity); }
            }

            public override bool CanResetValue(object component)
            {
                return false;
            }

            /// <summary>
            /// Without a proxy the value is always false.
            /// </summary>
            public override object GetValue(object component)
            {
                var proxy = component as PropertyGridEntityProxy;
                if (proxy != null)
                {
                    return proxy.GetFieldDisplayValue(this.Name);
                }

                return false;
            }

            public override void ResetValue(object component)
            {
                throw new NotImplementedException();
            }

            public override void SetValue(object component, object value)
            {
                throw new NotImplementedException();
            }

            public override bool ShouldSerializeValue(object component)
            {
                return false;
            }
        }
    }
}
