namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   /// The strategies that the composition builder can use
   /// </summary>
   internal enum LayoutStrategy
   {
      /// <summary>
      /// StackedVertical is the first member and so the default strategy.
      /// </summary>
      StackedVertical,
      StackedHorizontal,
      Overlaid
   }
}
