// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls RadTreeView/RadTreeViewItem and
// Telerik.Windows.Controls.TreeView): a tree with extended selection (SelectedItems), in-place editing
// (ItemEditTemplate, PreviewEditStarted/PreviewEdited), paths (TextSearch.TextPath segments joined by
// PathSeparator) and drag and drop of items (TreeViewDragDropOptions), as part 025 uses it. Not Telerik's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.Data;
using Telerik.Windows.DragDrop;

namespace Telerik.Windows.Controls.TreeView
{
    /// <summary>Where dragged items go relative to the target item.</summary>
    public enum DropPosition { Before, Inside, After }

    /// <summary>What a drop does.</summary>
    public enum DropAction { Move, Copy, Delete, None }

    /// <summary>The visual shown while dragging tree items.</summary>
    public class TreeViewDragVisual : ContentControl
    {
        public static readonly DependencyProperty IsDropPossibleProperty = DependencyProperty.Register(
            nameof(IsDropPossible), typeof(bool), typeof(TreeViewDragVisual), new PropertyMetadata(true));

        public bool IsDropPossible { get => (bool)GetValue(IsDropPossibleProperty); set => SetValue(IsDropPossibleProperty, value); }
    }

    /// <summary>The payload of a tree drag: what is dragged, where it would go and what the drop does.</summary>
    public class TreeViewDragDropOptions
    {
        public const string Key = "TreeViewDragDropOptions";

        public IEnumerable<object> DraggedItems { get; set; }
        public object DragVisual { get; set; }
        public DropAction DropAction { get; set; } = DropAction.Move;
        public DropPosition DropPosition { get; set; }
        public RadTreeViewItem DropTargetItem { get; set; }
        public RadTreeView DragSourceTree { get; set; }
    }

