using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// A filter that hides categories that have only hidden accessors.
    /// </summary>
    internal sealed class HiddenEmptyAccessorFilterGroup : DataFilterSingleChildBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HiddenEmptyAccessorFilterGroup"/> class.
        /// </summary>
        public HiddenEmptyAccessorFilterGroup()
            : base(true)
        {
        }

        /// <inheritdoc/>
        public override bool Filter(IDataAccessor dataAccessor)
        {
            // The inner filter is read once so the whole pass uses the same instance even if the
            // property changes meanwhile.
            var dataFilter = DataFilter;

            // A missing accessor, a missing inner filter or a disabled group all return false,
            // which lets the item through unfiltered.
            if (dataAccessor == null || dataFilter == null || !IsEnabled)
            {
                return false;
            }

            var categoryDataAccessor = dataAccessor as ICategoryDataAccessor;

            // If there is no non-hidden accessor then the category is filtered out.
            if (categoryDataAccessor != null)
            {
                // Stays false until some child is found that would be shown; a category with no
                // children, or only hidden ones, stays filtered out.
                var result = false;

                foreach (var accessor in categoryDataAccessor.Accessors)
                {
                    var metadataAccessor = accessor as MetadataPropertyAccessor;

                    // Metadata properties that are set to invisible are skipped.
                    if (metadataAccessor != null && !metadataAccessor.IsVisible)
                    {
                        // An invisible metadata property never keeps its category alive, whatever
                        // the inner filter says about it.
                        continue;
                    }

                    // Otherwise filter using the default behaviour.
                    var subcategoryDataAccessor = accessor as ICategoryDataAccessor;

                    /*
                     * For the categories, just filter the categories; because it is expected that the innermost filter is a sort filter.
                     */
                    if (subcategoryDataAccessor != null)
                    {
                        // Nested categories recurse through this filter, so a subcategory counts
                        // as shown only when it holds at least one visible child.
                        if (!Filter(accessor))
                        {
                            result = true;
                            break;
                        }
                    }
                    else if (!dataFilter.Filter(accessor))
                    {
                        result = true;
                        break;
                    }
                }

                // A category with a shown child still goes through the inner filter, so that
                // filter keeps the final say.
                return !result || dataFilter.Filter(categoryDataAccessor);
            }

            var categoryEditorDataAccessor = dataAccessor as ICategoryEditorDataAccessor;

            if (categoryEditorDataAccessor != null)
            {
                var result = false;

                // If at least one of the properties is not hidden then we should not hide the category.
                foreach (var property in categoryEditorDataAccessor.Properties)
                {
                    if (!dataFilter.Filter(property))
                    {
                        result = true;
                        break;
                    }
                }

                // Same rule as for categories: no shown property hides the editor category,
                // otherwise the inner filter decides.
                return !result || dataFilter.Filter(categoryEditorDataAccessor);
            }

            // Plain property accessors get only the inner filter's verdict.
            return dataFilter.Filter(dataAccessor);
        }
    }
}
