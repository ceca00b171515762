namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   ///    The different yes no options used in parameters
   /// </summary>
   internal enum YesNoOption
   {
      /// <summary>
      /// Yes is the first member, so the default value means Yes, not No.
      /// </summary>
      Yes,
      No
   }
}
