using System;
using System.Collections.Generic;

namespace JaldeMex.CtDraw.Composition.Model
{
   /// <summary>
   /// Something that is capable of encapsulating the calls to the TorlerenAddIn layer
   /// </summary>
   public interface ICtLayout
   {
      /// <summary>
      ///     Creates a composite genie
      /// </summary>
      /// <param name="templateID">The template identifier, to store in the genie definition for tracking purposes</param>
      /// <param name="projectName">The Torleren project name that the genie should be created in</param>
      /// <param name="ctmLibraryPath">The path (including library name) of the ctm library into which the resulting genie should be created</param>
      /// <param name="genieName">The name of the genie</param>
      /// <param name="layout">The layout.</param>
      /// <returns>
      ///     True if the Create was succesful
      /// </returns>
      bool CreateCompositeGenie(Guid templateID, string projectName, string ctmLibraryPath, string genieName, IEnumerable<IItem> layout);

      /// <summary>
      ///     Deletes composite genies from the specified torleren project. Should the library containing the specified
      ///     genies not exist, then this function will attempt to restore it from the "used" archive. (assuming back ups
      ///     are in use in this project). Furthermore, should all genies be removed from this library as a result of
      ///     the delete, then also the library will be deleted (and the ctm file, too).
      /// </summary>
      /// <param name="projectName">The project from which to delete the specified composite genies</param>
      /// <param name="ctmLibraryPath">The path (including library name) of the ctm library from which the genies should be deleted</param>
      /// <param name="genieNames">The names of the genies to be deleted </param>
      /// <param name="errorMessage">Will contain a string describing the nature of the errorhit.</param>
      /// <returns>
      ///     True if the Delete was succesful
      /// </returns>
      bool DeleteCompositeGenies(string projectName, string ctmLibraryPath, IReadOnlyCollection<string> genieNames, out string errorMessage);

      /// <summary>
      ///     Places the composite genie of the given name onto the drawing canvas
      /// </summary>
      /// <param name="ctmLibraryPath">The path (including library name) of the ctm library from which the resulting genie should be placed</param>
      /// <param name="genieName">The name of the genie</param>
      /// <returns>
      ///     True if the Place was succesful
      /// </returns>
      bool PlaceCompositeGenie(string ctmLibraryPath, string genieName);

      /// <summary>
      ///     Places the composite genie of the given name onto the drawing canvas
      /// </summary>
      /// <param name="ctmLibraryPath">The path (including library name) of the ctm library from which the resulting genie should be placed</param>
      /// <param name="genieName">The name of the genie</param>
      /// <param name="posX">Position offset x</param>
      /// <param name="posY">Position offset y</param>
      /// <returns>
      ///     True if the Place was succesful
      /// </returns>
      bool PlaceCompositeGenie(string ctmLibraryPath, string genieName, int posX, int posY);

      /// <summary>
      /// Replaces the currently selected composite genie instance with a different one.
      /// </summary>
      /// <param name="ctmLibraryPath">The path (including library name) of the ctm library from which the new genie should be placed</param>
      /// <param name="genieName">The name of the new genie</param>
      /// <param name="oldGenieInstance">The instance handle of the genie to be replaced</param>
      /// <returns>True if successful.</returns>
      bool ReplaceCompositeGenieInstance(string ctmLibraryPath, string genieName, short oldGenieInstance);
   }
}
