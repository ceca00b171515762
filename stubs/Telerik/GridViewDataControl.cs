// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls.GridView): GridViewDataControl with RadGridView and
// RadTreeListView, its rows, cells, header and scroll viewer, as part 025 uses and subclasses them. A working
// grid: a header row (click sorts, gripper resizes), virtualized rows of cells, row or cell selection, current
// cell, in-place editing (F2, typing, double-click), keyboard commands, copy/paste/delete, sort and filter
// descriptors (handed to a VirtualQueryableCollectionView source, applied to the view of other sources).
// Not Telerik's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>The scroll viewer of a grid's rows.</summary>
    public class GridViewScrollViewer : ScrollViewer
    {
    }

    /// <summary>Hosts a cell's editing element.</summary>
    public class GridViewEditorPresenter : ContentControl
    {
    }

    /// <summary>Base of the cells: the column they belong to.</summary>
    public abstract class GridViewCellBase : ContentControl
    {
        private static readonly ControlTemplate CellTemplate = CreateTemplate();

        static GridViewCellBase()
        {
            TemplateProperty.OverrideMetadata(typeof(GridViewCellBase), new FrameworkPropertyMetadata(CellTemplate));
        }

        public GridViewColumn Column { get; internal set; }

        private static ControlTemplate CreateTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { RelativeSource = RelativeSource.TemplatedParent });
            border.SetValue(Border.BorderBrushProperty, Brushes.LightGray);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 1));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter), "PART_ContentPresenter");
            presenter.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            var template = new ControlTemplate(typeof(GridViewCellBase)) { VisualTree = border };
            template.Seal();
            return template;
        }
    }

    /// <summary>A data cell of a row.</summary>
    public class GridViewCell : GridViewCellBase
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(GridViewCell), new PropertyMetadata(false, (d, e) => ((GridViewCell)d).UpdateBackground()));

        private FrameworkElement editor;
        private object valueBeforeEdit;

        public GridViewCell()
        {
            Focusable = true;
        }

        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

        public bool IsInEditMode => editor != null;

        public bool IsCurrent => ParentRow?.GridViewDataControl?.CurrentCell == this;

        public GridViewRow ParentRow { get; internal set; }

        /// <summary>The cell's column as a bound column.</summary>
        public GridViewBoundColumnBase DataColumn => Column as GridViewBoundColumnBase;

        public bool ParentRowValid => ParentRow != null && ParentRow.Item != null;

        /// <summary>The item of the row.</summary>
        public object DataContextItem => ParentRow?.Item;

        internal FrameworkElement Editor => editor;

        internal object ValueBeforeEdit => valueBeforeEdit;

        internal void ShowValue()
        {
            editor = null;
            Content = Column?.CreateCellElement(this, ParentRow?.Item);
        }

        internal bool StartEdit(RoutedEventArgs editingEventArgs)
        {
            var element = Column?.CreateCellEditElement(this, ParentRow?.Item);
            if (element == null) return false;
            editor = element;
            Content = new GridViewEditorPresenter { Content = element };
            element.Loaded += (s, e) => Column.PrepareCellForEditInternal(element, editingEventArgs);
            valueBeforeEdit = (Column as GridViewBoundColumnBase)?.GetValueForItem(ParentRow?.Item);
            return true;
        }

        internal void UpdateBackground()
        {
            Background = IsSelected ? SystemColors.HighlightBrush.Clone() : Brushes.Transparent;
            if (IsSelected) Background.Opacity = 0.35;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var grid = ParentRow?.GridViewDataControl;
            if (grid == null || IsInEditMode) return;
            grid.OnCellClicked(this, e);
            if (e.ClickCount == 2) grid.BeginEdit(e);
            Focus();
        }
    }

    /// <summary>A column header: click sorts, the grippers resize.</summary>
    public class GridViewHeaderCell : GridViewCellBase
    {
        private static readonly ControlTemplate GripperTemplate = CreateGripperTemplate();
        private readonly TextBlock sortGlyph = new TextBlock { Margin = new Thickness(4, 0, 0, 0) };

        internal GridViewHeaderCell(GridViewColumn column, GridViewDataControl grid)
        {
            Column = column;
            Grid = grid;
            var panel = new DockPanel { LastChildFill = true };
            var left = new Thumb { Name = "PART_LeftHeaderGripper", Width = 3, Template = GripperTemplate, Cursor = Cursors.SizeWE };
            var right = new Thumb { Name = "PART_RightHeaderGripper", Width = 3, Template = GripperTemplate, Cursor = Cursors.SizeWE };
            DockPanel.SetDock(left, Dock.Left);
            DockPanel.SetDock(right, Dock.Right);
            DockPanel.SetDock(sortGlyph, Dock.Right);
            right.DragDelta += (s, e) => grid.ResizeColumn(column, column.ActualWidth + e.HorizontalChange);
            panel.Children.Add(left);
            panel.Children.Add(right);
            panel.Children.Add(sortGlyph);
            panel.Children.Add(new TextBlock { Text = Convert.ToString(column.Header, CultureInfo.CurrentCulture), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2) });
            Content = panel;
            Width = column.ActualWidth;
            Background = SystemColors.ControlBrush;
        }

        internal GridViewDataControl Grid { get; }

        internal void ShowSort(ListSortDirection? direction)
            => sortGlyph.Text = direction == null ? string.Empty : direction == ListSortDirection.Ascending ? "\u25B2" : "\u25BC";

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (e.OriginalSource is DependencyObject source && FindThumb(source) == null) Grid.SortByColumn(Column, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        }

        private static Thumb FindThumb(DependencyObject element)
        {
            while (element != null && !(element is Thumb) && !(element is GridViewHeaderCell)) element = VisualTreeHelper.GetParent(element);
            return element as Thumb;
        }

        private static ControlTemplate CreateGripperTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.BorderBrushProperty, Brushes.Gray);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0));
            var template = new ControlTemplate(typeof(Thumb)) { VisualTree = border };
            template.Seal();
            return template;
        }
    }

    /// <summary>Base of the rows.</summary>
    public abstract class GridViewRowItem : ContentControl
    {
        protected GridViewRowItem()
        {
            Panel = new StackPanel { Orientation = Orientation.Horizontal };
            Content = Panel;
        }

        internal StackPanel Panel { get; }

        /// <summary>The item shown by the row.</summary>
        public object Item { get; internal set; }

        public GridViewDataControl GridViewDataControl { get; internal set; }
    }

    /// <summary>The header row.</summary>
    public class GridViewHeaderRow : GridViewRowItem
    {
    }

    /// <summary>The footer row.</summary>
    public class GridViewFooterRow : GridViewRowItem
    {
    }

    /// <summary>The row used to add a new item.</summary>
    public class GridViewNewRow : GridViewRowItem
    {
    }

    /// <summary>A data row: one cell per visible column.</summary>
    public class GridViewRow : GridViewRowItem
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(GridViewRow), new PropertyMetadata(false, (d, e) => ((GridViewRow)d).UpdateBackground()));

        public GridViewRow()
        {
            Cells = new List<GridViewCellBase>();
        }

        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

        public IList<GridViewCellBase> Cells { get; private set; }

        internal void Build()
        {
            Panel.Children.Clear();
            var cells = new List<GridViewCellBase>();
            foreach (var column in GridViewDataControl.VisibleColumns)
            {
                var cell = new GridViewCell { Column = column, ParentRow = this, Width = column.ActualWidth, Height = GridViewDataControl.RowHeight };
                cell.ShowValue();
                cell.IsSelected = GridViewDataControl.SelectedCells.Contains(new GridViewCellInfo(Item, column, GridViewDataControl));
                cell.UpdateBackground();
                cells.Add(cell);
                Panel.Children.Add(cell);
            }
            Cells = cells;
            UpdateBackground();
        }

        internal void UpdateBackground()
        {
            Background = IsSelected ? SystemColors.HighlightBrush.Clone() : Brushes.Transparent;
            if (IsSelected) Background.Opacity = 0.35;
        }
    }
}

