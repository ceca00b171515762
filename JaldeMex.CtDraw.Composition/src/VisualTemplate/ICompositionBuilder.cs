using System;
using System.Collections.Generic;
using JaldeMex.CtDraw.Composition.Model;

namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
   /// <summary>
   /// An object that can create composite genies
   /// </summary>
   internal interface ICompositionBuilder
   {
      /// <summary>
      /// Builds the composition.
      /// </summary>
      /// <param name="parameterInputs">The reqested parameters of the composition</param>
      /// <returns>The built composition, or null if unsuccessful</returns>
      Model.Composition BuildComposition(IReadOnlyDictionary<string, object> parameterInputs);

      /// <summary>
      /// Tries to get composition id of the composite genie, based on the provided parameter inputs
      /// </summary>
      /// <param name="parameterInputs">The reqested parameters of the composition</param>
      /// <param name="compositionId">The id of the composition</param>
      /// <returns>True if the input parameters result in a valid composition id</returns>
      bool TryGetCompositionId(IReadOnlyDictionary<string, object> parameterInputs, out Guid compositionId);
   }
}
