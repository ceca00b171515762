namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   /// Provides names of possible attributes of a border style
   /// </summary>
   internal static class BorderStyleAttributes
   {
      /// <summary>
      /// The "width" attribute name.
      /// </summary>
      public const string Width = "Width";
      
      /// <summary>
      /// The "padding" attribute name.
      /// </summary>
      public const string Padding = "Padding";
      
      /// <summary>
      /// The "IsInside" attribute name.
      /// </summary>
      public const string IsInside = "IsInside";

      /// <summary>
      /// The "FrameColor" attribute name.
      /// </summary>
      public const string FrameColor = "FrameColor";

      /// <summary>
      /// The "IsDefault" attribute name.
      /// </summary>
      public const string IsDefault = "IsDefault";

      /// <summary>
      /// The "Id" attribute name.
      /// </summary>
      public const string Id = "Id";
   }
}
