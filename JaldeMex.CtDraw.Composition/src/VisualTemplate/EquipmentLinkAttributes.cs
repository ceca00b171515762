using System;

namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   /// Provides names of possible attributes of a equipment link
   /// </summary>
   internal static class EquipmentLinkAttributes
   {
      /// <summary>
      /// The template parameter to be linked to.
      /// </summary>
      public const string TemplateParameter = "TemplateParameter";

      /// <summary>
      /// Boolean value specifying whether to expect a value on the equipment link evaluation
      /// </summary>
      public const string IncludeEquipmentReference = "IncludeEquipmentReference";

      /// <summary>
      /// Name of the attribute specifying the Mode of operation
      /// </summary>
      public const string HierarchyType = "Hierarchy";

      /// <summary>
      /// The "Id" attribute name.
      /// </summary>
      public const string Id = "Id";
   }
}
