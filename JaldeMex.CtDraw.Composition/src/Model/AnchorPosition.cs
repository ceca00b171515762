namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   /// The anchor point on the base icon to determine its relative position to the seed icon 
   /// </summary>
   public enum AnchorPosition
   {
      /// <summary>
      /// None is the first member and so the default value, meaning no anchor.
      /// </summary>
      None,
      Center,
      TopLeft,
      Top,
      TopRight,
      Right,
      Left,
      BottomRight,
      Bottom,
      BottomLeft
   }
}
