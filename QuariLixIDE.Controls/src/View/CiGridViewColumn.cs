namespace JaldeMex.ValraRio.Controls.View
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;

    /// <summary>
    /// A GridViewColumn for binding Entity Fields to.
    /// Supports a category.
    /// </summary>
    public class CiGridViewColumn : GridViewBoundColumnBase
    {
        /// <summary>
        /// Brush for disabled controls.
        /// </summary>
        private static Brush disabledBrush = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="CiGridViewColumn"/> class.
        /// </summary>
        public CiGridViewColumn()
        {
            this.Category = string.Empty;
            // Keeps FilterApplied in step with the column filter so templates can show when a
            // filter is active.
            this.ColumnFilterDescriptor.PropertyChanged += (sender, args) =>
                {
                    if (sender is IColumnFilterDescriptor descriptor)
                    {
                        this.FilterApplied = descriptor.IsActive;
                    }
                };
        }

        /// <summary>
        /// Gets the brush for disabled controls.
        /// </summary>
        public static Brush DisabledBrush
        {
            get
            {
                // The brush is looked up once and shared by all columns. FindResource throws when
                // the key is missing, so the black fallback covers only a resource of the wrong
                // type.
                if (disabledBrush == null)
                {
                    if (Application.Current.FindResource("Control.Disabled.Foreground") is Brush brush)
                    {
                        disabledBrush = brush;
                    }
                    else
                    {
                        disabledBrush = Brushes.Black;
                    }
                }

                return disabledBrush;
            }
        }

        /// <summary>
        /// The FilterApplied dependency property
        /// </summary>
        public static readonly DependencyProperty FilterAppliedProperty =
            DependencyProperty.Register(nameof(FilterApplied), typeof(bool), typeof(EntityFieldColumn));

        /// <summary>
        /// Gets or sets a value indicating whether a Column filter is applied.
        /// </summary>
        public bool FilterApplied
        {
            get { return (bool)this.GetValue(FilterAppliedProperty); }
            set { this.SetValue(FilterAppliedProperty, value); }
        }

        /// <summary>
        /// Gets or sets the category of the column (for display only). 
        /// </summary>
        public string Category { get; set; }

        /// <inheritdoc />
        public override FrameworkElement CreateCellElement(GridViewCell cell, object dataItem)
        {
            var element = base.CreateCellElement(cell, dataItem);

            // Only text cells are recoloured; edit and other elements are returned as created.
            if (!(element is TextBlock block))
            {
                return element;
            }

            if (this.IsReadOnly)
            {
                block.Foreground = CiGridViewColumn.DisabledBrush;
            }
            else
            {
                // Foreground is set on both branches because cell elements can be reused after
                // IsReadOnly changes.
                block.Foreground = Brushes.Black;
            }

            return element;
        }
    }
}
