using System.Collections.Generic;
using System.Linq;
using JaldeMex.CtDraw.Composition.Model.CtLibraryInfoRequests;

namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   /// Abstraction over the CtDraw library API for getting library item information
   /// </summary>
   public interface ICtLibraryInfo
   {
      /// <summary>
      /// Tries to get the parameters for the given content item (genie or symbol).
      /// </summary>
      /// <param name="contentParameterRequests">The content parameter request.</param>
      /// <returns>Whether the request was successful</returns>
      bool TryGetContentParameters(IReadOnlyCollection<GetContentParametersRequest> contentParameterRequests);

      /// <summary>
      /// Detects the sizes (in pixels) of the specified genie(s).
      /// </summary>
      /// <param name="contentSizeRequests">The requests, grouped by geniedef definition, to be filled on return</param>
      /// <returns>Whether the request was successful</returns>
      bool TryGetContentSizes(IReadOnlyCollection<IGrouping<ContentDefinition, ContentSizeRequest>> contentSizeRequests);

      /// <summary>
      /// Gets the item versions.
      /// </summary>
      /// <param name="contentVersionRequests">The content version request.</param>
      /// <returns>Whether the request was successful</returns>
      bool TryGetContentVersions(IReadOnlyCollection<CtLibraryItemVersionRequest> contentVersionRequests);

      /// <summary>
      /// Gets the alarm indicator flag sizes.
      /// </summary>
      /// <param name="alarmIndicatorFlagSizesRequest">The alarm indicator flag sizes request.</param>
      /// <returns>Whether the request was successful</returns>
      bool TryGetAlarmIndicatorFlagSizes(AlarmIndicatorFlagSizesRequest alarmIndicatorFlagSizesRequest);

      /// <summary>
      /// Gets the alarm indicator extent expansion values.
      /// </summary>
      /// <param name="alarmIndicatorExtentExpansionRequests">The alarm indicator extent expansion requests.</param>
      /// <returns>Whether the request was successful</returns>
      bool TryGetAlarmIndicatorExtentExpansions(IReadOnlyCollection<AlarmIndicatorExtentExpansionRequest> alarmIndicatorExtentExpansionRequests);
   }
}
