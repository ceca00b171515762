// Stand-in for Telerik UI for WPF, Telerik.Windows.Data.VirtualQueryableCollectionView: a list of
// VirtualItemCount rows of which only the loaded ones are held. Reading a row not loaded yet raises
// ItemsLoading for LoadSize rows from there; LoadItems stores rows and raises ItemsLoaded. Part 025
// subclasses it (and reaches the private loadedIndexes/LoadItems members by reflection). Not Telerik's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Telerik.Windows.Data
{
    public class VirtualQueryableCollectionView : IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly List<object> items = new List<object>();
        private readonly List<int> loadedIndexes = new List<int>();
        private object currentAddItem;
        private object currentEditItem;

        /// <summary>
        /// The stub never reads Source: rows come only through Load, and a filter or sort change
        /// only forgets the loaded rows, whereas Telerik's view pages rows out of the given query
        /// itself with its filter, sort and group descriptors applied.
        /// </summary>
        public VirtualQueryableCollectionView(IQueryable source, Type itemType)
        {
            Source = source;
            ItemType = itemType;
            FilterDescriptors = new FilterDescriptorCollection();
            FilterDescriptors.CollectionChanged += (s, e) => OnFilterDescriptorsChanged();
            FilterDescriptors.ItemChanged += (s, e) => OnFilterDescriptorsChanged();
            SortDescriptors = new SortDescriptorCollection();
            SortDescriptors.CollectionChanged += (s, e) => Refresh();
            GroupDescriptors = new GroupDescriptorCollection();
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised when rows not loaded yet are needed.</summary>
        public event EventHandler<VirtualQueryableCollectionViewItemsLoadingEventArgs> ItemsLoading;

        /// <summary>Raised after LoadItems stored rows.</summary>
        public event EventHandler<VirtualQueryableCollectionViewItemsLoadedEventArgs> ItemsLoaded;

        public IQueryable Source { get; }

        public Type ItemType { get; }

        /// <summary>The rows by index; null where not loaded.</summary>
        public IEnumerable SourceCollection => items;

        public FilterDescriptorCollection FilterDescriptors { get; }

        public SortDescriptorCollection SortDescriptors { get; }

        public GroupDescriptorCollection GroupDescriptors { get; }

        /// <summary>How many rows one ItemsLoading asks for.</summary>
        public int LoadSize { get; set; } = 50;

        /// <summary>
        /// PageSize and PageIndex are only stored here, and nothing in the stub pages the rows by
        /// them, unlike Telerik's paged view.
        /// </summary>
        public int PageSize { get; set; }

        public int PageIndex { get; set; }

        public bool IsPaged => PageSize > 0;

        /// <summary>True while a load asked for by ItemsLoading is running.</summary>
        public bool IsRequestingItems { get; protected set; }

        /// <summary>The number of rows, loaded or not.</summary>
        public int VirtualItemCount
        {
            get => items.Count;
            set
            {
                if (value < 0) value = 0;
                if (value == items.Count) return;
                if (value < items.Count)
                {
                    items.RemoveRange(value, items.Count - value);
                    loadedIndexes.RemoveAll(i => i >= value);
                }
                else
                {
                    items.AddRange(Enumerable.Repeat<object>(null, value - items.Count));
                }
                OnPropertyChanged(nameof(VirtualItemCount));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public virtual int ItemCount => InternalCount;

        protected virtual int InternalCount => items.Count;

        public virtual object CurrentAddItem => currentAddItem;

        public virtual object CurrentEditItem => currentEditItem;

        public virtual bool CanCancelEdit => currentEditItem is IEditableObject;

        public virtual bool CanAddNew => ItemType != null && ItemType.GetConstructor(Type.EmptyTypes) != null;

        public virtual bool CanAddNewItem => true;

        public virtual bool CanRemove => true;

        public bool IsAddingNew => currentAddItem != null;

        public bool IsEditingItem => currentEditItem != null;

        /// <summary>The row at an index; a row not loaded yet is asked for through ItemsLoading and read as null.</summary>
        public virtual object GetItemAt(int index)
        {
            if (index < 0 || index >= items.Count) return null;
            var item = items[index];
            if (item == null && !loadedIndexes.Contains(index))
            {
                var count = Math.Min(LoadSize, items.Count - index);
                IsRequestingItems = true;
                ItemsLoading?.Invoke(this, new VirtualQueryableCollectionViewItemsLoadingEventArgs(index, count));
                item = items[index];
            }
            return item;
        }

        /// <summary>Stores loaded rows from startIndex on, raising one Replace per row, then ItemsLoaded.</summary>
        private void LoadItems(int startIndex, IEnumerable loaded)
        {
            var index = startIndex;
            var list = new List<object>();
            foreach (var item in loaded)
            {
                if (index >= items.Count) break;
                var old = items[index];
                items[index] = item;
                if (!loadedIndexes.Contains(index)) loadedIndexes.Add(index);
                list.Add(item);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, index));
                index++;
            }
            IsRequestingItems = false;
            ItemsLoaded?.Invoke(this, new VirtualQueryableCollectionViewItemsLoadedEventArgs(index, list));
        }

        /// <summary>Public form of LoadItems.</summary>
        public void Load(int startIndex, IEnumerable loaded) => LoadItems(startIndex, loaded);

        /// <summary>Forgets the loaded rows so they are asked for again.</summary>
        public void ResetItems(int startIndex, int count)
        {
            // The stub ignores startIndex and count and forgets every loaded row, whereas
            // Telerik's ResetItems with a range resets only the rows in that range.
            ForgetLoaded();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Refresh()
        {
            ForgetLoaded();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Clear() => Refresh();

        public virtual object AddNew()
        {
            var item = Activator.CreateInstance(ItemType);
            return AddNewItem(item);
        }

        public virtual object AddNewItem(object newItem)
        {
            currentAddItem = newItem;
            items.Add(newItem);
            loadedIndexes.Add(items.Count - 1);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem, items.Count - 1));
            return newItem;
        }

        public virtual void CommitNew() => currentAddItem = null;

        public virtual void CancelNew()
        {
            if (currentAddItem == null) return;
            var item = currentAddItem;
            currentAddItem = null;
            Remove(item);
        }

        public virtual void EditItem(object item)
        {
            currentEditItem = item;
            (item as IEditableObject)?.BeginEdit();
        }

        public virtual void CommitEdit()
        {
            (currentEditItem as IEditableObject)?.EndEdit();
            currentEditItem = null;
        }

        public virtual void CancelEdit()
        {
            (currentEditItem as IEditableObject)?.CancelEdit();
            currentEditItem = null;
        }

        public virtual void Remove(object item)
        {
            var index = items.IndexOf(item);
            if (index < 0) return;
            items.RemoveAt(index);
            loadedIndexes.Remove(index);
            for (var i = 0; i < loadedIndexes.Count; i++) if (loadedIndexes[i] > index) loadedIndexes[i]--;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
            OnPropertyChanged("Count");
        }

        protected virtual void OnFilterDescriptorsChanged() => Refresh();

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private void ForgetLoaded()
        {
            for (var i = 0; i < items.Count; i++) items[i] = null;
            loadedIndexes.Clear();
        }

        // IList over the rows, reading through GetItemAt
        public IEnumerator GetEnumerator() => items.Where(i => i != null).GetEnumerator();
        int ICollection.Count => ItemCount;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => items;
        void ICollection.CopyTo(Array array, int index) { for (var i = 0; i < ItemCount; i++) array.SetValue(GetItemAt(i), index + i); }
        bool IList.IsFixedSize => false;
        bool IList.IsReadOnly => false;
        object IList.this[int index] { get => GetItemAt(index); set => throw new NotSupportedException(); }
        int IList.Add(object value) { AddNewItem(value); CommitNew(); return items.Count - 1; }
        bool IList.Contains(object value) => value != null && items.Contains(value);
        int IList.IndexOf(object value) => value == null ? -1 : items.IndexOf(value);
        void IList.Insert(int index, object value) => throw new NotSupportedException();
        void IList.Remove(object value) => Remove(value);
        void IList.RemoveAt(int index) => Remove(items[index]);
        void IList.Clear() => VirtualItemCount = 0;
    }
}
