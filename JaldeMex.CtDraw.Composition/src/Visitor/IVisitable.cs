namespace JaldeMex.CtDraw.Composition.Visitor
{
   /// <summary>
   ///   Visitor pattern object
   /// </summary>
   /// <typeparam name="TVisitor">The type of the visitor.</typeparam>
   public interface IVisitable<in TVisitor>
   {
      /// <summary>
      ///   Accepts the specified visitor.
      /// </summary>
      /// <param name="visitor">The visitor.</param>
      void Accept(TVisitor visitor);
   }
}
