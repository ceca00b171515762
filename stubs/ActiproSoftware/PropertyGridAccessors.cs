// Stand-in for the ActiproSoftware WPF property grid (ActiproSoftware.Windows.Controls.PropertyGrid.Primitives):
// the data accessors, data factory and data filters that parts 003 and 025 use and subclass.
// Written from the callers; not Actipro's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ActiproSoftware.Windows.Controls.PropertyGrid.Primitives
{
    /// <summary>Why an accessor is refreshed.</summary>
    [Flags]
    public enum PropertyRefreshReason { Default = 0, ValueChanged = 1, ChildrenChanged = 2 }

    /// <summary>One row of the property grid: a property or a category.</summary>
    public interface IDataAccessor : INotifyPropertyChanged
    {
        /// <summary>
        /// Turns objects into property grid rows and hides rows through filters.
        /// DataFactory.GetDataAccessors makes one PropertyDescriptorDataAccessor per browsable
        /// descriptor and, when categorized, groups them under CategoryDataAccessor rows, with an
        /// empty category going to "Misc". Each public accessor member reads an overridable
        /// *Internal member. Setting Value does nothing when read-only; otherwise it writes, then
        /// Refresh raises change notifications. The cached base keeps the value until Refresh.
        /// Filters raise Changed on any dependency property change, a single-child filter forwards
        /// its child's Changed, and the string filter treats an empty filter value as matching
        /// every text.
        /// </summary>
        string DisplayName { get; }
        string Category { get; }
        string Description { get; }
        object Target { get; }
    }

    /// <summary>A property row.</summary>
    public interface IPropertyDataAccessor : IDataAccessor
    {
        object Value { get; set; }
        Type ValueType { get; }
        string ValueName { get; }
        bool IsReadOnly { get; }
        bool IsLimitedToStandardValues { get; }
        IEnumerable StandardValues { get; }
        bool CanReset { get; }
        void Reset();
        void Refresh();
    }

    /// <summary>A category row holding other rows.</summary>
    public interface ICategoryDataAccessor : IDataAccessor
    {
        IList<IDataAccessor> Accessors { get; }
    }

    /// <summary>A category editor row, editing several properties at once.</summary>
    public interface ICategoryEditorDataAccessor : IDataAccessor
    {
        IList<IPropertyDataAccessor> Properties { get; }
    }

    /// <summary>Base of every accessor: change notification.</summary>
    public abstract class DataAccessorBase : IDataAccessor
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual string DisplayName => null;
        public virtual string Category => null;
        public virtual string Description => null;
        public virtual object Target => null;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A category with its child accessors.</summary>
    public class CategoryDataAccessor : DataAccessorBase, ICategoryDataAccessor
    {
        private readonly string displayName;

        public CategoryDataAccessor(string displayName)
        {
            this.displayName = displayName;
            Accessors = new List<IDataAccessor>();
        }

        public override string DisplayName => displayName;

        public IList<IDataAccessor> Accessors { get; }

        public override string ToString() => displayName;
    }

    /// <summary>Base of the property accessors: the public members read the overridable *Internal ones.</summary>
    public abstract class PropertyDataAccessorBase : DataAccessorBase, IPropertyDataAccessor
    {
        public override string DisplayName => DisplayNameInternal;
        public override string Category => CategoryInternal;
        public override string Description => DescriptionInternal;

        public virtual object Value
        {
            get => ValueInternal;
            set
            {
                if (IsReadOnly) return;
                ValueInternal = value;
                Refresh(PropertyRefreshReason.ValueChanged);
            }
        }

        public Type ValueType => ValueTypeInternal;
        public string ValueName => ValueNameInternal;
        public virtual bool IsReadOnly => IsReadOnlyInternal;
        public bool IsLimitedToStandardValues => IsLimitedToStandardValuesInternal;
        public bool IsMergable => IsMergableInternal;
        public bool IsModified => IsModifiedInternal;
        public IEnumerable StandardValues => StandardValuesInternal ?? Enumerable.Empty<object>();
        public virtual bool CanReset => false;
        public virtual bool CanAddChild => false;

        protected virtual string DisplayNameInternal => ValueNameInternal;
        protected virtual string CategoryInternal => null;
        protected virtual string DescriptionInternal => null;
        protected virtual string ValueNameInternal => null;
        protected virtual Type ValueTypeInternal => typeof(object);
        protected virtual object ValueInternal { get; set; }
        protected virtual bool IsReadOnlyInternal => false;
        protected virtual bool IsLimitedToStandardValuesInternal => false;
        protected virtual bool IsMergableInternal => true;
        protected virtual bool IsModifiedInternal => false;

        /// <summary>Standard values: those of the value type's converter (enums, booleans, ...), else none.</summary>
        protected virtual IEnumerable StandardValuesInternal
        {
            get
            {
                var type = ValueTypeInternal;
                if (type == null) return Enumerable.Empty<object>();
                var converter = TypeDescriptor.GetConverter(type);
                return converter.GetStandardValuesSupported() ? (IEnumerable)converter.GetStandardValues() : Enumerable.Empty<object>();
            }
        }

        public virtual void Reset() { }

        public void Refresh() => Refresh(PropertyRefreshReason.Default);

        public virtual void Refresh(PropertyRefreshReason reason)
        {
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(IsReadOnly));
            OnPropertyChanged(nameof(StandardValues));
        }

        protected virtual void OnStandardValuesChanged()
        {
            OnPropertyChanged(nameof(StandardValues));
            OnPropertyChanged(nameof(IsLimitedToStandardValues));
        }

        public override string ToString() => DisplayName;
    }

    /// <summary>A property accessor that caches its value until refreshed.</summary>
    public abstract class CachedPropertyDataAccessorBase : PropertyDataAccessorBase
    {
        private bool cached;
        private object cache;

        public override object Value
        {
            get
            {
                if (!cached)
                {
                    cache = ValueInternal;
                    cached = true;
                }
                return cache;
            }
            set => base.Value = value;
        }

        public override void Refresh(PropertyRefreshReason reason)
        {
            cached = false;
            base.Refresh(reason);
        }
    }

    /// <summary>A property accessor over a PropertyDescriptor of a target object.</summary>
    public class PropertyDescriptorDataAccessor : PropertyDataAccessorBase
    {
        private readonly object target;

        public PropertyDescriptorDataAccessor(object target, PropertyDescriptor propertyDescriptor)
        {
            this.target = target;
            PropertyDescriptor = propertyDescriptor ?? throw new ArgumentNullException(nameof(propertyDescriptor));
        }

        public PropertyDescriptor PropertyDescriptor { get; }

        public override object Target => target;

        public override bool CanReset => !IsReadOnly && PropertyDescriptor.CanResetValue(target);

        public override void Reset()
        {
            PropertyDescriptor.ResetValue(target);
            Refresh(PropertyRefreshReason.ValueChanged);
        }

        protected override string DisplayNameInternal => PropertyDescriptor.DisplayName;
        protected override string CategoryInternal => PropertyDescriptor.Category;
        protected override string DescriptionInternal => PropertyDescriptor.Description;
        protected override string ValueNameInternal => PropertyDescriptor.Name;
        protected override Type ValueTypeInternal => PropertyDescriptor.PropertyType;
        protected override bool IsReadOnlyInternal => PropertyDescriptor.IsReadOnly;

        protected override object ValueInternal
        {
            get => PropertyDescriptor.GetValue(target);
            set => PropertyDescriptor.SetValue(target, value);
        }

        protected override IEnumerable StandardValuesInternal
        {
            get
            {
                var converter = PropertyDescriptor.Converter;
                return converter != null && converter.GetStandardValuesSupported() ? converter.GetStandardValues() : base.StandardValuesInternal;
            }
        }

        protected override bool IsLimitedToStandardValuesInternal
        {
            get
            {
                var converter = PropertyDescriptor.Converter;
                return converter != null && converter.GetStandardValuesSupported() && converter.GetStandardValuesExclusive();
            }
        }
    }

    /// <summary>Options passed to a data factory.</summary>
    public class DataFactoryOptions
    {
        public bool IsCategorized { get; set; }
    }

    /// <summary>Builds the accessors shown for the selected object(s).</summary>
    public class DataFactory
    {
        /// <summary>Root accessors for the given objects: the properties, grouped in categories when asked.</summary>
        public virtual IList<IDataAccessor> GetDataAccessors(object value, DataFactoryOptions options)
        {
            var properties = value == null ? null : GetProperties(value, options ?? new DataFactoryOptions());
            var result = new List<IDataAccessor>();
            if (properties == null) return result;
            if (options == null || !options.IsCategorized)
            {
                result.AddRange(properties);
                return result;
            }
            foreach (var group in properties.GroupBy(p => string.IsNullOrEmpty(p.Category) ? "Misc" : p.Category))
            {
                var category = CreateCategoryDataAccessor(group.Key);
                if (category == null) continue;
                foreach (var property in group) category.Accessors.Add(property);
                result.Add(category);
            }
            return result;
        }

        /// <summary>The property accessors of an object; by default one per browsable PropertyDescriptor.</summary>
        protected virtual IList<IPropertyDataAccessor> GetProperties(object value, DataFactoryOptions options)
        {
            return TypeDescriptor.GetProperties(value).Cast<PropertyDescriptor>()
                .Where(p => p.IsBrowsable)
                .Select(p => (IPropertyDataAccessor)new PropertyDescriptorDataAccessor(value, p))
                .ToList();
        }

        protected virtual ICategoryDataAccessor CreateCategoryDataAccessor(string displayName)
        {
            return new CategoryDataAccessor(displayName);
        }
    }

    /// <summary>A filter of accessors: Filter returns true for an accessor to hide.</summary>
    public abstract class DataFilterBase : DependencyObject
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
            nameof(IsEnabled), typeof(bool), typeof(DataFilterBase), new PropertyMetadata(true));

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        public abstract bool Filter(IDataAccessor dataAccessor);

        /// <summary>Raised when a setting of this filter (or of a child filter) changed.</summary>
        public event EventHandler Changed;

        protected void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            OnChanged();
        }
    }

    /// <summary>A filter wrapping one child filter.</summary>
    public abstract class DataFilterSingleChildBase : DataFilterBase
    {
        protected DataFilterSingleChildBase(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        private DataFilterBase dataFilter;

        public DataFilterBase DataFilter
        {
            get => dataFilter;
            set
            {
                if (dataFilter != null) dataFilter.Changed -= OnChildChanged;
                dataFilter = value;
                if (dataFilter != null) dataFilter.Changed += OnChildChanged;
                OnChanged();
            }
        }

        private void OnChildChanged(object sender, EventArgs e) => OnChanged();

        public override bool Filter(IDataAccessor dataAccessor)
        {
            return IsEnabled && DataFilter != null && DataFilter.Filter(dataAccessor);
        }
    }

    /// <summary>How a string filter compares.</summary>
    public enum StringFilterOperation { Contains, NotContains, StartsWith, EndsWith, Equals, NotEquals }

    /// <summary>A filter matching a text value against a string taken from each accessor.</summary>
    public abstract class StringFilterBase : DataFilterBase
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(string), typeof(StringFilterBase), new PropertyMetadata(null));

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public StringFilterOperation Operation { get; set; }

        public StringComparison StringComparison { get; set; } = StringComparison.CurrentCulture;

        /// <summary>True when the text matches the filter value (an empty filter value matches all).</summary>
        protected bool IsMatch(string text)
        {
            var value = Value;
            if (string.IsNullOrEmpty(value)) return true;
            text = text ?? string.Empty;
            switch (Operation)
            {
                case StringFilterOperation.NotContains: return text.IndexOf(value, StringComparison) < 0;
                case StringFilterOperation.StartsWith: return text.StartsWith(value, StringComparison);
                case StringFilterOperation.EndsWith: return text.EndsWith(value, StringComparison);
                case StringFilterOperation.Equals: return string.Equals(text, value, StringComparison);
                case StringFilterOperation.NotEquals: return !string.Equals(text, value, StringComparison);
                default: return text.IndexOf(value, StringComparison) >= 0;
            }
        }
    }

    /// <summary>The cell of one column in a property grid row (used as validation adorner site).</summary>
    public class TreeListViewCell : System.Windows.Controls.ContentControl
    {
    }
}
