/*
 * Keeps a ComboBox's selection in step with its text. A private dependency property is bound
 * one-way to the ComboBox Text, and its change callback runs on every edit. Text equal to an item
 * selects that item. Otherwise the selection is cleared and the typed text is kept.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interactivity;

namespace JaldeMex.ValraRio.Controls
{
    internal sealed class DeselectComboBoxItemOnEditBehavior : Behavior<ComboBox>
    {
        private static readonly DependencyProperty TextProperty = DependencyProperty.Register
        (
            nameof(ComboBox.Text), typeof (string), typeof (DeselectComboBoxItemOnEditBehavior),
            new FrameworkPropertyMetadata(OnTextChanged)
        );

        protected override void OnAttached()
        {
            base.OnAttached();

            var binding = new Binding(nameof(ComboBox.Text)) {Source = AssociatedObject, Mode = BindingMode.OneWay};
            BindingOperations.SetBinding(this, TextProperty, binding);
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behavior = (DeselectComboBoxItemOnEditBehavior) d;

            // Items.Contains compares items against the raw text string, so a match is expected
            // only when the items are strings equal to it.
            if (behavior.AssociatedObject.Items.Contains(e.NewValue))
            {
                behavior.AssociatedObject.SelectedValue = e.NewValue;
            }
            else
            {
                behavior.AssociatedObject.SelectedItem = null;
                // The typed text is written back after the selection is cleared, so the box still
                // shows what was entered.
                behavior.AssociatedObject.Text = (string) e.NewValue;
            }
        }
    }
}
