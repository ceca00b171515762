/*
 * Builds the view model first and then loads the XAML. This order matters because ciGridView and
 * PropertyGrid exist only after InitializeComponent, and InitializeControls needs them.
 */
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using System.Windows.Controls;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls;

/// <summary>
/// Interaction logic for ScreenProfilesView.xaml.
/// </summary>
public partial class ScreenProfilesView : EntityViewBase
{
    public ScreenProfilesView()
    {
        InitializeViewModel(new ScreenProfilesViewModel(Provider, GetAvailableProjects()));

        InitializeComponent();
        InitializeControls(ciGridView, PropertyGrid);
    }
}
