/*
 * Attached behavior that runs a command when a ComboBox's text after its drop-down closes differs
 * from its text when the drop-down opened, passing the CommandContext attached value as the
 * parameter. Setting SelectionChangedCommand hooks the drop-down events; the opening handler
 * stores the text in a private attached property, and the closing handler compares it and
 * executes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JaldeMex.ValraRio.Controls
{
    public class ComboBoxSelectionBehavior
    {
        public static readonly DependencyProperty CommandContextProperty =
            DependencyProperty.RegisterAttached(
                "CommandContext", typeof(object), typeof(ComboBoxSelectionBehavior));

        public static readonly DependencyProperty SelectionChangedCommandProperty =
            DependencyProperty.RegisterAttached(
                "SelectionChangedCommand",
                typeof(ICommand),
                typeof(ComboBoxSelectionBehavior),
                new FrameworkPropertyMetadata(
                    null,
                    SelectionChangedCommandChanged));

        /// <summary>
        /// Per-ComboBox storage of the text captured when the drop-down opens; it is private, so
        /// only the two handlers read or write it.
        /// </summary>
        private static readonly DependencyProperty lastTextValue
            = DependencyProperty.RegisterAttached(
                "LastTextValue",
                typeof(object),
                typeof(ComboBoxSelectionBehavior));

        public static void SetCommandContext(DependencyObject target, object value)
        {
            target.SetValue(CommandContextProperty, value);
        }

        public static object GetCommandContext(DependencyObject target)
        {
            return target.GetValue(CommandContextProperty);
        }

        public static void SetSelectionChangedCommand(DependencyObject target, ICommand value)
        {
            target.SetValue(SelectionChangedCommandProperty, value);
        }

        public static ICommand GetSelectionChangedCommand(DependencyObject target)
        {
            return (ICommand)target.GetValue(SelectionChangedCommandProperty);
        }

        private static void SelectionChangedCommandChanged(
            DependencyObject target,
            DependencyPropertyChangedEventArgs e)
        {
            ComboBox comboBox = target as ComboBox;
            if (comboBox != null)
            {
                // Handlers are added only on a null-to-command change and removed only on a
                // command-to-null change; swapping one command for another keeps the hooks, and
                // the close handler uses whichever command is set at that time.
                if ((e.NewValue != null) && (e.OldValue == null))
                {
                    comboBox.DropDownOpened += SelectionChanging;
                    comboBox.DropDownClosed += SelectionChanged;
                }
                else if ((e.NewValue == null) && (e.OldValue != null))
                {
                    comboBox.DropDownOpened -= SelectionChanging;
                    comboBox.DropDownClosed -= SelectionChanged;
                }
            }
        }

        private static void SelectionChanging(object sender, System.EventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            comboBox.SetValue(lastTextValue, comboBox.Text);
        }

        private static void SelectionChanged(object sender, System.EventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;

            object lastValueObject = comboBox.GetValue(lastTextValue);
            bool isNullMatch = lastValueObject == null && comboBox.Text == null;
            // Example: opening on "Pump" and closing on "Valve" runs the command, while opening
            // and closing on "Pump", or with both values null, does nothing. The comparison uses
            // Equals on strings, so it is case-sensitive.
            if (isNullMatch || (lastValueObject != null && lastValueObject.Equals(comboBox.Text)))
            {
                return;
            }

            ICommand command = (ICommand)comboBox.GetValue(SelectionChangedCommandProperty);
            var commandParameter = comboBox.GetValue(CommandContextProperty);
            command.Execute(commandParameter);
        }
    }
}
