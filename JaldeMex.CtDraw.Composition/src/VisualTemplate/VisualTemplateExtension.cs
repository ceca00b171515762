/*
 * Keeps what parsing a composite genie template produced and routes every composition request to
 * an injected builder. The builder decides from the parameter values which composition applies and
 * lays it out; this class only adapts the builder's answers to the Try pattern.
 */
namespace JaldeMex.CtDraw.Composition.VisualTemplateExtension
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using JaldeMex.CtDraw.Composition.Model;
    using JaldeMex.CtDraw.Composition.VisualTemplate;

    /// <summary>A parsed composite genie template: its parameters, content items and compositions.</summary>
    public sealed class VisualTemplate : IVisualTemplate
    {
        /// <summary>
        /// Does all composition selection and building; the template itself holds no compositions.
        /// </summary>
        private readonly ICompositionBuilder compositionBuilder;

        internal VisualTemplate(
            string name,
            string thumbnail,
            Guid guid,
            IReadOnlyDictionary<string, ParameterDefinition> parameters,
            IEnumerable<ContentDefinition> contentItems,
            XDocument templateDocument,
            ICompositionBuilder compositionBuilder)
        {
            this.Name = name;
            this.Thumbnail = thumbnail;
            this.Guid = guid;
            this.Parameters = parameters;
            // The definitions are copied once into a list, so a lazy sequence is enumerated only
            // here. Cast exposes them only through the library-reference interface.
            this.ContentItems = contentItems.Cast<ICtLibraryItemReference>().ToList();
            this.TemplateDocument = templateDocument;
            this.compositionBuilder = compositionBuilder;
        }

        public string Name { get; private set; }

        public string Thumbnail { get; private set; }

        public Guid Guid { get; private set; }

        public IReadOnlyDictionary<string, ParameterDefinition> Parameters { get; private set; }

        public IReadOnlyCollection<ICtLibraryItemReference> ContentItems { get; private set; }

        public XDocument TemplateDocument { get; private set; }

        /// <summary>Builds the first composition whose prerequisite holds for the values; false when none does.</summary>
        public bool TryGetComposition(IReadOnlyDictionary<string, object> parameterInputs, out Model.Composition composition)
        {
            // A null from the builder means that no composition applies. The out value is then
            // null and the method returns false.
            composition = this.compositionBuilder.BuildComposition(parameterInputs);
            return composition != null;
        }

        public bool TryGetCompositionId(IReadOnlyDictionary<string, object> parameterInputs, out Guid compositionId)
        {
            // Passed straight to the builder's own id lookup; BuildComposition is not called here.
            return this.compositionBuilder.TryGetCompositionId(parameterInputs, out compositionId);
        }
    }
}
