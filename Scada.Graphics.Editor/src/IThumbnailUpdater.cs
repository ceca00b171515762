using System.Threading.Tasks;

namespace JaldeMex.Graphics.Editor {
    /// <summary>Updates the display of symbols in the galaxy</summary>
    internal interface IThumbnailUpdater {
        /// <summary>Updates the thumbnail of a graphic in all embedded symbols.</summary>
        /// <param name="project">The name of the project containing the symbols</param>
        /// <param name="objectName">The graphic to update</param>
        /// <returns>A task handle for the async operation.</returns>
        Task UpdateThumbnails(string project, string objectName);
    }
}
