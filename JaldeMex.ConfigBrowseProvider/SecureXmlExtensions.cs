/*
 * Opens XML files with a reader that refuses DTDs and resolves nothing external, then builds an
 * XDocument from that reader.
 */
using System.Xml;
using System.Xml.Linq;

namespace JaldeMex.ConfigBrowseProvider
{
    /// <summary>XML reading without DTD processing or external resolution.</summary>
    public static class SecureXmlExtensions
    {
        public static XmlReaderSettings GenerateSecureXmlSettings()
        {
            return new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        }

        public static XDocument LoadXDocument(string path, LoadOptions options)
        {
            using (var reader = XmlReader.Create(path, GenerateSecureXmlSettings()))
            {
                // Load reads the whole document, so disposing the reader afterwards leaves the
                // result complete.
                return XDocument.Load(reader, options);
            }
        }
    }
}
