using System;
using System.Xml.Linq;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The visual template metadata cache exception.
    /// </summary>
    [Serializable]
    internal sealed class VisualTemplateMetadataException : Exception
    {
        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VisualTemplateMetadataException"/> class.
        /// </summary>
        /// <param name="message">
        /// The error message.
        /// </param>
        /// <param name="context">
        /// The specified XML element context.
        /// </param>
        public VisualTemplateMetadataException(string message, XElement context)
            : base(message)
        {
            // The element is kept so a handler can show or find the malformed record; the message
            // alone does not say which one failed.
            this.Context = context;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets the context of the error.
        /// </summary>
        public XElement Context { get; private set; }

        #endregion Public Properties
    }
}