namespace Telerik.Windows.Controls.TreeListView
{
    /// <summary>A row of a RadTreeListView.</summary>
    public class TreeListViewRow : GridViewRow
    {
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>The grid behind RadGridView and RadTreeListView.</summary>
    public abstract class GridViewDataControl : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(GridViewDataControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));
        public static readonly DependencyProperty CurrentItemProperty = DependencyProperty.Register(
            nameof(CurrentItem), typeof(object), typeof(GridViewDataControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty SelectionUnitProperty = DependencyProperty.Register(
            nameof(SelectionUnit), typeof(GridViewSelectionUnit), typeof(GridViewDataControl), new PropertyMetadata(GridViewSelectionUnit.FullRow));
        /// <summary>
        /// The default here is Extended, so Ctrl-click and Shift-click select several rows out of
        /// the box. Telerik's RadGridView defaults to Single selection.
        /// </summary>
        public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(
            nameof(SelectionMode), typeof(SelectionMode), typeof(GridViewDataControl), new PropertyMetadata(SelectionMode.Extended));
        public static readonly DependencyProperty RowHeightProperty = DependencyProperty.Register(
            nameof(RowHeight), typeof(double), typeof(GridViewDataControl), new PropertyMetadata(24d, (d, e) => ((GridViewDataControl)d).RefreshRows()));
        /// <summary>
        /// ColumnWidth is read nowhere in this stub: header and cell widths always come from each
        /// column's own ActualWidth. In Telerik it is the width given to columns that set none of
        /// their own.
        /// </summary>
        public static readonly DependencyProperty ColumnWidthProperty = DependencyProperty.Register(
            nameof(ColumnWidth), typeof(GridViewLength), typeof(GridViewDataControl), new PropertyMetadata(GridViewLength.Auto));
        public static readonly DependencyProperty RowStyleProperty = DependencyProperty.Register(
            nameof(RowStyle), typeof(Style), typeof(GridViewDataControl), new PropertyMetadata(null, (d, e) => ((GridViewDataControl)d).RefreshRows()));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            nameof(IsReadOnly), typeof(bool), typeof(GridViewDataControl), new PropertyMetadata(false));
        /// <summary>
        /// ClipboardPasteMode is read nowhere in this stub. Paste always lays the clipboard table
        /// from the current cell rightward and downward over the visible, writable bound columns,
        /// clipped at the last row and column. Telerik's grid changes how it pastes according to
        /// the flags of this mode.
        /// </summary>
        public static readonly DependencyProperty ClipboardPasteModeProperty = DependencyProperty.Register(
            nameof(ClipboardPasteMode), typeof(GridViewClipboardPasteMode), typeof(GridViewDataControl), new PropertyMetadata(GridViewClipboardPasteMode.Default));

        public static readonly RoutedEvent CopyingEvent = EventManager.RegisterRoutedEvent(
            "Copying", RoutingStrategy.Bubble, typeof(EventHandler<GridViewClipboardEventArgs>), typeof(GridViewDataControl));
        public static readonly RoutedEvent PastingEvent = EventManager.RegisterRoutedEvent(
            "Pasting", RoutingStrategy.Bubble, typeof(EventHandler<GridViewClipboardEventArgs>), typeof(GridViewDataControl));
        private static readonly RoutedEvent GridEvent = EventManager.RegisterRoutedEvent(
            "GridNotification", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(GridViewDataControl));

        private readonly SortDescriptorCollection sortDescriptors = new SortDescriptorCollection();
        private readonly FilterDescriptorCollection filterDescriptors = new FilterDescriptorCollection();
        private readonly GroupDescriptorCollection groupDescriptors = new GroupDescriptorCollection();
        private GridViewCellInfo currentCellInfo;
        private GridViewHeaderRow headerRow;
        private ScrollViewer headerScrollViewer;
        private readonly HashSet<GridViewRow> realizedRows = new HashSet<GridViewRow>();
        private bool syncingSelection;
        private bool updatingColumns;
        private object selectionAnchor;

        static GridViewDataControl()
        {
            TemplateProperty.OverrideMetadata(typeof(GridViewDataControl), new FrameworkPropertyMetadata(CreateTemplate()));
            var panel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            panel.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(GridViewDataControl), new FrameworkPropertyMetadata(panel));
            FocusableProperty.OverrideMetadata(typeof(GridViewDataControl), new FrameworkPropertyMetadata(true));
        }

