using System.Collections;
using System.Windows;
using ActiproSoftware.Windows.Controls.PropertyGrid;
using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// customized template selector for parameters
    /// </summary>
    public class ParameterValueTemplateSelector : ValueTemplateSelector
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterValueTemplateSelector"/> class.
        /// </summary>
        /// <param name="propertyGrid">The property grid.</param>
        public ParameterValueTemplateSelector(PropertyGrid propertyGrid)
            : base(propertyGrid)
        {
            // No code required.
        }

        /// <summary>
        /// Selects the template of parameters either from propertyDataAccessor or the ParameterDefinition
        /// </summary>
        /// <param name="propertyDataAccessor">The property data accessor.</param>
        /// <param name="propertyEditor">The property editor.</param>
        /// <param name="item">The item.</param>
        /// <param name="container">The container.</param>
        /// <returns>DataTemplate that supports the display of the property value (for viewing or editing).</returns>
        public override DataTemplate SelectTemplate(IPropertyDataAccessor propertyDataAccessor, PropertyEditor propertyEditor, object item, DependencyObject container)
        {
            // A template found for the accessor itself always wins.
            DataTemplate template = this.GetTemplate(propertyDataAccessor, item, container);
            // The editor's template is used only when there is no choice list. Parameters with
            // standard values therefore skip a type-specific editor and fall through to the
            // default template, where the choices are offered.
            if (propertyEditor != null
                && template == null
                && Count(propertyDataAccessor.StandardValues) == 0)
            {
                template = this.GetTemplate(propertyEditor, item, container);
            }

            if (template == null)
            {
                // The default template is the fallback, so this method never returns null.
                template = GetDefaultTemplate();
            }

            return template;
        }

        /// <summary>
        /// Gets the item count
        /// </summary>
        /// <param name="source">the items to be counted</param>
        /// <returns>item count</returns>
        private static int Count(IEnumerable source)
        {
            int count = 0;
            // IEnumerable has no Count, so the items are counted one by one. A null source would
            // throw here.
            foreach (object item in source)
            {
                count++;
            }

            return count;
        }
    }
}
