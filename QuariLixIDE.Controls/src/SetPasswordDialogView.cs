/*
 * Code-behind for the set-password view. Each PasswordBox change handler passes that box's
 * SecurePassword to the ISetPassword data context, which can then reevaluate the entered
 * passwords.
 */
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for SetPasswordDialogView.xaml
    /// </summary>
    public partial class SetPasswordDialogView
    {
        /// <summary>
        /// One argument constructor
        /// </summary>
        public SetPasswordDialogView()
        {
            this.InitializeComponent();
        }

        [UsedImplicitly]
        private void OnNewPasswordChanged(object sender, RoutedEventArgs args)
        {
            // Changes that arrive before a DataContext is set are dropped. A non-null DataContext
            // must implement ISetPassword, or the cast throws.
            if (this.DataContext != null)
            {
                ((ISetPassword) this.DataContext).NewPassword = ((PasswordBox) sender).SecurePassword;
            }
        }

        [UsedImplicitly]
        private void OnConfirmPasswordChanged(object sender, RoutedEventArgs args)
        {
            if (this.DataContext != null)
            {
                ((ISetPassword) this.DataContext).ConfirmPassword = ((PasswordBox) sender).SecurePassword;
            }
        }
    }
}