        protected GridViewDataControl()
        {
            Columns = new GridViewColumnCollection();
            Columns.CollectionChanged += OnColumnsChanged;
            SelectedItems = new ObservableCollection<object>();
            SelectedItems.CollectionChanged += OnSelectedItemsChanged;
            SelectedCells = new ObservableCollection<GridViewCellInfo>();
            SelectedCells.CollectionChanged += OnSelectedCellsChanged;
            sortDescriptors.CollectionChanged += (s, e) => ApplyViewDescriptors();
            filterDescriptors.CollectionChanged += (s, e) => ApplyViewDescriptors();
            filterDescriptors.ItemChanged += (s, e) => ApplyViewDescriptors();
            KeyboardCommandProvider = new DefaultKeyboardCommandProvider(this);
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (s, e) => Copy(), (s, e) => e.CanExecute = true));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (s, e) => Paste(), (s, e) => e.CanExecute = !IsReadOnly));
            VirtualizingStackPanel.SetIsVirtualizing(this, true);
            VirtualizingStackPanel.SetVirtualizationMode(this, VirtualizationMode.Standard);
            ScrollViewer.SetCanContentScroll(this, true);
        }

        public event EventHandler<SelectionChangeEventArgs> SelectionChanged;
        public event EventHandler<SelectionChangingEventArgs> SelectionChanging;
        public event EventHandler<GridViewSelectedCellsChangedEventArgs> SelectedCellsChanged;
        public event EventHandler<GridViewCurrentCellChangedEventArgs> CurrentCellChanged;
        public event EventHandler<GridViewBeginningEditRoutedEventArgs> BeginningEdit;
        public event EventHandler<GridViewPreparingCellForEditEventArgs> PreparedCellForEdit;
        public event EventHandler<GridViewCellValidatingEventArgs> CellValidating;
        public event EventHandler<GridViewCellEditEndedEventArgs> CellEditEnded;
        public event EventHandler<RowLoadedEventArgs> RowLoaded;
        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;
        public event EventHandler<GridViewDeletingEventArgs> Deleting;
        public event EventHandler<GridViewDeletedEventArgs> Deleted;
        public event EventHandler<GridViewSortingEventArgs> Sorting;
        public event EventHandler<GridViewFilteringEventArgs> Filtering;
        /// <summary>
        /// DistinctValuesLoading and FilterOperatorsLoading are never raised in this stub, which
        /// puts no filtering control in the column headers. Telerik raises them when a column's
        /// filtering control opens.
        /// </summary>
        public event EventHandler<GridViewDistinctValuesLoadingEventArgs> DistinctValuesLoading;
        public event EventHandler<FilterOperatorsLoadingEventArgs> FilterOperatorsLoading;
        public event EventHandler<ColumnWidthChangedEventArgs> ColumnWidthChanged;
        public event EventHandler<GridViewColumnEventArgs> ColumnDisplayIndexChanged;
        /// <summary>
        /// ColumnReordered is never raised here, because the header in this stub cannot be dragged
        /// to reorder columns. Telerik raises it after the user drags a column header to a new
        /// position.
        /// </summary>
        public event EventHandler<GridViewColumnEventArgs> ColumnReordered;

        public event EventHandler<GridViewClipboardEventArgs> Copying { add => AddHandler(CopyingEvent, value); remove => RemoveHandler(CopyingEvent, value); }
        public event EventHandler<GridViewClipboardEventArgs> Pasting { add => AddHandler(PastingEvent, value); remove => RemoveHandler(PastingEvent, value); }

        public GridViewColumnCollection Columns { get; }

        public ObservableCollection<object> SelectedItems { get; }

        public ObservableCollection<GridViewCellInfo> SelectedCells { get; }

        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public object CurrentItem { get => GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }
        public GridViewSelectionUnit SelectionUnit { get => (GridViewSelectionUnit)GetValue(SelectionUnitProperty); set => SetValue(SelectionUnitProperty, value); }
        public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        public double RowHeight { get => (double)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public GridViewLength ColumnWidth { get => (GridViewLength)GetValue(ColumnWidthProperty); set => SetValue(ColumnWidthProperty, value); }
        public Style RowStyle { get => (Style)GetValue(RowStyleProperty); set => SetValue(RowStyleProperty, value); }
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
        public GridViewClipboardPasteMode ClipboardPasteMode { get => (GridViewClipboardPasteMode)GetValue(ClipboardPasteModeProperty); set => SetValue(ClipboardPasteModeProperty, value); }

        /// <summary>Turns keys into commands (see DefaultKeyboardCommandProvider).</summary>
        public IKeyboardCommandProvider KeyboardCommandProvider { get; set; }

        /// <summary>Sorting: the source's when it is a VirtualQueryableCollectionView, else applied to the view.</summary>
        public SortDescriptorCollection SortDescriptors => (ItemsSource as VirtualQueryableCollectionView)?.SortDescriptors ?? sortDescriptors;

        /// <summary>Filters: the source's when it is a VirtualQueryableCollectionView, else applied to the view.</summary>
        public FilterDescriptorCollection FilterDescriptors => (ItemsSource as VirtualQueryableCollectionView)?.FilterDescriptors ?? filterDescriptors;

        /// <summary>
        /// Group descriptors do not change what is shown in this stub. ApplyViewDescriptors reads
        /// only the sort and filter descriptors, so no group rows appear, and only FindGroupByItem
        /// reads these descriptors. Telerik's RadGridView shows the rows under group headers, one
        /// nested level per group descriptor.
        /// </summary>
        public GroupDescriptorCollection GroupDescriptors => groupDescriptors;

        /// <summary>The cell that has the keyboard (as item and column).</summary>
        public GridViewCellInfo CurrentCellInfo
        {
            get => currentCellInfo;
            set
            {
                var oldCell = CurrentCell;
                currentCellInfo = value;
                if (value?.Item != null) CurrentItem = value.Item;
                var newCell = CurrentCell;
                if (oldCell != newCell) CurrentCellChanged?.Invoke(this, new GridViewCurrentCellChangedEventArgs(GridEvent, this, oldCell, newCell));
            }
        }

        /// <summary>The realized cell of CurrentCellInfo (null when its row is not shown).</summary>
        public GridViewCell CurrentCell => currentCellInfo == null ? null
            : GetRowForItem(currentCellInfo.Item)?.Cells.OfType<GridViewCell>().FirstOrDefault(c => Equals(c.Column, currentCellInfo.Column));

        /// <summary>The row whose cell is being edited, or null.</summary>
        public GridViewRow RowInEditMode => EditingCell?.ParentRow;

        internal GridViewCell EditingCell { get; private set; }

        /// <summary>The scroll viewer of the rows (looked up by the parts through reflection as well).</summary>
        internal GridViewScrollViewer ItemsScrollViewer { get; set; }

        internal IEnumerable<GridViewColumn> VisibleColumns => Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayIndex);

        public GridViewColumn ColumnFromDisplayIndex(int displayIndex)
        {
            var column = Columns.FirstOrDefault(c => c.DisplayIndex == displayIndex);
            if (column == null) throw new ArgumentOutOfRangeException(nameof(displayIndex));
            return column;
        }

        public GridViewRow GetRowForItem(object item) => item == null ? null : ItemContainerGenerator.ContainerFromItem(item) as GridViewRow;

        public void Select(IEnumerable items)
        {
            foreach (var item in items.Cast<object>().ToList()) if (!SelectedItems.Contains(item)) SelectedItems.Add(item);
        }

        public void Unselect(IEnumerable items)
        {
            foreach (var item in items.Cast<object>().ToList()) SelectedItems.Remove(item);
        }

        public void ScrollIntoView(object item) => ScrollIntoView(item, null);

        public void ScrollIntoView(object item, GridViewColumn column)
        {
            if (item != null)
            {
                var index = Items.IndexOf(item);
                if (index >= 0) ScrollIndexIntoView(index);
            }
            if (column != null && ItemsScrollViewer != null)
            {
                var left = VisibleColumns.TakeWhile(c => c != column).Sum(c => c.ActualWidth);
                var right = left + column.ActualWidth;
                if (left < ItemsScrollViewer.HorizontalOffset) ItemsScrollViewer.ScrollToHorizontalOffset(left);
                else if (right > ItemsScrollViewer.HorizontalOffset + ItemsScrollViewer.ViewportWidth) ItemsScrollViewer.ScrollToHorizontalOffset(right - ItemsScrollViewer.ViewportWidth);
            }
        }

        public void ScrollIndexIntoView(int index)
        {
            if (index < 0 || index >= Items.Count || ItemsScrollViewer == null) return;
            // with item scrolling the vertical offset counts rows
            if (index < ItemsScrollViewer.VerticalOffset) ItemsScrollViewer.ScrollToVerticalOffset(index);
            else if (index >= ItemsScrollViewer.VerticalOffset + ItemsScrollViewer.ViewportHeight) ItemsScrollViewer.ScrollToVerticalOffset(index - Math.Max(0, ItemsScrollViewer.ViewportHeight - 1));
        }

        public void ScrollIndexIntoViewAsync(int index, Action<FrameworkElement> scrollFinishedCallback, Action scrollFailedCallback)
            => ScrollIndexIntoViewAsync(index, null, scrollFinishedCallback, scrollFailedCallback);

        /// <summary>Scrolls to a row (and column), then calls back with the row once it is laid out.</summary>
        public void ScrollIndexIntoViewAsync(int index, GridViewColumn column, Action<FrameworkElement> scrollFinishedCallback, Action scrollFailedCallback)
        {
            if (index < 0 || index >= Items.Count)
            {
                scrollFailedCallback?.Invoke();
                return;
            }
            ScrollIndexIntoView(index);
            if (column != null) ScrollIntoView(null, column);
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
            {
                var row = ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
                if (row != null) scrollFinishedCallback?.Invoke(row);
                else scrollFailedCallback?.Invoke();
            }));
        }

        /// <summary>Starts editing the current cell.</summary>
        public bool BeginEdit() => BeginEdit(null);

        internal bool BeginEdit(RoutedEventArgs editingEventArgs)
        {
            var cell = CurrentCell;
            if (cell == null || IsReadOnly || cell.Column == null || cell.Column.IsReadOnly || cell.IsInEditMode) return false;
            if (EditingCell != null && !CommitEdit()) return false;
            var beginning = new GridViewBeginningEditRoutedEventArgs(GridEvent, cell, editingEventArgs);
            BeginningEdit?.Invoke(this, beginning);
            if (beginning.Cancel == true) return false;
            if (!cell.StartEdit(editingEventArgs)) return false;
            EditingCell = cell;
            PreparedCellForEdit?.Invoke(this, new GridViewPreparingCellForEditEventArgs(GridEvent, this, cell.Column, cell.ParentRow, cell.Editor, editingEventArgs));
            return true;
        }

        /// <summary>Validates and writes the edited value; false when validation refused it.</summary>
        public bool CommitEdit()
        {
            var cell = EditingCell;
            if (cell == null) return true;
            var editor = cell.Editor;
            var column = cell.Column as GridViewBoundColumnBase;
            var target = column?.BindingTarget;
            var oldValue = cell.ValueBeforeEdit;
            var newValue = target != null && editor != null ? editor.GetValue(target) : null;
            var validating = new GridViewCellValidatingEventArgs(GridEvent, cell, oldValue, newValue, editor);
            CellValidating?.Invoke(this, validating);
            if (!validating.IsValid)
            {
                if (editor != null) editor.ToolTip = validating.ErrorMessage;
                return false;
            }
            if (target != null && editor != null)
            {
                if (!Equals(validating.NewValue, newValue)) editor.SetValue(target, validating.NewValue);
                BindingOperations.GetBindingExpressionBase(editor, target)?.UpdateSource();
            }
            EditingCell = null;
            cell.ShowValue();
            CellEditEnded?.Invoke(this, new GridViewCellEditEndedEventArgs(GridEvent, cell, GridViewEditAction.Commit, oldValue, validating.NewValue, editor));
            Focus();
            return true;
        }

        /// <summary>Drops the edit of the current cell.</summary>
        public bool CancelEdit()
        {
            var cell = EditingCell;
            if (cell == null) return true;
            var editor = cell.Editor;
            EditingCell = null;
            cell.ShowValue();
            CellEditEnded?.Invoke(this, new GridViewCellEditEndedEventArgs(GridEvent, cell, GridViewEditAction.Cancel, cell.ValueBeforeEdit, null, editor));
            Focus();
            return true;
        }

        /// <summary>Adds a new item (AddingNewDataItem may supply it) to the source.</summary>
        public object BeginInsert()
        {
            // This stub only adds the item to the source and returns it. No row enters edit mode
            // and no insert row is shown. In Telerik, BeginInsert opens the grid's insert row for
            // editing of the new item.
            var adding = new GridViewAddingNewEventArgs(GridEvent, this);
            AddingNewDataItem?.Invoke(this, adding);
            if (adding.Cancel) return null;
            var item = adding.NewObject;
            if (ItemsSource is VirtualQueryableCollectionView view) item = item == null ? view.AddNew() : view.AddNewItem(item);
            else if (item != null && ItemsSource is IList list && !list.IsFixedSize) list.Add(item);
            return item;
        }

        /// <summary>Deletes the selected items from the source (Deleting may cancel).</summary>
        public void DeleteSelected()
        {
            var items = SelectedItems.ToList();
            if (items.Count == 0 || IsReadOnly) return;
            var deleting = new GridViewDeletingEventArgs(GridEvent, this, items);
            Deleting?.Invoke(this, deleting);
            if (deleting.Cancel) return;
            foreach (var item in items)
            {
                if (ItemsSource is VirtualQueryableCollectionView view) view.Remove(item);
                else if (ItemsSource is IList list && !list.IsFixedSize) list.Remove(item);
            }
            Deleted?.Invoke(this, new GridViewDeletedEventArgs(GridEvent, this, items));
        }

        /// <summary>Groups of the items by the first group descriptor; the group holding item.</summary>
        public IGroup FindGroupByItem(object item)
        {
            // This stub builds a single flat group from the first descriptor alone, over the
            // current Items, and the group has no subgroups. Telerik groups by every descriptor in
            // nested levels.
            var descriptor = GroupDescriptors.FirstOrDefault();
            if (descriptor == null || item == null) return null;
            var key = descriptor.GetKey(item);
            var members = Items.Cast<object>().Where(i => Equals(descriptor.GetKey(i), key)).ToList();
            var aggregates = descriptor.AggregateFunctions.ToDictionary(f => f.FunctionName ?? f.GetType().Name, f => f.Aggregate(members));
            return new Group(key, members, aggregates);
        }

        internal void RefreshRows()
        {
            if (updatingColumns) return;
            BuildHeader();
            foreach (var row in realizedRows) row.Build();
        }

        internal void OnColumnChanged(GridViewColumn column, DependencyPropertyChangedEventArgs e)
        {
            if (updatingColumns) return;
            if (e.Property == GridViewColumn.DisplayIndexProperty)
                ColumnDisplayIndexChanged?.Invoke(this, new GridViewColumnEventArgs(GridEvent, column));
            if (e.Property == GridViewColumn.WidthProperty)
                ColumnWidthChanged?.Invoke(this, new ColumnWidthChangedEventArgs(GridEvent, column, (GridViewLength)e.OldValue, (GridViewLength)e.NewValue));
            if (e.Property == GridViewColumn.WidthProperty || e.Property == GridViewColumn.MinWidthProperty)
            {
                // resized in place, so a header gripper being dragged stays in the tree
                var width = column.ActualWidth;
                foreach (var cell in headerRow?.Panel.Children.OfType<GridViewHeaderCell>().Where(c => c.Column == column) ?? Enumerable.Empty<GridViewHeaderCell>()) cell.Width = width;
                foreach (var row in realizedRows)
                    foreach (var cell in row.Cells.Where(c => c.Column == column)) cell.Width = width;
                return;
            }
            if (e.Property == GridViewColumn.IsVisibleProperty || e.Property == GridViewColumn.DisplayIndexProperty
                || e.Property == GridViewColumn.HeaderProperty || e.Property == GridViewColumn.CellTemplateProperty)
                RefreshRows();
        }

        internal void OnColumnFilterChanged(IColumnFilterDescriptor descriptor)
        {
            var filtering = new GridViewFilteringEventArgs(GridEvent, descriptor.Column);
            Filtering?.Invoke(this, filtering);
            if (filtering.Cancel) return;
            var filters = FilterDescriptors;
            if (descriptor.IsActive && !filters.Contains(descriptor)) filters.Add(descriptor);
            else if (!descriptor.IsActive && filters.Contains(descriptor)) filters.Remove(descriptor);
            else filters.NotifyItemChanged();
        }

        internal void ResizeColumn(GridViewColumn column, double width) => column.Width = Math.Max(column.MinWidth, width);

        internal void SortByColumn(GridViewColumn column, bool add)
        {
            if (!column.IsSortable) return;
            var existing = SortDescriptors.OfType<ColumnSortDescriptor>().FirstOrDefault(d => d.Column == column);
            var oldState = existing == null ? SortingState.None : existing.SortDirection == ListSortDirection.Ascending ? SortingState.Ascending : SortingState.Descending;
            var newState = oldState == SortingState.None ? SortingState.Ascending : oldState == SortingState.Ascending ? SortingState.Descending : SortingState.None;
            var sorting = new GridViewSortingEventArgs(GridEvent, column, oldState, newState);
            Sorting?.Invoke(this, sorting);
            if (sorting.Cancel) return;
            if (!add) SortDescriptors.Clear();
            else if (existing != null) SortDescriptors.Remove(existing);
            if (sorting.NewSortingState != SortingState.None)
                SortDescriptors.Add(new ColumnSortDescriptor { Column = column, SortDirection = sorting.NewSortingState == SortingState.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending });
            BuildHeader();
        }

        internal void OnCellClicked(GridViewCell cell, MouseButtonEventArgs e)
        {
            var item = cell.ParentRow?.Item;
            if (item == null) return;
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && SelectionMode != SelectionMode.Single;
            if (EditingCell != null && EditingCell != cell && !CommitEdit()) return;
            var cellInfo = new GridViewCellInfo(item, cell.Column, this);
            if (SelectionUnit == GridViewSelectionUnit.FullRow)
            {
                if (shift && selectionAnchor != null) SelectRange(selectionAnchor, item, ctrl);
                else if (ctrl && SelectionMode != SelectionMode.Single) { if (SelectedItems.Contains(item)) SelectedItems.Remove(item); else SelectedItems.Add(item); }
                else ReplaceSelection(new[] { item });
            }
            else
            {
                if (ctrl && SelectionMode != SelectionMode.Single) { if (SelectedCells.Contains(cellInfo)) SelectedCells.Remove(cellInfo); else SelectedCells.Add(cellInfo); }
                else
                {
                    SelectedItems.Clear();
                    SelectedCells.Clear();
                    SelectedCells.Add(cellInfo);
                }
            }
            if (!shift) selectionAnchor = item;
            CurrentCellInfo = cellInfo;
        }

        protected virtual void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var items = new HashSet<object>(Items.Cast<object>());
                foreach (var stale in SelectedItems.Where(i => !items.Contains(i)).ToList()) SelectedItems.Remove(stale);
                if (currentCellInfo != null && ItemsScrollViewer != null && !items.Contains(currentCellInfo.Item)) ItemsScrollViewer.ScrollToVerticalOffset(0);
            }
        }

        protected virtual void OnItemsSourceChanged(object oldValue, object newValue)
        {
            ApplyViewDescriptors();
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            OnItemsCollectionChanged(Items, e);
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            OnItemsSourceChanged((object)oldValue, (object)newValue);
        }

        protected virtual GridViewRow CreateRow() => new GridViewRow();

        protected override DependencyObject GetContainerForItemOverride() => CreateRow();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is GridViewRow;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (!(element is GridViewRow row)) return;
            row.Item = item;
            row.GridViewDataControl = this;
            if (RowStyle != null) row.Style = RowStyle;
            row.IsSelected = SelectedItems.Contains(item);
            row.Build();
            realizedRows.Add(row);
            if (item is INotifyPropertyChanged notifying) PropertyChangedEventManager.AddHandler(notifying, OnItemPropertyChanged, string.Empty);
            // RowLoaded fires only for data rows in this stub. Telerik also raises it for the
            // header and footer rows, which is why handlers there test e.Row's type.
            RowLoaded?.Invoke(this, new RowLoadedEventArgs(row, item));
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            if (item is INotifyPropertyChanged notifying) PropertyChangedEventManager.RemoveHandler(notifying, OnItemPropertyChanged, string.Empty);
            if (element is GridViewRow row) realizedRows.Remove(row);
            base.ClearContainerForItemOverride(element, item);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ItemsScrollViewer = GetTemplateChild("PART_ItemsScrollViewer") as GridViewScrollViewer;
            headerScrollViewer = GetTemplateChild("PART_HeaderScrollViewer") as ScrollViewer;
            headerRow = GetTemplateChild("PART_HeaderRow") as GridViewHeaderRow;
            if (ItemsScrollViewer != null)
                ItemsScrollViewer.ScrollChanged += (s, e) => headerScrollViewer?.ScrollToHorizontalOffset(e.HorizontalOffset);
            BuildHeader();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && EditingCell == null) { Copy(); e.Handled = true; return; }
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && EditingCell == null) { Paste(); e.Handled = true; return; }
            var commands = KeyboardCommandProvider?.ProvideCommandsForKey(e.Key == Key.System ? e.SystemKey : e.Key)?.ToList();
            if (commands == null || commands.Count == 0) return;
            foreach (var command in commands) ExecuteCommand(command);
            e.Handled = true;
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || EditingCell != null || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
            if (BeginEdit(e)) e.Handled = true;
        }

        private void ExecuteCommand(ICommand command)
        {
            if (command == RadGridViewCommands.BeginEdit) BeginEdit();
            else if (command == RadGridViewCommands.CommitEdit) CommitEdit();
            else if (command == RadGridViewCommands.CancelCellEdit) CancelEdit();
            else if (command == RadGridViewCommands.ActivateRow) { if (CurrentItem != null && !SelectedItems.Contains(CurrentItem)) ReplaceSelection(new[] { CurrentItem }); }
            else if (command == RadGridViewCommands.MoveUp) MoveCurrent(-1, 0);
            else if (command == RadGridViewCommands.MoveDown) MoveCurrent(1, 0);
            else if (command == RadGridViewCommands.MoveLeft) MoveCurrent(0, -1);
            else if (command == RadGridViewCommands.MoveRight) MoveCurrent(0, 1);
            else if (command == RadGridViewCommands.Delete) DeleteSelected();
            else if (command is RoutedCommand routed) { if (routed.CanExecute(null, this)) routed.Execute(null, this); }
            else if (command.CanExecute(null)) command.Execute(null);
        }

        private void MoveCurrent(int rows, int columns)
        {
            var columnList = VisibleColumns.ToList();
            if (Items.Count == 0 || columnList.Count == 0) return;
            var item = currentCellInfo?.Item ?? CurrentItem ?? Items[0];
            var index = Math.Max(0, Items.IndexOf(item));
            var columnIndex = Math.Max(0, columnList.IndexOf(currentCellInfo?.Column));
            index = Math.Min(Items.Count - 1, Math.Max(0, index + rows));
            columnIndex = Math.Min(columnList.Count - 1, Math.Max(0, columnIndex + columns));
            var newItem = Items[index];
            var cellInfo = new GridViewCellInfo(newItem, columnList[columnIndex], this);
            ScrollIndexIntoView(index);
            ScrollIntoView(null, cellInfo.Column);
            UpdateLayout();
            if (SelectionUnit == GridViewSelectionUnit.FullRow) ReplaceSelection(new[] { newItem });
            else
            {
                SelectedCells.Clear();
                SelectedCells.Add(cellInfo);
            }
            CurrentCellInfo = cellInfo;
            CurrentCell?.Focus();
        }

        private void SelectRange(object from, object to, bool add)
        {
            var a = Items.IndexOf(from);
            var b = Items.IndexOf(to);
            if (a < 0 || b < 0) return;
            var range = Enumerable.Range(Math.Min(a, b), Math.Abs(a - b) + 1).Select(i => Items[i]).ToList();
            ReplaceSelection(add ? SelectedItems.Union(range).ToList() : range);
        }

        private void ReplaceSelection(IList<object> items)
        {
            var removed = SelectedItems.Except(items).ToList();
            var added = items.Except(SelectedItems).ToList();
            if (removed.Count == 0 && added.Count == 0) return;
            var changing = new SelectionChangingEventArgs(GridEvent, this, removed, added);
            SelectionChanging?.Invoke(this, changing);
            if (changing.Cancel) return;
            syncingSelection = true;
            try
            {
                foreach (var item in removed) SelectedItems.Remove(item);
                foreach (var item in added) SelectedItems.Add(item);
            }
            finally
            {
                syncingSelection = false;
            }
            AfterSelectionChanged(removed, added);
        }

        private void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (syncingSelection) return;
            var removed = e.OldItems?.Cast<object>().ToList() ?? new List<object>();
            var added = e.NewItems?.Cast<object>().ToList() ?? new List<object>();
            if (e.Action == NotifyCollectionChangedAction.Reset)
                removed = realizedRows.Where(r => r.IsSelected).Select(r => r.Item).ToList();
            AfterSelectionChanged(removed, added);
        }

        private void AfterSelectionChanged(IList<object> removed, IList<object> added)
        {
            var selectedItems = new HashSet<object>(SelectedItems);
            foreach (var row in realizedRows) row.IsSelected = row.Item != null && selectedItems.Contains(row.Item);
            syncingSelection = true;
            try { SelectedItem = SelectedItems.Count > 0 ? SelectedItems[SelectedItems.Count - 1] : null; }
            finally { syncingSelection = false; }
            SelectionChanged?.Invoke(this, new SelectionChangeEventArgs(GridEvent, this, removed, added));
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (GridViewDataControl)d;
            if (grid.syncingSelection) return;
            grid.ReplaceSelection(e.NewValue == null ? new List<object>() : new List<object> { e.NewValue });
        }

        private void OnSelectedCellsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var added = e.NewItems?.Cast<GridViewCellInfo>().ToList() ?? new List<GridViewCellInfo>();
            var removed = e.OldItems?.Cast<GridViewCellInfo>().ToList() ?? new List<GridViewCellInfo>();
            var selected = new HashSet<GridViewCellInfo>(SelectedCells);
            foreach (var row in realizedRows)
                foreach (var cell in row.Cells.OfType<GridViewCell>())
                    cell.IsSelected = selected.Contains(new GridViewCellInfo(row.Item, cell.Column, this));
            SelectedCellsChanged?.Invoke(this, new GridViewSelectedCellsChangedEventArgs(added, removed));
        }

        private void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null) foreach (GridViewColumn column in e.OldItems) column.DataControl = null;
            // display indexes stay in their order, new columns go last, and are numbered 0..n-1
            updatingColumns = true;
            try
            {
                var ordered = Columns.Select((c, i) => new { c, i })
                    .OrderBy(x => x.c.DataControl == this && x.c.DisplayIndex >= 0 ? x.c.DisplayIndex : int.MaxValue).ThenBy(x => x.i)
                    .Select(x => x.c).ToList();
                for (var index = 0; index < ordered.Count; index++)
                {
                    ordered[index].DataControl = this;
                    if (ordered[index].DisplayIndex != index) ordered[index].SetCurrentValue(GridViewColumn.DisplayIndexProperty, index);
                }
            }
            finally
            {
                updatingColumns = false;
            }
            RefreshRows();
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var row = GetRowForItem(sender);
            if (row == null) return;
            foreach (var cell in row.Cells.OfType<GridViewCell>().Where(c => !c.IsInEditMode)) cell.ShowValue();
        }

        private void BuildHeader()
        {
            if (headerRow == null) return;
            headerRow.GridViewDataControl = this;
            headerRow.Panel.Children.Clear();
            foreach (var column in VisibleColumns)
            {
                var cell = new GridViewHeaderCell(column, this);
                var sort = SortDescriptors.OfType<ColumnSortDescriptor>().FirstOrDefault(d => d.Column == column);
                cell.ShowSort(sort?.SortDirection);
                headerRow.Panel.Children.Add(cell);
            }
        }

        private void ApplyViewDescriptors()
        {
            if (ItemsSource is VirtualQueryableCollectionView || ItemsSource == null) return;
            if (!(CollectionViewSource.GetDefaultView(ItemsSource) is ListCollectionView view)) return;
            var filters = filterDescriptors.OfType<FilterDescriptorBase>().ToList();
            view.Filter = filters.Count == 0 ? (Predicate<object>)null : item => filters.All(f => f.Matches(item));
            var sorts = sortDescriptors.ToList();
            view.CustomSort = sorts.Count == 0 ? null : new DescriptorComparer(sorts);
            BuildHeader();
        }

        private void Copy()
        {
            var copying = new GridViewClipboardEventArgs(CopyingEvent, this);
            RaiseEvent(copying);
            if (copying.Cancel || copying.Handled) return;
            var columns = VisibleColumns.OfType<GridViewBoundColumnBase>().ToList();
            var text = new StringBuilder();
            var cells = SelectedCells.Count > 0 ? SelectedCells.ToList()
                : SelectedItems.SelectMany(i => columns.Select(c => new GridViewCellInfo(i, c, this))).ToList();
            foreach (var row in cells.GroupBy(c => c.Item))
                text.AppendLine(string.Join("\t", row.OrderBy(c => c.Column.DisplayIndex).Select(c => Convert.ToString((c.Column as GridViewBoundColumnBase)?.GetValueForItem(c.Item), CultureInfo.CurrentCulture))));
            if (text.Length > 0) Clipboard.SetText(text.ToString());
        }

        private void Paste()
        {
            var pasting = new GridViewClipboardEventArgs(PastingEvent, this);
            RaiseEvent(pasting);
            if (pasting.Cancel || pasting.Handled || currentCellInfo == null) return;
            var table = ClipboardHelper.GetClipboardAsTable();
            if (table == null) return;
            var columns = VisibleColumns.ToList();
            var startRow = Items.IndexOf(currentCellInfo.Item);
            var startColumn = columns.IndexOf(currentCellInfo.Column);
            if (startRow < 0 || startColumn < 0) return;
            for (var r = 0; r < table.Count && startRow + r < Items.Count; r++)
                for (var c = 0; c < table[r].Count && startColumn + c < columns.Count; c++)
                    if (columns[startColumn + c] is GridViewBoundColumnBase column && !column.IsReadOnly)
                        SetItemValue(Items[startRow + r], column.GetDataMemberName(), table[r][c]);
        }

        private static void SetItemValue(object item, string member, string value)
        {
            if (item == null || string.IsNullOrEmpty(member)) return;
            var property = TypeDescriptor.GetProperties(item).Find(member, true);
            if (property != null && !property.IsReadOnly)
            {
                var converter = property.Converter;
                property.SetValue(item, converter != null && converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromString(null, CultureInfo.CurrentCulture, value) : value);
            }
            else if (item is System.Dynamic.DynamicObject dynamicObject)
            {
                dynamicObject.TrySetMember(new ValueSetter(member), value);
            }
        }

        /// <summary>
        /// The template holds only the header and the rows. There is no group panel, which
        /// Telerik's RadGridView shows above the header by default, and no footer or insert row,
        /// since GridViewFooterRow and GridViewNewRow are never placed here.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(BorderBrush)) { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding(nameof(BorderThickness)) { RelativeSource = RelativeSource.TemplatedParent });
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var header = new FrameworkElementFactory(typeof(ScrollViewer), "PART_HeaderScrollViewer");
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            header.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            header.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            header.SetValue(UIElement.FocusableProperty, false);
            header.AppendChild(new FrameworkElementFactory(typeof(GridViewHeaderRow), "PART_HeaderRow"));
            var items = new FrameworkElementFactory(typeof(GridViewScrollViewer), "PART_ItemsScrollViewer");
            items.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            items.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            items.SetValue(ScrollViewer.CanContentScrollProperty, true);
            items.SetValue(UIElement.FocusableProperty, false);
            items.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            dock.AppendChild(header);
            dock.AppendChild(items);
            border.AppendChild(dock);
            var template = new ControlTemplate(typeof(GridViewDataControl)) { VisualTree = border };
            template.Seal();
            return template;
        }

        private sealed class DescriptorComparer : IComparer
        {
            private readonly IList<ISortDescriptor> descriptors;
            public DescriptorComparer(IList<ISortDescriptor> descriptors) { this.descriptors = descriptors; }
            public int Compare(object x, object y)
            {
                foreach (var descriptor in descriptors)
                {
                    var order = FilterDescriptor.CompareValues(descriptor.GetKey(x), descriptor.GetKey(y));
                    if (order != 0) return descriptor.SortDirection == ListSortDirection.Ascending ? order : -order;
                }
                return 0;
            }
        }

        private sealed class ValueSetter : System.Dynamic.SetMemberBinder
        {
            public ValueSetter(string name) : base(name, true) { }
            public override System.Dynamic.DynamicMetaObject FallbackSetMember(System.Dynamic.DynamicMetaObject target, System.Dynamic.DynamicMetaObject value, System.Dynamic.DynamicMetaObject errorSuggestion) => errorSuggestion;
        }
    }
}

