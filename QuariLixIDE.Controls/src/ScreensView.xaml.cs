namespace JaldeMex.ValraRio.Controls
{
   using System.Windows.Controls;
   using System.Windows.Controls.Primitives;

   /// <summary>
   /// Interaction logic for ScreensView.xaml.
   /// </summary>
   internal sealed partial class ScreensView : UserControl
   {
      #region Constructors

      /// <summary>
      /// Initializes a new instance of the <see cref="ScreensView"/> class.
      /// </summary>
      public ScreensView()
      {
         // Builds the element tree declared in ScreensView.xaml. Until this call runs, the control
         // has no content.
         this.InitializeComponent();
      }

      #endregion

      #region Private

      /// <summary>
      /// Hands a screen the user selects to the profile shown. A selection lost because the list
      /// now shows another profile's screens (or a deselect) takes the profile's selected screen
      /// back, so no profile is ever left without a selected screen.
      /// </summary>
      private void OnScreenSelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         var listBox = (ListBox)sender;
         var profile = (this.DataContext as ScreenProfilesViewModel)?.SelectedProfile;
         if (profile == null)
         {
            return;
         }

         if (listBox.SelectedItem is ScreenViewModel screen && profile.Screens.Contains(screen))
         {
            profile.SelectedScreen = screen;
         }
         else
         {
            listBox.SetCurrentValue(Selector.SelectedItemProperty, profile.SelectedScreen);
         }
      }

      #endregion
   }
}
