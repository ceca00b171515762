using JaldeMex.SCADASystem;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Represents a document.
    /// </summary>
    public interface IDocument : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Occurs when the current mode has changed.
        /// </summary>
        event EventHandler ModeChanged;

        /// <summary>
        /// Gets or sets the document's identity.
        /// </summary>
        IDocumentIdentity Identity { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the document has unsaved changes.
        /// </summary>
        bool IsDirty { get; set; }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Gets or sets the current mode.
        /// </summary>
        string CurrentMode { get; set; }

        /// <summary>
        /// Determines whether the specified mode is allowed.
        /// </summary>
        /// <param name="newMode">The mode.</param>
        /// <returns>True if the mode is allowed.</returns>
        bool IsModeAllowed(string newMode);

        /// <summary>
        /// Save, Discard, Export, Import and Validate report failure through the returned IError
        /// rather than by throwing.
        /// </summary>
        Task<IError> Save();

        Task Open();

        Task<IError> Discard();

        /// <summary>
        /// The stream is supplied by the caller, who keeps ownership of it.
        /// </summary>
        Task<IError> Export(Stream outputStream);

        Task<IError> Import(Stream inputStream);

        Task<IError> Validate();
    }
}
