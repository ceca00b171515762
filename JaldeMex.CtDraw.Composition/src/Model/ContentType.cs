namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   ///   The different item types
   /// </summary>
   public enum ContentType
   {
      /// <summary>
      /// Symbol is the first member and so the default content type.
      /// </summary>
      Symbol,
      Genie
   }
}
