/*
 * Code-behind for the login view, exposing its password box and focus handling to the view model
 * through ISecurityView.
 */
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    ///     Interaction logic for SecurityView.xaml
    /// </summary>
    public partial class SecurityView : UserControl, ISecurityView
    {
        public SecurityView()
        {
            // The palette preset is loaded before InitializeComponent, so the controls built from
            // the XAML are created with it already in place.
            Telerik.Windows.Controls.VisualStudio2013Palette.LoadPreset(VisualStudio2013Palette.ColorVariation.Light);
            InitializeComponent();
        }

        public System.Windows.Controls.PasswordBox UserPassword => userPassword;

        public void SetFocus()
        {
            Keyboard.Focus(userName);
        }

        bool ISecurityView.IsVisible => IsVisible;
    }
}
