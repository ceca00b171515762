/*
 * Wraps an entity so UI code can read and edit its fields through indexers, dynamic member access
 * and component-model property descriptors, while edits go to a per-field overlay instead of the
 * wrapped entity. Reads check the overlay first and fall back to the wrapped entity's field.
 * Writes go through the private UpdateField: it maps enumeration display names to internal values,
 * fits strings to the field's encoded byte limit, then stores or clears the overlay slot. Names
 * that PropertyMetadataHelper recognizes as standard-values, read-only or multi-field properties
 * are turned into helper fields on each read. Property descriptors are built once per entity
 * definition ref and shared through a static cache, and every change is reported through
 * PropertyChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Text;

using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Services
{
    using JaldeMex.SCADASystem;

    /// <summary>
    /// Exposes the same field data through several access styles: the int and string indexers,
    /// dynamic members and ICustomTypeDescriptor properties. All of them end up in the same indexer
    /// and UpdateField logic.
    /// </summary>
    internal class ClientEntity :
        DynamicObject,
        IClientEntity,
        IEntity,
        IClientEntityMutator,
        Entities.ILinkable,
        INotifyPropertyChanged,
        ICustomTypeDescriptor
    {
        #region Constructors and Destructor

        /// <summary>
        /// Passes -1 as the row number, which leaves RowNumber as an empty string.
        /// </summary>
        public ClientEntity(IEntity entity, IEntityDefinition entityDefinition, IEnumerationProvider enumerationProvider, Encoding encoding)
            : this(entity, entityDefinition, enumerationProvider, encoding, -1)
        {
        }

        /// <summary>
        /// All four arguments must be non-null, and the entity must belong to the supplied
        /// definition.
        /// </summary>
        public ClientEntity(IEntity entity, IEntityDefinition entityDefinition, IEnumerationProvider enumerationProvider, Encoding encoding, int rowNumber)
        {
            ThrowHelper.ThrowIfArgumentNull(entity, "entity");
            ThrowHelper.ThrowIfArgumentNull(entityDefinition, "entityDefinition");
            ThrowHelper.ThrowIfArgumentNull(enumerationProvider, "enumerationProvider");
            ThrowHelper.ThrowIfArgumentNull(encoding, "encoding");
            // Field indexes are resolved against the supplied definition, so an entity with a
            // different definition ref is rejected here.
            ThrowHelper.ThrowArgumentException(entity.EntityDefinitionRef != entityDefinition.EntityDefinitionRef, "entity", "entityDefinitionRefs do not match");

            this.entity = entity;
            EntityDefinition = entityDefinition;
            this.enumerationProvider = enumerationProvider;
            // Rebuilds the encoding with exception fallbacks. ValidateStringValue can then detect
            // characters the code page cannot represent and byte prefixes that cut a character in
            // half, instead of getting silent substitutions.
            this.encoding = Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            // One slot per field of the wrapped entity, indexed by field index; a null slot means
            // the field is unmodified.
            this.modifiedFields = new IField[this.entity.FieldLength];
            ModifiedFields = new ReadOnlyEntityFields(EntityDefinition, this.modifiedFields);
            // For example, 5 becomes "5", while -1 or any other negative number gives an empty
            // string.
            RowNumber = rowNumber < 0 ? string.Empty : rowNumber.ToString();
            // Computed once, so Linked can return false without a lookup on definitions that have
            // no LINKED field; the match ignores case.
            this.hasLinkedField = entityDefinition.FieldDefinitions.Any((IFieldDefinition field) => field.FieldDefinitionRef.Equals("LINKED", StringComparison.OrdinalIgnoreCase));

            PropertyDescriptorCollection propertyDescriptorCollection;
            // The first instance created for a definition ref builds the collection. Later
            // instances with the same ref reuse it, so every wrapper of that definition exposes
            // the same descriptor objects.
            if (!propertyDescriptorCache.TryGetValue(EntityDefinitionRef, out propertyDescriptorCollection))
            {
                // One descriptor per non-hidden field, named with the field ref, in definition
                // order.
                propertyDescriptorCollection = new PropertyDescriptorCollection(
                    EntityDefinition.FieldDefinitions
                        .Where(f => !f.IsHidden)
                        .Select(x => EntityPropertyDescriptor.Create(EntityDefinitionRef, x.FieldDefinitionRef, x))
                        .ToArray());

                // After all the plain descriptors, three companion descriptors are added per
                // non-hidden field. For a field NAME they are NAMEStandardValues, IsNAMEReadOnly
                // and IsNAMEMultiField, each carrying NAME's definition.
                foreach (IFieldDefinition fieldDefinition in EntityDefinition.FieldDefinitions.Where(f => !f.IsHidden))
                {
                    propertyDescriptorCollection.Add(EntityPropertyDescriptor.Create(EntityDefinitionRef, fieldDefinition.FieldDefinitionRef + "StandardValues", fieldDefinition));
                    propertyDescriptorCollection.Add(EntityPropertyDescriptor.Create(EntityDefinitionRef, "Is" + fieldDefinition.FieldDefinitionRef + "ReadOnly", fieldDefinition));
                    propertyDescriptorCollection.Add(EntityPropertyDescriptor.Create(EntityDefinitionRef, "Is" + fieldDefinition.FieldDefinitionRef + "MultiField", fieldDefinition));
                }
                propertyDescriptorCache[EntityDefinitionRef] = propertyDescriptorCollection;
            }
            this.propertyDescriptorCollection = propertyDescriptorCollection;
        }
        #endregion
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Properties
        /// <summary>
        /// False when the definition has no LINKED field. Otherwise true only for the text TRUE in
        /// any case or exactly "1", so "yes" or "0" give false.
        /// </summary>
        public bool Linked
        {
            get
            {
                if (!this.hasLinkedField)
                {
                    return false;
                }
                string linkedFieldValue = this["LINKED"].Value.ToString();
                return (linkedFieldValue.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || (linkedFieldValue == "1")) ? true : false;
            }
        }

        /// <summary>
        /// True only for the UNITS definition, and only when its DRIVERID value has non-empty text;
        /// every other definition gives false.
        /// </summary>
        public bool IsDatabaseTypeDefined
        {
            get
            {
                bool isDefined = false;
                if (EntityDefinitionRef.Equals("UNITS", StringComparison.OrdinalIgnoreCase))
                {
                    isDefined = this["DRIVERID"].Value.ToString().Length > 0;
                }
                return isDefined;
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged only when the value actually changes, so assigning the
        /// current state is silent.
        /// </summary>
        public EditState EditState
        {
            get
            {
                return this.editState;
            }
            set
            {
                if (value != this.editState)
                {
                    this.editState = value;
                    OnPropertyChanged("EditState");
                }
            }
        }

        public int AddedId
        {
            get;
            set;
        }

        public string RowNumber
        {
            get;
            private set;
        }

        public IEntityDefinition EntityDefinition
        {
            get;
            private set;
        }

        public string EntityDefinitionRef
        {
            get
            {
                return this.entity.EntityDefinitionRef;
            }
        }

        public string Id
        {
            get
            {
                return this.entity.Id;
            }
        }

        public IError Error
        {
            get
            {
                return this.entity.Error;
            }
        }

        public int FieldLength
        {
            get
            {
                return this.entity.FieldLength;
            }
        }

        public IReadOnlyEntityFields ModifiedFields
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns null for an index the definition does not know; otherwise the overlay field wins
        /// over the wrapped entity's field.
        /// </summary>
        public IField this[int fieldIndex]
        {
            get
            {
                IFieldDefinition fieldDefinition;
                if (!EntityDefinition.TryGetFieldDefinition(fieldIndex, out fieldDefinition))
                {
                    return null;
                }
                return this.modifiedFields[fieldIndex] ?? this.entity[fieldIndex];
            }
        }

        /// <summary>
        /// The suffix checks run before the plain field lookup, so a helper name is never looked up
        /// as a real field. Helper results are new Field objects built on each read and are never
        /// stored in the overlay.
        /// </summary>
        public IField this[string field]
        {
            get
            {
                IFieldDefinition fieldDefinition;
                if (PropertyMetadataHelper.IsStandardValuesEnumerationProperty(field))
                {
                    string fieldRef = PropertyMetadataHelper.FromStandardValuesEnumerationProperty(field);
                    if (!EntityDefinition.TryGetFieldDefinition(fieldRef, out fieldDefinition))
                    {
                        return null;
                    }

                    // A field with its own enumeration lists its display names. Otherwise the
                    // enumeration provider is asked, and it receives this entity, so the list can
                    // depend on its current values.
                    if (fieldDefinition.Enumeration.Any())
                    {
                        // Returns the display name for the internal values.
                        return new Field(
                            field,
                            new ObservableCollection<string>(
                            fieldDefinition.Enumeration.Select(item => item.DisplayName)));
                    }

                    return new Field(
                        field,
                        this.enumerationProvider.GetFieldEnumeration(fieldDefinition, this));
                }

                if (PropertyMetadataHelper.IsReadOnlyProperty(field))
                {
                    string fieldRef = PropertyMetadataHelper.FromReadOnlyProperty(field);
                    // Reads the ReadOnly property of the base field through this indexer, so an
                    // overlay field is consulted first.
                    return new Field(field, this[fieldRef].GetFieldProperty<bool>("ReadOnly"));
                }

                if (PropertyMetadataHelper.IsMultiFieldProperty(field))
                {
                    // Suppress multi field designator.
                    return new Field(field, false);
                }

                if (!EntityDefinition.TryGetFieldDefinition(field, out fieldDefinition))
                {
                    return null;
                }

                // Same overlay-first rule as the int indexer; an unknown field name returns null.
                return this.modifiedFields[fieldDefinition.Index] ?? this.entity[fieldDefinition.Index];
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// The public single-field update always notifies, using the field's definition ref as the
        /// property name.
        /// </summary>
        public void UpdateField(string fieldName, object fieldValue)
        {
            UpdateField(fieldName, fieldValue, true);
        }

        /// <summary>
        /// Applies each entry without per-field notifications, then raises a single PropertyChanged
        /// with an empty name, which under INotifyPropertyChanged means all properties changed.
        /// That event fires even when the dictionary is empty or every edit was rejected.
        /// </summary>
        public void UpdateFields(IDictionary<string, object> values)
        {
            foreach (KeyValuePair<string, object> value in values)
            {
                UpdateField(value.Key, value.Value, false);
            }
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Helper names and names with no field definition return the raw Value from the string
        /// indexer. Real fields have an enumeration value swapped for its display name.
        /// </summary>
        public object GetFieldDisplayValue(string field)
        {
            IFieldDefinition fieldDefinition;
            if (PropertyMetadataHelper.IsStandardValuesEnumerationProperty(field) ||
                PropertyMetadataHelper.IsReadOnlyProperty(field) ||
                PropertyMetadataHelper.IsMultiFieldProperty(field) ||
                !EntityDefinition.TryGetFieldDefinition(field, out fieldDefinition))
            {
                return this[field].Value;
            }
            return ReplaceValueWithDisplayNameIfApplicable(fieldDefinition, this[field].Value);
        }

        /// <summary>
        /// Index-based counterpart: an index with no definition returns the raw indexer value, and
        /// otherwise the enumeration display name applies.
        /// </summary>
        public object GetFieldDisplayValue(int index)
        {
            IFieldDefinition fieldDefinition;
            if (!EntityDefinition.TryGetFieldDefinition(index, out fieldDefinition))
            {
                return this[index].Value;
            }
            return ReplaceValueWithDisplayNameIfApplicable(fieldDefinition, this[index].Value);
        }

        /// <summary>
        /// Wraps a clone of the underlying entity in a new ClientEntity, which starts with an empty
        /// overlay, an empty RowNumber and the default EditState. Pending edits on this instance
        /// are not applied to the clone.
        /// </summary>
        public IEntity Clone()
        {
            return new ClientEntity(this.entity.Clone(), EntityDefinition, this.enumerationProvider, this.encoding);
        }

        #endregion
        #region Base Class Overrides

        /// <summary>
        /// Yields three names per field, hidden fields included: the field ref, its standard-values
        /// name and its read-only name. Multi-field names are not listed.
        /// </summary>
        public override IEnumerable<string> GetDynamicMemberNames()
        {
            foreach (IFieldDefinition fieldDefinition in EntityDefinition.FieldDefinitions)
            {
                yield return fieldDefinition.FieldDefinitionRef;
                yield return PropertyMetadataHelper.ToStandardValuesEnumerationProperty(fieldDefinition.FieldDefinitionRef);
                yield return PropertyMetadataHelper.ToReadOnlyProperty(fieldDefinition.FieldDefinitionRef);
            }
        }

        /// <summary>
        /// The member name is upper-cased, so entity.Name reads field NAME. A field whose display
        /// value is null is reported as a failed member lookup.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            string field = binder.Name.ToUpperInvariant();
            result = GetFieldDisplayValue(field);
            return result != null;
        }

        /// <summary>
        /// Reports success even when UpdateField ignored the edit because of an entity error or a
        /// string that could not be encoded.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            string field = binder.Name.ToUpperInvariant();
            UpdateField(field, value);
            return true;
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
            return this.propertyDescriptorCollection;
        }

        /// <summary>
        /// Ignores the attribute filter and returns the same cached collection as the parameterless
        /// overload.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return GetProperties();
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            throw new NotImplementedException();
        }

        #endregion
        #region IClientEntityMutator Members

        /// <summary>
        /// Raises PropertyChanged under the field's standard-values name, so bound consumers read
        /// that name again and the indexer rebuilds the list.
        /// </summary>
        public void NotifyStandardValuesPropertyChanged(string field)
        {
            ThrowHelper.ThrowIfArgumentNull(field, "field");
            this.OnPropertyChanged(PropertyMetadataHelper.ToStandardValuesEnumerationProperty(field));
        }

        /// <summary>
        /// Raises PropertyChanged under the field's read-only name, so consumers read the ReadOnly
        /// flag again through the indexer.
        /// </summary>
        public void NotifyReadOnlyPropertyChanged(string field)
        {
            ThrowHelper.ThrowIfArgumentNull(field, "field");
            this.OnPropertyChanged(PropertyMetadataHelper.ToReadOnlyProperty(field));
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// For an item with Value 1 and DisplayName On, the value 1 becomes On and 2 stays 2.
        /// Without an enumeration the value passes through unchanged.
        /// </summary>
        private static object ReplaceValueWithDisplayNameIfApplicable(IFieldDefinition field, object value)
        {
            if (!field.Enumeration.Any())
            {
                return value;
            }

            EnumerationItem enumerationItem = field.Enumeration.FirstOrDefault(item => item.Value.Equals(value));
            if (enumerationItem == null)
            {
                return value;
            }
            return enumerationItem.DisplayName;
        }

        /// <summary>
        /// The order matters: edits are skipped while the entity reports an error, the field is
        /// resolved by name, a display name is mapped back to its internal value, and strings are
        /// validated or truncated. Only then is the overlay slot set or cleared.
        /// </summary>
        private void UpdateField(string fieldName, object fieldValue, bool notify)
        {
            if (!ShouldAllowFieldEdit())
            {
                return;
            }

            IFieldDefinition fieldDefinition = EntityDefinition.GetFieldDefinition(fieldName);
            object internalFieldValue = ReplaceValueWithInternalValueIfApplicable(fieldDefinition, fieldValue);
            if (!ValidateStringValue(fieldDefinition, ref internalFieldValue))
            {
                return;
            }
            // The comparison is against the wrapped entity's value, not the overlay, so setting a
            // field back to its original value clears the slot and removes it from ModifiedFields.
            if (internalFieldValue.Equals(this.entity[fieldDefinition.Index].Value))
            {
                this.modifiedFields[fieldDefinition.Index] = null;
            }
            else
            {
                // Cloning the original field keeps its other properties and leaves the wrapped
                // entity untouched, since only the clone receives the new value.
                IField value = this.entity[fieldDefinition.Index].Clone();
                value.Value = internalFieldValue;
                this.modifiedFields[fieldDefinition.Index] = value;
            }
            if (notify)
            {
                OnPropertyChanged(fieldDefinition.FieldDefinitionRef);
            }
        }

        /// <summary>
        /// FILEDATA string values are decoded from Base64 into a byte array before the enumeration
        /// mapping; malformed Base64 throws FormatException out of UpdateField.
        /// </summary>
        private object ReplaceValueWithInternalValueIfApplicable(IFieldDefinition field, object value)
        {
            if (field.FieldDefinitionRef == "FILEDATA")
            {
                if (value is string data)
                {
                    return Convert.FromBase64String(data);
                }
            }

            if (!field.Enumeration.Any())
            {
                return value;
            }
            // Only a value equal to an item's DisplayName is mapped to that item's internal Value;
            // anything else passes through unchanged.
            var enumerationItem = field.Enumeration.FirstOrDefault(item => item.DisplayName.Equals(value));
            if (enumerationItem == null)
            {
                return value;
            }
            return enumerationItem.Value;
        }

        /// <summary>
        /// Returns false only when the string cannot be encoded, which makes UpdateField drop the
        /// edit. Non-string values pass unchanged, and strings that are too long are truncated in
        /// place through the ref parameter.
        /// </summary>
        private bool ValidateStringValue(IFieldDefinition fieldDefinition, ref object value)
        {
            string stringValue = value as string;
            if (stringValue == null)
            {
                return true;
            }

            // The exception fallback set up in the constructor turns an unencodable character into
            // EncoderFallbackException here.
            byte[] valueEncoded;
            try
            {
                valueEncoded = this.encoding.GetBytes(stringValue);
            }
            catch (EncoderFallbackException)
            {
                return false;
            }

            if (valueEncoded.Length <= fieldDefinition.MaxLength)
            {
                return true;
            }

            // Tries byte prefixes from MaxLength downward and keeps the first that decodes. With a
            // UTF-8 code page and MaxLength 4, "aé€" is 6 bytes, the 4-byte prefix splits the euro
            // sign and fails, and 3 bytes give "aé".
            for (int i = fieldDefinition.MaxLength; i > 0; i--)
            {
                try
                {
                    value = this.encoding.GetString(valueEncoded, 0, i);
                    return true;
                }
                catch (DecoderFallbackException)
                {
                }
            }
            // Reached when MaxLength is zero or no prefix decodes; the edit is still accepted, as
            // an empty string.
            value = string.Empty;
            return true;
        }

        /// <summary>
        /// Raised synchronously on the calling thread; when there are no subscribers nothing
        /// happens.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Edits are allowed only while the wrapped entity's error code is Success; otherwise
        /// UpdateField returns without changing anything or notifying.
        /// </summary>
        private bool ShouldAllowFieldEdit()
        {
            if (Error.ErrorCode != ErrorCode.Success)
            {
                return false;
            }
            return true;
        }

        #endregion
        #region Private Data Declarations

        private readonly IEntity entity;

        private readonly IEnumerationProvider enumerationProvider;

        private readonly PropertyDescriptorCollection propertyDescriptorCollection;

        /// <summary>
        /// Shared by all instances and keyed by definition ref; entries are added in the
        /// constructor and never removed.
        /// </summary>
        private static readonly Dictionary<string, PropertyDescriptorCollection> propertyDescriptorCache = new Dictionary<string, PropertyDescriptorCollection>();
        /// <summary>
        /// Overlay slots, one per field index; a null slot means the wrapped entity's field is
        /// used.
        /// </summary>
        private readonly IField[] modifiedFields;

        private readonly bool hasLinkedField;

        private readonly Encoding encoding;

        /// <summary>
        /// Starts at the default EditState and changes only through the EditState setter.
        /// </summary>
        private EditState editState;

        #endregion
    }

    #region EntityPropertyDescriptor

    /// <summary>
    /// Describes one named property for component-model binding. Values are read and written by
    /// name through IClientEntityMutator, so one descriptor instance serves every entity of the
    /// same definition. Every descriptor reports string as its type.
    /// </summary>
    internal class EntityPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// Marks the property browsable and attaches the field's category, a sort order of
        /// DisplayIndex times 100 (index 3 gives 300), the maximum length and the standard-values
        /// restriction.
        /// </summary>
        protected EntityPropertyDescriptor(string name, IFieldDefinition fieldDefinition)
            : base(name,
                   new Attribute[]
                   {
                       new BrowsableAttribute(true),
                       new PropertyMetadataAttribute(fieldDefinition.Category, fieldDefinition.DisplayIndex * 100, fieldDefinition.MaxLength)
                       {
                           IsLimitedToStandardValues = fieldDefinition.IsLimitedToStandardValues,
                       }
                   })
        {
            if (fieldDefinition == null)
            {
                throw new ArgumentNullException("fieldDefinition");
            }

            this.fieldDefinition = fieldDefinition;
        }

        /// <summary>
        /// Companion descriptors share their base field's definition, so they show the same display
        /// name as that field.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return this.fieldDefinition.DisplayName;
            }
        }

        public override Type ComponentType
        {
            get
            {
                return typeof(IClientEntityMutator);
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return this.fieldDefinition.ReadOnly;
            }
        }

        public override Type PropertyType
        {
            get
            {
                return typeof(string);
            }
        }

        /// <summary>
        /// Caches descriptors under entity name, a dot and property name, for example UNITS.NAME.
        /// If another thread stores the key first, TryAdd fails and the stored instance is
        /// returned, so all callers share one descriptor per key.
        /// </summary>
        public static PropertyDescriptor Create(string entityName, string propertyName, IFieldDefinition fieldDefinition)
        {
            PropertyDescriptor propertyDescriptor;
            var key = entityName + "." + propertyName;
            if (!cache.TryGetValue(key, out propertyDescriptor))
            {
                propertyDescriptor = new EntityPropertyDescriptor(propertyName, fieldDefinition);
                // The first descriptor stored for a key wins; later calls with a different field
                // definition still get that cached instance.
                if (!cache.TryAdd(key, propertyDescriptor))
                {
                    propertyDescriptor = cache[key];
                }
                
            }
            return propertyDescriptor;
        }
        
        public override bool CanResetValue(Object component)
        {
            return false;
        }

        /// <summary>
        /// Passes the descriptor name to GetFieldDisplayValue, so companion names resolve to helper
        /// fields. A component that does not implement IClientEntityMutator makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public override Object GetValue(Object component)
        {
            return ((IClientEntityMutator)component).GetFieldDisplayValue(this.Name);
        }

        public override void ResetValue(Object component)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Rejects writes to read-only fields. Other writes go through UpdateField by name, which
        /// raises PropertyChanged.
        /// </summary>
        public override void SetValue(Object component, Object value)
        {
            if (IsReadOnly) throw new InvalidOperationException();

            ((IClientEntityMutator)component).UpdateField(this.Name, value);
        }

        /// <summary>
        /// Returning false tells designers and serializers that no property value needs persisting.
        /// </summary>
        public override bool ShouldSerializeValue(Object component)
        {
            return false;
        }

        private readonly IFieldDefinition fieldDefinition;

        private static readonly ConcurrentDictionary<string, PropertyDescriptor> cache = new ConcurrentDictionary<string, PropertyDescriptor>();
    }

    #endregion
}
