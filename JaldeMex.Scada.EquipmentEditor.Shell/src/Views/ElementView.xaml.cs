/*
 * Gives text boxes and editable combo boxes a context menu for inserting equipment field and
 * parameter references. Each time the menu opens, BuildParametersContextMenu empties it and
 * refills it from the equipment type of the bound FieldViewModel. Each reference item stores the
 * element that opened the menu, so ReferenceMenuItem_Click knows which text box to write into.
 * FixComboContextMenu gives a combo's inner text box the combo's menu and the same builder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{

    public partial class ElementView : UserControl
    {
        public ElementView()
        {
            InitializeComponent();
        }

        public void Expander_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the expander's state, so each click flips it open or closed.
            _expander.IsExpanded = !_expander.IsExpanded;
        }

        /// <summary>
        /// Handles building a new context menu when right clicking on a text box.
        /// So we can insert parameter references.
        /// </summary>
        private void BuildParametersContextMenu(object sender, ContextMenuEventArgs contextMenuEventArgs)
        {
            // When we're opening the context menu we need to close the combobox
            ComboBox combo = sender as ComboBox;
            if (combo != null)
            {
                combo.IsDropDownOpen = false;
            }

            // Both a combo and its inner text box can raise this event, because
            // FixComboContextMenu hooks the builder onto the inner box as well.
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                var menuItems = element.ContextMenu.Items;
                // The menu is rebuilt on every opening, so it always lists the type's current
                // fields and parameters and never keeps items from the last opening.
                menuItems.Clear();

                FieldViewModel fieldVM = element.DataContext as FieldViewModel;
                if (fieldVM != null)
                {
                    EquipmentTypeViewModel type = fieldVM.ElementViewModel.Item.TypeViewModel;

                    // -- Equipment Fields --
                    var equipmentFieldsItem = new MenuItem {Header = Strings.ElementView_EquipmentFieldsMenuItem};
                    foreach (EquipmentFieldViewModel field in type.EquipmentFields)
                    {
                        // CommandParameter holds the element that opened the menu, not a command
                        // argument; ReferenceMenuItem_Click reads it to find where to insert.
                        var fieldItem = new MenuItem {Header = field.Name, DataContext = field, CommandParameter = element};
                        fieldItem.Click += ReferenceMenuItem_Click;
                        equipmentFieldsItem.Items.Add(fieldItem);
                    }
                    // The equipment fields submenu is added even when the type has no fields,
                    // unlike the parameter groups below.
                    menuItems.Add(equipmentFieldsItem);

                    // -- Equipment Parameters --
                    foreach (ParameterGroupViewModel paramGroup in type.ParameterGroups)
                    {
                        // Parameter groups with no parameters get no submenu.
                        if (paramGroup.Parameters.Count > 0)
                        {
                            var paramGroupItem = new MenuItem {Header = paramGroup.DisplayName};
                            foreach (ParameterViewModel p in paramGroup.Parameters)
                            {
                                var param = new MenuItem {Header = p.Name, DataContext =  p, CommandParameter = element};
                                param.Click += ReferenceMenuItem_Click;
                                paramGroupItem.Items.Add(param);
                            }
                            menuItems.Add(paramGroupItem);
                        }
                    }

                    // Insert separator.
                    menuItems.Add(new Separator());

                    // Insert cut, copy and paste.
                    menuItems.Add(new MenuItem {Command = ApplicationCommands.Cut});
                    // These items set no header; WPF takes the text from the routed UI command.
                    menuItems.Add(new MenuItem {Command = ApplicationCommands.Copy});
                    menuItems.Add(new MenuItem {Command = ApplicationCommands.Paste});
                }
            }
        }

        private void ReferenceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem clicked = sender as MenuItem;
            if (clicked != null)
            {
                // Only one of these casts can succeed. If the item holds neither view model, the
                // empty string is inserted.
                EquipmentFieldViewModel fieldVM = clicked.DataContext as EquipmentFieldViewModel;
                ParameterViewModel paramVM = clicked.DataContext as ParameterViewModel;

                string referenceString = string.Empty;
                if (fieldVM != null)
                    referenceString = fieldVM.GetEquipmentReferenceString();
                else if (paramVM != null)
                    referenceString = paramVM.GetParameterReferenceString();

                TextBox tb = clicked.CommandParameter as TextBox;

                // We will use the combobox template to get a reference to the editable textbox
                ComboBox cb = clicked.CommandParameter as ComboBox;
                if (cb != null)
                {
                    // An editable combo keeps its text in the template part named
                    // PART_EditableTextBox, so the insertion goes there.
                    tb = cb.Template.FindName("PART_EditableTextBox", cb) as TextBox;
                }

                if (tb != null)
                {
                    if (string.IsNullOrEmpty(tb.SelectedText))
                    {
                        // With no selection the reference goes in at the caret. For text "abc",
                        // caret 1 and reference "{x}", the result is "a{x}bc" with the caret at 4.
                        int caretIndex = tb.CaretIndex;
                        tb.Text = tb.Text.Insert(caretIndex, referenceString);
                        // Put the cursor at the end of the inserted text.
                        tb.CaretIndex = caretIndex + referenceString.Length;
                    }
                    else
                    {
                        // SelectionStart is read before the replacement because assigning
                        // SelectedText changes the selection. Selecting "b" in "abc" and inserting
                        // "{x}" gives "a{x}c" with the caret at 4.
                        int selectionStart = tb.SelectionStart;
                        tb.SelectedText = referenceString;
                        // Put the cursor at the end of the inserted text.
                        tb.CaretIndex = selectionStart + referenceString.Length;
                    }
                }
            }
        }

        private void FixComboContextMenu(object sender, RoutedEventArgs routedEventArgs)
        {
            ComboBox combo = sender as ComboBox;
            if (combo != null)
            {
                // The template part is only there once the template is applied, so this must run
                // after that point.
                TextBox editableTextBox = combo.Template.FindName("PART_EditableTextBox", combo) as TextBox;
                if (editableTextBox != null)
                {
                    // Both controls now share one ContextMenu, so a right click on the text area
                    // gets the same rebuilt menu as the combo.
                    editableTextBox.ContextMenu = combo.ContextMenu;
                    editableTextBox.ContextMenuOpening += BuildParametersContextMenu;
                }
            }
        }

        /// <summary>
        /// Re-reads the bound items source each time the dropdown opens, so the list matches the
        /// current source values.
        /// </summary>
        private void OnFieldNameComboOpened(object sender, EventArgs e)
        {
            ((ComboBox) sender).GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
        }
    }
}