namespace Telerik.Windows.Controls
{
    using Telerik.Windows.Controls.TreeListView;

    /// <summary>The grid view.</summary>
    public class RadGridView : GridViewDataControl
    {
    }

    /// <summary>A grid view whose rows are TreeListViewRows.</summary>
    public class RadTreeListView : GridViewDataControl
    {
        protected override GridViewRow CreateRow() => new TreeListViewRow();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeListViewRow;

        // With a child table definition the rows are the items of ItemsSource, each followed by its children (read through
        // the definition's ItemsSource binding) depth first; the list follows changes of the items and of their children.
        private readonly ObservableCollection<object> hierarchyItems = new ObservableCollection<object>();
        private readonly Dictionary<object, ChildItemsReader> childReaders = new Dictionary<object, ChildItemsReader>();
        private IEnumerable rootItems;
        private bool updatingHierarchy;

        public RadTreeListView()
        {
            ChildTableDefinitions.CollectionChanged += (s, e) => ShowHierarchy(rootItems ?? ItemsSource);
        }

        public ObservableCollection<TreeListViewTableDefinition> ChildTableDefinitions { get; } = new ObservableCollection<TreeListViewTableDefinition>();

        protected override void OnItemsSourceChanged(object oldValue, object newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            if (newValue != hierarchyItems) ShowHierarchy(newValue as IEnumerable);
        }

