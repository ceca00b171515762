namespace JaldeMex.ValraRio.Controls;

/// <summary>
/// Interaction logic for DefaultSettingsView.xaml
/// </summary>
public partial class DefaultSettingsView
{
    /// <summary>
    /// Loads the XAML layout for the settings view.
    /// </summary>
    public DefaultSettingsView()
    {
        this.InitializeComponent();
    }
}
