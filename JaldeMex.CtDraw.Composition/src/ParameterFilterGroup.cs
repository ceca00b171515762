using System.Linq;
using ActiproSoftware.Windows.Controls.PropertyGrid;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// filter whether visibility of item is collapsed
    /// </summary>
    internal sealed class ParameterFilterGroup : DataFilterSingleChildBase
    {
        private readonly ParametersGrid propertyGrid;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterFilterGroup" /> class.
        /// </summary>
        /// <param name="propertyGrid">The property grid.</param>
        public ParameterFilterGroup(ParametersGrid propertyGrid)
            : base(true)
        {
            // Any PropertyChanged on the grid makes every row filter again, so a dependency change
            // can show or hide other rows.
            this.propertyGrid = propertyGrid;
            // Filter grid when the property value is changed also
            this.propertyGrid.PropertyChanged += (sender, args) =>
            {
                foreach (ParameterDataAccess item in this.propertyGrid.Items.OfType<ParameterDataAccess>())
                {
                    this.Filter(item);
                }
            };
        }

        /// <summary>
        /// Determines whether the specified data accessor passes filtering.
        /// </summary>
        /// <param name="dataAccessor">The data accessor to filter.</param>
        public override bool Filter(IDataAccessor dataAccessor)
        {
            // Nothing is filtered without an enabled child filter
            if (dataAccessor == null || this.DataFilter == null || !this.IsEnabled)
            {
                // Returning false means the row passes. A null accessor or a missing or disabled
                // child filter therefore hides nothing.
                return false;
            }

            ParameterDataAccess current = dataAccessor as ParameterDataAccess;
            ParametersViewModel model = this.propertyGrid.SelectedObject as ParametersViewModel;
            if (model != null && current != null)
            {
                // Hiding is done through Visibility, and false is returned so the grid keeps the
                // row and does not rebuild it; it can reappear without losing its accessor.
                bool toHide = model.IsParameterFiltered(current.ParameterDefinition.Name) || this.DataFilter.Filter(dataAccessor);
                current.Visibility = toHide ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                return false;
            }

            // Rows that are not parameter rows, or a grid without a ParametersViewModel, fall back
            // to the child filter alone.
            return this.DataFilter.Filter(dataAccessor);
        }
    }
}
