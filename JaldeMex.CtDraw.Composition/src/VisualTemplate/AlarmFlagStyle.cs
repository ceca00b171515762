namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   /// Behavior of the alarm indicator in relation to the global alarm flag of the animation
   /// </summary>
   public enum AlarmFlagStyle
   {
      /// <summary>
      /// Alarm flag is hidden
      /// </summary>
      Hidden,
      /// <summary>
      /// Alarm flag in top left corner
      /// </summary>
      TopLeft,
      /// <summary>
      /// Alarm flag attached on top
      /// </summary>
      Top,
      /// <summary>
      /// Alarm flag in top right corner
      /// </summary>
      TopRight,
      /// <summary>
      /// Alarm flag attached on the left side
      /// </summary>
      Left,
      /// <summary>
      /// Alarm flag attached on the right side
      /// </summary>
      Right,
      /// <summary>
      /// Alarm flag in bottom right corner
      /// </summary>
      BottomRight,
      /// <summary>
      /// Alarm flag attached at the bottom
      /// </summary>
      Bottom,
      /// <summary>
      /// Alarm flag in lower left corner
      /// </summary>
      BottomLeft
   }
}
