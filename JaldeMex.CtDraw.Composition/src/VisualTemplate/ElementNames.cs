namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   ///    Class containing Constant XML element names for Child elements
   /// </summary>
   internal static class ElementNames
   {
      /// <summary>
      /// The global conditions element name
      /// </summary>
      public const string GlobalConditions = "GlobalConditions";

      /// <summary>
      /// The parameter definitions element name
      /// </summary>
      public const string ParameterDefinitions = "Parameters";

      /// <summary>
      /// The content definitions element name
      /// </summary>
      public const string ContentDefinitions = "ContentItems";

      /// <summary>
      /// The composition definitions element name
      /// </summary>
      public const string Compositions = "Compositions";

      /// <summary>
      /// The languages element name
      /// </summary>
      public const string Languages = "Languages";

      /// <summary>
      /// The alarm indicator definitions element name
      /// </summary>
      public const string AlarmIndicatorDefinitions = "AlarmIndicators";

      /// <summary>
      ///    The "parameter" element name
      /// </summary>
      public const string ParameterDefinition = "Parameter";

      /// <summary>
      ///    The "dependency" element name
      /// </summary>
      public const string ParameterDependency = "Dependency";

      /// <summary>
      ///    The "contentitems" element name
      /// </summary>
      public const string ContentItems = "ContentItems";

      /// <summary>
      ///    The "prerequisite" element name
      /// </summary>
      public const string CompositionPrerequisite = "Prerequisite";

      /// <summary>
      ///    The "layout" element name
      /// </summary>
      public const string Layout = "Layout";

      /// <summary>
      ///    The group element name
      /// </summary>
      public const string Container = "Container";

      /// <summary>
      ///    The icon element name
      /// </summary>
      public const string Content = "Content";

      /// <summary>
      ///    The visibleIf element name
      /// </summary>
      public const string VisibleWhen = "VisibleWhen";

      /// <summary>
      ///    The parameter bindings element name
      /// </summary>
      public const string ParameterBindings = "Parameters";

      /// <summary>
      ///   The alarm indicator element name
      /// </summary>
      public const string AlarmIndicator = "AlarmIndicator";

      /// <summary>
      ///    The parameter condition element name
      /// </summary>
      public const string ParameterCondition = "ParameterCondition";

      /// <summary>
      ///    The global condition reference element name
      /// </summary>
      public const string GlobalConditionRef = "GlobalConditionRef";

      /// <summary>
      ///    The composite condition element name
      /// </summary>
      public const string CompositeCondition = "CompositeCondition";

      /// <summary>
      ///    The composition operator trigger root element name
      /// </summary>
      public const string Triggers = "Triggers";

      /// <summary>
      ///    The composition operator trigger element name
      /// </summary>
      public const string Trigger = "Trigger";

      /// <summary>
      ///    The composition operator when element name
      /// </summary>
      public const string When = "When";

      /// <summary>
      /// The equipment link element name.
      /// </summary>
      public const string EquipmentLink = "EquipmentLink";

      /// <summary>
      /// The equipment link elements name.
      /// </summary>
      public const string EquipmentLinks = "EquipmentLinks";

      /// <summary>
      /// The border style element name.
      /// </summary>
      public const string BorderStyle = "BorderStyle";

      /// <summary>
      /// The border styles element name.
      /// </summary>
      public const string BorderStyles = "BorderStyles";
   }
}
