using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;
using JaldeMex.ValraRio.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Globalization;
using System.Windows.Controls;


namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Describes a metadata property accessor.
    /// </summary>
    internal class MetadataPropertyAccessor : PropertyDescriptorDataAccessor
    {
        /// <summary>
        /// The property name format for IsReadOnly properties.
        /// </summary>
        private const string IsReadOnlyName = "Is{0}ReadOnly";

        /// <summary>
        /// The property name format for IsVisible properties.
        /// </summary>
        private const string IsVisibleName = "Is{0}Visible";

        /// <summary>
        /// The property name format for a StandardValues property.
        /// </summary>
        private const string StandardValuesName = "{0}StandardValues";

        /// <summary>
        /// The property name format for IsMultiField properties.
        /// </summary>
        private const string IsMultiFieldName = "Is{0}MultiField";

        /// <summary>
        /// The property name format for a ValidateCharacterFieldName method.
        /// </summary>
        private const string ValidateCharacterFieldName = "Validate{0}Character";

        private readonly IMetadataPropertyInfo isReadOnlyProperty, isVisibleProperty, standardValuesProperty, isMultiFieldProperty, validateCharacterProperty;
        private readonly PropertyMetadataAttribute metadata;
        private readonly IPropertyGridHost host;
        private readonly CultureInfo culture;

        private readonly string stringPrefix;
        private readonly string stringPrefixBase;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataPropertyAccessor"/> class.
        /// </summary>
        /// <param name="target">The target object.</param>
        /// <param name="property">The property descriptor.</param>
        /// <param name="metadata">The metadata.</param>
        /// <param name="host">The host.</param>
        /// <param name="culture">The culture.</param>
        public MetadataPropertyAccessor(object target, PropertyDescriptor property, PropertyMetadataAttribute metadata, IPropertyGridHost host, CultureInfo culture)
            : base(target, property)
        {
            this.metadata = metadata;
            this.host = host;
            this.culture = culture;

            // Strings are looked up through the resource manager the host gives for the runtime
            // type of the target.
            ResourceManager = this.host.GetResourceManager(target.GetType());

            // The runtime type prefix is tried first and the declaring type prefix second, so a
            // derived type can override the text of a base property.
            stringPrefix = target.GetType().Name + "_";
            stringPrefixBase = property.ComponentType.Name + "_";

            // Range bounds are converted once here; a string bound is parsed with the invariant
            // culture into the property type.
            Minimum = ConvertValue(property, metadata.Minimum);
            Maximum = ConvertValue(property, metadata.Maximum);

            // Companion properties follow a naming pattern; for a property Speed the read-only one
            // is IsSpeedReadOnly and the list one is SpeedStandardValues.
            isReadOnlyProperty = GetPropertyInfo(target, property.Name, IsReadOnlyName, typeof(bool));
            isVisibleProperty = GetPropertyInfo(target, property.Name, IsVisibleName, typeof(bool));
            standardValuesProperty = GetPropertyInfo(target, property.Name, StandardValuesName, typeof(IEnumerable<string>));
            isMultiFieldProperty = GetPropertyInfo(target, property.Name, IsMultiFieldName, typeof(bool));
            validateCharacterProperty = GetPropertyInfo(target, property.Name, ValidateCharacterFieldName, typeof(Func<char, bool>));

            ButtonText = metadata.ButtonText;
            ButtonCommand = metadata.ButtonCommand;

            var viewModel = target as INotifyPropertyChanged;

            if (viewModel != null)
            {
                if (isReadOnlyProperty != null)
                {
                    // Weak event handlers keyed on the companion name, so the target does not keep
                    // this accessor alive and only that property's changes are relayed.
                    PropertyChangedEventManager.AddHandler(viewModel, (s, e) => OnPropertyChanged("IsReadOnly"), isReadOnlyProperty.Name);
                }

                if (isVisibleProperty != null)
                {
                    PropertyChangedEventManager.AddHandler(viewModel, (s, e) => OnPropertyChanged("IsVisible"), isVisibleProperty.Name);
                }

                if (standardValuesProperty != null)
                {
                    PropertyChangedEventManager.AddHandler(viewModel, (s, e) => OnStandardValuesChanged(), standardValuesProperty.Name);
                }

                if (isMultiFieldProperty != null)
                {
                    PropertyChangedEventManager.AddHandler(viewModel, (s, e) => OnPropertyChanged("IsMultiField"), isMultiFieldProperty.Name);
                }

                if (validateCharacterProperty != null)
                {
                    PropertyChangedEventManager.AddHandler(viewModel, (s, e) => OnPropertyChanged("ValidateCharacter"), validateCharacterProperty.Name);
                }

                // A change to the edited property itself makes the row reread its value.
                PropertyChangedEventManager.AddHandler(viewModel, HandleEntityValuePropertyChanged, property.Name);
            }

           
        }

        /// <summary>
        /// Gets the order.
        /// </summary>
        /// <value>The order.</value>
        public int Order
        {
            get
            {
                return metadata.Order;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is visible.
        /// </summary>
        /// <value><c>true</c> if this instance is visible; otherwise, <c>false</c>.</value>
        public bool IsVisible
        {
            // Without a companion property the row is always visible.
            get { return isVisibleProperty == null || (bool)isVisibleProperty.GetValue(Target); }
        }

        /// <summary>
        /// Gets a value that indicates whether this <see cref="PropertyDataAccessorBase"/> is read-only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public override bool IsReadOnly
        {
            get { return IsReadOnlyInternal; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has multiple entry fields.
        /// </summary>
        /// <value><c>true</c> if this instance has multiple entry fields; otherwise, <c>false</c>.</value>
        public bool IsMultiField
        {
            get { return IsMultiFieldInternal; }
        }

        /// <summary>
        /// Gets the validate character.
        /// </summary>
        public Func<char, bool> ValidateCharacter
        {
            get { return validateCharacterProperty == null ? null : (Func<char, bool>)validateCharacterProperty.GetValue(Target); }
        }

        /// <summary>
        /// Gets a format.
        /// </summary>
        public string Format
        {
            get
            {
                return metadata.Format;
            }
        }

        /// <summary>
        /// Gets the maximum length.
        /// </summary>
        public int MaxLength
        {
            get
            {
                return metadata.MaxLength;
            }
        }

        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        public object Minimum { get; private set; }

        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        public object Maximum { get; private set; }

        /// <summary>
        /// Gets the button text.
        /// </summary>
        /// <value>The button text.</value>
        public string ButtonText { get; private set; }

        /// <summary>
        /// Gets the button command.
        /// </summary>
        /// <value>The button command.</value>
        public string ButtonCommand { get; private set; }

        /// <summary>
        /// Gets the resource manager.
        /// </summary>
        protected ResourceManager ResourceManager { get; private set; }

        /// <inheritdoc/>
        protected override string CategoryInternal
        {
            get
            {
                // Categories are looked up as the category name plus _DisplayName, falling back to
                // the raw category name.
                string category = this.GetString(this.metadata.Category + "_DisplayName");

                return category ?? this.metadata.Category;
            }           
        }

        /// <inheritdoc/>
        protected override string DescriptionInternal
        {
            get
            {
                // Lookup order: runtime type prefix, then declaring type prefix, then the bare
                // property name, then the descriptor's own text.
                string description = GetString(this.stringPrefix + PropertyDescriptor.Name + "_Description");

                if (description != null)
                {
                    return description;
                }

                description = GetString(this.stringPrefixBase + PropertyDescriptor.Name + "_Description");

                if (description != null)
                {
                    return description;
                }

                description = GetString(PropertyDescriptor.Name + "_Description");

                return description ?? base.DescriptionInternal;
            }
        }

        /// <inheritdoc/>
        protected override string DisplayNameInternal
        {
            get
            {
                string displayName = GetString(stringPrefix + PropertyDescriptor.Name + "_DisplayName");

                if (displayName != null)
                {
                    return displayName;
                }

                displayName = GetString(this.stringPrefixBase + PropertyDescriptor.Name + "_DisplayName");

                if (displayName != null) 
                {
                    return displayName;
                }

                displayName = GetString(PropertyDescriptor.Name + "_DisplayName");

                return displayName ?? base.DisplayNameInternal;
            }
        }

        /// <inheritdoc/>
        protected override bool IsLimitedToStandardValuesInternal
        {
            // Enum values are always limited to standard values, whatever the metadata says.
            get { return ValueType.IsEnum || metadata.IsLimitedToStandardValues; }
        }

        /// <inheritdoc/>
        protected override bool IsReadOnlyInternal
        {
            // The companion can only make a property read-only, never make a read-only descriptor
            // editable.
            get { return base.IsReadOnlyInternal || (isReadOnlyProperty != null && (bool)isReadOnlyProperty.GetValue(Target)); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has a seperate GET and SET method is a multiple entry field editor.        
        /// </summary>
        protected bool IsMultiFieldInternal
        {
            get { return isMultiFieldProperty != null && (bool)isMultiFieldProperty.GetValue(Target); }
        }

        /// <inheritdoc/>
        protected override IEnumerable StandardValuesInternal
        {
            // A companion list replaces the descriptor's standard values entirely, including when
            // it returns null.
            get { return standardValuesProperty == null ? base.StandardValuesInternal : (IEnumerable)standardValuesProperty.GetValue(Target); }
        }

        /// <inheritdoc/>
        protected override object ValueInternal
        {
            get
            {
                return base.ValueInternal;
            }
            set
            {
                // The dirty flag is raised only when the stored value really changed, so a setter
                // or converter that rejects or normalises the value does not mark the project
                // changed.
                var oldValue = Value;

                if (!Equals(value, Value))
                {
                    base.ValueInternal = value;

                    if (!Equals(Value, oldValue))
                    {
                        host.SetDirty();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the string from the resource manager.
        /// </summary>
        /// <param name="name">The name of the string.</param>
        /// <returns>The string.</returns>
        protected string GetString(string name)
        {
            // With no resource manager every lookup misses and the callers fall back to their
            // defaults.
            return ResourceManager != null ? ResourceManager.GetString(name, culture) : null;
        }

        private static object ConvertValue(PropertyDescriptor property, object value)
        {
            // A bound already of the property type is used as is; any other non-string bound
            // becomes null, so no limit is applied.
            if (property.PropertyType.IsInstanceOfType(value))
            {
                return value;
            }

            var stringValue = value as string;

            return stringValue == null ? null : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(stringValue);
        }

        /// <summary>
        /// Gets the property info for the specified metadata property.
        /// </summary>
        /// <param name="target">The target object.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="metadataName">The composite format of the metadata property name.</param>
        /// <param name="expectedType">The expected type of the metadata property.</param>
        /// <returns>A <see cref="IMetadataPropertyInfo"/> object.</returns>
        private IMetadataPropertyInfo GetPropertyInfo(object target, string propertyName, string metadataName, Type expectedType)
        {
            // A readable CLR property of the exact expected type is tried first; a type mismatch
            // falls through to the custom descriptor lookup.
            var standardProperty = target.GetType().GetProperty(string.Format(CultureInfo.InvariantCulture, metadataName, propertyName));

            if (standardProperty != null && standardProperty.CanRead && standardProperty.PropertyType == expectedType)
            {
                return new MetadataPropertyInfo(standardProperty);
            }
            else
            {
                var model = target as ICustomTypeDescriptor;

                if (model != null)
                {
                    // Custom descriptor properties are matched by name only, with no type check.
                    var customProperty = model.GetProperties().OfType<PropertyDescriptor>().FirstOrDefault(n => n.Name == string.Format(CultureInfo.InvariantCulture, metadataName, propertyName));

                    if (customProperty != null)
                    {
                        return new MetadataPropertyInfo(customProperty);
                    }
                }
            }

            // As a last resort the companion of the linked property is used, so two properties can
            // share one read-only or visible flag.
            if (!string.IsNullOrEmpty(metadata.LinkedProperty))
            {
                var linkedMetadataProperty = target.GetType().GetProperty(string.Format(CultureInfo.InvariantCulture, metadataName, metadata.LinkedProperty));

                if (linkedMetadataProperty != null && linkedMetadataProperty.CanRead && linkedMetadataProperty.PropertyType == expectedType)
                {
                    return new MetadataPropertyInfo(linkedMetadataProperty);
                }
            }           

            return null;
        }


        private void HandleEntityValuePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Refresh(PropertyRefreshReason.Default);
        }
    }
}
