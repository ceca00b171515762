using System.Collections.Generic;

namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   ///   Interface for a layout 
   /// </summary>
   public interface ILayout
   {
      /// <summary>
      ///   Gets the items in the composition (a group)
      /// </summary>
      /// <value>
      ///   The items.
      /// </value>
      IEnumerable<IItem> Items { get; }

      /// <summary>
      ///    Array of user input provided when the user asked for an instance
      /// </summary>
      IReadOnlyDictionary<string, object> Parameters { get; }
   }
}
