namespace JaldeMex.CtDraw.Composition
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Button Command Behavior is used to bind a ViewCommands to the default
    /// built-in Click event to make it a command.
    /// </summary>
    public class ButtonCommandBehavior
    {
        public static readonly DependencyProperty ClickCommandProperty = DependencyProperty.RegisterAttached("ClickCommand", typeof(ICommand), typeof(ButtonCommandBehavior), new FrameworkPropertyMetadata((ICommand)null, new PropertyChangedCallback(ClickCommandChanged)));

        /// <summary>
        /// Click Command Getter & Setters
        /// </summary>
        public static void SetClickCommand(DependencyObject target, ICommand value)
        {
            target.SetValue(ClickCommandProperty, value);
        }

        /// <summary>
        /// Click Command Getter & Setters
        /// </summary>
        public static ICommand GetClickCommand(DependencyObject target)
        {
            return (ICommand)target.GetValue(ClickCommandProperty);
        }

        /// <summary>
        /// Assign new command to default command of a button
        /// </summary>
        private static void ClickCommandChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            //wrapper around the button
            if (target is Button button)
            {
                // Subscribe only on the null to non-null transition. Swapping one command for
                // another keeps the single existing handler, so Click never fires the command
                // twice.
                if (e.NewValue != null && e.OldValue == null)
                {
                    button.Click += MouseClick;

                }
                else if (e.NewValue == null && e.OldValue != null)
                {
                    // Clearing the command is the only path that unhooks the handler. Targets that
                    // are not a Button are ignored in both directions.
                    button.Click -= MouseClick;
                }
            }
        }

        /// <summary>
        /// Mouse click command
        /// </summary>
        private static void MouseClick(object sender, RoutedEventArgs e)
        {
            UIElement uiElement = (UIElement)sender;
            // The command is read at click time, so a command swapped after subscribing is the one
            // that runs.
            ICommand command = (ICommand)uiElement.GetValue(ClickCommandProperty);
            // The command parameter is always null.
            command.Execute(null);
        }
    }
}