    /// <summary>Edit data: OldValue/NewValue are the item; Handled cancels.</summary>
    public class RadTreeViewItemEditedEventArgs : RadRoutedEventArgs
    {
        public RadTreeViewItemEditedEventArgs(RoutedEvent routedEvent, object source, object oldValue, object newValue) : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }
        public object NewValue { get; }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>The tree view.</summary>
    public class RadTreeView : System.Windows.Controls.TreeView
    {
        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
            nameof(IsEditable), typeof(bool), typeof(RadTreeView), new PropertyMetadata(false));
        public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(
            nameof(SelectionMode), typeof(SelectionMode), typeof(RadTreeView), new PropertyMetadata(SelectionMode.Single));
        public static readonly DependencyProperty ItemEditTemplateProperty = DependencyProperty.Register(
            nameof(ItemEditTemplate), typeof(DataTemplate), typeof(RadTreeView), new PropertyMetadata(null));
        public static readonly DependencyProperty PathSeparatorProperty = DependencyProperty.Register(
            nameof(PathSeparator), typeof(string), typeof(RadTreeView), new PropertyMetadata("\\"));
        /// <summary>
        /// Drag and drop is on by default in this stub, unlike Telerik's RadTreeView, where
        /// IsDragDropEnabled is false until it is set.
        /// </summary>
        public static readonly DependencyProperty IsDragDropEnabledProperty = DependencyProperty.Register(
            nameof(IsDragDropEnabled), typeof(bool), typeof(RadTreeView), new PropertyMetadata(true));

        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectionChanged", RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadTreeView));
        public static readonly RoutedEvent ItemDoubleClickEvent = EventManager.RegisterRoutedEvent(
            "ItemDoubleClick", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeView));
        public static readonly RoutedEvent PreviewEditStartedEvent = EventManager.RegisterRoutedEvent(
            "PreviewEditStarted", RoutingStrategy.Bubble, typeof(EventHandler<RadTreeViewItemEditedEventArgs>), typeof(RadTreeView));
        public static readonly RoutedEvent PreviewEditedEvent = EventManager.RegisterRoutedEvent(
            "PreviewEdited", RoutingStrategy.Bubble, typeof(EventHandler<RadTreeViewItemEditedEventArgs>), typeof(RadTreeView));
        public static readonly RoutedEvent EditedEvent = EventManager.RegisterRoutedEvent(
            "Edited", RoutingStrategy.Bubble, typeof(EventHandler<RadTreeViewItemEditedEventArgs>), typeof(RadTreeView));

        public RadTreeView()
        {
            SelectedItems = new ObservableCollection<object>();
            SelectedItems.CollectionChanged += (s, e) => RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent,
                (IList)e.OldItems ?? new List<object>(), (IList)e.NewItems ?? new List<object>()));
            SelectedItemChanged += OnSelectedItemChanged;
            DragDropManager.AddDragInitializeHandler(this, OnDragInitialize, true);
            DragDropManager.AddDragOverHandler(this, OnDragOver, true);
            DragDropManager.AddDropHandler(this, OnDrop, true);
        }

        public event SelectionChangedEventHandler SelectionChanged { add => AddHandler(SelectionChangedEvent, value); remove => RemoveHandler(SelectionChangedEvent, value); }
        public event EventHandler<RadRoutedEventArgs> ItemDoubleClick { add => AddHandler(ItemDoubleClickEvent, value); remove => RemoveHandler(ItemDoubleClickEvent, value); }
        public event EventHandler<RadTreeViewItemEditedEventArgs> PreviewEditStarted { add => AddHandler(PreviewEditStartedEvent, value); remove => RemoveHandler(PreviewEditStartedEvent, value); }
        public event EventHandler<RadTreeViewItemEditedEventArgs> PreviewEdited { add => AddHandler(PreviewEditedEvent, value); remove => RemoveHandler(PreviewEditedEvent, value); }
        public event EventHandler<RadTreeViewItemEditedEventArgs> Edited { add => AddHandler(EditedEvent, value); remove => RemoveHandler(EditedEvent, value); }

        public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }
        public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        public DataTemplate ItemEditTemplate { get => (DataTemplate)GetValue(ItemEditTemplateProperty); set => SetValue(ItemEditTemplateProperty, value); }
        public string PathSeparator { get => (string)GetValue(PathSeparatorProperty); set => SetValue(PathSeparatorProperty, value); }
        public bool IsDragDropEnabled { get => (bool)GetValue(IsDragDropEnabledProperty); set => SetValue(IsDragDropEnabledProperty, value); }

        /// <summary>The selected items (several with Ctrl-click when SelectionMode is not Single).</summary>
        public ObservableCollection<object> SelectedItems { get; }

        /// <summary>Expands the items along a path so its last item is realized and scrolled into view.</summary>
        public void BringPathIntoView(string path)
        {
            GetItemByPath(path, expand: true)?.BringIntoView();
        }

        /// <summary>The realized item at a path, or null.</summary>
        public RadTreeViewItem GetItemByPath(string path) => GetItemByPath(path, expand: false);

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

        internal string TextOf(object item)
        {
            var textPath = Telerik.Windows.Controls.TextSearch.GetTextPath(this);
            var value = string.IsNullOrEmpty(textPath) ? item : ItemMemberReader.GetValue(item, textPath);
            return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);
        }

        private RadTreeViewItem GetItemByPath(string path, bool expand)
        {
            if (string.IsNullOrEmpty(path)) return null;
            ItemsControl parent = this;
            RadTreeViewItem found = null;
            foreach (var segment in path.Split(new[] { PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = parent.Items.Cast<object>().FirstOrDefault(i => TextOf(i) == segment);
                if (item == null) return null;
                parent.UpdateLayout();
                found = parent.ItemContainerGenerator.ContainerFromItem(item) as RadTreeViewItem;
                if (found == null) return null;
                if (expand) found.IsExpanded = true;
                parent = found;
            }
            return found;
        }

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var item = e.NewValue;
            if (item == null) return;
            var extend = SelectionMode != SelectionMode.Single && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            if (!extend)
            {
                foreach (var old in SelectedItems.Where(i => i != item).ToList()) SelectedItems.Remove(old);
            }
            if (!SelectedItems.Contains(item)) SelectedItems.Add(item);
        }

        private void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            if (!IsDragDropEnabled || !(e.OriginalSource is DependencyObject source) || source.ParentOfType<RadTreeViewItem>() == null && !(source is RadTreeViewItem)) return;
            var options = new TreeViewDragDropOptions { DraggedItems = SelectedItems.ToList(), DragSourceTree = this, DragVisual = new TreeViewDragVisual() };
            var data = DragDropPayloadManager.GeneratePayload(null);
            data.SetData(TreeViewDragDropOptions.Key, options);
            e.Data = data;
            e.DragVisual = options.DragVisual;
            e.AllowedEffects = DragDropEffects.Move;
        }

        private void OnDragOver(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            if (!(DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions options)) return;
            var target = (e.OriginalSource as DependencyObject)?.ParentOfType<RadTreeViewItem>() ?? e.OriginalSource as RadTreeViewItem;
            options.DropAction = DropAction.Move;
            if (options.DragVisual is TreeViewDragVisual visual) visual.IsDropPossible = true;
            options.DropTargetItem = target;
            if (target != null)
            {
                var y = e.GetPosition(target).Y;
                var height = Math.Max(1, target.ActualHeight > 0 && target.IsExpanded && target.HasItems ? 20 : target.ActualHeight);
                options.DropPosition = y < height / 4 ? DropPosition.Before : y > height * 3 / 4 ? DropPosition.After : DropPosition.Inside;
                if (options.DraggedItems.Contains(target.Item)) options.DropAction = DropAction.None;
            }
            e.Effects = target == null ? DragDropEffects.None : DragDropEffects.Move;
        }

        private void OnDrop(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            if (!(DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions options)) return;
            var target = options.DropTargetItem;
            if (target == null || options.DropAction != DropAction.Move) return;
            var targetItems = options.DropPosition == DropPosition.Inside ? target.ItemsSource as IList : (ItemsControlFromItemContainer(target)?.ItemsSource as IList);
            if (targetItems == null) return;
            foreach (var item in options.DraggedItems.ToList())
            {
                var sourceItems = FindOwnerList(this, item);
                if (sourceItems == null || sourceItems.IsFixedSize || targetItems.IsFixedSize) continue;
                sourceItems.Remove(item);
                var index = options.DropPosition == DropPosition.Inside ? targetItems.Count
                    : targetItems.IndexOf(target.Item) + (options.DropPosition == DropPosition.After ? 1 : 0);
                targetItems.Insert(Math.Max(0, Math.Min(index, targetItems.Count)), item);
            }
        }

        private static IList FindOwnerList(ItemsControl parent, object item)
        {
            if (parent.Items.Contains(item)) return parent.ItemsSource as IList;
            foreach (var child in parent.Items)
                if (parent.ItemContainerGenerator.ContainerFromItem(child) is ItemsControl container)
                {
                    var owner = FindOwnerList(container, item);
                    if (owner != null) return owner;
                }
            return null;
        }
    }

    /// <summary>An item of a RadTreeView: Item is its data item; BeginEdit/CommitEdit edit it in place.</summary>
    public class RadTreeViewItem : TreeViewItem
    {
        private object savedHeaderTemplate;

        public RadTreeViewItem()
        {
            MouseDoubleClick += (s, e) =>
            {
                if (e.OriginalSource is DependencyObject source && source.ParentOfType<RadTreeViewItem>() != this && !(ReferenceEquals(source, this))) return;
                RaiseEvent(new RadRoutedEventArgs(RadTreeView.ItemDoubleClickEvent, this));
                e.Handled = true;
            };
        }

        /// <summary>The data item shown by this tree item.</summary>
        public object Item => ParentTreeView?.ItemContainerGenerator.ItemFromContainer(this) is object item && item != DependencyProperty.UnsetValue
            ? item : (ItemsControlFromItemContainer(this)?.ItemContainerGenerator.ItemFromContainer(this) ?? DataContext);

        public bool IsInEditMode { get; private set; }

        public RadTreeView ParentTreeView => this.ParentOfType<RadTreeView>();

        /// <summary>Shows the tree's ItemEditTemplate (PreviewEditStarted may cancel).</summary>
        public bool BeginEdit()
        {
            var tree = ParentTreeView;
            if (IsInEditMode || tree == null || !tree.IsEditable || tree.ItemEditTemplate == null) return false;
            var starting = new RadTreeViewItemEditedEventArgs(RadTreeView.PreviewEditStartedEvent, this, Item, Item);
            RaiseEvent(starting);
            if (starting.Handled) return false;
            savedHeaderTemplate = ReadLocalValue(HeaderTemplateProperty);
            HeaderTemplate = tree.ItemEditTemplate;
            IsInEditMode = true;
            return true;
        }

        /// <summary>Ends editing (PreviewEdited may refuse the value; the template goes back either way).</summary>
        public bool CommitEdit()
        {
            if (!IsInEditMode) return false;
            var edited = new RadTreeViewItemEditedEventArgs(RadTreeView.PreviewEditedEvent, this, Item, Item);
            RaiseEvent(edited);
            EndEdit();
            if (!edited.Handled) RaiseEvent(new RadTreeViewItemEditedEventArgs(RadTreeView.EditedEvent, this, Item, Item));
            return !edited.Handled;
        }

        public void CancelEdit() => EndEdit();

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (IsInEditMode && e.Key == Key.Enter) { CommitEdit(); e.Handled = true; return; }
            if (IsInEditMode && e.Key == Key.Escape) { CancelEdit(); e.Handled = true; return; }
            if (!IsInEditMode && e.Key == Key.F2 && IsSelected) { e.Handled = BeginEdit(); if (e.Handled) return; }
            base.OnKeyDown(e);
        }

        private void EndEdit()
        {
            IsInEditMode = false;
            if (savedHeaderTemplate == DependencyProperty.UnsetValue || savedHeaderTemplate == null) ClearValue(HeaderTemplateProperty);
            else HeaderTemplate = (DataTemplate)savedHeaderTemplate;
            Focus();
        }
    }
}
