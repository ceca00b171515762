namespace JaldeMex.ValraRio.Controls;

using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common.Util;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using View;

/// <summary>
/// Remaps grid keys to spreadsheet-style behaviour: Enter commits and moves down, navigation never
/// starts an edit, and Insert is disabled.
/// </summary>
internal class CustomKeyboardCommandProvider
    : DefaultKeyboardCommandProvider
{
    #region fields

    private readonly CiGridView parentGrid;
    private readonly ShiftKeyboardSelectHandler shiftKeyboardSelectHandler;
    private readonly KeyboardMoveHandler keyboardMoveHandler;
    private readonly DeleteKeyHandler deleteKeyHandler;

    #endregion

    #region static fields

    public static ICommand DoNothing { get; private set; }

    static CustomKeyboardCommandProvider()
    {
        // Placeholder command: when the list is not empty, the base grid does not fall back to its
        // own default handling.
        DoNothing = new RelayCommand(() => { }, () => true);
    }
    
    #endregion

    #region ctors
    
    public CustomKeyboardCommandProvider(CiGridView grid) 
        : base(grid)
    {
        this.parentGrid = grid;
        this.shiftKeyboardSelectHandler = new ShiftKeyboardSelectHandler(grid);
        this.keyboardMoveHandler = new KeyboardMoveHandler(grid);
        this.deleteKeyHandler = new DeleteKeyHandler(grid);
    }
    
    #endregion

    public override IEnumerable<ICommand> ProvideCommandsForKey(Key key)
    {
        var commands = base.ProvideCommandsForKey(key).ToList();

        switch (key)
        {
            case Key.Return:
            {
                commands.Clear();
                commands.Add(DoNothing);

                // c.f. OnKeyDown in CiGridView for Enter => we traverse the grid, just like
                // in Excel. For that, we clear all commands, confirm any changes, and move to the next row
                if (this.parentGrid.CurrentCell is { IsInEditMode: true })
                {
                    this.parentGrid.CommitEdit();
                }

                // move one down
                this.keyboardMoveHandler.TryHandleKeyDown(ModifierKeys.None, Key.Down);
                break;
            }

            case Key.Escape:
            {
                // c.f. OnKeyDown in CiGridView for Escape and in CellsPanel for SelectionChanged
                // => Can either cancel edit or clear selection, one at once
                commands.Clear();

                if (this.parentGrid.CurrentCell is { IsInEditMode: true })
                {
                    commands.Add(RadGridViewCommands.CancelCellEdit);
                }
                break;
            }

            // navigation keys
            case Key.Prior:
            case Key.Next:
            case Key.End:
            case Key.Home:
            case Key.Left:
            case Key.Up:
            case Key.Right:
            case Key.Down:
                {
                    // c.f. OnKeyDown in CiGridView => we handle key handling
                    if (Keyboard.Modifiers == ModifierKeys.Shift
                        || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                        && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    {
                        // block has dimensions => convert to row/column selection
                        this.shiftKeyboardSelectHandler.TryHandleKeyDown(Keyboard.Modifiers, key);
                        commands.Clear();

                        commands.Add(DoNothing);
                    }
                    else if (this.keyboardMoveHandler.TryHandleKeyDown(Keyboard.Modifiers, key))
                    {
                        commands.Clear();

                        // do nothing: We will move instead and begin the edit there
                        commands.Add(DoNothing);
                    }
                    else
                    {
                        // avoid editing a cell when we arrived there
                        commands.Remove(RadGridViewCommands.BeginEdit);
                    }

                    break;
                }

            case Key.Tab:
            case Key.OemBackTab:
            {
                // avoid editing a cell when we arrived there
                if (this.parentGrid.CurrentCell is { IsInEditMode: false })
                {
                    commands.Remove(RadGridViewCommands.BeginEdit);
                }

                break;
            }

            case Key.Insert:
            {
                // Don't process this command, our grid view does not support inserting a new item at a specific index
                commands.Clear();
                break;
            }

            case Key.Delete:
            {
                // Clears cell content in place instead of removing rows, which would raise
                // row-removal notifications.
                if (this.deleteKeyHandler.TryHandleKeyDown(Keyboard.Modifiers, key))
                {
                    commands.Clear();

                    // do nothing: We will delete/clear the content ourselves and don't want any DataRowRemove notifications
                    commands.Add(DoNothing);
                }
                break;
            }
        }

        return commands;
    }
}
