using System.Collections.Generic;
using JaldeMex.CtDraw.Composition.Visitor;

namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   ///    A group of items
   /// </summary>
   public interface IGroup : IItem, IVisitable<LayoutItemVisitor>
   {
      /// <summary>
      ///    Gets the child items.
      /// </summary>
      /// <value>
      ///    The child items.
      /// </value>
      IList<IItem> Children { get; }

      /// <summary>
      /// Gets a value indicating whether this instance is a Torleren group or not.
      /// </summary>
      /// <value>
      /// <c>true</c> if this instance is torleren group; otherwise, <c>false</c>.
      /// </value>
      bool IsTorlerenGroup { get; }

      /// <summary>
      /// Gets the alarm indicator.
      /// </summary>
      /// <value>
      /// The alarm indicator.
      /// </value>
      AlarmIndicatorLayout AlarmIndicator { get; }
   }
}
