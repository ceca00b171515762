/*
 * Edit box for the linked-screens property, holding its value as a string and exposing the
 * candidate screens through the Screens dependency property. When it builds its default items, it
 * adds one LinkedScreensPartGroup and keeps that group's initial and current values in sync with
 * its own, updating on each change. The string conversion returns the text unchanged in both
 * directions.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using ActiproSoftware.Windows.Controls.Editors;
using ActiproSoftware.Windows.Controls.Editors.Primitives;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class LinkedScreensEditBox : TypeSpecificEditBoxBase<string>
    {
        public static readonly DependencyProperty ScreensProperty;

        static LinkedScreensEditBox()
        {
            // Registered without metadata, so Screens is null until a template or binding sets it.
            ScreensProperty = DependencyProperty.Register("Screens", typeof(IReadOnlyCollection<LinkedScreenViewModel>), typeof(LinkedScreensEditBox));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(LinkedScreensEditBox), new FrameworkPropertyMetadata(typeof(LinkedScreensEditBox)));
        }

        public IReadOnlyCollection<LinkedScreenViewModel> Screens
        {
            get { return (IReadOnlyCollection<LinkedScreenViewModel>)this.GetValue(ScreensProperty); }
            set { this.SetValue(ScreensProperty, value); }
        }

        protected override void GenerateDefaultItems(SlottedItemCollection defaultItems)
        {
            base.GenerateDefaultItems(defaultItems);

            var partGroup = new LinkedScreensPartGroup { ParentEditBox = this };
            SyncBinding.CreateBinding(this,
                LinkedScreensPartGroup.InitialValueProperty, partGroup, LinkedScreensPartGroup.InitialValueProperty, UpdateSourceTrigger.PropertyChanged);
            SyncBinding.CreateBinding(this,
                LinkedScreensPartGroup.ValueProperty, partGroup, LinkedScreensPartGroup.ValueProperty, UpdateSourceTrigger.PropertyChanged);

            defaultItems.Add(partGroup);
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
