using System;

namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   ///    Class containing Constant XML attribute names for parameters
   /// </summary>
   internal static class ParameterAttributes
   {
      /// <summary>
      ///    The "name" attribute name
      /// </summary>
      public const string Name = "Name";

      /// <summary>
      ///    The "label" attribute name
      /// </summary>
      public const string Label = "Label";

      /// <summary>
      ///    The "type" attribute name
      /// </summary>
      public const string Type = "Type";

      /// <summary>
      ///    The "MinLength" attribute name
      /// </summary>
      public const string MinLength = "MinLength";

      /// <summary>
      ///    The "MaxLength" attribute name
      /// </summary>
      public const string MaxLength = "MaxLength";

      /// <summary>
      ///    The "MinValue" attribute name
      /// </summary>
      public const string MinValue = "MinValue";

      /// <summary>
      ///    The "MaxValue" attribute name
      /// </summary>
      public const string MaxValue = "MaxValue";

      /// <summary>
      ///    The "DefaultValue" attribute name
      /// </summary>
      public const string DefaultValue = "DefaultValue";

      /// <summary>
      ///    The "NamingRules" attribute name
      /// </summary>
      public const string NamingRules = "NamingRules";

      /// <summary>
      ///    The "Description" attribute name.
      /// </summary>
      public const string Description = "Description";
   }
}
