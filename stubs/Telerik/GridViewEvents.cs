// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls, .GridView): the event data, enums, commands and
// keyboard command provider of the grid views, as part 025 uses them. Not Telerik's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows
{
    /// <summary>Routed event data of the Telerik controls.</summary>
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs() { }
        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>Which part of the grid a selection takes.</summary>
    public enum GridViewSelectionUnit { FullRow, Cell, Mixed }

    /// <summary>How an edit ended.</summary>
    public enum GridViewEditAction { Commit, Cancel }

    /// <summary>What pasting skips.</summary>
    [Flags]
    public enum GridViewClipboardPasteMode { None = 0, Cells = 1, SkipHiddenColumns = 2, Default = Cells }

    /// <summary>How a GridViewLength is measured.</summary>
    public enum GridViewLengthUnitType { Auto, Pixel, SizeToCells, SizeToHeader, Star }

    /// <summary>A column width: pixels, star, auto or size-to-header.</summary>
    [System.ComponentModel.TypeConverter(typeof(GridViewLengthConverter))]
    public struct GridViewLength : IEquatable<GridViewLength>
    {
        public GridViewLength(double value) : this(value, GridViewLengthUnitType.Pixel) { }

        public GridViewLength(double value, GridViewLengthUnitType unitType)
        {
            Value = value;
            UnitType = unitType;
        }

        public double Value { get; }
        public GridViewLengthUnitType UnitType { get; }
        public bool IsAbsolute => UnitType == GridViewLengthUnitType.Pixel;
        public bool IsAuto => UnitType == GridViewLengthUnitType.Auto;
        public bool IsStar => UnitType == GridViewLengthUnitType.Star;
        public bool IsSizeToHeader => UnitType == GridViewLengthUnitType.SizeToHeader;
        public bool IsSizeToCells => UnitType == GridViewLengthUnitType.SizeToCells;

        public static GridViewLength Auto => new GridViewLength(1, GridViewLengthUnitType.Auto);
        public static GridViewLength SizeToHeader => new GridViewLength(1, GridViewLengthUnitType.SizeToHeader);
        public static GridViewLength SizeToCells => new GridViewLength(1, GridViewLengthUnitType.SizeToCells);

        public static implicit operator GridViewLength(double value) => new GridViewLength(value);

        public bool Equals(GridViewLength other) => Value.Equals(other.Value) && UnitType == other.UnitType;
        public override bool Equals(object obj) => obj is GridViewLength other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode() ^ (int)UnitType;
        public static bool operator ==(GridViewLength a, GridViewLength b) => a.Equals(b);
        public static bool operator !=(GridViewLength a, GridViewLength b) => !a.Equals(b);
        public override string ToString() => IsAbsolute ? Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : UnitType.ToString();
    }

    /// <summary>The cell of an item in a column (a logical cell, realized or not).</summary>
    public class GridViewCellInfo
    {
        public GridViewCellInfo(object item, GridViewColumn column, GridViewDataControl dataControl)
        {
            Item = item;
            Column = column;
            DataControl = dataControl;
        }

        public GridViewCellInfo(GridViewCell cell) : this(cell?.ParentRow?.Item, cell?.Column, cell?.ParentRow?.GridViewDataControl) { }

        public object Item { get; }
        public GridViewColumn Column { get; }
        public GridViewDataControl DataControl { get; }

        public override bool Equals(object obj) => obj is GridViewCellInfo other && Equals(Item, other.Item) && Equals(Column, other.Column);
        public override int GetHashCode() => (Item?.GetHashCode() ?? 0) ^ (Column?.GetHashCode() ?? 0);
    }

    /// <summary>Items added and removed by a selection change.</summary>
    public class SelectionChangeEventArgs : RadRoutedEventArgs
    {
        public SelectionChangeEventArgs(RoutedEvent routedEvent, object source, IList<object> removedItems, IList<object> addedItems) : base(routedEvent, source)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList<object> AddedItems { get; }
        public IList<object> RemovedItems { get; }
    }

    /// <summary>A selection change about to happen; Cancel keeps the old selection.</summary>
    public class SelectionChangingEventArgs : RadRoutedEventArgs
    {
        public SelectionChangingEventArgs(RoutedEvent routedEvent, object source, IList<object> removedItems, IList<object> addedItems) : base(routedEvent, source)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList<object> AddedItems { get; }
        public IList<object> RemovedItems { get; }
        public bool Cancel { get; set; }
    }

    public class GridViewSelectedCellsChangedEventArgs : EventArgs
    {
        public GridViewSelectedCellsChangedEventArgs(IList<GridViewCellInfo> addedCells, IList<GridViewCellInfo> removedCells)
        {
            AddedCells = addedCells;
            RemovedCells = removedCells;
        }

        public IList<GridViewCellInfo> AddedCells { get; }
        public IList<GridViewCellInfo> RemovedCells { get; }
    }

    public class GridViewCurrentCellChangedEventArgs : RadRoutedEventArgs
    {
        public GridViewCurrentCellChangedEventArgs(RoutedEvent routedEvent, object source, GridViewCell oldCell, GridViewCell newCell) : base(routedEvent, source)
        {
            OldCell = oldCell;
            NewCell = newCell;
        }

        public GridViewCell OldCell { get; }
        public GridViewCell NewCell { get; }
    }

    public class GridViewBeginningEditRoutedEventArgs : RadRoutedEventArgs
    {
        public GridViewBeginningEditRoutedEventArgs(RoutedEvent routedEvent, GridViewCell cell, RoutedEventArgs editingEventArgs) : base(routedEvent, cell)
        {
            Cell = cell;
            EditingEventArgs = editingEventArgs;
        }

        public GridViewCell Cell { get; }
        public GridViewRow Row => Cell?.ParentRow;
        public RoutedEventArgs EditingEventArgs { get; }
        public bool? Cancel { get; set; }
    }

    public class GridViewPreparingCellForEditEventArgs : RadRoutedEventArgs
    {
        public GridViewPreparingCellForEditEventArgs(RoutedEvent routedEvent, object source, GridViewColumn column, GridViewRow row, FrameworkElement editingElement, RoutedEventArgs editingEventArgs) : base(routedEvent, source)
        {
            Column = column;
            Row = row;
            EditingElement = editingElement;
            EditingEventArgs = editingEventArgs;
        }

        public GridViewColumn Column { get; }
        public GridViewRow Row { get; }
        public FrameworkElement EditingElement { get; }
        public RoutedEventArgs EditingEventArgs { get; }
    }

    public class GridViewCellValidatingEventArgs : RadRoutedEventArgs
    {
        public GridViewCellValidatingEventArgs(RoutedEvent routedEvent, GridViewCell cell, object oldValue, object newValue, FrameworkElement editingElement) : base(routedEvent, cell)
        {
            Cell = cell;
            OldValue = oldValue;
            NewValue = newValue;
            EditingElement = editingElement;
            IsValid = true;
        }

        public GridViewCell Cell { get; }
        public GridViewRow Row => Cell?.ParentRow;
        public object OldValue { get; }
        public object NewValue { get; set; }
        public FrameworkElement EditingElement { get; }
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class GridViewCellEditEndedEventArgs : RadRoutedEventArgs
    {
        public GridViewCellEditEndedEventArgs(RoutedEvent routedEvent, GridViewCell cell, GridViewEditAction editAction, object oldData, object newData, FrameworkElement editingElement) : base(routedEvent, cell)
        {
            Cell = cell;
            EditAction = editAction;
            OldData = oldData;
            NewData = newData;
            EditingElement = editingElement;
        }

        public GridViewCell Cell { get; }
        public GridViewEditAction EditAction { get; }
        public object OldData { get; }
        public object NewData { get; }
        public FrameworkElement EditingElement { get; }
    }

    public class GridViewClipboardEventArgs : RadRoutedEventArgs
    {
        public GridViewClipboardEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
        public bool Cancel { get; set; }
    }

    public class GridViewSortingEventArgs : RadRoutedEventArgs
    {
        public GridViewSortingEventArgs(RoutedEvent routedEvent, GridViewColumn column, SortingState oldState, SortingState newState) : base(routedEvent, column)
        {
            Column = column;
            OldSortingState = oldState;
            NewSortingState = newState;
        }

        public GridViewColumn Column { get; }
        public SortingState OldSortingState { get; }
        public SortingState NewSortingState { get; set; }
        public bool Cancel { get; set; }
    }

    /// <summary>A column's sort state.</summary>
    public enum SortingState { None, Ascending, Descending }

    public class GridViewFilteringEventArgs : RadRoutedEventArgs
    {
        public GridViewFilteringEventArgs(RoutedEvent routedEvent, GridViewColumn column) : base(routedEvent, column) { Column = column; }
        public GridViewColumn Column { get; }
        public bool Cancel { get; set; }
    }

    public class GridViewDeletingEventArgs : RadRoutedEventArgs
    {
        public GridViewDeletingEventArgs(RoutedEvent routedEvent, object source, IEnumerable<object> items) : base(routedEvent, source) { Items = items; }
        public IEnumerable<object> Items { get; }
        public bool Cancel { get; set; }
    }

    public class GridViewDeletedEventArgs : RadRoutedEventArgs
    {
        public GridViewDeletedEventArgs(RoutedEvent routedEvent, object source, IEnumerable<object> items) : base(routedEvent, source) { Items = items; }
        public IEnumerable<object> Items { get; }
    }

    public class GridViewAddingNewEventArgs : RadRoutedEventArgs
    {
        public GridViewAddingNewEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
        public object NewObject { get; set; }
        public bool Cancel { get; set; }
    }

    public class GridViewColumnEventArgs : RadRoutedEventArgs
    {
        public GridViewColumnEventArgs(RoutedEvent routedEvent, GridViewColumn column) : base(routedEvent, column) { Column = column; }
        public GridViewColumn Column { get; }
    }

    public class ColumnWidthChangedEventArgs : RadRoutedEventArgs
    {
        public ColumnWidthChangedEventArgs(RoutedEvent routedEvent, GridViewColumn column, GridViewLength originalWidth, GridViewLength newWidth) : base(routedEvent, column)
        {
            Column = column;
            OriginalWidth = originalWidth;
            NewWidth = newWidth;
        }

        public GridViewColumn Column { get; }
        public GridViewLength OriginalWidth { get; }
        public GridViewLength NewWidth { get; }
    }

    public class RowLoadedEventArgs : EventArgs
    {
        public RowLoadedEventArgs(GridViewRowItem row, object dataElement)
        {
            Row = row;
            DataElement = dataElement;
        }

        public GridViewRowItem Row { get; }
        public object DataElement { get; }
    }

    /// <summary>The commands of the grid views (executed through the keyboard command provider).</summary>
    public static class RadGridViewCommands
    {
        /// <summary>
        /// Only these nine commands exist in this stub, while Telerik's RadGridViewCommands defines
        /// many more, such as MoveNext, MovePrevious and SelectAll.
        /// </summary>
        public static readonly RoutedUICommand BeginEdit = new RoutedUICommand("Begin edit", nameof(BeginEdit), typeof(RadGridViewCommands));
        public static readonly RoutedUICommand CommitEdit = new RoutedUICommand("Commit edit", nameof(CommitEdit), typeof(RadGridViewCommands));
        public static readonly RoutedUICommand CancelCellEdit = new RoutedUICommand("Cancel cell edit", nameof(CancelCellEdit), typeof(RadGridViewCommands));
        public static readonly RoutedUICommand ActivateRow = new RoutedUICommand("Activate row", nameof(ActivateRow), typeof(RadGridViewCommands));
        public static readonly RoutedUICommand MoveUp = new RoutedUICommand("Move up", nameof(MoveUp), typeof(RadGridViewCommands));
        public static readonly RoutedUICommand MoveDown = new RoutedUICommand("Move down", nameof(MoveDown), typeof(RadGridViewCommands));
        public static readonly RoutedUICommand MoveLeft = new RoutedUICommand("Move left", nameof(MoveLeft), typeof(RadGridViewCommands));
        public static readonly RoutedUICommand MoveRight = new RoutedUICommand("Move right", nameof(MoveRight), typeof(RadGridViewCommands));
        public static readonly RoutedUICommand Delete = new RoutedUICommand("Delete", nameof(Delete), typeof(RadGridViewCommands));
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>Gives the commands a key runs in a grid.</summary>
    public interface IKeyboardCommandProvider
    {
        IEnumerable<ICommand> ProvideCommandsForKey(Key key);
    }

    /// <summary>The grid's default key commands: F2 edits, Enter commits and moves down, Escape cancels, arrows move, Delete deletes.</summary>
    public class DefaultKeyboardCommandProvider : IKeyboardCommandProvider
    {
        public DefaultKeyboardCommandProvider(GridViewDataControl dataControl)
        {
            DataControl = dataControl;
        }

        protected GridViewDataControl DataControl { get; }

        public virtual IEnumerable<ICommand> ProvideCommandsForKey(Key key)
        {
            var commands = new List<ICommand>();
            var editing = DataControl?.CurrentCell?.IsInEditMode == true;
            // Keys that no case handles give an empty list in this stub, while Telerik's default
            // provider also maps keys such as Home, End, PageUp and PageDown.
            switch (key)
            {
                case Key.F2:
                    commands.Add(RadGridViewCommands.BeginEdit);
                    break;
                case Key.Enter:
                    if (editing) commands.Add(RadGridViewCommands.CommitEdit);
                    else commands.Add(RadGridViewCommands.ActivateRow);
                    commands.Add(RadGridViewCommands.MoveDown);
                    break;
                case Key.Escape:
                    commands.Add(RadGridViewCommands.CancelCellEdit);
                    break;
                case Key.Up:
                    if (!editing) commands.Add(RadGridViewCommands.MoveUp);
                    break;
                case Key.Down:
                    if (!editing) commands.Add(RadGridViewCommands.MoveDown);
                    break;
                case Key.Left:
                    if (!editing) commands.Add(RadGridViewCommands.MoveLeft);
                    break;
                case Key.Right:
                    if (!editing) commands.Add(RadGridViewCommands.MoveRight);
                    break;
                case Key.Tab:
                    if (editing) commands.Add(RadGridViewCommands.CommitEdit);
                    commands.Add((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? RadGridViewCommands.MoveLeft : RadGridViewCommands.MoveRight);
                    commands.Add(RadGridViewCommands.BeginEdit);
                    break;
                case Key.Delete:
                    if (!editing) commands.Add(RadGridViewCommands.Delete);
                    break;
            }
            return commands;
        }
    }

    /// <summary>The operators a column's filter offers; DefaultOperator1 is preselected.</summary>
    public class FilterOperatorsLoadingEventArgs : RadRoutedEventArgs
    {
        public FilterOperatorsLoadingEventArgs(RoutedEvent routedEvent, GridViewColumn column, IEnumerable<FilterOperator> operators) : base(routedEvent, column)
        {
            Column = column;
            AvailableOperators = new List<FilterOperator>(operators);
        }

        public GridViewColumn Column { get; }
        public IList<FilterOperator> AvailableOperators { get; }
        public FilterOperator? DefaultOperator1 { get; set; }
        public FilterOperator? DefaultOperator2 { get; set; }
    }

    /// <summary>The distinct values a column's filter lists; ItemsSource may be replaced.</summary>
    public class GridViewDistinctValuesLoadingEventArgs : RadRoutedEventArgs
    {
        public GridViewDistinctValuesLoadingEventArgs(RoutedEvent routedEvent, GridViewColumn column, IEnumerable itemsSource) : base(routedEvent, column)
        {
            Column = column;
            ItemsSource = itemsSource;
        }

        public GridViewColumn Column { get; }
        public IEnumerable ItemsSource { get; set; }
    }
}
