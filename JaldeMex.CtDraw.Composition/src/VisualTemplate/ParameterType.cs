namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   ///    The different parameter types
   /// </summary>
   internal enum ParameterType
   {
      /// <summary>
      /// String is the first member and so the default parameter type.
      /// </summary>
      String,
      Int,
      Bool
   }
}
