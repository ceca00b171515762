/*
 * Replaces the grid's built-in copy with its own. It cancels the default copy, builds a list of
 * rows of strings from the current selection, and puts them on the clipboard as tab-separated
 * Unicode text through WriterFactory. When whole entities are selected, each copyable field of
 * each entity is copied; otherwise the selected cell block is copied cell by cell, according to
 * each column's type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interactivity;
using JaldeMex.ValraRio.Controls.View;
using JaldeMex.ValraRio.Services;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace JaldeMex.ValraRio.Controls
{
    public class CopyEntitiesBehavior : Behavior<CiGridView>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Copying += OnCopying;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Copying -= OnCopying;
            base.OnDetaching();
        }

        /// <summary>
        /// Each format in the array gets its own writer, so every listed format adds one more
        /// representation of the same rows to the clipboard object. With Unicode text, rows
        /// [["A","B"],["C"]] become "A\tB" and "C", each followed by Environment.NewLine.
        /// </summary>
        private static void Copy(List<List<string>> selectionData)
        {
            //We create different formats for the clipboard
            var supportedDataFormats = new[] {DataFormats.UnicodeText};
            var clipboardData = new DataObject();
            foreach (var format in supportedDataFormats)
            {
                var writer = WriterFactory.Create(format, selectionData);
                clipboardData.SetData(format, writer.Render(), false);
            }
            Clipboard.SetDataObject(clipboardData);
        }

        private void OnCopying(object sender, GridViewClipboardEventArgs args)
        {
            // The default copy is cancelled before any check, so when there is no valid selection
            // block nothing is copied at all.
            args.Cancel = true;
            ISelectionBlock currentSelectionBlock;
            if (!AssociatedObject.TryGetCurrentSelectionBlock(out currentSelectionBlock) || !currentSelectionBlock.IsValid) return;
            
            var currentGrid = sender as CiGridView;
            if (currentGrid != null && currentGrid.SelectedItems.Any())
            {
                var rowEntities = new List<List<string>>();
                // Selected items that are not IClientEntity are skipped, so a mixed selection
                // copies only the entity rows.
                var selectedEntities = currentGrid.SelectedItems.OfType<IClientEntity>().ToList();
                foreach (var row in selectedEntities)
                {
                    var rowData = new List<string>();
                    // Round trip value
                    foreach (var column in row.EntityDefinition.FieldDefinitions.Where(f => f.IsCopyable))
                    {
                        var value = row[column.Index].Value;
                        // Binary field values become Base64, so bytes 1, 2, 3 copy as "AQID"; a
                        // null value becomes an empty string.
                        var byteArray = value as byte[];
                        if (byteArray != null)
                        {
                            rowData.Add(System.Convert.ToBase64String(byteArray));
                        }
                        else
                        {
                            rowData.Add((value ?? string.Empty).ToString());
                        }
                    }
                    rowEntities.Add(rowData);
                }

                Copy(rowEntities);
            }
            else
            {
                // In cell mode, rows are taken from the block's top-left corner, and each cell's
                // value depends on its column type, checked from the most specific type down.
                Copy(currentSelectionBlock.BlockFromTopLeft
                    .Select(row => row.Item2.Select(cell =>
                    {
                        var entityFieldColumn = cell.Column as EntityFieldColumn;
                        if (entityFieldColumn != null)
                        {
                            return entityFieldColumn.GetCopyableValueForItem(cell.Item);
                        }
                        var boundColumn = cell.Column as GridViewBoundColumnBase;
                        if (boundColumn != null)
                        {
                            return (boundColumn.GetValueForItem(cell.Item) ?? string.Empty).ToString();
                        }
                        //For image and button columns we copy nothing but empty cell.
                        return string.Empty;
                    }).ToList()).ToList());
            }
        }
    }
}
