/*
 * Provides three editor pieces. ResolutionPartGroup lets a nullable Size be edited as whole-number
 * width and height parts, each followed by a fixed label. ResolutionPropertyEditor supplies a
 * property-grid editor whose template is looked up from application resources.
 * SelectedItemsChangedEvent is a payload carrying an array of selected objects.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls.Editors;
using ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.Primitives;
using ActiproSoftware.Windows.Controls.Editors.Parts;
using ActiproSoftware.Windows.Controls.Editors.Parts.Primitives;
using ActiproSoftware.Windows.Controls.Editors.Primitives;
using ArchestrA.Visualization.Client.Common;

namespace JaldeMex.ValraRio.Controls;

internal sealed class ResolutionPartGroup : DoublePartGroupBase<Size?>
{
    static ResolutionPartGroup()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ResolutionPartGroup), new FrameworkPropertyMetadata(typeof(ResolutionPartGroup)));
    }

    /// <summary>
    /// Parsing and formatting go through the ResolutionEditBox helpers, so this group and the edit
    /// box turn text into a Size? and back the same way.
    /// </summary>
    protected override Size? ConvertFromString(string? text)
    {
        return ResolutionEditBox.ConvertFromStringHelper(text);
    }

    protected override string? ConvertToString(Size? value)
    {
        return ResolutionEditBox.ConvertToStringHelper(value);
    }

    protected override void GenerateDefaultItems(SlottedItemCollection defaultItems)
    {
        // The null check runs before the base class adds its own items to the collection.
        ThrowHelper.ThrowIfArgumentNull(defaultItems, nameof(defaultItems));

        base.GenerateDefaultItems(defaultItems);

        // Format "f0" shows no decimals; for example, a width of 1920.4 displays as 1920. The
        // separator is set as MoveFocusCharacters on the width part only, so typing it moves on to
        // the height part.
        var widthPart = new SizeWidthPart
                        {
                            ParentGroup = this,
                            MoveFocusCharacters = Controls.Resources.ResolutionEditBox_Separator,
                            Format = "f0"
                        };
        // Both parts are bound to the group's InitialValue and Value with a PropertyChanged
        // trigger, so each part edits one side of the same Size? and each edit is pushed back at
        // once.
        SyncBinding.CreateBinding(this, InitialValueProperty, widthPart, TypeSpecificPartBase<Size?>.InitialValueProperty, UpdateSourceTrigger.PropertyChanged);
        SyncBinding.CreateBinding(this, ValueProperty, widthPart, TypeSpecificPartBase<Size?>.ValueProperty, UpdateSourceTrigger.PropertyChanged);
        defaultItems.Add(widthPart);

        // The separator label has a space on each side; the unit label after the height has only a
        // leading space.
        defaultItems.Add(new TextBlock
                         {
                             Margin = new Thickness(0),
                             Padding = new Thickness(0),
                             Background = Brushes.Transparent,
                             Text = string.Format(CultureInfo.CurrentCulture, " {0} ", Controls.Resources.ResolutionEditBox_Separator)
                         });

        var heightPart = new SizeHeightPart
                         {
                             ParentGroup = this,
                             Format = "f0"
                         };
        SyncBinding.CreateBinding(this, InitialValueProperty, heightPart, TypeSpecificPartBase<Size?>.InitialValueProperty, UpdateSourceTrigger.PropertyChanged);
        SyncBinding.CreateBinding(this, ValueProperty, heightPart, TypeSpecificPartBase<Size?>.ValueProperty, UpdateSourceTrigger.PropertyChanged);
        defaultItems.Add(heightPart);

        defaultItems.Add(new TextBlock
                         {
                             Margin = new Thickness(0),
                             Padding = new Thickness(0),
                             Background = Brushes.Transparent,
                             Text = string.Format(CultureInfo.CurrentCulture, " {0}", Controls.Resources.ResolutionEditBox_Pixels)
                         });
    }
}

internal sealed class ResolutionPropertyEditor : TypeSpecificEditBoxPropertyEditorBase<ResolutionEditBox, Size>
{
    protected override DataTemplate CreateDataTemplate()
    {
        // FindResource throws if the application resources lack this key, so the template must be
        // registered before the editor is used.
        return (DataTemplate)Application.Current.FindResource(ControlsResourceDictionary.ResolutionTextBoxTemplateKey);
    }
}

public class SelectedItemsChangedEvent
{
    /// <summary>
    /// Passing an explicit null array is rejected. Calling with no arguments still passes the
    /// check, because params then supplies an empty array.
    /// </summary>
    public SelectedItemsChangedEvent( params object[] selectedItems )
    {
        JaldeMex.Common.ThrowHelper.ThrowHelper.ThrowIfArgumentNull(selectedItems, nameof( selectedItems ));
        SelectedItems = selectedItems;
    }

    public object[] SelectedItems { get; set; }
}
