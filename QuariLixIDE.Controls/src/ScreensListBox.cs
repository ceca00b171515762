namespace JaldeMex.ValraRio.Controls
{
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Interactivity;

   /// <summary>
   /// A ListBox which does not reset ScrollViewer.IsMouseCaptured.
   /// </summary>
   internal sealed class ScreensListBox : ListBox
   {
      #region Protected

      /// <inheritdoc/>
      protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
      {
         base.PrepareContainerForItemOverride(element, item);

         // A style cannot set a behaviour, so each screen's container gets its move behaviour
         // here, once it is on the items panel (the behaviour looks for the canvas and viewer).
         Interaction.GetBehaviors(element).Add(new MoveScreenBehavior());
      }

      /// <inheritdoc/>
      protected override void OnIsMouseCapturedChanged(DependencyPropertyChangedEventArgs e)
      {
         // Prevent default behaviour where mouse capture is reset by .NET
      }

      #endregion
   }
}
