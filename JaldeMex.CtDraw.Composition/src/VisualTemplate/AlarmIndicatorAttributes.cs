namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   /// Class describing some attributes
   /// </summary>
   internal static class AlarmIndicatorAttributes
   {
      /// <summary>
      /// Name of the equipment related to the alarm indicator
      /// </summary>
      public const string EquipmentLink = "EquipmentLink";

      /// <summary>
      /// Name of the attribute specifying the wished border style.
      /// </summary>
      public const string BorderStyle = "BorderStyle";
      
      /// <summary>
      /// Name of the attribute specifying the alarm flag position
      /// </summary>
      public const string FlagStyle = "FlagStyle";
   }
}
