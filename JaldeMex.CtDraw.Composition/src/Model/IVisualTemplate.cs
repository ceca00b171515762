using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   ///    A visual template that the user can use to generate specific geniedef's/VTMs/Digsyms
   /// </summary>
   public interface IVisualTemplate
   {
      /// <summary>
      ///    Gets the name of the template.
      /// </summary>
      string Name { get; }

      /// <summary>
      ///    Gets the thumbnail that the preview page can use.
      /// </summary>
      string Thumbnail { get; }

      /// <summary>
      ///    Gets the GUID.
      /// </summary>
      Guid Guid { get; }

      /// <summary>
      ///    Gets the parameters that the template publishes
      /// </summary>
      IReadOnlyDictionary<string, ParameterDefinition> Parameters { get; }

      /// <summary>
      /// Gets the content that the template references
      /// </summary>
      IReadOnlyCollection<ICtLibraryItemReference> ContentItems { get; }

      /// <summary>
      ///     Gets the template document.
      /// </summary>
      XDocument TemplateDocument { get; }

      /// <summary>
      /// Tries to get composition of and instance of a composite genie
      /// </summary>
      /// <param name="parameterInputs">The reqested parameters of the composition</param>
      /// <param name="composition">The found composition</param>
      /// <returns>True if the composition exists / was found</returns>
      bool TryGetComposition(IReadOnlyDictionary<string, object> parameterInputs, out Composition composition);

      /// <summary>
      /// Tries to get the composition id of composition of and instance of a composite genie
      /// </summary>
      /// <param name="parameterInputs">The reqested parameters of the composition</param>
      /// <param name="compositionId">The found composition id</param>
      /// <returns>True if the composition  id exists / was found</returns>
      bool TryGetCompositionId(IReadOnlyDictionary<string, object> parameterInputs, out Guid compositionId);
   }
}
