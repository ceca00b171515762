using System;
using System.Windows.Forms;
using ArchestrA.Configuration;
using ArchestrA.Core;
using ArchestrA.IDE.Extensibility;
using JaldeMex.Graphics.Common;

namespace JaldeMex.Graphics.Editor
{
    /// <summary>Factory to create instances of <see cref="IEditor" /></summary>
    internal interface IEditorFactory
    {
        /// <summary>Creates a new instance of an editor.</summary>
        /// <param name="objectInfo">Identifies the graphic.</param>
        /// <param name="repository">Galaxy repository for accessing the galaxy database.</param>
        /// <param name="serviceProvider">Service provider for accessing services.</param>
        /// <returns>An editor.</returns>
        /// <remarks>CreateEditor must not be called concurrently.</remarks>
        IEditor CreateEditor(ObjectDetails objectInfo, IGalaxyRepository repository, IServiceProvider serviceProvider);
    }
}
