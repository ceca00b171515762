namespace JaldeMex.Graphics.Editor
{
    using System;
    using Common;

    /// <summary>
    /// Represents an object that is able to create <see cref="IEditor"/> objects.
    /// </summary>
    internal sealed class EditorFactory : IEditorFactory
    {
        /// <summary>
        /// Creates a new <see cref="IEditor"/> class for the specific object.
        /// </summary>
        /// <param name="objectInfo">The key object information created when selecting an object in the opform.</param>
        /// <param name="repository">The repository that loaded the object.</param>
        /// <param name="serviceProvider">The <see cref="IServiceProvider"/>.</param>
        /// <returns>An <see cref="IEditor"/> object.</returns>
        public IEditor CreateEditor(ObjectDetails objectInfo, IGalaxyRepository repository, IServiceProvider serviceProvider)
        {
            // A new editor is created on every call; the caller owns it and disposes it.
            return new Editor(objectInfo, repository, serviceProvider);
        }
    }
}
