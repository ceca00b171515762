using System.Collections.Generic;

namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   /// Interface for something that can tell us which is the alarm indicator (maybe) visible
   /// </summary>
   public interface IAlarmIndicatorConfigurationHost
   {
      /// <summary>
      /// Bubbles up the currently visible alarm indicator (or not, depending on global conditions)
      /// </summary>
      /// <param name="userInput">The user input data</param>
      /// <param name="visibleAlarmIndicator">Returns the AlarmIndicator that is visible or null</param>
      /// <returns>true if we found the visible thing</returns>
      bool TryGetAlarmIndicatorConfiguration(IReadOnlyDictionary<string, object> userInput, out AlarmIndicatorLayout visibleAlarmIndicator);
   }
}
