/*
 * Sets up a flat, uncategorized Actipro property grid for editing parameters. The constructor
 * registers extra value editors, installs a case-insensitive text filter, fixes column widths and
 * sorting, and hooks validation and double-click handling. FilterText drives filtering because the
 * filter's Value is bound to it. RefreshFilter re-runs that same filter over the current items.
 * When an editor control reports a validation error, the error adorner is moved to the grid cell
 * that contains the control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors;
using ActiproSoftware.Windows.Controls.PropertyGrid;
using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

namespace JaldeMex.CtDraw.Composition
{
    internal class ParametersGrid : PropertyGrid
    {
        /// <summary>
        /// Text matched against each parameter's display name and type; AddFilter binds the string
        /// filter's Value to this property, so setting it feeds the filter directly.
        /// </summary>
        public static readonly DependencyProperty FilterTextProperty = DependencyProperty.Register("FilterText",
                                                                                                    typeof(string),
                                                                                                    typeof(global::ActiproSoftware.Windows.Controls.PropertyGrid.PropertyGrid),
                                                                                                    new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// Dependency-backed flags for splitter hover and drag state, both false by default, so
        /// they can act as binding or trigger sources.
        /// </summary>
        public static readonly DependencyProperty IsMouseOverSplittersProperty =
            DependencyProperty.Register("IsMouseOverSplitters", typeof(bool),
                                        typeof(global::ActiproSoftware.Windows.Controls.PropertyGrid.PropertyGrid), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsDraggingSplittersProperty =
            DependencyProperty.Register("IsDraggingSplitters", typeof(bool), typeof (global::ActiproSoftware.Windows.Controls.PropertyGrid.PropertyGrid),
                                        new FrameworkPropertyMetadata(false));

        public ParametersGrid()
        {
            AddEditors();
            AddFilter();

            IsSummaryVisible = true;
            IsAsynchronous = false;

            // The class handler covers accessor items in every grid, not just this one; it only
            // marks double-clicks handled so they stop routing.
            EventManager.RegisterClassHandler(typeof (PropertyGridDataAccessorItem), MouseDoubleClickEvent,
                                              new MouseButtonEventHandler(OnItemDoubleClick));

            // The name column gets one share and the value column two; in a 300-pixel-wide grid
            // that is 100 and 200 pixels.
            Columns[0].Width = new GridLength(1, GridUnitType.Star);
            Columns[1].Width = new GridLength(2, GridUnitType.Star);

            // Rows sort by Order ascending; with default sort descriptions disabled below, this
            // description and the assigned SortComparer decide the row order.
            SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));

            AreDefaultSortDescriptionsEnabled = false;

            // Uncategorized, so parameters appear as one flat list with no category headers.
            IsCategorized = false;

            Validation.AddErrorHandler(this, OnValidationError);

            SortComparer = new ParameterComparer();
            IgnoreSelectionChangedFromFilter = false;
        }

        public string FilterText
        {
            get { return (string) GetValue(FilterTextProperty); }
            set { SetValue(FilterTextProperty, value); }
        }

        /// <summary>
        /// Plain CLR property rather than a dependency property, so it cannot be a binding target;
        /// it is false after construction.
        /// </summary>
        public bool IgnoreSelectionChangedFromFilter { get; set; }

        public bool IsMouseOverSplitters
        {
            get { return (bool) GetValue(IsMouseOverSplittersProperty); }
            set { SetValue(IsMouseOverSplittersProperty, value); }
        }

        public bool IsDraggingSplitters
        {
            get { return (bool) GetValue(IsDraggingSplittersProperty); }
            set { SetValue(IsDraggingSplittersProperty, value); }
        }

        /// <summary>
        /// Passes each item to the grid's DataFilter; only items of type ParameterDataAccess are
        /// passed, and OfType skips the rest.
        /// </summary>
        public void RefreshFilter()
        {
            foreach (ParameterDataAccess item in Items.OfType<ParameterDataAccess>())
            {
                DataFilter.Filter(item);
            }

        }

        /// <summary>
        /// Walks up the visual tree starting at the child's parent and returns the first ancestor
        /// of type T. It returns null on reaching the root, and the child itself is never tested.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);

            if (parent == null)
            {
                return null;
            }

            T typedParent = parent as T;

            return typedParent ?? FindParent<T>(parent);
        }

        private static void OnValidationError(object sender, ValidationErrorEventArgs e)
        {
            var control = e.OriginalSource as Control;

            if (control == null)
            {
                return;
            }

            // Acts only when an error is added and no adorner site is set yet, so an existing site
            // is left untouched.
            if ((e.Action == ValidationErrorEventAction.Added) && (Validation.GetValidationAdornerSite(control) == null))
            {
                // Making the enclosing TreeListViewCell the adorner site draws the error visual
                // around the whole cell; if no cell encloses the control, nothing changes.
                TreeListViewCell cell = FindParent<TreeListViewCell>(control);

                if (cell != null)
                {
                    Validation.SetValidationAdornerSite(control, cell);
                }
            }
        }

        private static void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void AddEditors()
        {
            // Adds editors for integer, double, date and time, color and WPF geometry types to the
            // grid's editor list.
            PropertyEditors.AddRange(new PropertyEditor[]
                                         {
                                             new Int32PropertyEditor(),
                                             new Int64PropertyEditor(),
                                             new DoublePropertyEditor(),
                                             new DateTimePropertyEditor(),
                                             new TimeSpanPropertyEditor(),
                                             new ColorPropertyEditor(),
                                             new PointPropertyEditor(),
                                             new SizePropertyEditor(),
                                             new VectorPropertyEditor(),
                                             new RectPropertyEditor(),
                                             new ThicknessPropertyEditor(),
                                             new Int32RectPropertyEditor(),
                                             new CornerRadiusPropertyEditor()
                                         });
        }

        private void AddFilter()
        {
            // Checks the display name and type with a case-insensitive Contains; for example,
            // FilterText "col" matches both "Color" and "FillColor". The group is given this grid.
            var filterGroup = new ParameterFilterGroup(this)
                             {
                                 DataFilter = new PropertyStringFilter
                                                  {
                                                      Source = PropertyStringFilterSource.DisplayNameAndType,
                                                      Operation = StringFilterOperation.Contains,
                                                      StringComparison = StringComparison.OrdinalIgnoreCase
                                                  }
                             };

            // Binding by FilterTextProperty.Name ties the filter's Value to FilterText on this
            // grid; the cast is needed because SetBinding takes a DependencyObject.
            BindingOperations.SetBinding((DependencyObject)filterGroup.DataFilter, StringFilterBase.ValueProperty,
                                         new Binding(FilterTextProperty.Name) {Source = this});

            DataFilter = filterGroup;

            AreEmptyAccessorsFiltered = false;
        }
    }
}