        /// <summary>
        /// This stub shows every child row, depth first, flat under its parent, with no indent or
        /// expand button. It also replaces the grid's ItemsSource value with the flattened list, so
        /// reading ItemsSource back gives that list instead of the roots. Telerik's RadTreeListView
        /// nests child rows under expandable parents and keeps the ItemsSource that was set.
        /// </summary>
        private void ShowHierarchy(IEnumerable source)
        {
            if (rootItems is INotifyCollectionChanged oldRoots) oldRoots.CollectionChanged -= OnRootItemsChanged;
            rootItems = ChildTableDefinitions.Count == 0 ? null : source;
            if (rootItems is INotifyCollectionChanged roots) roots.CollectionChanged += OnRootItemsChanged;
            UpdateHierarchy();
            // the binding of ItemsSource stays; it hands over the next root list
            if (rootItems != null) SetCurrentValue(ItemsSourceProperty, hierarchyItems);
        }

        private void OnRootItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => UpdateHierarchy();

        private void UpdateHierarchy()
        {
            if (updatingHierarchy) return;
            updatingHierarchy = true;
            try
            {
                var rows = new List<object>();
                AddWithChildren(rootItems, rows);
                foreach (var gone in childReaders.Keys.Except(rows).ToList())
                {
                    childReaders[gone].Close();
                    childReaders.Remove(gone);
                }
                // moved in place, so the rows (and the selection) of the items that stay are kept
                for (var index = 0; index < rows.Count; index++)
                {
                    var current = hierarchyItems.IndexOf(rows[index]);
                    if (current < 0) hierarchyItems.Insert(index, rows[index]);
                    else if (current != index) hierarchyItems.Move(current, index);
                }
                while (hierarchyItems.Count > rows.Count) hierarchyItems.RemoveAt(hierarchyItems.Count - 1);
            }
            finally
            {
                updatingHierarchy = false;
            }
        }

