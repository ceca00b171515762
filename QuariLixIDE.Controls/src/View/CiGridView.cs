/*
 * Extends the Telerik grid with four features: default columns built from field definitions, a
 * debounced list of selected items, one edit applied to many selected cells, and double-click
 * auto-fit of columns. Selection changes restart a one-shot timer. Its callback runs on a pool
 * thread and marshals to the dispatcher, where InclusiveSelectedItems is rebuilt from the selected
 * rows or cells. A non-public ItemsScrollViewer, reached by reflection, is shared by
 * collection-reset handling, auto-fit and column scrolling. When a virtual items source reloads,
 * the current cell is found again by entity ids and reselected. SelectAll and Cut are disabled for
 * the class.
 */
namespace JaldeMex.ValraRio.Controls.View
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Threading;

    using ActiproSoftware.Windows.Controls.Ribbon;

    using JaldeMex.ValraRio.Controls.View;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.SCADASystem;

    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;
    using Telerik.Windows.Data;

    using Binding = System.Windows.Data.Binding;
    using GridViewColumn = Telerik.Windows.Controls.GridViewColumn;

    public class CiGridView : RadGridView
    {
        #region Constants and Fields

        /// <summary>
        /// Debounce window: selection changes within 40 ms of each other restart the timer, so they
        /// cause only one InclusiveSelectedItems rebuild.
        /// </summary>
        private const int SelectionUpdateDelayMs = 40;

        /// <summary>
        /// Defaults to true, but it is read only once, in the first OnLoaded, so changing it later
        /// neither adds nor removes the gripper double-click handler.
        /// </summary>
        public static readonly DependencyProperty CanUserAutoFitColumnsProperty;

        /// <summary>
        /// Rebuilt on the dispatcher from SelectedItems, or from the items of SelectedCells when no
        /// rows are selected. It is set to an empty sequence when SelectedCells is null.
        /// </summary>
        public static readonly DependencyProperty InclusiveSelectedItemsProperty;

        /// <summary>
        /// Any assignment runs RevertToDefaultColumns through DefaultColumnsChanged. Only elements
        /// that are IFieldDefinition are used.
        /// </summary>
        public static readonly DependencyProperty DefaultColumnsProperty;

        /// <summary>
        /// Created disabled (infinite due time and period). Each Change(SelectionUpdateDelayMs,
        /// Infinite) arms a single firing that runs on a thread-pool thread.
        /// </summary>
        private readonly Timer updateInternalSelectedItemsTimer;

        /// <summary>
        /// Null when the reflection lookup finds no such property. OnItemsCollectionChanged then
        /// skips its scroll-viewer swap.
        /// </summary>
        private readonly PropertyInfo itemsScrollViewerProperty;

        /// <summary>
        /// Calls OnRowSelectionChanging, which re-raises the internal RowSelectionChanging event.
        /// TryGetCurrentSelectionBlock also delegates to it.
        /// </summary>
        private readonly SelectionBlockManager selectionBlockManager;

        #endregion

        #region Constructors and Destructors

        static CiGridView()
        {
            CanUserAutoFitColumnsProperty = DependencyProperty.Register(
                "CanUserAutoFitColumns",
                typeof(bool),
                typeof(CiGridView),
                new PropertyMetadata(true));

            InclusiveSelectedItemsProperty = DependencyProperty.Register(
                "InclusiveSelectedItems",
                typeof(IEnumerable<System.Dynamic.DynamicObject>),
                typeof(CiGridView),
                new PropertyMetadata(null));

            // Because of the change callback, assigning DefaultColumns rebuilds the columns
            // immediately, even before the grid is loaded.
            DefaultColumnsProperty = DependencyProperty.Register(
                "DefaultColumns",
                typeof(IEnumerable),
                typeof(CiGridView),
                new PropertyMetadata(null, DefaultColumnsChanged));

            // Makes theme lookup use the default style keyed to CiGridView instead of the
            // RadGridView style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CiGridView), new FrameworkPropertyMetadata(typeof(CiGridView)));

            // Both class bindings report CanExecute false and mark the event handled, so SelectAll
            // and Cut routed to any CiGridView do nothing.
            CommandManager.RegisterClassCommandBinding(
                typeof(CiGridView),
                new CommandBinding(ApplicationCommands.SelectAll, DisabledCommandExecuted, DisabledCommandCanExecute));

            CommandManager.RegisterClassCommandBinding(
                typeof(CiGridView),
                new CommandBinding(ApplicationCommands.Cut, DisabledCommandExecuted, DisabledCommandCanExecute));
        }

        public CiGridView()
            : base()
        {
            // Handlers are attached in the constructor, so they apply to every instance before
            // templates or items exist.
            selectionBlockManager = new SelectionBlockManager(this, OnRowSelectionChanging);

            this.KeyboardCommandProvider = new CustomKeyboardCommandProvider(this);
            // OnLoaded detaches itself, so its work runs only on the first Loaded event.
            this.Loaded += this.OnLoaded;
            this.SelectedCellsChanged += this.GridViewOnSelectedCellsChanged;
            this.CellEditEnded += this.OnCellEditEnded;
            this.Deleting += this.OnDeleting;
            this.Deleted += this.OnDeleted;
            this.ColumnWidthChanged += this.OnColumnWidthChanged;
            // The state argument is this instance, but the callback uses the captured instance
            // rather than the state.
            this.updateInternalSelectedItemsTimer = new Timer(UpdateInternalSelectedItemsTimerCallback, this, Timeout.Infinite, Timeout.Infinite);
            this.FilterOperatorsLoading += this.OnFilterOperatorsLoading;
            this.PreparedCellForEdit += OnPreparedCellForEdit;
            this.itemsScrollViewerProperty = typeof(CiGridView).GetProperty("ItemsScrollViewer", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        #endregion

        #region Public Events

        public event EventHandler DefaultColumnsLoaded;

        #endregion

        #region Events

        internal event EventHandler<RowSelectionChangingEventArgs> RowSelectionChanging;

        #endregion

        #region Public Properties

        public bool CanUserAutoFitColumns
        {
            get
            {
                return (bool)GetValue(CanUserAutoFitColumnsProperty);
            }

            set
            {
                SetValue(CanUserAutoFitColumnsProperty, value);
            }
        }

        public IEnumerable<System.Dynamic.DynamicObject> InclusiveSelectedItems
        {
            get
            {
                return (IEnumerable<System.Dynamic.DynamicObject>)GetValue(InclusiveSelectedItemsProperty);
            }

            set
            {
                SetValue(InclusiveSelectedItemsProperty, value);
            }
        }

        public IEnumerable DefaultColumns
        {
            get
            {
                return (IEnumerable)GetValue(DefaultColumnsProperty);
            }

            set
            {
                SetValue(DefaultColumnsProperty, value);
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Rebuilds the columns in this order: commit any pending edit (so it is not lost when its
        /// column is removed), remove the default columns and sorting, make the remaining columns
        /// visible, re-create the first column if it is a CiGridViewColumn, then append fresh
        /// default columns. A null DefaultColumns leaves the current columns untouched.
        /// </summary>
        public void RevertToDefaultColumns()
        {
            if (this.DefaultColumns == null)
            {
                return;
            }

            this.CommitEdit();
            this.ClearDefaultColumns();

            // Only non-default columns remain at this point, since ClearDefaultColumns removed the
            // default EntityFieldColumns.
            foreach (var column in this.Columns)
            {
                column.IsVisible = true;
            }

            // The first column is replaced by a copy with width SizeToHeader, which discards any
            // user-resized width. Remove followed by Add moves it to the end: [Select, Extra]
            // becomes [Extra, Select], and the default columns go after it.
            var originalSelectColumn = this.Columns.Count > 0 ? this.Columns[0] as CiGridViewColumn : null;
            if (originalSelectColumn != null)
            {
                this.Columns.Remove(originalSelectColumn);
                var selectColumn = new CiGridViewColumn()
                {
                    Width = GridViewLength.SizeToHeader,
                    DataMemberBinding = originalSelectColumn.DataMemberBinding,
                    Header = originalSelectColumn.Header,
                    IsAutoGenerated = originalSelectColumn.IsAutoGenerated,
                    IsCustomSortingEnabled = originalSelectColumn.IsCustomSortingEnabled,
                    IsFilterable = originalSelectColumn.IsFilterable,
                    IsReadOnly = originalSelectColumn.IsReadOnly,
                    IsReorderable = originalSelectColumn.IsReorderable,
                    IsSortable = originalSelectColumn.IsSortable,
                    IsVisible = originalSelectColumn.IsVisible,
                    ShowDistinctFilters = originalSelectColumn.ShowDistinctFilters,
                    UniqueName = originalSelectColumn.UniqueName
                };
                this.Columns.Add(selectColumn);
            }

            // OfType drops nulls and non-definitions. Ordering by DisplayIndex appends definitions
            // indexed 2, 0, 1 in the order 0, 1, 2. The query is lazy and is enumerated by
            // AddRange.
            var gridViewColumns =
                DefaultColumns.OfType<IFieldDefinition>()
                    .OrderBy(f => f.DisplayIndex)
                    .Select(this.CreateColumnFromDefaultColumnDefinition);

            this.Columns.AddRange(gridViewColumns);

            // Raised only after the new columns are in Columns, so handlers see the rebuilt set.
            this.OnDefaultColumnsLoaded();
        }

        /// <summary>
        /// Suspending notifications batches every column's filter removal into one
        /// FilterDescriptors notification, given on resume.
        /// </summary>
        public void ClearFilters()
        {
            this.FilterDescriptors.SuspendNotifications();

            foreach (var column in this.Columns)
            {
                column.ClearFilters();
            }

            this.FilterDescriptors.ResumeNotifications();
        }

        public void ClearSorting()
        {
            this.SortDescriptors.Clear();
        }

        #endregion

        #region Methods

        internal bool TryGetCurrentSelectionBlock(out ISelectionBlock currentSelectionBlock)
        {
            return this.selectionBlockManager.TryGetCurrentSelectionBlock(out currentSelectionBlock);
        }

        /// <summary>
        /// Fits directly when every visible row already has a realized cell for the column.
        /// Otherwise it scrolls the column into view, forces the row layout, and checks only the
        /// first row before fitting. It returns false if the column is still not realized. Callers
        /// must pass at least one row.
        /// </summary>
        internal bool TryAutoFitColumn(
            GridViewColumn column,
            List<GridViewRow> visibleRows,
            List<GridViewColumn> visibleColumns)
        {
            if (visibleRows.All(r => IsColumnInView(column, r)))
            {
                AutoFitColumn(column, visibleRows);
                return true;
            }

            this.ScrollColumnIntoView(column, visibleColumns);

            // UpdateLayout makes the rows realize cells for the new horizontal offset before
            // IsColumnInView checks them.
            visibleRows.ForEach(r => r.UpdateLayout());

            if (IsColumnInView(column, visibleRows[0]))
            {
                AutoFitColumn(column, visibleRows);
                return true;
            }

            return false;
        }

        internal List<GridViewRow> GetRowsInView(GridViewScrollViewer scrollViewer)
        {
            // Keeps the realized rows whose IsVisible is true and which IsOverlapping reports
            // against the scroll viewer.
            return
                this.ChildrenOfType<GridViewRow>().Where(r => r.IsVisible && r.IsOverlapping(scrollViewer)).ToList();
        }

        /// <summary>
        /// Starts GetVisibleColumnEnumerable at the first visible column. With no visible columns
        /// the result is an empty list.
        /// </summary>
        internal List<GridViewColumn> GetColumnsInView()
        {
            foreach (var column in this.Columns)
            {
                if (column.IsVisible)
                {
                    return this.GetVisibleColumnEnumerable(column, true).ToList();
                }
            }

            return new List<GridViewColumn>();
        }

        /// <summary>
        /// Removes only EntityFieldColumns flagged IsDefaultColumn. Other columns stay. Sorting is
        /// cleared because it may refer to the removed columns.
        /// </summary>
        protected virtual void ClearDefaultColumns()
        {
            this.Columns.RemoveItems(
                this.Columns.OfType<EntityFieldColumn>().Where(c => c.IsDefaultColumn).ToArray());

            this.ClearSorting();
        }

        /// <summary>
        /// FieldDefinitionRef serves as both the unique name and the binding path. DataType is
        /// always string. The column starts visible only when IsBasic is true, and its filtering is
        /// deferred. A null definition yields null.
        /// </summary>
        protected virtual GridViewColumn CreateColumnFromDefaultColumnDefinition(IFieldDefinition definition)
        {
            IFieldDefinition column = definition;
            if (column == null)
            {
                return null;
            }

            var telerikColumn = new EntityFieldColumn(column, this);
            telerikColumn.UniqueName = column.FieldDefinitionRef;
            telerikColumn.Header = column.DisplayName;
            telerikColumn.DataMemberBinding = new Binding(column.FieldDefinitionRef);
            telerikColumn.IsReadOnly = column.ReadOnly;
            telerikColumn.ShowDistinctFilters = false;
            telerikColumn.IsCustomSortingEnabled = false;
            telerikColumn.IsAutoGenerated = false;
            telerikColumn.IsFilterable = column.IsFilterable;
            telerikColumn.IsFilteringDeferred = true;
            telerikColumn.ShowFieldFilters = column.IsFilterable;
            telerikColumn.ShowFilterButton = column.IsFilterable;
            telerikColumn.IsSortable = column.IsSortable;
            telerikColumn.DataType = typeof(string);
            telerikColumn.IsVisible = column.IsBasic;
            telerikColumn.IsDefaultColumn = true;
            telerikColumn.MinWidth = 55;
            return telerikColumn;
        }

        protected virtual void OnDefaultColumnsLoaded()
        {
            this.DefaultColumnsLoaded.Raise(this, new EventArgs());
        }

        /// <summary>
        /// The flag ensures the base handler runs exactly once. It runs inside the swap for
        /// appended-chunk resets; otherwise it runs at the end.
        /// </summary>
        protected override void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            bool baseOnItemsCollectionChangedInvoked = false;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    if (e is NotifyCollectionAppendedEventArgs && this.itemsScrollViewerProperty != null)
                    {
                        // we need to override the way the scrollviewer scrolls to current item,
                        // because the list is loading new chunks while the user is scrolling
                        var itemsScrollViewer = this.itemsScrollViewerProperty.GetValue(this);
                        // The base handler must run while the property is null; the original
                        // viewer is restored straight afterwards.
                        this.itemsScrollViewerProperty.SetValue(this, null);
                        base.OnItemsCollectionChanged(sender, e);
                        baseOnItemsCollectionChangedInvoked = true;
                        this.itemsScrollViewerProperty.SetValue(this, itemsScrollViewer);
                    }

                    // Runs for every Reset, appended or not, because a reset replaces the item
                    // instances that the current cell pointed to.
                    this.TryReselectCurrentCell();
                    break;
            }

            if (!baseOnItemsCollectionChangedInvoked)
            {
                base.OnItemsCollectionChanged(sender, e);
            }
        }

        /// <summary>
        /// When there is no current item and no valid current cell, a single selected cell becomes
        /// current. The InclusiveSelectedItems rebuild is then debounced through the timer.
        /// </summary>
        protected virtual void GridViewOnSelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs e)
        {
            if (this.CurrentItem == null)
            {
                if (this.CurrentCellInfo == null || !this.CurrentCellInfo.IsValid())
                {
                    if (this.SelectedCells != null && this.SelectedCells.Count == 1)
                    {
                        this.CurrentCellInfo = this.SelectedCells[0];
                    }
                }
            }

            if (this.SelectedCells == null)
            {
                this.InclusiveSelectedItems = Enumerable.Empty<System.Dynamic.DynamicObject>();
                return;
            }

            this.updateInternalSelectedItemsTimer.Change(SelectionUpdateDelayMs, Timeout.Infinite);
        }

        private static void DisabledCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
        }

        private static void DisabledCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true;
        }

        private static void DefaultColumnsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            ((CiGridView)dependencyObject).RevertToDefaultColumns();
        }

        /// <summary>
        /// Only when editing starts from typed text in a combo box editor. Putting the caret after
        /// the existing text with an empty selection means the next keystroke adds to that text
        /// instead of replacing it.
        /// </summary>
        private static void OnPreparedCellForEdit(object sender, GridViewPreparingCellForEditEventArgs e)
        {
            var comboEdit = e.EditingElement as ComboBox;
            if (comboEdit != null && e.EditingEventArgs is TextCompositionEventArgs)
            {
                var editableTextBox = comboEdit.ChildrenOfType<TextBox>().FirstOrDefault();
                if (editableTextBox != null)
                {
                    editableTextBox.Select(editableTextBox.Text.Length, 0);
                }
            }
        }

        private static bool IsColumnInView(GridViewColumn column, GridViewRow visibleRow)
        {
            // True when the row has a realized cell for the column.
            return visibleRow.Cells.SingleOrDefault(c => c.Column.Equals(column)) != null;
        }

        /// <summary>
        /// Measures the widest cell content. The column is shrunk to 1 pixel and the cells are
        /// arranged at their desired size so that the content reports its natural width. The width
        /// is then restored and the column is set to the widest content plus the content
        /// presenter's left margin on both sides. Example: widest content 80, margin 5, giving a
        /// width of 90.
        /// </summary>
        private static void AutoFitColumn(GridViewColumn column, List<GridViewRow> visibleRows)
        {
            var visibleCells = visibleRows.Select(r => r.Cells.Single(c => c.Column.Equals(column))).ToList();

            // The original width is restored before the final assignment so that the measuring
            // pass leaves no visible change if a later step throws.
            var columnWidth = column.ActualWidth;
            column.Width = 1;
            visibleCells.ForEach(c => c.Arrange(new Rect(c.DesiredSize)));
            var maxWidthElement = visibleCells
                                      .Select(c => (FrameworkElement)c.Content).OrderByDescending(f => f.ActualWidth)
                                      .First();
            column.Width = columnWidth;
            visibleCells.ForEach(c => c.Arrange(new Rect(c.DesiredSize)));

            var cell = maxWidthElement.FindVisualAncestor<GridViewCell>();
            var contentPresenter = (ContentPresenter)cell.Template.FindName("PART_ContentPresenter", cell);
            var delta = contentPresenter.Margin.Left;

            // ActualWidth is used when IsOverlapping reports the content overlapping its cell
            // horizontally; otherwise DesiredSize.Width is used.
            column.Width = (maxWidthElement.IsOverlapping(cell, Direction.Horizontal)
                ? maxWidthElement.ActualWidth
                : maxWidthElement.DesiredSize.Width) + 2 * delta;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= this.OnLoaded;

            if (this.CanUserAutoFitColumns)
            {
                // The handler is added to the grid, so double-clicks from anywhere bubble to it.
                // OnColumnHeaderGripperDoubleClick filters for header grippers.
                this.AddHandler(
                    MouseDoubleClickEvent,
                    new RoutedEventHandler(this.OnColumnHeaderGripperDoubleClick));
            }
        }

        private void OnFilterOperatorsLoading(
            object sender,
            Telerik.Windows.Controls.GridView.FilterOperatorsLoadingEventArgs filterOperatorsLoadingEventArgs)
        {
            // Filter menus open with Contains as the first operator.
            filterOperatorsLoadingEventArgs.DefaultOperator1 = FilterOperator.Contains;
        }

        /// <summary>
        /// Restores the current cell after a reset by selecting the same entity again. If the cell
        /// is invalid or its item is not an IClientEntity, only the selection list is refreshed.
        /// When the virtual source is still loading, selection waits for its next ItemsLoaded.
        /// ItemsSource must be VirtualQueryableEntities here, since the cast is direct.
        /// </summary>
        private void TryReselectCurrentCell()
        {
            if (this.CurrentCellInfo == null || this.SelectedCells == null || !this.SelectedCells.Any())
            {
                return;
            }

            var cellInfo = this.CurrentCellInfo;
            if (!cellInfo.IsValid() || !(cellInfo.Item is IClientEntity))
            {
                this.updateInternalSelectedItemsTimer.Change(SelectionUpdateDelayMs, Timeout.Infinite);
                return;
            }

            var virtualQueryableEntities = (VirtualQueryableEntities)this.ItemsSource;
            if (virtualQueryableEntities.IsRequestingItems)
            {
                // Declared before assignment so the lambda can unsubscribe itself, making the wait
                // one-shot.
                EventHandler<VirtualQueryableCollectionViewItemsLoadedEventArgs> eventHandler = null;

                eventHandler = (s, e) =>
                    {
                        virtualQueryableEntities.ItemsLoaded -= eventHandler;
                        // Input priority lets the grid finish processing the loaded items before
                        // the cell is selected.
                        this.Dispatcher.BeginInvoke(
                                     (Action)(() => this.SelectCell(cellInfo)),
                                     DispatcherPriority.Input);
                    };

                virtualQueryableEntities.ItemsLoaded += eventHandler;
            }
            else
            {
                this.Dispatcher.BeginInvoke(
                    (Action)(() => this.SelectCell(cellInfo)),
                    DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Matches by Id and AddedId rather than by reference, so a reloaded instance of the same
        /// entity is found. The column is found by UniqueName. If either lookup fails, only the
        /// selection list is refreshed.
        /// </summary>
        private void SelectCell(GridViewCellInfo cellInfo)
        {
            var cellEntity = (IClientEntity)cellInfo.Item;
            var item = this.Items.OfType<IClientEntity>().FirstOrDefault(
                entity => entity.Id == cellEntity.Id && entity.AddedId == cellEntity.AddedId);
            var column = this.Columns[cellInfo.Column.UniqueName];
            if (item != null && column != null)
            {
                var cell = new GridViewCellInfo(item, column, this);
                this.SelectCellAndMakeCurrent(cell);
            }
            else
            {
                this.updateInternalSelectedItemsTimer.Change(SelectionUpdateDelayMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Marshals to the dispatcher, where the selection collections may be read. Selected rows
        /// take priority. Otherwise the distinct items of the selected cells are used: three cells
        /// across two rows give two items. The value assigned is a lazy query.
        /// </summary>
        private void UpdateInternalSelectedItemsTimerCallback(object state)
        {
            this.Dispatcher.BeginInvoke(
                (Action)(() =>
                    {
                        if (this.SelectedItems != null && this.SelectedItems.Any())
                        {
                            this.InclusiveSelectedItems = this.SelectedItems.OfType<System.Dynamic.DynamicObject>();
                            return;
                        }

                        this.InclusiveSelectedItems =
                            this.SelectedCells.Select(c => c.Item).OfType<System.Dynamic.DynamicObject>().Distinct();
                    }));
        }

        private void OnCellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {
            // Copies a committed new value to every other selected cell in the edited column. It
            // does nothing for a null value, an unchanged reference, a cancelled edit, or fewer
            // than two selected cells.
            if (e.NewData == null || ReferenceEquals(e.NewData, e.OldData) || e.EditAction == GridViewEditAction.Cancel
                || this.SelectedCells == null || this.SelectedCells.Count < 2)
            {
                return;
            }

            var editedCell = e.Cell;
            var newValue = e.NewData;
            // The binding path of the edited column names the member written on each item, by
            // dynamic member set or by reflection.
            var propertyName = editedCell.DataColumn.DataMemberBinding.Path.Path;
            var firstSelectedCell = this.SelectedCells.First();
            if (firstSelectedCell == null)
            {
                return;
            }

            // The type of the first selected item chooses the write path for all cells.
            var itemType = firstSelectedCell.Item.GetType();
            // Only cells in the edited column are written; entities whose field is marked ReadOnly
            // are skipped even if selected. The query is lazy and is evaluated in the loops below.
            var gridViewCellInfos = this.SelectedCells.Where(
                cell =>
                    {
                        var equals = object.Equals(cell.Column, editedCell.Column);
                        if (cell.Item is IClientEntity entity)
                        {
                            if (entity[propertyName].GetFieldProperty<bool>("ReadOnly"))
                            {
                                return false;
                            }
                        }

                        return equals;
                    });
            // Dynamic items get the value through TrySetMember with a case-insensitive binder. Its
            // return value is ignored, so members that the item refuses to set are left unchanged.
            if (typeof(System.Dynamic.DynamicObject).IsAssignableFrom(itemType))
            {
                var setMemberBinder = new BasicSetMemberBinder(propertyName, true);
                foreach (var cell in gridViewCellInfos)
                {
                    if (cell.Item is System.Dynamic.DynamicObject item)
                    {
                        item.TrySetMember(setMemberBinder, newValue);
                    }
                }
            }
            else
            {
                // Reflection path: looks up a public instance property with that name on the first
                // item's type and sets it on each matching cell's item.
                var property = itemType.GetProperty(
                    propertyName,
                    BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.Instance);
                foreach (var cell in gridViewCellInfos)
                {
                    property.SetValue(cell.Item, newValue);
                }
            }
        }

        /// <summary>
        /// Notifies a VirtualQueryableEntities source before rows are removed. Other sources are
        /// ignored.
        /// </summary>
        private void OnDeleting(object sender, GridViewDeletingEventArgs e)
        {
            var itemsSource = this.ItemsSource as VirtualQueryableEntities;
            if (itemsSource != null)
            {
                itemsSource.OnDeleting();
            }
        }

        private void OnDeleted(object sender, GridViewDeletedEventArgs gridViewDeletedEventArgs)
        {
            // raise property changed with a new list so that it updates
            this.InclusiveSelectedItems = this.InclusiveSelectedItems.ToList();
            // The source is notified after InclusiveSelectedItems has been replaced with a
            // materialized copy.
            var itemsSource = this.ItemsSource as VirtualQueryableEntities;
            if (itemsSource != null)
            {
                itemsSource.OnDeleted();
            }
        }

        /// <summary>
        /// Carries only the member name and the ignore-case flag to DynamicObject.TrySetMember.
        /// FallbackSetMember belongs to DLR call-site binding, which this code never performs.
        /// </summary>
        private sealed class BasicSetMemberBinder : System.Dynamic.SetMemberBinder
        {
            public BasicSetMemberBinder(string name, bool ignoreCase)
                : base(name, ignoreCase)
            {
            }

            public override System.Dynamic.DynamicMetaObject FallbackSetMember(System.Dynamic.DynamicMetaObject target, System.Dynamic.DynamicMetaObject value, System.Dynamic.DynamicMetaObject errorSuggestion)
            {
                return null;
            }
        }

        /// <summary>
        /// Only absolute and SizeToHeader widths are accepted. A star or auto width is reverted to
        /// the column's original width.
        /// </summary>
        private void OnColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            if (!e.NewWidth.IsAbsolute && !e.NewWidth.IsSizeToHeader)
            {
                e.Column.Width = e.OriginalWidth;
            }
        }

        /// <summary>
        /// Acts only on a double-click whose source is a Border templated inside a header gripper
        /// Thumb. The left gripper fits the previous visible column; the right gripper fits the
        /// header's own column. The horizontal offset is restored afterwards because auto-fit may
        /// scroll.
        /// </summary>
        private void OnColumnHeaderGripperDoubleClick(object sender, RoutedEventArgs e)
        {
            var border = e.OriginalSource as Border;
            if (border == null)
            {
                return;
            }

            var gripper = border.TemplatedParent as Thumb;
            if (gripper == null)
            {
                return;
            }

            var header = gripper.FindVisualAncestor<GridViewHeaderCell>();
            if (header == null)
            {
                return;
            }

            var column = header.Column;
            switch (gripper.Name)
            {
                case "PART_LeftHeaderGripper":
                    column = this.GetPreviousVisibleColumn(column.DisplayIndex);
                    if (column == null)
                    {
                        return;
                    }

                    break;
                case "PART_RightHeaderGripper":
                    break;
                default:
                    return;
            }

            var scrollViewer = (GridViewScrollViewer)this.itemsScrollViewerProperty.GetValue(this);
            var visibleRows = this.GetRowsInView(scrollViewer);

            if (visibleRows.Any())
            {
                var offset = scrollViewer.HorizontalOffset;
                this.TryAutoFitColumn(column, visibleRows, this.GetColumnsInView());

                scrollViewer.ScrollToHorizontalOffset(offset);
            }
        }

        /// <summary>
        /// Scrolls to the left end, then to the total width of the visible columns before this one.
        /// Example: widths 100 and 80 ahead of the column give offset 180. A column not in the list
        /// has IndexOf -1, Take returns nothing, and the offset is 0.
        /// </summary>
        private void ScrollColumnIntoView(GridViewColumn column, List<GridViewColumn> visibleColumns)
        {
            var scrollViewer = (GridViewScrollViewer)this.itemsScrollViewerProperty.GetValue(this);
            scrollViewer.ScrollToLeftEnd();
            scrollViewer.ScrollToHorizontalOffset(
                visibleColumns.Take(visibleColumns.IndexOf(column)).Sum(c => c.ActualWidth));
        }

        /// <summary>
        /// Re-raises the selection block manager's notification to internal subscribers. It does
        /// nothing when there are none.
        /// </summary>
        private void OnRowSelectionChanging(object sender, RowSelectionChangingEventArgs args)
        {
            if (this.RowSelectionChanging == null)
            {
                return;
            }

            this.RowSelectionChanging(sender, args);
        }

        #endregion
    }
}
