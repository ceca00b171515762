namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   ///    The logical operator that is used in conditions in templates
   /// </summary>
   internal enum LogicalOperator
   {
      /// <summary>
      ///    And
      /// </summary>
      And,

      /// <summary>
      ///    OR
      /// </summary>
      Or
   }
}
