namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   ///   Class containing Constant XML attribute names for composition operator triggers
   /// </summary>
   internal static class TriggerAttributes
   {
      /// <summary>
      ///   The "When" attribute name
      /// </summary>
      public const string When = "When";
   }
}
