using JaldeMex.CtDraw.Composition.Visitor;

namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   ///    Base interface for items that are created or evaluated on a visual template
   /// </summary>
   public interface IItem : IVisitable<LayoutItemVisitor>
   {
      /// <summary>
      ///    Gets the name of the animation.
      /// </summary>
      /// <value>
      ///    The name of the animation.
      /// </value>
      string AnimationName { get; }

      /// <summary>
      ///    Gets the z index.
      /// </summary>
      /// <value>
      ///    The z index.
      /// </value>
      int ZIndex { get; }
   }
}
