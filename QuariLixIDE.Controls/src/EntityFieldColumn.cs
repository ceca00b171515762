/*
 * Defines a grid column tied to one field definition of client entities and decides per field how
 * cells are shown, edited, copied, pasted and cleared. The constructor fixes the copy and paste
 * flags and the clear action from the field reference, so PASSWORD and SEED are kept off the
 * clipboard, and clearing a PASSWORD also clears SEED and PWD_VER. CreateCellElement masks
 * PASSWORD and SEED text and greys read-only cells. CreateCellEditElement picks a combo box or a
 * text box and binds either one to the path of DataMemberBinding. GetCopyableValueForItem and
 * DeleteValueForItem serve callers doing clipboard copy and delete, and a visibility change clears
 * cell selections in the owning grid.
 */
namespace JaldeMex.ValraRio.Controls;

using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Services;
using SCADASystem;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using View;
using static ArchestrA.Visualization.Client.Common.ThrowHelper;

public class EntityFieldColumn
    : CiGridViewColumn
{
    #region fields

    private readonly IFieldDefinition fieldDefinition;

    private readonly CiGridView gridView;
    
    /// <summary>
    /// DeleteValueForItem runs this action. By default it writes an empty string into this column's
    /// field, and the constructor replaces it for PASSWORD.
    /// </summary>
    private readonly Action<IClientEntity> deleteValueForEntity;

    #endregion

    #region ctors

    public EntityFieldColumn(IFieldDefinition fieldDefinition, CiGridView gridView)
    {
        ThrowIfArgumentNull(fieldDefinition, nameof(fieldDefinition));
        ThrowIfArgumentNull(gridView, nameof(gridView));

        this.fieldDefinition = fieldDefinition;
        this.gridView = gridView;

        this.Category = this.fieldDefinition.Category;
        // The handler reacts only to IsVisible changes, and only while a cell-mode selection block
        // exists.
        this.PropertyChanged += this.PropertyChangedHandler;

        this.IsCopyable = true;
        this.IsPasteable = true;
        // The lambda captures this, so UniqueName is read when the delete runs, not when the
        // column is built.
        this.deleteValueForEntity = clientEntity => clientEntity.UpdateField(this.UniqueName, string.Empty);

        switch (this.fieldDefinition.FieldDefinitionRef)
        {
            case "PASSWORD":
                this.IsCopyable = false;
                this.IsPasteable = false;
                this.deleteValueForEntity =
                    clientEntity =>
                    {
                        // Clearing the password also empties SEED and PWD_VER on the same entity,
                        // so the three fields end up blank together.
                        clientEntity.UpdateField("PASSWORD", string.Empty);
                        clientEntity.UpdateField("SEED", string.Empty);
                        clientEntity.UpdateField("PWD_VER", string.Empty);
                    };
                break;

            // SEED keeps the default delete action but, like PASSWORD, is neither copied nor
            // pasted.
            case "SEED":
                this.IsCopyable = false;
                this.IsPasteable = false;
                break;
        }
    }

    #endregion

    #region properties

    public bool IsDefaultColumn { get; set; }

    public bool IsCopyable { get; set; }

    public bool IsPasteable { get; set; }

    #endregion

    #region overridden CiGridViewColumn methods

    public override FrameworkElement CreateCellElement(GridViewCell cell, object dataItem)
    {
        var cellElement = base.CreateCellElement(cell, dataItem);

        // Only text cells of client entities are changed; any other item or element is returned as
        // the base built it.
        if (!(dataItem is IClientEntity clientEntity)
            || !(cellElement is TextBlock text))
        {
            return cellElement;
        }

        if (this.UniqueName == "PASSWORD")
        {
            switch (clientEntity.EditState)
            {
                // Placeholder rows keep their normal text, so the new-row placeholder is never
                // masked.
                case EditState.Placeholder:
                    break;

                case EditState.Modified:
                    // A modified entity shows the mask unless PASSWORD itself was edited to an
                    // empty string; if the indexer yields null for PASSWORD, the mask is shown.
                    if (!(clientEntity.ModifiedFields["PASSWORD"] is { } modifiedPasswordField)
                        || !string.Empty.Equals(modifiedPasswordField.Value))
                    {
                        text.Text = "●●●●●●";
                    }
                    else
                    {
                        text.Text = string.Empty;
                    }
                    break;

                case EditState.Added:
                    // An added entity works the other way round: the mask appears only when a
                    // non-empty PASSWORD was entered, otherwise the cell is blank.
                    if (clientEntity.ModifiedFields["PASSWORD"] is { } passwordField
                        && !string.Empty.Equals(passwordField.Value))
                    {
                        text.Text = "●●●●●●";
                    }
                    else
                    {
                        text.Text = string.Empty;
                    }
                    break;

                // Any other edit state shows the mask.
                default:
                    text.Text = "●●●●●●";
                    break;
            }
        }
        else if (this.UniqueName == "SEED"
                 && clientEntity.EditState != EditState.Placeholder)
        {
            // SEED shows a shorter mask on every row except the placeholder.
            text.Text = "●●●";
        }

        // The per-field ReadOnly property only greys the text here; editing is held back by
        // CreateCellEditElement and PrepareCellForEdit.
        var isReadOnly = clientEntity[this.UniqueName].GetFieldProperty<bool>(
            "ReadOnly");

        if (isReadOnly)
        {
            text.Foreground = DisabledBrush;
        }

        return cellElement;
    }

    public override FrameworkElement CreateCellEditElement(GridViewCell cell, object dataItem)
    {
        if (!(dataItem is IClientEntity clientEntity))
        {
            // Non-entity rows get no edit element.
            return null;
        }

        var isReadOnly = clientEntity[this.UniqueName].GetFieldProperty<bool>(
            "ReadOnly");

        // First throws InvalidOperationException when no definition matches the column's
        // UniqueName. This local shadows the field of the same name, and the check below uses
        // both.
        var fieldDefinition = clientEntity.EntityDefinition.FieldDefinitions.First(
            definition => definition.FieldDefinitionRef == cell.Column.UniqueName);

        // show a combo box for standard values, reference fields and
        // include entries project name. then we can always update the reference table
        if (fieldDefinition.RepositoryLinkPath.Count() != 0
            || string.Equals(fieldDefinition.FieldDefinitionRef, "PROJECTNAME", StringComparison.OrdinalIgnoreCase)
            || string.Equals(this.fieldDefinition.EntityDefinitionRef, "INCLUDE", StringComparison.OrdinalIgnoreCase) 
            && string.Equals(this.fieldDefinition.FieldDefinitionRef, "NAME", StringComparison.OrdinalIgnoreCase))
        {
            // A read-only field skips the combo box and falls through to the read-only text box
            // below.
            if (!isReadOnly)
            {
                // BindingTarget is switched for each edit element, so the value binding targets
                // the combo box text here and the text box text below.
                this.BindingTarget = ComboBox.TextProperty;

                // Fields limited to standard values get a non-editable combo box, so only listed
                // values can be picked.
                var comboBox = new ComboBox
                {
                    IsEditable = !this.fieldDefinition.IsLimitedToStandardValues
                };

                // The inner text box exists only once the template is applied, so MaxLength is set
                // on Loaded; a template without PART_EditableTextBox gets no limit.
                comboBox.Loaded += (sender, e) =>
                {
                    if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is TextBox editableTextBox)
                    {
                        editableTextBox.SetValue(TextBox.MaxLengthProperty, fieldDefinition.MaxLength);
                    }
                };

                // The items come from the standard-values enumeration property derived from the
                // same data path.
                comboBox.SetBinding(
                    ItemsControl.ItemsSourceProperty,
                    this.CreateLinkedSourceBinding());

                comboBox.SetBinding(
                    this.BindingTarget,
                    this.CreateValueBinding());

                return comboBox;
            }
        }

        // Default path: a plain text box limited to the field's MaxLength, read-only when the
        // entity marks the field so.
        this.BindingTarget = TextBox.TextProperty;

        var textBox = new TextBox
        {
            MaxLength = this.fieldDefinition.MaxLength,
            IsReadOnly = isReadOnly
        };

        textBox.SetBinding(this.BindingTarget, this.CreateValueBinding());

        return textBox;
    }
    #endregion

    #region methods

    public string GetCopyableValueForItem(object item)
    {
        // Non-copyable columns yield an empty string rather than null, so the clipboard text keeps
        // its column positions.
        if (!this.IsCopyable)
        {
            return string.Empty;
        }

        var value = this.GetValueForItem(item);

        // Byte arrays are copied as Base64; for example, the bytes 1, 2, 3 become "AQID".
        if (value is byte[] byteValue)
        {
            return Convert.ToBase64String(byteValue);
        }

        // Null becomes an empty string; any other value uses its ToString.
        return (value ?? string.Empty).ToString();
    }

    public void DeleteValueForItem(object item)
    {
        if (!(item is IClientEntity clientEntity))
        {
            return;
        }

        // skip this as the item is deleted anyways
        if (clientEntity.EditState == EditState.Deleted)
        {
            return;
        }

        // skip read only
        if (this.IsReadOnly
            || clientEntity[this.UniqueName].GetFieldProperty<bool>("ReadOnly"))
        {
            return;
        }

        // Runs the action chosen in the constructor, which for PASSWORD clears three fields.
        this.deleteValueForEntity(clientEntity);
    }

    protected override object GetCellContent(object item)
    {
        if (item is IClientEntity entity)
        {
            // The display value is fetched by the definition's Index, not by UniqueName.
            return entity.GetFieldDisplayValue(fieldDefinition.Index);
        }

        return base.GetCellContent(item);
    }

    protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
    {
        // skipped the entire edit process if user clicked on this cell (c.f. comments in CiGridViewCellHandler)
        if (editingElement is TextBox { IsReadOnly: true })
        {
            return null;
        }

        return base.PrepareCellForEdit(editingElement, editingEventArgs);
    }

    private Binding CreateValueBinding()
    {
        // TwoWay with a LostFocus trigger writes the edited value back only when the editor loses
        // focus, and binding exceptions show up as validation errors.
        return new Binding
        {
            Mode = BindingMode.TwoWay,
            NotifyOnValidationError = true,
            ValidatesOnExceptions = true,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
            Path = new PropertyPath(this.DataMemberBinding.Path.Path)
        };
    }

    private Binding CreateLinkedSourceBinding()
    {
        // One-way only: the list of standard values is read, never written back.
        return new Binding(PropertyMetadataHelper.ToStandardValuesEnumerationProperty(this.DataMemberBinding.Path.Path))
        {
            Mode = BindingMode.OneWay
        };
    }

    private void PropertyChangedHandler(object sender, PropertyChangedEventArgs e)
    {
        // Clearing happens only when a column's visibility changes while a cell-mode selection
        // block is active; row or column selections are kept.
        if (e.PropertyName == nameof(this.IsVisible)
            && this.gridView.TryGetCurrentSelectionBlock(out var currentSelectionBlock)
            && currentSelectionBlock.Mode == JaldeMex.ValraRio.Controls.View.SelectionMode.Cells)
        {
            // RadGridView does not automatically update the entire currently selected item 
            // when the selected column is changed. Explicitly clear selected cells to avoid
            // incorrect highlighting
            this.gridView.ClearAllSelection();
        }
    }
    #endregion
}
