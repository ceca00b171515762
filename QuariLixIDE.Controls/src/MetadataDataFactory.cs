/*
 * Builds property grid rows from metadata. GetProperties passes each type-descriptor property of
 * the target through CreateAccessor. That method drops properties named as standard-values,
 * read-only or multi-field properties, and properties without a PropertyMetadataAttribute. It
 * attaches named value editors for certain property names and returns an enum or general metadata
 * accessor. All category accessors made by one factory share a single expanded-state cache keyed
 * by display name, so a category keeps its expanded state when it is recreated.
 */
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;
using ArchestrA.Visualization.Client.Common;
using JaldeMex.ValraRio.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Provides property data accessors based on property metadata.
    /// </summary>
    internal sealed class MetadataDataFactory : DataFactory
    {
        private readonly IPropertyGridHost host;
        private readonly CultureInfo culture;
        /// <summary>
        /// Passed to every MetadataCategoryAccessor this factory creates, keyed by category display
        /// name.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> categoryExpandedCache = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataDataFactory"/> class.
        /// </summary>
        /// <param name="host">The property grid host.</param>
        public MetadataDataFactory(IPropertyGridHost host)
        {
            ThrowHelper.ThrowIfArgumentNull(host, "host");

            this.host = host;
            // Captured once, so later UI culture changes do not reach accessors created by this
            // factory.
            culture = CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// Creates a new <see cref="MetadataPropertyAccessor"/> for the specified target and property.
        /// </summary>
        /// <param name="target">The target object.</param>
        /// <param name="property">The property descriptor.</param>
        /// <returns>A new <see cref="MetadataPropertyAccessor"/>.</returns>
        internal MetadataPropertyAccessor CreateAccessor(object target, PropertyDescriptor property)
        {
            // Properties whose names PropertyMetadataHelper reports as standard-values, read-only
            // or multi-field properties get no row of their own.
            if (PropertyMetadataHelper.IsStandardValuesEnumerationProperty(property.Name) ||
                PropertyMetadataHelper.IsReadOnlyProperty(property.Name) ||
                PropertyMetadataHelper.IsMultiFieldProperty(property.Name))
            {
                return null;
            }

            // SingleOrDefault throws if more than one PropertyMetadataAttribute is attached to the
            // property.
            var metadata = property.Attributes.OfType<PropertyMetadataAttribute>().SingleOrDefault();

            if (metadata == null)
            {
                // Properties without metadata get no row; GetProperties filters these nulls out.
                return null;
            }


            if (property.Name.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                property = property.DecorateWithEditor(new PropertyEditor() { ValueTemplateKey = "PasswordValueEditor" }); 
            }

            if (property.Name.Equals("Seed", StringComparison.OrdinalIgnoreCase))
            {
                property = property.DecorateWithEditor(new PropertyEditor() { ValueTemplateKey = "SeedValueEditor" });
            }

            if (property.Name.Equals("DRIVERID", StringComparison.OrdinalIgnoreCase))
            {
                property = property.DecorateWithEditor(new PropertyEditor() { ValueTemplateKey = "DatabaseTypeEditor" });
            }

            var clientEntity = target as IClientEntity;
            // EXTERNDB gets the browse editor on any target. FILENAME gets it only when the target
            // is an IClientEntity whose definition reference is CUSTFILE, compared
            // case-insensitively.
            if (property.Name.Equals("EXTERNDB", StringComparison.OrdinalIgnoreCase) ||
                (clientEntity != null && string.Equals(clientEntity.EntityDefinitionRef, "CUSTFILE", StringComparison.OrdinalIgnoreCase) &&
                property.Name.Equals("FILENAME", StringComparison.OrdinalIgnoreCase)))
            {
                property = property.DecorateWithEditor(new PropertyEditor() { ValueTemplateKey = "BrowseValueEditor" });
            }

            // We only support administratively definined enumerations.
            if (property.PropertyType.IsEnum)
            {
                // Enum-typed properties get the enum accessor, and any editor decoration applied
                // above is kept.
                return new EnumPropertyAccessor(target, property, metadata, host, culture);
            }

            return new MetadataPropertyAccessor(target, property, metadata, host, culture);
        }

        /// <inheritdoc/>
        protected override IList<IPropertyDataAccessor> GetProperties(object value, DataFactoryOptions options)
        {
            if (value == null)
            {
                // A null value yields null rather than an empty list.
                return null;
            }

            // This is a lazy query, so CreateAccessor runs once per descriptor only when ToList
            // enumerates it.
            var descriptors = TypeDescriptor.GetProperties(value)
                .Cast<PropertyDescriptor>()
                .Select(p => CreateAccessor(value, p))
                .Where(p => p != null);

            return descriptors.ToList<IPropertyDataAccessor>(); 
        }

        /// <inheritdoc/>
        protected override ICategoryDataAccessor CreateCategoryDataAccessor(string displayName)
        {
            return new MetadataCategoryAccessor(displayName,categoryExpandedCache);
        }
    }
}
