// Stand-in for the ActiproSoftware WPF property grid (ActiproSoftware.Windows.Controls.PropertyGrid and .Editors):
// the PropertyGrid control, its rows, string filter, value template selector and property editors as parts 003
// and 025 use and subclass. A working list of name/value rows built from a DataFactory. Not Actipro's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

namespace ActiproSoftware.Windows.Controls.PropertyGrid
{
    /// <summary>Which text of an accessor a PropertyStringFilter matches.</summary>
    public enum PropertyStringFilterSource { Name, DisplayName, DisplayNameAndType, Value }

    /// <summary>Hides the accessors whose text does not match Value.</summary>
    public class PropertyStringFilter : StringFilterBase
    {
        public PropertyStringFilterSource Source { get; set; }

        public override bool Filter(IDataAccessor dataAccessor)
        {
            if (!IsEnabled || dataAccessor == null) return false;
            var property = dataAccessor as IPropertyDataAccessor;
            string text;
            switch (Source)
            {
                case PropertyStringFilterSource.Name:
                    text = property?.ValueName ?? dataAccessor.DisplayName;
                    return !IsMatch(text) && !IsMatch(dataAccessor.DisplayName);
                case PropertyStringFilterSource.DisplayNameAndType:
                    return !IsMatch(dataAccessor.DisplayName) && !IsMatch(property?.ValueType?.Name);
                case PropertyStringFilterSource.Value:
                    text = Convert.ToString(property?.Value);
                    break;
                default:
                    text = dataAccessor.DisplayName;
                    break;
            }
            return !IsMatch(text);
        }
    }

    /// <summary>A column of the grid (0: names, 1: values).</summary>
    public class TreeListViewColumn : DependencyObject
    {
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register(
            nameof(Width), typeof(GridLength), typeof(TreeListViewColumn), new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public GridLength Width
        {
            get => (GridLength)GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }
    }

    /// <summary>The property editors of a grid.</summary>
    public class PropertyEditorCollection : Collection<PropertyEditor>
    {
        public void AddRange(IEnumerable<PropertyEditor> editors)
        {
            foreach (var editor in editors) Add(editor);
        }
    }

    /// <summary>Raised when a property value was changed through the grid.</summary>
    public class PropertyGridPropertyChangedEventArgs : EventArgs
    {
        public PropertyGridPropertyChangedEventArgs(IPropertyDataAccessor accessor) { Accessor = accessor; }
        public IPropertyDataAccessor Accessor { get; }
    }

    /// <summary>Shows the properties of SelectedObject as name/value rows, optionally in categories.</summary>
    public class PropertyGrid : ItemsControl
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
            nameof(SelectedObject), typeof(object), typeof(PropertyGrid), new PropertyMetadata(null, OnRowsChanged));
        public static readonly DependencyProperty DataFactoryProperty = DependencyProperty.Register(
            nameof(DataFactory), typeof(DataFactory), typeof(PropertyGrid), new PropertyMetadata(null, OnRowsChanged));
        public static readonly DependencyProperty DataFilterProperty = DependencyProperty.Register(
            nameof(DataFilter), typeof(DataFilterBase), typeof(PropertyGrid), new PropertyMetadata(null, OnDataFilterChanged));
        public static readonly DependencyProperty ValueTemplateSelectorProperty = DependencyProperty.Register(
            nameof(ValueTemplateSelector), typeof(ValueTemplateSelector), typeof(PropertyGrid), new PropertyMetadata(null, OnRowsChanged));
        public static readonly DependencyProperty IsCategorizedProperty = DependencyProperty.Register(
            nameof(IsCategorized), typeof(bool), typeof(PropertyGrid), new PropertyMetadata(true, OnRowsChanged));
        /// <summary>
        /// In this stub IsSummaryVisible only decides whether a row's name cell gets the accessor's
        /// Description as a tooltip, and it has no change callback, so rows built earlier keep
        /// their tooltips until Refresh runs again; Actipro's grid shows a summary area with the
        /// selected property's description below the rows.
        /// </summary>
        public static readonly DependencyProperty IsSummaryVisibleProperty = DependencyProperty.Register(
            nameof(IsSummaryVisible), typeof(bool), typeof(PropertyGrid), new PropertyMetadata(false));
        /// <summary>
        /// IsAsynchronous is stored but never read in this stub, so Refresh always builds every row
        /// at once on the calling thread; in Actipro's grid it makes the data accessors load in the
        /// background.
        /// </summary>
        public static readonly DependencyProperty IsAsynchronousProperty = DependencyProperty.Register(
            nameof(IsAsynchronous), typeof(bool), typeof(PropertyGrid), new PropertyMetadata(false));
        public static readonly DependencyProperty AreDefaultSortDescriptionsEnabledProperty = DependencyProperty.Register(
            nameof(AreDefaultSortDescriptionsEnabled), typeof(bool), typeof(PropertyGrid), new PropertyMetadata(true, OnRowsChanged));
        public static readonly DependencyProperty AreEmptyAccessorsFilteredProperty = DependencyProperty.Register(
            nameof(AreEmptyAccessorsFiltered), typeof(bool), typeof(PropertyGrid), new PropertyMetadata(true, OnFilterInputChanged));

