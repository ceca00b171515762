using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Defines the <see cref="DocumentIdentity"/>
    /// </summary>
    public class DocumentIdentity : IDocumentIdentity, IEquatable<Uri>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentIdentity"/> class.
        /// </summary>
        /// <param name="documentUri">The documentUri<see cref="Uri"/></param>
        /// <param name="documentType">The documentType<see cref="IDocumentType "/></param>
        public DocumentIdentity(Uri documentUri, IDocumentType documentType)
            : this(documentUri, documentType, false, true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentIdentity"/> class.
        /// </summary>
        /// <param name="documentUri">The documentUri<see cref="Uri"/></param>
        /// <param name="documentType">The documentType<see cref="IDocumentType"/></param>
        /// <param name="isReadOnly">The isReadOnly<see cref="bool"/></param>
        /// <param name="canBeSaved">The canBeSaved<see cref="bool"/></param>
        public DocumentIdentity(Uri documentUri, IDocumentType documentType, bool isReadOnly, bool canBeSaved)
        {
            this.Uri = documentUri;
            // Takes the last path segment, splitting on both separators; for example
            // C:\Cfg\DeploymentSettings.xml gives DeploymentSettings.xml. A path ending in a
            // separator yields an empty name.
            this.Name = this.Uri.LocalPath.Split('\\').Last().Split('/').Last();
            this.Type = documentType;
            this.IsReadOnly = isReadOnly;
            this.CanBeSaved = canBeSaved;
        }

        /// <summary>
        /// Gets the Uri
        /// </summary>
        public Uri Uri { get; private set; }

        /// <summary>
        /// Gets or sets the Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the Description
        /// </summary>
        public string Description
        {
            // The full local path serves as the description shown to users.
            get { return this.Uri.LocalPath; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether IsReadOnly
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Gets a value indicating whether CanBeSaved
        /// </summary>
        public bool CanBeSaved { get; protected set; }

        /// <summary>
        /// Gets the Type
        /// </summary>
        public IDocumentType Type { get; private set; }

        /// <summary>
        /// Gets a value indicating whether isPersisted
        /// </summary>
        public virtual bool IsPersisted
        {
            // Identities of this type count as stored on disk; subclasses may override this.
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether CloseOnActiveProjectChanged
        /// </summary>
        public bool CloseOnActiveProjectChanged { get; set; }

        /// <summary>
        /// Equals the uri
        /// </summary>
        /// <param name="other">The other<see cref="Uri"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool Equals(Uri other)
        {
            // Compares only the unescaped path, ordinally and case-sensitively, so differing
            // schemes, hosts or queries still match while case differences do not.
            return Uri.Compare(this.Uri, other, UriComponents.Path, UriFormat.Unescaped, StringComparison.Ordinal) == 0;
        }

        /// <summary>
        /// The ToString
        /// </summary>
        /// <returns>The <see cref="string"/></returns>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)", Justification = "No plans to localize resource in Studio 8.10")]
        public override string ToString()
        {
            // Formats as name followed by the full URI in brackets.
            return string.Format(CultureInfo.CurrentCulture, "{0} [{1}]", this.Name, this.Uri);
        }
    }
}
