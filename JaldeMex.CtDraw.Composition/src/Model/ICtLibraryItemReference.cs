namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   ///    Interface to allow unified access to the torleren "project", "library", "item" properties.
   /// </summary>
   public interface ICtLibraryItemReference
   {
      /// <summary>
      ///    Gets the project.
      /// </summary>
      /// <value>
      ///    The project.
      /// </value>
      string Project { get; }

      /// <summary>
      ///    Gets the library.
      /// </summary>
      /// <value>
      ///    The library.
      /// </value>
      string Library { get; }

      /// <summary>
      ///    Gets the item.
      /// </summary>
      /// <value>
      ///    The item.
      /// </value>
      string Item { get; }
   }
}
