// Stand-in for Telerik UI for WPF, Telerik.Windows.Data: filter, sort and group descriptors, the queryable
// extensions that apply them, groups, aggregate functions and VirtualQueryableCollectionView (a collection
// view of VirtualItemCount rows loaded on demand), as part 025 uses and subclasses them. Not Telerik's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Telerik.Windows.Data
{
    /// <summary>How a value is compared with a filter value.</summary>
    public enum FilterOperator
    {
        IsLessThan, IsLessThanOrEqualTo, IsEqualTo, IsNotEqualTo, IsGreaterThanOrEqualTo, IsGreaterThan,
        StartsWith, EndsWith, Contains, DoesNotContain, IsContainedIn, IsNotContainedIn, IsNull, IsNotNull, IsEmpty, IsNotEmpty
    }

    /// <summary>How two filters combine.</summary>
    public enum FilterCompositionLogicalOperator { And, Or }

    /// <summary>A filter: tells whether an item passes.</summary>
    public interface IFilterDescriptor : INotifyPropertyChanged
    {
        Expression CreateFilterExpression(Expression instance);
    }

    /// <summary>Reads a member of an item: a property, a dynamic member or a PropertyDescriptor.</summary>
    public static class ItemMemberReader
    {
        public static object GetValue(object item, string member)
        {
            if (item == null || string.IsNullOrEmpty(member)) return item;
            object current = item;
            foreach (var name in member.Split('.'))
            {
                if (current == null) return null;
                current = GetSingle(current, name);
            }
            return current;
        }

        private static object GetSingle(object item, string name)
        {
            if (item is IDictionary<string, object> dictionary) return dictionary.TryGetValue(name, out var v) ? v : null;
            var property = TypeDescriptor.GetProperties(item).Find(name, true);
            if (property != null) return property.GetValue(item);
            if (item is IDynamicMetaObjectProvider)
            {
                var binder = Binder.GetMember(CSharpBinderFlags.None, name, typeof(ItemMemberReader), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
                var site = CallSite<Func<CallSite, object, object>>.Create(binder);
                try { return site.Target(site, item); }
                catch (RuntimeBinderException) { return null; }
            }
            return null;
        }
    }

    /// <summary>Base of the filter descriptors: change notification and the filter expression built on Matches.</summary>
    public abstract class FilterDescriptorBase : IFilterDescriptor
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The expression built here only calls Matches on this descriptor, held as a constant, so
        /// only an in-memory LINQ provider can run it. Telerik's descriptors build member-access
        /// and comparison expressions instead, which database providers such as Entity Framework
        /// can translate.
        /// </summary>
        public Expression CreateFilterExpression(Expression instance)
        {
            return Expression.Call(Expression.Constant(this), typeof(FilterDescriptorBase).GetMethod(nameof(Matches)), Expression.Convert(instance, typeof(object)));
        }

        /// <summary>True when the item passes this filter.</summary>
        public abstract bool Matches(object item);

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Compares one member of the items with a value.</summary>
    public class FilterDescriptor : FilterDescriptorBase
    {
        private string member;
        private FilterOperator op;
        private object value;
        private bool isCaseSensitive;

        public FilterDescriptor() { }

        public FilterDescriptor(string member, FilterOperator filterOperator, object filterValue)
        {
            this.member = member;
            op = filterOperator;
            value = filterValue;
        }

        public string Member { get => member; set { member = value; OnPropertyChanged(nameof(Member)); } }
        public FilterOperator Operator { get => op; set { op = value; OnPropertyChanged(nameof(Operator)); } }
        public object Value { get => value; set { this.value = value; OnPropertyChanged(nameof(Value)); } }
        public bool IsCaseSensitive { get => isCaseSensitive; set { isCaseSensitive = value; OnPropertyChanged(nameof(IsCaseSensitive)); } }

        /// <summary>True when the operator needs no value or a value is set.</summary>
        public bool IsActive => Operator == FilterOperator.IsNull || Operator == FilterOperator.IsNotNull
                                || Operator == FilterOperator.IsEmpty || Operator == FilterOperator.IsNotEmpty
                                || (Value != null && !(Value is string s && s.Length == 0));

        public override bool Matches(object item) => Compare(ItemMemberReader.GetValue(item, Member), Operator, Value, IsCaseSensitive);

        internal static bool Compare(object itemValue, FilterOperator op, object filterValue, bool caseSensitive)
        {
            var comparison = caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            var text = Convert.ToString(itemValue, CultureInfo.CurrentCulture) ?? string.Empty;
            var filterText = Convert.ToString(filterValue, CultureInfo.CurrentCulture) ?? string.Empty;
            switch (op)
            {
                case FilterOperator.IsNull: return itemValue == null;
                case FilterOperator.IsNotNull: return itemValue != null;
                case FilterOperator.IsEmpty: return text.Length == 0;
                case FilterOperator.IsNotEmpty: return text.Length > 0;
                case FilterOperator.StartsWith: return text.StartsWith(filterText, comparison);
                case FilterOperator.EndsWith: return text.EndsWith(filterText, comparison);
                case FilterOperator.Contains: return text.IndexOf(filterText, comparison) >= 0;
                case FilterOperator.DoesNotContain: return text.IndexOf(filterText, comparison) < 0;
                case FilterOperator.IsContainedIn: return filterText.IndexOf(text, comparison) >= 0;
                case FilterOperator.IsNotContainedIn: return filterText.IndexOf(text, comparison) < 0;
            }
            var order = CompareValues(itemValue, filterValue, comparison);
            switch (op)
            {
                case FilterOperator.IsEqualTo: return order == 0;
                case FilterOperator.IsNotEqualTo: return order != 0;
                case FilterOperator.IsLessThan: return order < 0;
                case FilterOperator.IsLessThanOrEqualTo: return order <= 0;
                case FilterOperator.IsGreaterThan: return order > 0;
                default: return order >= 0;
            }
        }

        internal static int CompareValues(object a, object b, StringComparison comparison = StringComparison.CurrentCulture)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is string || b is string)
            {
                if (double.TryParse(Convert.ToString(a, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out var x)
                    && double.TryParse(Convert.ToString(b, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out var y))
                    return x.CompareTo(y);
                return string.Compare(Convert.ToString(a, CultureInfo.CurrentCulture), Convert.ToString(b, CultureInfo.CurrentCulture), comparison);
            }
            if (a.GetType() != b.GetType())
            {
                try { b = Convert.ChangeType(b, a.GetType(), CultureInfo.CurrentCulture); }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException) { }
            }
            return a is IComparable comparable && a.GetType() == b.GetType() ? comparable.CompareTo(b) : (Equals(a, b) ? 0 : string.CompareOrdinal(a.ToString(), b.ToString()));
        }
    }

    /// <summary>Combines filters with And/Or.</summary>
    public class CompositeFilterDescriptor : FilterDescriptorBase
    {
        public CompositeFilterDescriptor()
        {
            FilterDescriptors = new FilterDescriptorCollection();
            FilterDescriptors.CollectionChanged += (s, e) => OnPropertyChanged(nameof(FilterDescriptors));
        }

        public FilterCompositionLogicalOperator LogicalOperator { get; set; }

        public FilterDescriptorCollection FilterDescriptors { get; }

        public override bool Matches(object item)
        {
            var filters = FilterDescriptors.OfType<FilterDescriptorBase>().ToList();
            if (filters.Count == 0) return true;
            return LogicalOperator == FilterCompositionLogicalOperator.And ? filters.All(f => f.Matches(item)) : filters.Any(f => f.Matches(item));
        }
    }

    /// <summary>Filters; notifications can be suspended while several are changed.</summary>
    public class FilterDescriptorCollection : ObservableCollection<IFilterDescriptor>
    {
        private int suspendLevel;
        private bool changedWhileSuspended;

        public void SuspendNotifications() => suspendLevel++;

        public void ResumeNotifications()
        {
            if (suspendLevel > 0 && --suspendLevel == 0 && changedWhileSuspended)
            {
                changedWhileSuspended = false;
                base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>Raised when an item's settings change (e.g. a filter value).</summary>
        public event EventHandler ItemChanged;

        /// <summary>Tells listeners that a filter in the collection changed.</summary>
        public void NotifyItemChanged()
        {
            if (suspendLevel > 0) { changedWhileSuspended = true; return; }
            // The event is raised with empty EventArgs, so handlers cannot tell which filter or
            // which property changed. Telerik's ItemChanged passes ItemChangedEventArgs that carry
            // the changed item.
            ItemChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void InsertItem(int index, IFilterDescriptor item)
        {
            base.InsertItem(index, item);
            item.PropertyChanged += OnItemPropertyChanged;
        }

        protected override void RemoveItem(int index)
        {
            this[index].PropertyChanged -= OnItemPropertyChanged;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this) item.PropertyChanged -= OnItemPropertyChanged;
            base.ClearItems();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (suspendLevel > 0) { changedWhileSuspended = true; return; }
            base.OnCollectionChanged(e);
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e) => NotifyItemChanged();
    }

    /// <summary>A sort key: a member of the items.</summary>
    public interface ISortDescriptor
    {
        ListSortDirection SortDirection { get; }
        object GetKey(object item);
    }

    /// <summary>Sorts by a member.</summary>
    public class SortDescriptor : ISortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
        public virtual object GetKey(object item) => ItemMemberReader.GetValue(item, Member);
    }

    public class SortDescriptorCollection : ObservableCollection<ISortDescriptor> { }

    /// <summary>Groups by a member; AggregateFunctions are computed for each group.</summary>
    public abstract class GroupDescriptorBase
    {
        protected GroupDescriptorBase() { AggregateFunctions = new AggregateFunctionCollection(); }
        public AggregateFunctionCollection AggregateFunctions { get; }
        public ListSortDirection? SortDirection { get; set; }
        public abstract object GetKey(object item);
    }

    public class GroupDescriptor : GroupDescriptorBase
    {
        public string Member { get; set; }
        public override object GetKey(object item) => ItemMemberReader.GetValue(item, Member);
    }

    public class GroupDescriptorCollection : ObservableCollection<GroupDescriptorBase> { }

    /// <summary>An aggregate computed over the items of a group.</summary>
    public abstract class AggregateFunction
    {
        public string FunctionName { get; set; }
        public abstract object Aggregate(IEnumerable items);
    }

    public class AggregateFunctionCollection : Collection<AggregateFunction> { }

    /// <summary>An aggregate computed by a static generic method (AggregateMethodName on ExtensionMethodsType) taking IEnumerable&lt;T&gt;.</summary>
    public abstract class EnumerableAggregateFunction : AggregateFunction
    {
        protected abstract string AggregateMethodName { get; }

        protected virtual Type ExtensionMethodsType => typeof(Enumerable);

        public override object Aggregate(IEnumerable items)
        {
            var list = items.Cast<object>().ToList();
            var elementType = list.Select(i => i?.GetType()).Distinct().Count() == 1 && list[0] != null ? list[0].GetType() : typeof(object);
            var method = ExtensionMethodsType.GetMethods().First(m => m.Name == AggregateMethodName && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
            var typedList = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            foreach (var item in list) typedList.Add(item);
            return method.MakeGenericMethod(elementType).Invoke(null, new object[] { typedList });
        }
    }

    /// <summary>A group of items with the same key.</summary>
    public interface IGroup
    {
        object Key { get; }
        IList Items { get; }
        bool HasSubgroups { get; }
        int ItemCount { get; }
    }

    /// <summary>A group made by the grid.</summary>
    public class Group : IGroup
    {
        public Group(object key, IList items, IDictionary<string, object> aggregates = null)
        {
            Key = key;
            Items = items;
            AggregateResults = aggregates ?? new Dictionary<string, object>();
        }

        public object Key { get; }
        public IList Items { get; }
        /// <summary>
        /// HasSubgroups is always false and Items never holds nested groups in this stub. In
        /// Telerik, grouping by several GroupDescriptors gives groups whose items are subgroups,
        /// and HasSubgroups is true for those groups.
        /// </summary>
        public bool HasSubgroups => false;
        public int ItemCount => Items.Count;
        public IDictionary<string, object> AggregateResults { get; }

        public override string ToString() => Convert.ToString(Key, CultureInfo.CurrentCulture);
    }

    /// <summary>Applies descriptors to queryables.</summary>
    public static class QueryableExtensions
    {
        /// <summary>Keeps the items that pass all filters.</summary>
        public static IQueryable Where(this IQueryable source, IEnumerable<IFilterDescriptor> filterDescriptors)
        {
            var parameter = Expression.Parameter(source.ElementType, "item");
            Expression body = null;
            foreach (var descriptor in filterDescriptors)
            {
                var expression = descriptor.CreateFilterExpression(parameter);
                body = body == null ? expression : Expression.AndAlso(body, expression);
            }
            if (body == null) return source;
            var lambda = Expression.Lambda(body, parameter);
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Where), new[] { source.ElementType }, source.Expression, Expression.Quote(lambda)));
        }

        /// <summary>Orders the items by the sort descriptors.</summary>
        public static IQueryable Sort(this IQueryable source, IEnumerable<ISortDescriptor> sortDescriptors)
        {
            var first = true;
            var expression = source.Expression;
            var parameter = Expression.Parameter(source.ElementType, "item");
            foreach (var descriptor in sortDescriptors)
            {
                var key = Expression.Call(Expression.Constant(descriptor), typeof(ISortDescriptor).GetMethod(nameof(ISortDescriptor.GetKey)), Expression.Convert(parameter, typeof(object)));
                var lambda = Expression.Lambda(key, parameter);
                var method = first
                    ? (descriptor.SortDirection == ListSortDirection.Ascending ? nameof(Queryable.OrderBy) : nameof(Queryable.OrderByDescending))
                    : (descriptor.SortDirection == ListSortDirection.Ascending ? nameof(Queryable.ThenBy) : nameof(Queryable.ThenByDescending));
                // Each sort key comes from a call to the descriptor's GetKey, held as a constant,
                // and ordering goes through the comparer overload with ValueComparer. That only
                // works with LINQ to Objects. Telerik's Sort builds member-access key expressions
                // without a custom comparer, so a query provider can translate them.
                expression = Expression.Call(typeof(Queryable), method, new[] { source.ElementType, typeof(object) }, expression, Expression.Quote(lambda),
                    Expression.Constant(ValueComparer.Instance, typeof(IComparer<object>)));
                first = false;
            }
            return first ? source : source.Provider.CreateQuery(expression);
        }

        /// <summary>The number of items.</summary>
        public static int Count(this IQueryable source)
            => (int)source.Provider.Execute(Expression.Call(typeof(Queryable), nameof(Queryable.Count), new[] { source.ElementType }, source.Expression));

        /// <summary>Skips count items.</summary>
        public static IQueryable Skip(this IQueryable source, int count)
            => source.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Skip), new[] { source.ElementType }, source.Expression, Expression.Constant(count)));

        /// <summary>Takes count items.</summary>
        public static IQueryable Take(this IQueryable source, int count)
            => source.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Take), new[] { source.ElementType }, source.Expression, Expression.Constant(count)));

        /// <summary>The items of a queryable as a list.</summary>
        public static IList ToIList(this IQueryable source)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(source.ElementType));
            foreach (var item in source) list.Add(item);
            return list;
        }

        private sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();
            public int Compare(object x, object y) => FilterDescriptor.CompareValues(x, y);
        }
    }

    /// <summary>Event data of VirtualQueryableCollectionView.ItemsLoaded: the rows loaded from StartIndex.</summary>
    public class VirtualQueryableCollectionViewItemsLoadedEventArgs : EventArgs
    {
        public VirtualQueryableCollectionViewItemsLoadedEventArgs(int startIndex, IEnumerable items)
        {
            StartIndex = startIndex;
            Items = items;
        }

        public int StartIndex { get; }
        public IEnumerable Items { get; }
    }

    /// <summary>Event data of VirtualQueryableCollectionView.ItemsLoading: rows StartIndex..StartIndex+ItemCount are wanted.</summary>
    public class VirtualQueryableCollectionViewItemsLoadingEventArgs : EventArgs
    {
        public VirtualQueryableCollectionViewItemsLoadingEventArgs(int startIndex, int itemCount)
        {
            StartIndex = startIndex;
            ItemCount = itemCount;
        }

        public int StartIndex { get; }
        public int ItemCount { get; }
        public bool Cancel { get; set; }
    }
}
