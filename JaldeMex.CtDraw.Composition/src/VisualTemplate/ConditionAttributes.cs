namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   ///    Class containing Constant XML attribute names for Child elements
   /// </summary>
   internal static class ConditionAttributes
   {
      /// <summary>
      ///    The "Name" attribute name
      /// </summary>
      public const string ParameterName = "Name";

      /// <summary>
      ///    The "comparison" attribute name
      /// </summary>
      public const string ComparisonOperator = "Comparison";

      /// <summary>
      ///    The "operator" attribute name
      /// </summary>
      public const string LogicalOperator = "Operator";

      /// <summary>
      ///    The "value" attribute name
      /// </summary>
      public const string ParameterValue = "Value";

      /// <summary>
      /// The "Id" attribute name.
      /// </summary>
      public const string Id = "Id";

      /// <summary>
      ///    The "Negation" attribute name.
      /// </summary>
      public const string Negation = "Negation";
   }
}
