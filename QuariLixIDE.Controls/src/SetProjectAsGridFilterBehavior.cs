/*
 * Keeps the grid's PROJECTNAME column filtered to the bound project name. The filter is rebuilt
 * both when the property changes and when the grid raises DefaultColumnsLoaded, so a name set
 * before the column exists is applied once the columns load.
 */
using System.Windows;
using System.Windows.Interactivity;
using JaldeMex.ValraRio.Controls.View;
using Telerik.Windows.Data;

namespace JaldeMex.ValraRio.Controls
{
    public class SetProjectAsGridFilterBehavior : Behavior<CiGridView>
    {
        public string ActiveProjectName
        {
            get => (string)GetValue(ActiveProjectNameProperty);
            set => SetValue(ActiveProjectNameProperty, value);
        }

        public static readonly DependencyProperty ActiveProjectNameProperty = DependencyProperty.Register(
            "ActiveProjectName",
            typeof(string), typeof(SetProjectAsGridFilterBehavior),
            new PropertyMetadata(default(string), OnActiveProjectChanged));

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.DefaultColumnsLoaded += OnDefaultColumnsLoaded;
        }

        /// <summary>
        /// Unsubscribing mirrors OnAttached, so the grid's event no longer holds on to a detached
        /// behavior.
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.DefaultColumnsLoaded -= OnDefaultColumnsLoaded;
            base.OnDetaching();
        }

        private static void OnActiveProjectChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var instance = (SetProjectAsGridFilterBehavior)dependencyObject;

            instance.ApplyFilter((string)dependencyPropertyChangedEventArgs.NewValue);
        }

        private void OnDefaultColumnsLoaded(object sender, System.EventArgs e)
        {
            ApplyFilter(ActiveProjectName);
        }

        /// <summary>
        /// Notifications are suspended around the edit so the grid is not told about the
        /// intermediate cleared state. A null or empty name leaves the filter cleared, so this
        /// column filters nothing. Without the column the method does nothing.
        /// </summary>
        private void ApplyFilter(string activeProjectName)
        {
            var projectNameColumn = AssociatedObject.Columns["PROJECTNAME"];

            if (projectNameColumn == null)
            {
                return;
            }

            var filterDescriptor = projectNameColumn.ColumnFilterDescriptor;

            filterDescriptor.SuspendNotifications();

            filterDescriptor.FieldFilter.Clear();

            if (!string.IsNullOrEmpty(activeProjectName))
            {
                // Matching is exact and case sensitive, so "Line1" does not match "line1".
                filterDescriptor.FieldFilter.Filter1.Operator = FilterOperator.IsEqualTo;
                filterDescriptor.FieldFilter.Filter1.Value = activeProjectName;
                filterDescriptor.FieldFilter.Filter1.IsCaseSensitive = true;
            }

            filterDescriptor.ResumeNotifications();
        }
    }
}
