/*
 * Wraps one visual template as a read-only IEntity whose fields are held in a case-insensitive
 * dictionary keyed by name. One constructor takes a loaded IVisualTemplate; the other records a
 * template document that came with a VisualTemplateException and no template object. Both fill the
 * same six keys, including PROJECTNAME, which the project filters in GenericQueryExentensions
 * read. Clone chooses between the constructors by whether a template object is held.
 */
namespace JaldeMex.CtDraw.Composition
{
	using JaldeMex.SCADASystem;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Linq;
	using VisualTemplate;
	using System.Globalization;
	using System.IO;
    using Model;

    /// <summary>
    /// Implements a read-only IEntity that exposes a IVisualTemplate among its field.
    /// We have 1 entity for each IVisualTemplate.
    /// </summary>
    internal sealed class TemplateEntity : IEntity
	{
		readonly string projectName;
        readonly Guid templateId;
        readonly XDocument document;
        readonly VisualTemplateException exception;
        readonly IVisualTemplate visualTemplate;

        /// <summary>
        /// Keys ignore case, so entity["projectname"] finds the PROJECTNAME field.
        /// </summary>
        readonly Dictionary<string, IField> fields = new Dictionary<string, IField>(StringComparer.OrdinalIgnoreCase);

        public TemplateEntity(string projectName, IVisualTemplate visualTemplate)
		{
            this.projectName = projectName;
            this.templateId = visualTemplate.Guid;
            this.document = visualTemplate.TemplateDocument;
			this.exception = null;
            this.visualTemplate = visualTemplate;

            // Id joins the project name and the GUID in "B" format, braces included, such as
            // Main_{...} for project Main. The same template in two projects therefore gets two
            // Ids.
            this.Id = projectName + '_' + visualTemplate.Guid.ToString("B", CultureInfo.InvariantCulture); // {F017028E-2A74-497f-B7BB-9EC43F31C13C}
            this.fields["Id"] = new StrongTypedField<Guid>("Id", visualTemplate.Guid);
            this.fields["Digest"] = new StrongTypedField<string>("Digest", XmlHelper.GetDigest(visualTemplate.TemplateDocument.Root));
            this.fields["Template"] = new StrongTypedField<IVisualTemplate>("Template", visualTemplate);
            // The document must carry a BaseUri, since new Uri throws on an empty string;
            // LocalPath turns a file URI into a file-system path.
            this.fields["Path"] = new StrongTypedField<string>("Path", new Uri(visualTemplate.TemplateDocument.BaseUri).LocalPath);
			// The template and exception fields are opposites. Here Exception is a NullField,
			// while the other constructor sets Exception and leaves Template as a NullField.
			this.fields["Exception"] = new NullField("Exception");
            this.fields["PROJECTNAME"] = new StrongTypedField<string>("PROJECTNAME", projectName);
        }

        public TemplateEntity(string projectName, Guid templateId, XDocument document, VisualTemplateException exception)
		{
            this.projectName = projectName;
            this.templateId = templateId;
            this.document = document;
			this.exception = exception;
            this.visualTemplate = null;

            this.Id = projectName + '_' + templateId.ToString("B", CultureInfo.InvariantCulture); // {F017028E-2A74-497f-B7BB-9EC43F31C13C}
            this.fields["Id"] = new StrongTypedField<Guid>("Id", templateId);
            this.fields["Digest"] = new StrongTypedField<string>("Digest", XmlHelper.GetDigest(document.Root));
            this.fields["Template"] = new NullField("Template");
            this.fields["Path"] = new StrongTypedField<string>("Path", new Uri(document.BaseUri).LocalPath);
            this.fields["Exception"] = new StrongTypedField<VisualTemplateException>("Exception", exception);
            this.fields["PROJECTNAME"] = new StrongTypedField<string>("PROJECTNAME", projectName);
        }

        public XDocument Document { get { return this.document; } }

        public string EntityDefinitionRef { get { return "TemplateEntity"; } }
        public string Id { get; private set; }
        /// <summary>
        /// One shared no-error instance is returned by every entity, so these entities never report
        /// an error.
        /// </summary>
        static readonly IError noError = new TorlerenError(ErrorCode.NoError);
        public IError Error { get { return TemplateEntity.noError; } }

        public int FieldLength { get { return fields.Count; } }

        /// <summary>
        /// The values are copied to a new array on each call, and an index outside 0 to FieldLength
        /// - 1 throws.
        /// </summary>
        IField IEntity.this[int fieldIndex] { get { return this.fields.Values.ToArray()[fieldIndex]; } }
        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary.
        /// </summary>
        IField IEntity.this[string field] { get { return this.fields[field]; } }
        public IEntity Clone()
        {
            // A null template means the entity was built by the error constructor, so it is
            // rebuilt the same way. Otherwise the template constructor recomputes every field from
            // the template.
            if(this.visualTemplate == null)
            {
                return new TemplateEntity(this.projectName, this.templateId, this.document, this.exception);
            }

            return new TemplateEntity(this.projectName, this.visualTemplate);
        }
    }
}