        private readonly ObservableCollection<IDataAccessor> rows = new ObservableCollection<IDataAccessor>();
        private readonly ListCollectionView view;
        private IComparer sortComparer;

        static PropertyGrid()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyGrid), new FrameworkPropertyMetadata(typeof(PropertyGrid)));
            // subclasses that look for a style of their own still get a template when there is none
            TemplateProperty.OverrideMetadata(typeof(PropertyGrid), new FrameworkPropertyMetadata(CreateTemplate()));
        }

        private static ControlTemplate CreateTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(BorderBrush)) { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding(nameof(BorderThickness)) { RelativeSource = RelativeSource.TemplatedParent });
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            border.AppendChild(scroll);
            var template = new ControlTemplate(typeof(PropertyGrid)) { VisualTree = border };
            template.Seal();
            return template;
        }

        public PropertyGrid()
        {
            Columns = new ObservableCollection<TreeListViewColumn> { new TreeListViewColumn(), new TreeListViewColumn() };
            PropertyEditors = new PropertyEditorCollection();
            view = new ListCollectionView(rows) { Filter = IsRowShown };
            ItemsSource = view;
            DataFactory = new DataFactory();
        }

        /// <summary>Raised when a value was changed through one of the rows.</summary>
        public event EventHandler<PropertyGridPropertyChangedEventArgs> PropertyChanged;

        public object SelectedObject { get => GetValue(SelectedObjectProperty); set => SetValue(SelectedObjectProperty, value); }
        public DataFactory DataFactory { get => (DataFactory)GetValue(DataFactoryProperty); set => SetValue(DataFactoryProperty, value); }
        public DataFilterBase DataFilter { get => (DataFilterBase)GetValue(DataFilterProperty); set => SetValue(DataFilterProperty, value); }
        public ValueTemplateSelector ValueTemplateSelector { get => (ValueTemplateSelector)GetValue(ValueTemplateSelectorProperty); set => SetValue(ValueTemplateSelectorProperty, value); }
        public bool IsCategorized { get => (bool)GetValue(IsCategorizedProperty); set => SetValue(IsCategorizedProperty, value); }
        public bool IsSummaryVisible { get => (bool)GetValue(IsSummaryVisibleProperty); set => SetValue(IsSummaryVisibleProperty, value); }
        public bool IsAsynchronous { get => (bool)GetValue(IsAsynchronousProperty); set => SetValue(IsAsynchronousProperty, value); }
        public bool AreDefaultSortDescriptionsEnabled { get => (bool)GetValue(AreDefaultSortDescriptionsEnabledProperty); set => SetValue(AreDefaultSortDescriptionsEnabledProperty, value); }
        public bool AreEmptyAccessorsFiltered { get => (bool)GetValue(AreEmptyAccessorsFilteredProperty); set => SetValue(AreEmptyAccessorsFilteredProperty, value); }

        public ObservableCollection<TreeListViewColumn> Columns { get; }

        public PropertyEditorCollection PropertyEditors { get; }

        /// <summary>Sorting of the rows (an accessor property name, e.g. "Order").</summary>
        public SortDescriptionCollection SortDescriptions => view.SortDescriptions;

        /// <summary>Custom row order; replaces SortDescriptions while set.</summary>
        public IComparer SortComparer
        {
            get => sortComparer;
            set
            {
                sortComparer = value;
                view.CustomSort = value;
            }
        }

        /// <summary>Rebuilds the rows from SelectedObject through the DataFactory.</summary>
        public void Refresh()
        {
            foreach (var old in rows) Unhook(old);
            rows.Clear();
            var factory = DataFactory ?? new DataFactory();
            var accessors = SelectedObject == null ? new List<IDataAccessor>()
                : factory.GetDataAccessors(SelectedObject, new DataFactoryOptions { IsCategorized = IsCategorized });
            IEnumerable<IDataAccessor> ordered = accessors;
            if (AreDefaultSortDescriptionsEnabled && sortComparer == null && view.SortDescriptions.Count == 0)
                ordered = accessors.OrderBy(a => a.DisplayName, StringComparer.CurrentCulture);
            foreach (var accessor in ordered)
            {
                Hook(accessor);
                rows.Add(accessor);
            }
        }

        /// <summary>Shows or hides the rows again after the filter changed.</summary>
        public void RefreshFilter()
        {
            view.Refresh();
            foreach (var container in Items.Cast<object>().Select(i => ItemContainerGenerator.ContainerFromItem(i)).OfType<PropertyGridDataAccessorItem>())
                container.RefreshChildren();
        }

        internal bool IsRowShown(object item)
        {
            var accessor = item as IDataAccessor;
            if (accessor == null) return true;
            if (DataFilter != null && DataFilter.Filter(accessor)) return false;
            if (AreEmptyAccessorsFiltered && accessor is ICategoryDataAccessor category)
                return category.Accessors.Any(IsRowShown);
            return true;
        }

        /// <summary>The template for the value of a row.</summary>
        internal DataTemplate SelectValueTemplate(PropertyGridDataAccessorItem container)
        {
            var selector = ValueTemplateSelector ?? new ValueTemplateSelector(this);
            return selector.SelectTemplate(container.DataContext, container);
        }

        internal PropertyEditor FindEditor(IPropertyDataAccessor accessor)
        {
            if (accessor == null) return null;
            return PropertyEditors.FirstOrDefault(e => e.PropertyName != null && e.PropertyName == accessor.ValueName
                                                       && (e.PropertyType == null || e.PropertyType == accessor.ValueType))
                   ?? PropertyEditors.FirstOrDefault(e => e.PropertyName == null && e.PropertyType != null
                                                          && (e.PropertyType == accessor.ValueType || Nullable.GetUnderlyingType(accessor.ValueType ?? typeof(object)) == e.PropertyType));
        }

        protected override DependencyObject GetContainerForItemOverride() => new PropertyGridDataAccessorItem(this);

        protected override bool IsItemItsOwnContainerOverride(object item) => item is PropertyGridDataAccessorItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is PropertyGridDataAccessorItem row) row.Prepare(item);
            else base.PrepareContainerForItemOverride(element, item);
        }

        private void Hook(IDataAccessor accessor)
        {
            accessor.PropertyChanged += OnAccessorPropertyChanged;
            if (accessor is ICategoryDataAccessor category)
                foreach (var child in category.Accessors) Hook(child);
        }

        private void Unhook(IDataAccessor accessor)
        {
            accessor.PropertyChanged -= OnAccessorPropertyChanged;
            if (accessor is ICategoryDataAccessor category)
                foreach (var child in category.Accessors) Unhook(child);
        }

        private void OnAccessorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value" && sender is IPropertyDataAccessor accessor)
                PropertyChanged?.Invoke(this, new PropertyGridPropertyChangedEventArgs(accessor));
        }

        private static void OnRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PropertyGrid)d).Refresh();

        private static void OnFilterInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PropertyGrid)d).RefreshFilter();

        private static void OnDataFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (PropertyGrid)d;
            if (e.OldValue is DataFilterBase oldFilter) oldFilter.Changed -= grid.OnFilterChanged;
            if (e.NewValue is DataFilterBase newFilter) newFilter.Changed += grid.OnFilterChanged;
            grid.RefreshFilter();
        }

        private void OnFilterChanged(object sender, EventArgs e) => RefreshFilter();
    }

    /// <summary>
    /// The row shown for one accessor; DataContext is the accessor, and the row itself passes on the
    /// IPropertyDataAccessor members of it. A category row lists its child rows below its name.
    /// </summary>
    public class PropertyGridDataAccessorItem : ContentControl, IPropertyDataAccessor
    {
        private readonly PropertyGrid owner;
        private ListCollectionView children;

        public PropertyGridDataAccessorItem(PropertyGrid owner)
        {
            this.owner = owner;
        }

        public PropertyGrid PropertyGrid => owner;

        private IDataAccessor Accessor => DataContext as IDataAccessor;
        private IPropertyDataAccessor Property => DataContext as IPropertyDataAccessor;

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { if (Accessor != null) Accessor.PropertyChanged += value; }
            remove { if (Accessor != null) Accessor.PropertyChanged -= value; }
        }

        public string DisplayName => Accessor?.DisplayName;
        public string Category => Accessor?.Category;
        public string Description => Accessor?.Description;
        public object Target => Accessor?.Target;
        public object Value { get => Property?.Value; set { if (Property != null) Property.Value = value; } }
        public Type ValueType => Property?.ValueType;
        public string ValueName => Property?.ValueName;
        public bool IsReadOnly => Property?.IsReadOnly ?? true;
        public bool IsLimitedToStandardValues => Property?.IsLimitedToStandardValues ?? false;
        public IEnumerable StandardValues => Property?.StandardValues ?? Enumerable.Empty<object>();
        public bool CanReset => Property?.CanReset ?? false;
        public void Reset() => Property?.Reset();
        public void Refresh() => Property?.Refresh();

        internal void RefreshChildren() => children?.Refresh();

        internal void Prepare(object item)
        {
            DataContext = item;
            // a row follows the Visibility its accessor may offer (used by filters that hide rows themselves)
            if (item != null && item.GetType().GetProperty("Visibility")?.PropertyType == typeof(Visibility))
                SetBinding(VisibilityProperty, new Binding("Visibility") { Source = item });
            else
                ClearValue(VisibilityProperty);
            Build();
        }

        private void Build()
        {
            var accessor = Accessor;
            if (accessor is ICategoryDataAccessor category)
            {
                children = new ListCollectionView((IList)category.Accessors) { Filter = owner.IsRowShown };
                if (owner.SortComparer != null) children.CustomSort = owner.SortComparer;
                else foreach (var sort in owner.SortDescriptions) children.SortDescriptions.Add(sort);
                var expander = new Expander { Header = category.DisplayName, IsExpanded = true };
                expander.Content = new ChildRows(owner) { ItemsSource = children };
                Content = expander;
                return;
            }
            children = null;
            var grid = new Grid();
            for (var i = 0; i < 2; i++)
            {
                var column = new ColumnDefinition();
                BindingOperations.SetBinding(column, ColumnDefinition.WidthProperty,
                    new Binding(nameof(TreeListViewColumn.Width)) { Source = owner.Columns[i] });
                grid.ColumnDefinitions.Add(column);
            }
            var nameCell = new TreeListViewCell
            {
                Content = new TextBlock { Text = accessor?.DisplayName, TextTrimming = TextTrimming.CharacterEllipsis },
                ToolTip = owner.IsSummaryVisible ? accessor?.Description : null,
                Margin = new Thickness(2, 1, 2, 1)
            };
            var valueCell = new TreeListViewCell { Content = DataContext, Margin = new Thickness(2, 1, 2, 1) };
            valueCell.ContentTemplate = owner.SelectValueTemplate(this);
            Grid.SetColumn(valueCell, 1);
            grid.Children.Add(nameCell);
            grid.Children.Add(valueCell);
            grid.Children.Add(new GridSplitter { Width = 2, HorizontalAlignment = HorizontalAlignment.Right, Background = System.Windows.Media.Brushes.Transparent });
            Content = grid;
        }

        private sealed class ChildRows : ItemsControl
        {
            private readonly PropertyGrid owner;
            public ChildRows(PropertyGrid owner) { this.owner = owner; }
            protected override DependencyObject GetContainerForItemOverride() => new PropertyGridDataAccessorItem(owner);
            protected override bool IsItemItsOwnContainerOverride(object item) => item is PropertyGridDataAccessorItem;
            protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
            {
                if (element is PropertyGridDataAccessorItem row) row.Prepare(item);
                else base.PrepareContainerForItemOverride(element, item);
            }
        }
    }

    /// <summary>Chooses the value template of a row: accessor's own, then the property editor's, then the default.</summary>
    public class ValueTemplateSelector : DataTemplateSelector
    {
        private static DataTemplate textTemplate, comboTemplate, editableComboTemplate, checkTemplate;

        public ValueTemplateSelector(PropertyGrid propertyGrid)
        {
            PropertyGrid = propertyGrid;
        }

        public PropertyGrid PropertyGrid { get; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var row = container as PropertyGridDataAccessorItem ?? FindRow(container);
            IPropertyDataAccessor accessor = row ?? (IPropertyDataAccessor)(item as IPropertyDataAccessor);
            var editor = PropertyGrid?.FindEditor(item as IPropertyDataAccessor ?? accessor);
            return SelectTemplate(accessor, editor, item, container);
        }

        public virtual DataTemplate SelectTemplate(IPropertyDataAccessor propertyDataAccessor, PropertyEditor propertyEditor, object item, DependencyObject container)
        {
            return GetTemplate(propertyDataAccessor, item, container)
                   ?? (propertyEditor == null ? null : GetTemplate(propertyEditor, item, container))
                   ?? GetDefaultTemplate();
        }

        /// <summary>The template the accessor itself asks for: a list for standard values, a check box for booleans.</summary>
        public virtual DataTemplate GetTemplate(IPropertyDataAccessor propertyDataAccessor, object item, DependencyObject container)
        {
            if (propertyDataAccessor == null) return null;
            var type = propertyDataAccessor.ValueType;
            if (type == typeof(bool) || type == typeof(bool?))
                return checkTemplate ?? (checkTemplate = CreateTemplate(typeof(CheckBox), ToggleButton.IsCheckedProperty));
            if (propertyDataAccessor.StandardValues != null && propertyDataAccessor.StandardValues.Cast<object>().Any())
                return propertyDataAccessor.IsLimitedToStandardValues
                    ? comboTemplate ?? (comboTemplate = CreateComboTemplate(false))
                    : editableComboTemplate ?? (editableComboTemplate = CreateComboTemplate(true));
            return null;
        }

        /// <summary>The template of a property editor: its ValueTemplate, else the resource named by ValueTemplateKey.</summary>
        public virtual DataTemplate GetTemplate(PropertyEditor propertyEditor, object item, DependencyObject container)
        {
            if (propertyEditor == null) return null;
            if (propertyEditor.ValueTemplate != null) return propertyEditor.ValueTemplate;
            if (propertyEditor.ValueTemplateKey == null) return null;
            var element = container as FrameworkElement ?? PropertyGrid;
            return (element?.TryFindResource(propertyEditor.ValueTemplateKey) ?? Application.Current?.TryFindResource(propertyEditor.ValueTemplateKey)) as DataTemplate;
        }

        /// <summary>The default value template: BuiltinEditors.DefaultValueTemplateKey if it names a resource, else a text box.</summary>
        public virtual DataTemplate GetDefaultTemplate()
        {
            var key = BuiltinEditors.DefaultValueTemplateKey;
            if (key != null)
            {
                var template = (PropertyGrid?.TryFindResource(key) ?? Application.Current?.TryFindResource(key)) as DataTemplate;
                if (template != null) return template;
            }
            return textTemplate ?? (textTemplate = CreateTemplate(typeof(TextBox), TextBox.TextProperty));
        }

        internal static DataTemplate CreateTemplate(Type elementType, DependencyProperty property, IValueConverter converter = null, ValidationRule rule = null)
        {
            var factory = new FrameworkElementFactory(elementType);
            var binding = new Binding("Value")
            {
                Mode = BindingMode.TwoWay,
                ValidatesOnDataErrors = true,
                ValidatesOnExceptions = true,
                UpdateSourceTrigger = elementType == typeof(TextBox) ? UpdateSourceTrigger.LostFocus : UpdateSourceTrigger.PropertyChanged,
                Converter = converter
            };
            if (rule != null) binding.ValidationRules.Add(rule);
            factory.SetBinding(property, binding);
            factory.SetBinding(UIElement.IsEnabledProperty, new Binding("IsReadOnly") { Converter = NotConverter.Instance, Mode = BindingMode.OneWay });
            var template = new DataTemplate { VisualTree = factory };
            template.Seal();
            return template;
        }

        private static DataTemplate CreateComboTemplate(bool editable)
        {
            var factory = new FrameworkElementFactory(typeof(ComboBox));
            factory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("StandardValues"));
            factory.SetValue(ComboBox.IsEditableProperty, editable);
            factory.SetBinding(editable ? ComboBox.TextProperty : Selector.SelectedItemProperty,
                new Binding("Value") { Mode = BindingMode.TwoWay, ValidatesOnDataErrors = true, ValidatesOnExceptions = true });
            factory.SetBinding(UIElement.IsEnabledProperty, new Binding("IsReadOnly") { Converter = NotConverter.Instance, Mode = BindingMode.OneWay });
            var template = new DataTemplate { VisualTree = factory };
            template.Seal();
            return template;
        }

        private static PropertyGridDataAccessorItem FindRow(DependencyObject element)
        {
            while (element != null && !(element is PropertyGridDataAccessorItem))
                element = System.Windows.Media.VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
            return element as PropertyGridDataAccessorItem;
        }

        private sealed class NotConverter : IValueConverter
        {
            public static readonly NotConverter Instance = new NotConverter();
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
        }
    }
}

namespace ActiproSoftware.Windows.Controls.PropertyGrid.Editors
{
    /// <summary>Says how the value of a property (by name and/or type) is edited: a template or a template resource key.</summary>
    public class PropertyEditor
    {
        private DataTemplate valueTemplate;

        public string PropertyName { get; set; }

        public Type PropertyType { get; set; }

        public object ValueTemplateKey { get; set; }

        public virtual DataTemplate ValueTemplate
        {
            get => valueTemplate;
            set => valueTemplate = value;
        }
    }

    /// <summary>Settings shared by the built-in editors.</summary>
    public static class BuiltinEditors
    {
        /// <summary>Resource key of the template used for values no other editor handles.</summary>
        public static object DefaultValueTemplateKey { get; set; }
    }
}