        private void AddWithChildren(IEnumerable items, List<object> rows)
        {
            if (items == null) return;
            foreach (var item in items.Cast<object>().ToList())
            {
                rows.Add(item);
                if (!childReaders.TryGetValue(item, out var reader))
                    childReaders[item] = reader = new ChildItemsReader(item, ChildTableDefinitions[0].ItemsSource, UpdateHierarchy);
                AddWithChildren(reader.Items, rows);
            }
        }

        /// <summary>Reads an item's children through the definition's binding and reports when they change.</summary>
        private sealed class ChildItemsReader : DependencyObject
        {
            private static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
                "Items", typeof(IEnumerable), typeof(ChildItemsReader), new PropertyMetadata(null, (d, e) => ((ChildItemsReader)d).OnItemsChanged(e)));
            private readonly Action changed;

            public ChildItemsReader(object item, Binding binding, Action changed)
            {
                this.changed = changed;
                if (binding != null) BindingOperations.SetBinding(this, ItemsProperty, new Binding { Path = binding.Path, Source = item });
            }

            public IEnumerable Items => (IEnumerable)GetValue(ItemsProperty);

            public void Close() => BindingOperations.ClearBinding(this, ItemsProperty);

            private void OnItemsChanged(DependencyPropertyChangedEventArgs e)
            {
                if (e.OldValue is INotifyCollectionChanged oldItems) oldItems.CollectionChanged -= OnChildrenChanged;
                if (e.NewValue is INotifyCollectionChanged newItems) newItems.CollectionChanged += OnChildrenChanged;
                changed();
            }

            private void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e) => changed();
        }
    }

    /// <summary>The child rows of a RadTreeListView: ItemsSource is the binding that gives an item's children.</summary>
    public class TreeListViewTableDefinition
    {
        public Binding ItemsSource { get; set; }
    }
}
