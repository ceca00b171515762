/*
 * Extends the base property grid so that its rows come from an IPropertyGridHost. Setting Host
 * installs a metadata data factory, a value template selector and an Order sort, and clearing Host
 * restores the defaults. The constructor adds typed value editors, a name filter bound to
 * FilterText, a double-click handler and a validation handler that moves error adorners onto the
 * enclosing cell. Two commands expand or collapse the category items and switch between Order
 * sorting and the grid's default sorting. The busy, empty, message, splitter and button command
 * properties are only stored here and never read by this class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using ActiproSoftware.Products.PropertyGrid;
using ActiproSoftware.Windows.Controls.PropertyGrid;
using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// A property grid control that displays the metadata provided by the given <see cref="IPropertyGridHost" />
    /// </summary>
    public sealed class PropertyGrid : ActiproSoftware.Windows.Controls.PropertyGrid.PropertyGrid
    {
        /// <summary>
        /// Identifies the <see cref="Host"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HostProperty = DependencyProperty.Register(nameof(Host), typeof(IPropertyGridHost), typeof(PropertyGrid),
            new FrameworkPropertyMetadata(null, OnHostChanged));

        /// <summary>
        /// Identifies the <see cref="IsBusy"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(PropertyGrid),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="IsEmpty" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsEmptyProperty = DependencyProperty.Register(nameof(IsEmpty), typeof(bool), typeof(PropertyGrid),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="EmptyMessage" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty EmptyMessageProperty = DependencyProperty.Register(nameof(EmptyMessage), typeof(string), typeof(PropertyGrid),
                new FrameworkPropertyMetadata(JaldeMex.ValraRio.Controls.Resources.PropertyGrid_NoSelectedItems_Label));

        /// <summary>
        /// Identifies the <see cref="FilterText" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty FilterTextProperty = DependencyProperty.Register(nameof(FilterText), typeof(string), typeof(PropertyGrid),
            new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// Identifies the <see cref="IsMouseOverSplitters" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsMouseOverSplittersProperty = DependencyProperty.Register(nameof(IsMouseOverSplitters), typeof(bool), typeof(PropertyGrid),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="IsDraggingSplitters" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDraggingSplittersProperty = DependencyProperty.Register(nameof(IsDraggingSplitters), typeof(bool), typeof(PropertyGrid),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="ButtonCommand"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ButtonCommandProperty = DependencyProperty.Register(nameof(ButtonCommand), typeof(ICommand), typeof(PropertyGrid),
            new FrameworkPropertyMetadata());

        private ICommand expandCategoriesCommand;
        private ICommand flatCategorizedCommand;

        /// <summary>
        /// Runs once, before the first use of the type.
        /// </summary>
        static PropertyGrid()
        {
            // Makes the control look up a default style keyed by PropertyGrid rather than by the
            // base grid type; without it the base grid's style would apply.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGrid), new FrameworkPropertyMetadata(typeof(PropertyGrid)));
            // This is a static assignment, so from the first use of this class the base grid's
            // default value template key points at the DynamicValueTemplate key in
            // ControlsResourceDictionary.
            BuiltinEditors.DefaultValueTemplateKey = ControlsResourceDictionary.DynamicValueTemplateKey;
        }

        /// <inheritdoc />
        public PropertyGrid()
        {
            // Sets the custom text for the miscellaneous category name to an empty string. The
            // call is static, so it affects every grid in the process, and it repeats with the
            // same value on each construction.
            SR.SetCustomString(SRName.UICategoryMiscText.ToString(), string.Empty);

            // Host can only be set after construction, so editors and filter already exist when
            // OnHostChanged first installs the data factory.
            this.AddEditors();
            this.AddFilter();
            // A class handler fires for every PropertyGridDataAccessorItem in the application, not
            // only for items inside this grid.
            EventManager.RegisterClassHandler(typeof(PropertyGridDataAccessorItem), MouseDoubleClickEvent, new MouseButtonEventHandler(OnItemDoubleClick));
            // Validation.Error is raised only for bindings that set NotifyOnValidationError, so
            // errors from other bindings never reach this handler.
            Validation.AddErrorHandler(this, OnValidationError);

            // Set initial columns widths
            this.Columns[0].Width = new GridLength(2, GridUnitType.Star);
            // Star sizing splits the width 2:3; for example, 500 pixels gives the name column 200
            // and the value column 300.
            this.Columns[1].Width = new GridLength(3, GridUnitType.Star);
        }

        /// <summary>
        /// Gets or sets the <see cref="IPropertyGridHost" />
        /// </summary>
        public IPropertyGridHost Host
        {
            get { return (IPropertyGridHost)this.GetValue(HostProperty); }
            set { this.SetValue(HostProperty, value); }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating whether this grid is busy loading properties
        /// </summary>
        public bool IsBusy
        {
            get { return (bool)this.GetValue(IsBusyProperty); }
            set { this.SetValue(IsBusyProperty, value); }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating whether this property grid is empty
        /// </summary>
        public bool IsEmpty
        {
            get { return (bool)this.GetValue(IsEmptyProperty); }
            set { this.SetValue(IsEmptyProperty, value); }
        }

        /// <summary>
        /// Gets or sets the <see cref="string" /> that describes the emptiness of this property grid
        /// </summary>
        public string EmptyMessage
        {
            get { return (string)this.GetValue(EmptyMessageProperty); }
            set { this.SetValue(EmptyMessageProperty, value); }
        }

        /// <summary>
        /// Gets or sets the text to filter this grid properties by
        /// </summary>
        public string FilterText
        {
            get { return (string)this.GetValue(FilterTextProperty); }
            set { this.SetValue(FilterTextProperty, value); }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating whether the mouse is over the splitters
        /// </summary>
        public bool IsMouseOverSplitters
        {
            get { return (bool)GetValue(IsMouseOverSplittersProperty); }
            set { SetValue(IsMouseOverSplittersProperty, value); }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating whether the splitters are being dragged
        /// </summary>
        public bool IsDraggingSplitters
        {
            get { return (bool)GetValue(IsDraggingSplittersProperty); }
            set { SetValue(IsDraggingSplittersProperty, value); }
        }

        /// <summary>
        /// Stored only; nothing in this class executes it.
        /// </summary>
        public ICommand ButtonCommand
        {
            get { return (ICommand)GetValue(ButtonCommandProperty); }
            set { SetValue(ButtonCommandProperty, value); }
        }
        
        /// <summary>
        /// The parameter carries the target state: null does nothing, true expands and false
        /// collapses each category item.
        /// </summary>
        public ICommand ExpandCategoriesCommand => RelayCommand<bool?>.Create(ref this.expandCategoriesCommand, p =>
        {
            if (!p.HasValue)
            {
                return;
            }

            foreach (var category in this.Categories)
            {
                category.IsExpanded = p.Value;
            }
        });

        /// <summary>
        /// Each invocation flips IsCategorized and then sets sorting to match the new state.
        /// </summary>
        public ICommand FlatCategorizedCommand => RelayCommand.Create(ref this.flatCategorizedCommand, () =>
        {
            // Toggle Flat/Group Categorised
            this.IsCategorized = !this.IsCategorized;

            // Categorized mode sorts by Order with default sorting off, the same state
            // OnHostChanged sets up.
            if (this.IsCategorized)
            {
                // Categorized mode
                this.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
                this.AreDefaultSortDescriptionsEnabled = false;
            }
            else
            {
                // Flat alphabetical mode
                this.SortDescriptions.Clear();
                // Flat mode removes every sort description, including the Order sort added by
                // OnHostChanged, and hands ordering back to the grid's default sort descriptions.
                this.AreDefaultSortDescriptionsEnabled = true;
            }
        });

        /// <summary>
        /// Keeps only the MetadataCategoryAccessor entries of Items; property rows and other item
        /// types are skipped. The query is lazy, so it is evaluated again on each enumeration.
        /// </summary>
        private IEnumerable<MetadataCategoryAccessor> Categories => this.Items.OfType<MetadataCategoryAccessor>();

        private static void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Prevent default behavior to open child nodes of PropertyDescriptorGridEntryCollection for some properties.
            e.Handled = true;
        }

        /// <summary>
        /// Called by the dependency property system whenever Host changes to a different value.
        /// </summary>
        private static void OnHostChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var propertyGrid = (PropertyGrid)d;
            
            if (e.NewValue != null)
            {
                // The new host is passed only to the data factory; the template selector receives
                // the grid itself.
                propertyGrid.DataFactory = new MetadataDataFactory((IPropertyGridHost)e.NewValue);
                propertyGrid.ValueTemplateSelector = new MetadataValueTemplateSelector(propertyGrid);
                propertyGrid.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
                // With default sorting off, the Order sort is the one the grid applies, so rows
                // follow metadata order rather than the grid's default sort descriptions.
                propertyGrid.AreDefaultSortDescriptionsEnabled = false;
            }
            else
            {
                // ClearValue removes the local values, so the data factory, template selector and
                // default-sort flag fall back to their style or default values instead of being
                // set to null.
                propertyGrid.ClearValue(DataFactoryProperty);
                propertyGrid.ClearValue(ValueTemplateSelectorProperty);
                propertyGrid.SortDescriptions.Clear();
                propertyGrid.ClearValue(AreDefaultSortDescriptionsEnabledProperty);
            }
        }

        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "Don't want to localise these DebugAssert")]
        [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "Keep this complex simple for now")]
        [SuppressMessage("Blocker Code Smell", "S2583:Conditionally executed code should be reachable", Justification = "False positive")]
        private static void OnValidationError(object sender, ValidationErrorEventArgs e)
        {
            // Only affect adorner for individual cell. There are two adorners: show adorners for editor control only.
            if (!(e.OriginalSource is Control cell))
            {
                return;
            }

            // Only Added errors are handled, and only once per control. After the site is set,
            // later Added events skip the lookup, and Removed events leave the site in place.
            if ((e.Action == ValidationErrorEventAction.Added) && (Validation.GetValidationAdornerSite(cell) == null))
            {
                // Walks up the visual tree to the enclosing TreeListViewCell; if the control is
                // not inside a cell, nothing changes.
                var cellItem = cell.FindVisualAncestor<TreeListViewCell>();

                if (cellItem != null)
                {
                    // With the cell as the adorner site, the error adorner is drawn around the
                    // whole cell instead of around the editor control.
                    Validation.SetValidationAdornerSite(cell, cellItem);
                }
            }
        }

        /// <summary>
        /// Registers thirteen typed editors covering Int32, Int64, Double, DateTime, TimeSpan,
        /// Color, Point, Size, Vector, Rect, Thickness, Int32Rect and CornerRadius values.
        /// </summary>
        private void AddEditors()
        {
            this.PropertyEditors.AddRange(new PropertyEditor[]
            {
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.Int32PropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.Int64PropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.DoublePropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.DateTimePropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.TimeSpanPropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.ColorPropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.PointPropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.SizePropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.VectorPropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.RectPropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.ThicknessPropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.Int32RectPropertyEditor(),
                new ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.CornerRadiusPropertyEditor()
            });
        }

        /// <summary>Enable the filter by creating the data filter.</summary>
        private void AddFilter()
        {
            // The filter group wraps a case-insensitive Contains match on each property's name;
            // for example, FilterText "COL" matches "BackColor".
            var filter = new HiddenEmptyAccessorFilterGroup
            {
                DataFilter = new PropertyStringFilter()
                {
                    Source = PropertyStringFilterSource.Name,
                    Operation = StringFilterOperation.Contains,
                    StringComparison = StringComparison.OrdinalIgnoreCase
                }
            };

            // Source is set to the grid so the path resolves against this control rather than its
            // DataContext, and changes to FilterText update the filter without further code.
            BindingOperations.SetBinding(filter.DataFilter, PropertyStringFilter.ValueProperty, new Binding(nameof(FilterText)) { Source = this, });

            // Nothing is filtered until the group is installed as the grid's DataFilter.
            this.DataFilter = filter;
            this.AreEmptyAccessorsFiltered = false;
        }
    }
}
