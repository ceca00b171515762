/*
 * Middle layer of the linked-screens editor, between LinkedScreensEditBox and LinkedScreensPart.
 * When it builds its default items, it creates one LinkedScreensPart and binds that part's initial
 * and current values to its own, updating on each change. A value set on the edit box therefore
 * flows down through the group to the part and back. Strings pass through both conversions
 * unchanged.
 */
using System.Windows;
using System.Windows.Data;
using ActiproSoftware.Windows.Controls.Editors;
using ActiproSoftware.Windows.Controls.Editors.Parts.Primitives;
using ActiproSoftware.Windows.Controls.Editors.Primitives;

namespace JaldeMex.ValraRio.Controls
{
    internal class LinkedScreensPartGroup : TypeSpecificPartGroupBase<string>
    {
        static LinkedScreensPartGroup()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LinkedScreensPartGroup), new FrameworkPropertyMetadata(typeof(LinkedScreensPartGroup)));
        }
        
        protected override void GenerateDefaultItems(SlottedItemCollection defaultItems)
        {
            base.GenerateDefaultItems(defaultItems);

            var part = new LinkedScreensPart { ParentGroup = this };
            SyncBinding.CreateBinding(this,
                TypeSpecificPartBase<string>.InitialValueProperty, part, TypeSpecificPartBase<string>.InitialValueProperty, UpdateSourceTrigger.PropertyChanged);
            SyncBinding.CreateBinding(this,
                TypeSpecificPartBase<string>.ValueProperty, part, TypeSpecificPartBase<string>.ValueProperty, UpdateSourceTrigger.PropertyChanged);

            defaultItems.Add(part);
        }

        protected override string ConvertToString(string value)
        {
            return value;
        }

        protected override string ConvertFromString(string text)
        {
            return text;
        }
    }
}
