namespace JaldeMex.CtDraw.Composition
{
   /// <summary>
   /// Names shared by the template repository, its base folder, the template entity and its
   /// columns; changing a value breaks lookups of data already stored under the old name.
   /// </summary>
   internal static class TemplateRepositoryConstants
   {
      /// <summary>
      /// The template repository name
      /// </summary>
      public const string TemplateRepository = "TemplateRepository";

      /// <summary>
      /// The template base folder name
      /// </summary>
      public const string TemplateBaseFolderName = "Composite Genies";

      /// <summary>
      /// The template entity name
      /// </summary>
      public const string TemplateEntityDefinitionRef = "TemplateEntity";

      /// <summary>
      /// The Id column name
      /// </summary>
      public const string IdColumnName = "Id";

      /// <summary>
      /// The digest column name
      /// </summary>
      public const string DigestColumnName = "Digest";

      /// <summary>
      /// The template column name
      /// </summary>
      public const string TemplateColumnName = "Template";

      /// <summary>
      /// The path column name
      /// </summary>
      public const string PathColumnName = "Path";

      /// <summary>
      /// The exception column name
      /// </summary>
      public const string ExceptionColumnName = "Exception";
   }
}
