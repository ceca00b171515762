using System.Collections.Generic;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;
using System.Linq;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// A data factory that returns ParameterDataAccess.
    /// </summary>
    internal class ParametersGridDataFactory : DataFactory
    {
        /// <summary>
        /// Returns the properties for the object passed by building an ParameterDataAccess for each property.
        /// </summary>
        protected override IList<IPropertyDataAccessor> GetProperties(object value, DataFactoryOptions options)
        {
            List<IPropertyDataAccessor> list = new List<IPropertyDataAccessor>();
            ParametersViewModel parametersViewModel = value as ParametersViewModel;

            // An object of another type yields null rather than an empty list.
            if (parametersViewModel == null)
            {
                return null;
            }

            // ParameterDefinitions returns a new list on each call, so these accessors work on a
            // snapshot of the definitions.
            List<ParameterDefinition> parameters = parametersViewModel.ParameterDefinitions;

            // Return properties from the passed object.
            if (parameters != null)
            {
                // One accessor is made per definition, and each shares the view model, which holds
                // its value and error state.
                list.AddRange(from p in parameters
                              select new ParameterDataAccess(p, parametersViewModel));
            }

            return list;
        }

        /// <summary>
        /// Creates a CategoryDataAccessor with the display name specified.
        /// </summary>
        /// <param name="displayName">The display name for the category.</param>
        protected override ActiproSoftware.Windows.Controls.PropertyGrid.Primitives.ICategoryDataAccessor CreateCategoryDataAccessor(string displayName)
        {
            return new CategoryDataAccessor(displayName);
        }
    }
}
