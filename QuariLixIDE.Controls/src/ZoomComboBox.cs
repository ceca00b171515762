/*
 * An editable combo box for zoom percentages that keeps typed and pasted text to digits. Arrow
 * keys either step the value by one percent or jump to the neighbouring list entry. The bound Text
 * is written back on arrow steps, Enter and focus loss, and reverted from the source on Escape.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JaldeMex.ValraRio.Controls
{
    [ExcludeFromCodeCoverage]
    internal sealed class ZoomComboBox : ComboBox
    {
        public ZoomComboBox()
        {
            // Pasting bypasses text input handling, so a separate handler filters it.
            AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(OnPasting));
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);

            // only digits are supported
            if (!e.Text.All(char.IsDigit))
            {
                e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // With the drop-down closed, the arrow keys change the value by one percent. For
                // example, "150 %" with Up becomes "151 %".
                if (!IsDropDownOpen)
                {
                    if (!ZoomComboBox.ParseZoomTextToInt(Text, out var zoom))
                    {
                        return;
                    }

                    zoom += e.Key == Key.Up ? 1 : -1;
                    Text = string.Format(CultureInfo.CurrentCulture, "{0} {1}", zoom, CultureInfo.CurrentCulture.NumberFormat.PercentSymbol);

                    // Pushes the new text to the source at once instead of waiting for Enter or
                    // focus loss.
                    this.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();

                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                if (IsDropDownOpen)
                {
                    if (!ZoomComboBox.ParseZoomTextToInt(Text, out var zoom))
                    {
                        return;
                    }

                    string? value = null;

                    // Up keeps the last item in list order above the current value, and Down scans
                    // backwards and keeps the last item below it. With items 200, 100, 75 and text
                    // 100, Up selects 200 and Down selects 75.
                    if (e.Key == Key.Up)
                    {
                        for (var itemIndex = 0; itemIndex < Items.Count; itemIndex++)
                        {
                            if (ZoomComboBox.ParseZoomTextToInt(Items[itemIndex].ToString()!, out var itemZoom))
                            {
                                if (itemZoom > zoom)
                                {
                                    value = Items[itemIndex].ToString();
                                }
                            }
                        }
                    }
                    else
                    {
                        for (var itemIndex = Items.Count - 1; itemIndex >= 0; itemIndex--)
                        {
                            if (ZoomComboBox.ParseZoomTextToInt(Items[itemIndex].ToString()!, out var itemZoom))
                            {
                                if (itemZoom < zoom)
                                {
                                    value = Items[itemIndex].ToString();
                                }
                            }
                        }
                    }

                    // With no neighbour the selection stays as it is, but the key is still
                    // consumed.
                    if (value != null)
                    {
                        SelectedItem = value;
                    }

                    e.Handled = true;
                    return;
                }
            }

            // Space is swallowed; other keys are left unhandled here.
            e.Handled = e.Key == Key.Space;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            var bindingExpression = this.GetBindingExpression(ComboBox.TextProperty);

            if (bindingExpression == null)
            {
                return;
            }

            // Enter commits the typed text to the source; Escape restores the text from it.
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                bindingExpression.UpdateSource();
            }

            if (e.Key == Key.Escape)
            {
                bindingExpression.UpdateTarget();
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);

            // Leaving the box commits whatever was typed.
            this.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
        }

        private static bool ParseZoomTextToInt(string text, out int value)
        {
            // Parses like ZoomLevelAsString: the text from the percent symbol on is dropped, then
            // only digits are accepted.
            var indexSymbol = text.IndexOf(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, System.StringComparison.OrdinalIgnoreCase);
            if (indexSymbol != -1)
            {
                text = text.Substring(0, indexSymbol);
            }

            return int.TryParse(text.Trim(), System.Globalization.NumberStyles.None, CultureInfo.CurrentCulture, out value);
        }

        private static void OnPasting(object? sender, DataObjectPastingEventArgs e)
        {
            // Data without a text format is left as it is.
            var text = (string?)e.SourceDataObject.GetData(DataFormats.Text);

            if (text == null)
            {
                return;
            }

            // Example: "1 5 0%" is pasted as "150". Text that is already all digits is passed
            // through unchanged.
            var digitsOnlyText = new string(text.Where(char.IsDigit).ToArray());

            if (text.Length != digitsOnlyText.Length)
            {
                e.DataObject = new DataObject(DataFormats.Text, digitsOnlyText);
            }
        }
    }
}
