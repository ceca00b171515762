/*
 * Edit box for a nullable width and height, shown as two whole numbers around a localized
 * separator. Text is turned into a Size by a regular expression and turned back with the same
 * separator, and both directions are also exposed as static helpers. When the box builds its
 * default items, it adds one ResolutionPartGroup whose initial and current values follow its own.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using ActiproSoftware.Windows.Controls.Editors;
using ActiproSoftware.Windows.Controls.Editors.Parts.Primitives;
using ActiproSoftware.Windows.Controls.Editors.Primitives;
using ArchestrA.Visualization.Client.Common;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class ResolutionEditBox : DoubleEditBoxBase<Size?>
    {
        static ResolutionEditBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ResolutionEditBox), new FrameworkPropertyMetadata(typeof(ResolutionEditBox)));
        }

        internal static Size? ConvertFromStringHelper(string text)
        {
            // The match is not anchored, so the first digits-separator-digits run anywhere in the
            // text is used and the rest is ignored. Minus signs and decimals are not matched, and
            // empty text, no match, or a number too large for int gives null.
            if (!string.IsNullOrEmpty(text))
            {
                var pattern = string.Format(CultureInfo.CurrentCulture, @"(\d+)\s*{0}\s*(\d+)", JaldeMex.ValraRio.Controls.Resources.ResolutionEditBox_Separator);
                var regex = new Regex(pattern, RegexOptions.Singleline);
                var match = regex.Match(text);
                int width;
                int height;
                if (match.Success &&
                    int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.CurrentCulture, out width) &&
                    int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.CurrentCulture, out height))
                {
                    return new Size(width, height);
                }
            }

            return null;
        }

        internal static string ConvertToStringHelper(Size? value)
        {
            if (value == null)
            {
                return null;
            }

            // Width and height are truncated to int and written as width, separator, height with
            // spaces, a form the parser above accepts; for example, separator S and Size(1024.6,
            // 768) give "1024 S 768".
            return string.Format(
                CultureInfo.CurrentCulture, 
                "{0} {2} {1}", 
                (int)value.Value.Width, 
                (int)value.Value.Height, 
                JaldeMex.ValraRio.Controls.Resources.ResolutionEditBox_Separator);
        }

        protected override Size? ConvertFromString(string text)
        {
            return ConvertFromStringHelper(text);
        }

        protected override string ConvertToString(Size? value)
        {
            return ConvertToStringHelper(value);
        }

        protected override void GenerateDefaultItems(SlottedItemCollection defaultItems)
        {
            ThrowHelper.ThrowIfArgumentNull(defaultItems, "defaultItems");

            base.GenerateDefaultItems(defaultItems);
            var partGroup = new ResolutionPartGroup { ParentEditBox = this }; 
            SyncBinding.CreateBinding(
                this, TypeSpecificEditBoxBase<Size?>.InitialValueProperty, 
                partGroup, TypeSpecificPartGroupBase<Size?>.InitialValueProperty, UpdateSourceTrigger.PropertyChanged);
            SyncBinding.CreateBinding(
                this, TypeSpecificEditBoxBase<Size?>.ValueProperty, 
                partGroup, TypeSpecificPartGroupBase<Size?>.ValueProperty, UpdateSourceTrigger.PropertyChanged);
            defaultItems.Add(partGroup);
        }
    }
}
