namespace JaldeMex.ValraRio.Controls
{
   using System.Windows;
   using System.Windows.Controls;

   /// <summary>
   /// A ListBox which does not reset ScrollViewer.IsMouseCaptured.
   /// </summary>
   internal sealed class ScreensListBox : ListBox
   {
      #region Protected

      /// <inheritdoc/>
      protected override void OnIsMouseCapturedChanged(DependencyPropertyChangedEventArgs e)
      {
         // Prevent default behaviour where mouse capture is reset by .NET
      }

      #endregion
   }
}
