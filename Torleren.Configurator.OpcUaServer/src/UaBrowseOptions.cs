using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Torleren.Configurator.OpcUaServer
{
    /// <summary>
    /// Stored through XmlSerializer, so the root element is UaBrowseOptions with the flag as a
    /// child element.
    /// </summary>
    public sealed class UaBrowseOptions
    {
        public bool DisablePropertyAndExtensionBrowsing { get; set; }
    }

    /// <summary>
    /// Extension helpers for UaBrowseOptions
    /// </summary>
    internal static class UaBrowseOptionsExtensions
    {
        /// <summary>
        /// Converts <see cref="XElement"/> to <see cref="UaBrowseOptions"/>.
        /// </summary>
        /// <param name="value">The <see cref="XElement"/>.</param>
        /// <returns>
        /// Returns the <see cref="UaBrowseOptions"/>.
        /// </returns>
        public static UaBrowseOptions FromOptionsXElement(this XElement value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // The element is round-tripped through text so it can be read with the restricted
            // reader settings below. A root other than UaBrowseOptions makes Deserialize throw
            // InvalidOperationException.
            var serializer = new XmlSerializer(typeof(UaBrowseOptions));
            using (var reader = new StringReader(value.ToString()))
            {
                var settings = new XmlReaderSettings
                {
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true,
                    IgnoreWhitespace = true,
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null, // nullify resolver to avoid XXE
                };
                using (var xmlReader = XmlReader.Create(reader, settings))
                {
                    return serializer.Deserialize(xmlReader) as UaBrowseOptions;
                }
            }
        }

        /// <summary>
        /// Converts <see cref="UaBrowseOptions"/> to <see cref="XElement"/>.
        /// </summary>
        /// <param name="value">The <see cref="UaBrowseOptions"/>.</param>
        /// <returns>
        /// Returns the <see cref="XElement"/>.
        /// </returns>
        public static XElement ToOptionsXElement(this UaBrowseOptions value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            using (var stream = new MemoryStream())
            {
                using (var writer = new StreamWriter(stream))
                {
                    var serializer = new XmlSerializer(typeof(UaBrowseOptions));
                    serializer.Serialize(writer, value);
                    return XElement.Parse(Encoding.ASCII.GetString(stream.ToArray()));
                }
            }
        }
    }
}
