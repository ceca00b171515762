namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   /// The different types of visual template errors that can exist
   /// </summary>
   public enum VisualTemplateErrorType
   {
      /// <summary>
      /// The document does not fit the xsd of a visual template
      /// </summary>
      Schema,

      /// <summary>
      /// A condition is wrong
      /// </summary>
      Syntax,

      /// <summary>
      /// One of the content items does not exist
      /// </summary>
      InvalidLibraryItem
   }
}
