/*
 * Takes over pasting in a RadGridView whose items are VirtualQueryableEntities and whose data
 * context is an EntityViewModel; any other grid keeps the default paste. On Pasting it cancels the
 * built-in paste and starts an async run. That run reads the clipboard as a table, finds the
 * top-left selected cell, loads the target rows from the server, fetches the available projects
 * and then writes the values row by row. The loadTask field is the shared state that drops further
 * paste requests while a load is running. Rows past the end are added when the collection allows
 * it, and change notifications are raised once at the end.
 */
namespace JaldeMex.ValraRio.Controls;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interactivity;
using Services;
using SCADASystem;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

public class PasteVirtualEntitiesBehavior
    : Behavior<RadGridView>
{
    #region fields

    /// <summary>
    /// Non-null only from the start of LoadItemsAsync until the finally block in LoadRowsAndPaste.
    /// </summary>
    private Task<bool> loadTask;

    #endregion

    #region overridden Behavior<RadGridView> methods

    protected override void OnAttached()
    {
        base.OnAttached();

        this.AssociatedObject.Pasting += this.OnPasting;
    }

    protected override void OnDetaching()
    {
        this.AssociatedObject.Pasting -= this.OnPasting;

        base.OnDetaching();
    }

    #endregion

    #region event handling

    private void OnPasting(object sender, GridViewClipboardEventArgs args)
    {
        var virtualQueryableEntities
            = this.AssociatedObject.ItemsSource as VirtualQueryableEntities;
        
        var entityViewModel
            = this.AssociatedObject.DataContext as EntityViewModel;

        if (virtualQueryableEntities == null || entityViewModel == null)
        {
            return;
        }

        // The built-in paste is cancelled even while a load is running, so a repeated paste is
        // dropped instead of falling back to the default behavior.
        args.Cancel = true;

        // guard against multiple paste requests
        if (this.loadTask != null)
        {
            return;
        }

        // The returned task is not awaited, so OnPasting returns at once.
        this.LoadRowsAndPaste(virtualQueryableEntities, entityViewModel).Ignore();
    }

    #endregion

    private async Task LoadRowsAndPaste(
        VirtualQueryableEntities virtualQueryableEntities,
        EntityViewModel entityViewModel)
    {
        // A null clipboard table ends the paste with no change.
        var clipboardTable = ClipboardHelper.GetClipboardAsTable();

        if (clipboardTable == null)
        {
            return;
        }

        // Item2 is the index of the first item to paste into; Item1 is the cell whose column
        // starts each partial row.
        var topLeftSelectedCell = this.AssociatedObject.GetTopLeftSelectedCellStartingFromTop(
            virtualQueryableEntities.LoadedItems);
        
        if (topLeftSelectedCell == null)
        {
            return;
        }

        // load all rows from the server that we will overwrite with the clipboard content
        this.loadTask = virtualQueryableEntities.LoadItemsAsync(
            topLeftSelectedCell.Item2, 
            clipboardTable.Count, 
            false);

        // Both are assigned inside the try, so they are definitely set once the finally has run.
        bool loadComplete;
        AvailableProjectsArgs availableProjects;

        try
        {
            loadComplete = await this.loadTask;

            availableProjects = await entityViewModel.AvailableProjects.GetProjectsAsync();
        }
        finally
        {
            // Cleared only after the project list has also arrived, so pastes stay blocked through
            // both awaits. If either await throws, the field is still reset.
            this.loadTask = null;
        }

        if (!loadComplete)
        {
            // user canceled server request
            return;
        }

        this.Paste(virtualQueryableEntities, clipboardTable, topLeftSelectedCell, availableProjects);
    }

    private void Paste(
        VirtualQueryableEntities virtualQueryableEntities,
        List<List<string>> clipboardTable,
        Tuple<GridViewCellInfo, int> topLeftSelectedCell,
        AvailableProjectsArgs availableProjects)
    {
        // itemIndex moves forward once per clipboard row, even over slots that are not client
        // entities. Starting at index 4 with three rows, items 4, 5 and 6 are targeted.
        int itemIndex = topLeftSelectedCell.Item2;
        int addedItemsCount = 0;

        foreach (var srcRow in clipboardTable)
        {
            IClientEntity entity;

            // An index at or past VirtualItemCount needs a new entity; if adding is not allowed,
            // the remaining clipboard rows are dropped.
            if (itemIndex >= virtualQueryableEntities.VirtualItemCount)
            {
                if (!virtualQueryableEntities.CanAddNew)
                {
                    break;
                }

                entity = virtualQueryableEntities.AddNewAndCommit(true);
                // Counted so that OnEndMultiRowEdit learns how many items were added.
                addedItemsCount++;
            }
            else
            {
                entity = virtualQueryableEntities.GetItemAt(itemIndex) as IClientEntity;

                // A slot that is not a client entity is skipped, and its clipboard row is used up.
                if (entity == null)
                {
                    ++itemIndex;
                    continue;
                }
            }

            // The copyable fields set the full-row layout that each clipboard row is compared
            // against.
            var dstFields = entity.EntityDefinition.FieldDefinitions
                .Where(f => f.IsCopyable)
                .ToList();

            // A row with exactly as many cells as copyable fields is taken as a whole entity and
            // mapped by field order. Otherwise the cells are pasted column by column, starting at
            // the selected column.
            if (srcRow.Count == dstFields.Count)
            {
                if (!virtualQueryableEntities.CanAddNew)
                {
                    return;
                }

                // copy and paste entries in matching order
                var values = dstFields
                    .Zip(srcRow)
                    .ToDictionary(x => x.Item1.FieldDefinitionRef, x => (object) x.Item2);

                // make sure pasted project is accessible
                if (values.TryGetValue(
                    "PROJECTNAME",
                    out var project)
                    && !availableProjects.AvailableProjects.Contains<object>(project))
                {
                    // A project that is not in the available list is replaced by the main project.
                    values["PROJECTNAME"] = availableProjects.MainProject;
                }

                // make sure the guid is unique if it exists
                if (values.ContainsKey("GUID"))
                {
                    values["GUID"] = System.Guid.NewGuid().ToString();
                }

                // All mapped fields are written in a single UpdateFields call.
                entity.UpdateFields(values);

                ++itemIndex;
            }
            else
            {
                // copy and paste starts with the current column
                // if we have more clipboard entries than visible columns, we stop as soon
                // as we run out of columns
                var currentColumn = topLeftSelectedCell.Item1.Column;

                foreach (var value in srcRow)
                {
                    if (currentColumn == null)
                    {
                        break;
                    }

                    // A non-pasteable column still uses up its clipboard cell: the value is
                    // dropped and the next column is taken, so later values keep their positions.
                    if (currentColumn is EntityFieldColumn copyColumn
                        && !copyColumn.IsPasteable)
                    {
                        currentColumn = this.GetNextColumn(currentColumn.DisplayIndex);
                        continue;
                    }

                    // Read-only columns or fields also use up their value without writing it.
                    if (!currentColumn.IsReadOnly && !entity[currentColumn.UniqueName].GetFieldProperty<bool>("ReadOnly"))
                    {
                        entity.UpdateField(currentColumn.UniqueName, value);
                    }

                    currentColumn = this.GetNextColumn(currentColumn.DisplayIndex);
                }

                ++itemIndex;
            }
        }

        // raise events only after all edits have completed to avoid refreshing the grid view while editing
        virtualQueryableEntities.OnEndMultiRowEdit(addedItemsCount);
    }

    /// <summary>
    /// Returns the column after the given display index, or null past the end; when
    /// SkipHiddenColumns is set, hidden columns are passed over.
    /// </summary>
    private GridViewColumn GetNextColumn(int currentDisplayIndex)
    {
        if (this.AssociatedObject.ClipboardPasteMode.HasFlag(
            GridViewClipboardPasteMode.SkipHiddenColumns))
        {
            return this.AssociatedObject.GetNextVisibleColumn(currentDisplayIndex);
        }

        try
        {
            // ColumnFromDisplayIndex throws for an index past the last column; the catch turns
            // that into null, which ends the row.
            return this.AssociatedObject.ColumnFromDisplayIndex(currentDisplayIndex + 1);
        }
        catch (System.ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
