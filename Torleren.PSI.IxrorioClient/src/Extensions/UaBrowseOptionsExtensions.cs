namespace Torleren.PSI.IxrorioClient.Extensions;

using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

/// <summary>
/// Provides Extension methods for OPC UA browse options.
/// </summary>
public static class UaBrowseOptionsExtensions
{
    /// <summary>
    /// The browse options xml element name.
    /// </summary>
    public const string BrowseOptionsXmlElementName = "UaBrowseOptions";

    /// <summary>
    /// Deserializes the XElement to populate this instance property values.
    /// </summary>
    /// <param name="options">UaBrowseOptions instance to set</param>
    /// <param name="value">The XElement which has the serialized values.</param>
    public static void FromXElement(this UaBrowseOptions options, XElement value)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // The element may be the given node itself or any descendant; only the first match in
        // document order is used.
        var typeElement = value
            .DescendantsAndSelf(BrowseOptionsXmlElementName)
            .FirstOrDefault();

        // Leaves the options untouched when no matching element exists.
        if (typeElement == null)
        {
            return;
        }

        XmlSerializer serializer = new XmlSerializer(typeof(UaBrowseOptions));
        using (StringReader sr = new StringReader(typeElement.ToString()))
        {
            // DTDs are ignored and no resolver is set, so the XML cannot pull in external
            // entities.
            XmlReaderSettings readerSettings = new XmlReaderSettings
            {
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };

            using (XmlReader reader = XmlReader.Create(sr, readerSettings))
            {
                // Only DisablePropertyAndExtensionBrowsing is copied; other deserialized
                // properties are dropped.
                var deserializedOptions = serializer.Deserialize(reader) as UaBrowseOptions;
                // A failed cast yields false rather than keeping the previous value.
                options.DisablePropertyAndExtensionBrowsing = deserializedOptions?.DisablePropertyAndExtensionBrowsing ?? false;
            }
        }
    }
}
