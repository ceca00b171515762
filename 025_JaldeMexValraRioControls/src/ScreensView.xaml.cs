namespace JaldeMex.ValraRio.Controls
{
   using System.Windows.Controls;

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
   }
}
