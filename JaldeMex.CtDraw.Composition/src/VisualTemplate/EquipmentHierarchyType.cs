namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   /// Mode of operation of the EquipmentLink.
   /// </summary>
   public enum EquipmentHierarchyType
   {
      /// <summary>
      /// The equipment is explicitly written
      /// </summary>
      EquipmentOnly,
      /// <summary>
      /// References the one pointed by the TemplateParameter
      /// </summary>
      ChildrenOnly,
      /// <summary>
      /// The hierarchy of the one pointed by the TemplateParameter.
      /// </summary>
      EquipmentAndChildren
   }
}
