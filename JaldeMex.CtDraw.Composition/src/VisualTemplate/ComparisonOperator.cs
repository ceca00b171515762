namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   ///    The comparison operator that is used in conditions in templates
   /// </summary>
   internal enum ComparisonOperator
   {
      /// <summary>
      /// Members beyond the equality, ordering and string-match groups would need matching handling
      /// wherever conditions are evaluated.
      /// </summary>
      IsEqualTo,
      IsNotEqualTo,
      IsGreaterThan,
      IsGreaterThanOrEqualTo,
      IsLessThan,
      IsLessThanOrEqualTo,
      StartsWith,
      EndsWith,
      Contains,
   }
}
