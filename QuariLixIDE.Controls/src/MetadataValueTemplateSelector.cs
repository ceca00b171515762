using ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors;
using ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.Primitives;
using ActiproSoftware.Windows.Controls.PropertyGrid;
using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;
using System;
using System.Reflection;
using System.Windows;


namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Used to select a value template for editing a value in a property grid.
    /// </summary>
    internal sealed class MetadataValueTemplateSelector : ValueTemplateSelector
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataValueTemplateSelector"/> class.
        /// </summary>
        /// <param name="propertyGrid">The property grid.</param>
        public MetadataValueTemplateSelector(PropertyGrid propertyGrid) : base(propertyGrid)
        {
        }

        /// <inheritdoc/>
        public override DataTemplate SelectTemplate(IPropertyDataAccessor propertyDataAccessor, PropertyEditor propertyEditor, object item, DependencyObject container)
        {           
            // Decorate with PropertyEditorMetadataAttribute if any and overrides propertyEditor. This will be checked first.
            var editorAttribute = (propertyDataAccessor as PropertyGridDataAccessorItem)?.DataContext as MetadataPropertyAccessor;
            // An editor attached to the descriptor, as set up by the factory for the named
            // properties, wins over the editor the grid chose.
            var attributePropertyEditor = editorAttribute?.PropertyDescriptor.GetEditor(typeof(PropertyEditor)) as PropertyEditor;

            if (attributePropertyEditor != null)
            {
                propertyEditor = attributePropertyEditor;
            }
            else
            {
                // Otherwise, get the template based on the object or type of the item which is either propertyDataAccessor.Value or propertyEditorDataAccessor.Items
                var template = base.GetTemplate(propertyDataAccessor, item, container);

                if (template != null)
                {
                    // Without an attached editor, a template chosen by value type or item is
                    // returned before any metadata range or format is applied.
                    return template;
                }
            }

            // If a propertyEditor exists then attempt to get the template for that editor, or try to decorate the propertyEditor if need be.
            propertyEditor = GetPropertyEditorWithMetadata(editorAttribute, propertyEditor) ?? propertyEditor;

            if (propertyEditor != null)
            {
                // Otherwise, get the template based on the propertyEditor editor which is based on the value type.
                var template = base.GetTemplate(propertyEditor, item, container);

                if (template != null)
                {
                    return template;
                }
            }

            // Otherwise return the default template.
            return GetDefaultTemplate();
        }

        /// <summary>
        /// Gets a copy of the editor with the range and format taken from the metadata.
        /// </summary>
        /// <param name="accessor">The property accessor.</param>
        /// <param name="propertyEditor">The property editor.</param>
        private static PropertyEditor GetPropertyEditorWithMetadata(MetadataPropertyAccessor accessor, PropertyEditor propertyEditor)
        {
            var rangeEditorBase = propertyEditor as PropertyEditorBase;

            // With no range and no format there is nothing to apply, so the shared editor is left
            // alone.
            if (rangeEditorBase == null || accessor == null || (accessor.Minimum == null && accessor.Maximum == null && String.IsNullOrEmpty(accessor.Format)))
            {
                return null;
            }

            var propertyEditorType = rangeEditorBase.GetType();
            var constructor = propertyEditorType.GetConstructor(Type.EmptyTypes);

            if (constructor == null)
            {
                return null;
            }

            // A new editor is made rather than changing the one passed in, which may be shared by
            // other rows.
            var rangePropertyEditor = (PropertyEditorBase)constructor.Invoke(null);

            if (accessor.Minimum != null)
            {
                // Editors may declare Minimum as the value type or its nullable form; both are
                // tried, and an editor with neither keeps its default.
                PropertyInfo minimumProperty = propertyEditorType.GetProperty("Minimum", accessor.ValueType) ?? propertyEditorType.GetProperty("Minimum", typeof(Nullable<>).MakeGenericType(accessor.ValueType));

                if (minimumProperty != null)
                {
                    minimumProperty.SetValue(rangePropertyEditor, accessor.Minimum);
                }
            }

            if (accessor.Maximum != null)
            {
                PropertyInfo maximumProperty = propertyEditorType.GetProperty("Maximum", accessor.ValueType) ?? propertyEditorType.GetProperty("Maximum", typeof(Nullable<>).MakeGenericType(accessor.ValueType));

                if (maximumProperty != null)
                {
                    maximumProperty.SetValue(rangePropertyEditor, accessor.Maximum);
                }
            }

            if (!String.IsNullOrEmpty(accessor.Format))
            {
                PropertyInfo formatProperty = propertyEditorType.GetProperty("Format", typeof(String));

                if (formatProperty != null)
                {
                    formatProperty.SetValue(rangePropertyEditor, accessor.Format);
                }
            }

            var doubleEditor = rangePropertyEditor as DoublePropertyEditor;

            // Special case Percent format option
            if (doubleEditor != null && doubleEditor.Minimum == 0 && doubleEditor.Maximum == 1)
            {
                doubleEditor.StepValue = 0.01;
                doubleEditor.Format = "p0";
            }

            return rangePropertyEditor;
        }
    }

}
