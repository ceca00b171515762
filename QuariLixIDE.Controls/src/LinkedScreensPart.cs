/*
 * Innermost string part of the linked-screens editor: it displays the value as is and accepts any
 * text as valid, since TryGetEffectiveValue always succeeds.
 */
using System.Windows;
using ActiproSoftware.Windows.Controls.Editors.Parts.Primitives;

namespace JaldeMex.ValraRio.Controls
{
    internal class LinkedScreensPart : TypeSpecificPartBase<string>
    {
        static LinkedScreensPart()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LinkedScreensPart), new FrameworkPropertyMetadata(typeof(LinkedScreensPart)));
        }
        
        protected override string GetString(string value)
        {
            return value;
        }

        protected override bool TryGetEffectiveValue(string stringValue, out string value)
        {
            value = stringValue;
            return true;
        }
    }
}
