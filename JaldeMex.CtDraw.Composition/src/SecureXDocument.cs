namespace JaldeMex.CtDraw.Composition
{
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Secure XML Document
    /// </summary>
    static class SecureXDocument
    {
        /// <summary>
        /// Create a secure xml reader for specified uri and options.
        /// </summary>
        public static XmlReader CreateSecureXmlReader(string uri)
        {
            //Create a new XmlReader with restricted security settings.

            XmlReaderSettings settings = new XmlReaderSettings();
            // DTDs are skipped rather than processed or rejected, so documents with a DOCTYPE
            // still load.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreComments = true;
            settings.IgnoreWhitespace = true;
            settings.ValidationType = ValidationType.Schema;
            settings.MaxCharactersFromEntities = 1024;
            // Inputs over 10,000,000 characters make the reader throw XmlException instead of
            // loading. Entity expansion is capped separately at 1024 characters.
            settings.MaxCharactersInDocument = 10000000;

            return XmlReader.Create(uri, settings);

        }

        /// <summary>
        /// Load XML document from security stream
        /// </summary>
        public static XDocument Load(string uri, LoadOptions options = LoadOptions.None)
        {
            // The reader is disposed once XDocument.Load returns, so the caller gets a fully
            // loaded document with the file already released.
            using (var reader = CreateSecureXmlReader(uri))
                return XDocument.Load(reader, options);

        }
    }
}
